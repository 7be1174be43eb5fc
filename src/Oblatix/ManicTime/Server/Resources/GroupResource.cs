namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// Legacy timeline group; <see cref="FolderId"/> is the legacy ID of its folder.
/// </summary>
public class GroupResource
{
    public string? DisplayName { get; set; }
    public string? Color { get; set; }
    public bool? SkipColor { get; set; }
    public string? Icon16 { get; set; }
    public string? Icon32 { get; set; }
    public string? FolderId { get; set; }
    public string? DisplayKey { get; set; }
    public string? TextData { get; set; }
}
