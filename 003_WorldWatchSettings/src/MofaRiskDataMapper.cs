using WorldWatch.Data;

namespace WorldWatch.Settings;

public static class MofaRiskDataMapper
{
    /// <summary>
    /// Null when the snapshot holds no country, so the caller falls back to sample data.
    /// </summary>
    public static MofaRiskData? FromSnapshot(DangerCountrySnapshot? snapshot) => throw new NotImplementedException();
}
