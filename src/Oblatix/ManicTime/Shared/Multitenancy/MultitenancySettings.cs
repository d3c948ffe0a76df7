using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

public class MultitenancySettings(GlobalAppSettings settings) : IMultitenancySettings
{
    /// <summary>
    /// Takes a snapshot on every read instead of keeping the value.
    /// </summary>
    public bool Enabled => settings.GetSnapshot().MultitenancyEnabled();
}
