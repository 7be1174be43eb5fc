using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Timelines;

public class TagImportService
{
    private readonly TimelineService _timelineService;

    public TagImportService(TimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    /// <summary>
    /// Adds the source's tags that the target does not hold yet to the target.
    /// </summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken)
    {
        var current = await _timelineService.GetTimelineAsync(target.TimelineKey, cancellationToken).ConfigureAwait(false) ?? target;
        await _timelineService.SaveAsync(current with { Tags = current.Tags.Union(source.Tags).ToArray() }, cancellationToken).ConfigureAwait(false);
    }
}
