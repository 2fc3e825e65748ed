/*
 * Availability states for exchange-rate data; Unknown is zero, the default value.
 */
namespace WorldWatch.Data;

public enum ExchangeRateAvailability
{
    Unknown = 0,
    Available = 1,
    Unavailable = 2,
    Stale = 3
}
