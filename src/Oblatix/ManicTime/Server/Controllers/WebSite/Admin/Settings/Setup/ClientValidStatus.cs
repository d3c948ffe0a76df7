using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>
/// Written as member names, so renaming a member changes the JSON.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ClientValidStatus
{
    Valid,
    MissingLicense,
    Invalid,
}
