using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The tracker settings file handed to clients; stored in the global settings under
/// "deploymentFile".
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto Server { get; set; }

    public string _override { get; set; }
}

public class ClientSettingsServerDto
{
    public string Url { get; set; }

    public string Password { get; set; }
}

public static class DeploymentFileExtensions
{
    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DeploymentFileDto>("deploymentFile");
}
