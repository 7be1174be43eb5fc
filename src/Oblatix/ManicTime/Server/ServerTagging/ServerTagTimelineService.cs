using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerTagTimelineService
{
    private readonly ITimelineService _timelineService;

    public ServerTagTimelineService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    /// <summary>
    /// The owner's tag timeline that the server keeps itself, the one that no device sent.
    /// </summary>
    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
    {
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        return timelines.FirstOrDefault(a => a.OwnerId == ownerId && a.Schema == ChangeLogSchemas.Tag && a.DeviceDisplayName == null);
    }
}
