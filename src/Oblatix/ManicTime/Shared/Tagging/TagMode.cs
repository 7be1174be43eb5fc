namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>
    /// The tags the timeline holds now.
    /// </summary>
    TimelineState,
}
