/*
 * Names status messages for save, start and stop operations and their outcomes.
 */
namespace WorldWatch.App;

/// <summary>
/// Keys for the settings window's status line (StatusMessage).
/// </summary>
public enum StatusMessageKey
{
    /// <summary>
    /// Ready is the zero value and so the default.
    /// </summary>
    Ready,
    Saving,
    Saved,
    Starting,
    Started,
    StartFailed,
    Stopping,
    Stopped,
    StopFailed,
    Timeout,
    OperationFailed,
    Minimized,
}
