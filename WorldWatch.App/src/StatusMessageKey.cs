/*
 * Names status messages for save, start and stop operations and their outcomes.
 */
namespace WorldWatch.App;

/// <summary>
/// Keys for search-bar status strings.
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
