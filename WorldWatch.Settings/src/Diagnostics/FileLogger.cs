using System.Globalization;
using System.IO;
using System.Text;

namespace WorldWatch.Diagnostics;

public interface IAppLogger
{
    void Info(string message);

    void Warn(string message);

    void Error(string message, Exception exception);
}

/// <summary>
/// Appends timestamped lines to "{logName}.log" in the logs folder. The folder is created on the
/// first write, so constructing a logger never touches the disk, and a failed write is dropped
/// rather than thrown into the caller.
/// </summary>
public sealed class FileLogger : IAppLogger
{
    private readonly object _sync = new();
    private readonly string _logsDirectoryPath;

    public FileLogger(string logName, string logsDirectoryPath)
    {
        _logsDirectoryPath = logsDirectoryPath;
        LogFilePath = Path.Combine(logsDirectoryPath, logName + ".log");
    }

    public string LogFilePath { get; }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

    private void Write(string level, string message)
    {
        var line = string.Format(
            CultureInfo.InvariantCulture,
            "{0:yyyy-MM-dd HH:mm:ss.fff zzz} [{1}] {2}{3}",
            DateTimeOffset.Now,
            level,
            message,
            Environment.NewLine);
        lock (_sync)
        {
            try
            {
                Directory.CreateDirectory(_logsDirectoryPath);
                File.AppendAllText(LogFilePath, line, new UTF8Encoding(false));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
