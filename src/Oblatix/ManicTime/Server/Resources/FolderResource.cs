namespace Oblatix.ManicTime.Server.Resources;

public class FolderResource
{
    public string DisplayName { get; set; }
    public string Color { get; set; }
    public string DisplayKey { get; set; }
}
