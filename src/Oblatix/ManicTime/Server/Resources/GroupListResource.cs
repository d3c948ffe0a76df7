namespace Oblatix.ManicTime.Server.Resources;

public class GroupListResource
{
    public string Color { get; set; }
    /// <summary>
    /// Null until set.
    /// </summary>
    public IEnumerable<string> GroupIds { get; set; }
}
