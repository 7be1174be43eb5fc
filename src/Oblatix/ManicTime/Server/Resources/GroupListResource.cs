namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// Legacy timeline group list; <see cref="GroupIds"/> are the legacy IDs of its groups.
/// </summary>
public class GroupListResource
{
    public string? Color { get; set; }
    public string[] GroupIds { get; set; } = [];
}
