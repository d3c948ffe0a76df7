namespace Oblatix.ManicTime.Server.Resources;

public class ActivityResource
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string TextData { get; set; }
    public string DisplayName { get; set; }
    public string GroupId { get; set; }
    public string GroupListId { get; set; }
    public bool IsActive { get; set; }
}
