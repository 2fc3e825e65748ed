/*
 * Supplies the current local time, with its UTC offset, as the clock.
 */
namespace WorldWatch.Data;

public sealed class LocalClockProvider : IClockProvider
{
    public DateTimeOffset GetNow() => DateTimeOffset.Now;
}
