using System;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server;

internal static class LicensingValidator
{
    /// <summary>Accepts no section and a blank value; throws for a value LicenseKey.Parse cannot read.</summary>
    public static void Validate(ClientSettingsLicensingDto licensing)
    {
        try
        {
            LicenseKey.Parse(licensing?.License);
        }
        catch (IndexOutOfRangeException e)
        {
            throw new ArgumentException($"Licence value '{licensing.License}' is neither \"none\" nor name|key.", nameof(licensing), e);
        }
    }
}
