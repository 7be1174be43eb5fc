/*
 * Stores timelines as documents in the "timelines" collection keyed by TimelineKey, and offers
 * reading all timelines, reading one and deleting one through ITimelineService. Deletion writes
 * the key and the reason to the application log before removing the document.
 */
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// One tag activity of a timeline: its tag combination over a time range.
/// </summary>
public record TagActivity(string TagCombination, DateTime StartTime, DateTime EndTime);

/// <summary>
/// A timeline of a user; one sent by a device names the device, the server's own have none.
/// </summary>
public record Timeline
{
    /// <summary>
    /// Serves as the document id through GetId.
    /// </summary>
    public string TimelineKey { get; init; } = "";
    public int OwnerId { get; init; }
    public int CreatedByUserId { get; init; }
    /// <summary>
    /// Defaults to the tag schema, so a timeline built without a schema counts as a tag timeline.
    /// </summary>
    public ChangeLogSchema Schema { get; init; } = ChangeLogSchemas.Tag;
    public string? DeviceDisplayName { get; init; }
    public TagActivity[] Tags { get; init; } = [];

    /// <summary>
    /// Gives the empty string for the server's own timelines, which carry no device name.
    /// </summary>
    public string GetDeviceDisplayName() => DeviceDisplayName ?? "";
}

public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, string? deletedBy = null, CancellationToken cancellationToken = default);
}

public class TimelineService : DocumentCollection<Timeline>, ITimelineService
{
    public TimelineService(DocumentDatabase database) : base(database, "timelines")
    {
    }

    protected override string GetId(Timeline document) => document.TimelineKey;

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => GetAllAsync(cancellationToken);

    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) => GetAsync(timelineKey, cancellationToken);

    public Task DeleteTimelineAsync(string timelineKey, string reason, string? deletedBy = null, CancellationToken cancellationToken = default)
    {
        // The log line is written before the delete, so it appears even when the delete then
        // fails.
        ApplicationLog.WriteInfo($"Deleting timeline {timelineKey}: {reason}");
        return DeleteAsync(timelineKey, cancellationToken);
    }
}
