using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsDto
{
    [JsonPropertyName(nameof(LicensingSettingsDto))]
    public ClientSettingsLicensingDto Licensing { get; set; }
}

public class ClientSettingsLicensingDto
{
    public string License { get; set; }
}

/// <summary>
/// Names the licensing section of the dynamic client settings.
/// </summary>
public static class LicensingSettingsDto;
