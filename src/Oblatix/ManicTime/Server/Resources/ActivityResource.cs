namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// Legacy timeline activity; <see cref="GroupId"/> and <see cref="GroupListId"/> are legacy IDs.
/// </summary>
public class ActivityResource
{
    public string? DisplayName { get; set; }
    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    public string? GroupId { get; set; }
    public string? GroupListId { get; set; }
    public bool? IsActive { get; set; }
    public string? TextData { get; set; }
}
