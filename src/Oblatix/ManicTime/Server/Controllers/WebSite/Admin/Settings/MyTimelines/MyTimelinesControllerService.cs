/*
 * Merges one timeline into its owner's server tag timeline and then deletes the source, after
 * checking EditTimelines. The source is looked up first because its owner decides which server tag
 * timeline is the target. A missing source, a missing target, or a source equal to the target each
 * throw before anything is changed. Each timeline is locked for update only while it is written:
 * the target during the import, then the source during deletion.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using JetBrains.Annotations;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    [UsedImplicitly]
    public class MyTimelinesControllerService
    {
        private readonly ITimelineService _timelineService;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly TagImportService _tagImportService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public MyTimelinesControllerService(
            ITimelineService timelineService,
            ServerTagTimelineService serverTagTimelineService,
            TagImportService tagImportService,
            TimelineLockService timelineLockService,
            IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _timelineService = timelineService;
            _serverTagTimelineService = serverTagTimelineService;
            _tagImportService = tagImportService;
            _timelineLockService = timelineLockService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

            var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);
            if (sourceTimeline == null)
            {
                throw new NotFoundException("Timeline " + sourceTimelineKey + " not found!");
            }

            var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
            if (serverTagTimeline == null)
            {
                throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
            }

            // Merging a timeline into itself would import its tags and then delete it, so this
            // case is rejected.
            if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
            {
                throw new OperationValidationException("Cannot merge same timeline!");
            }

            // Each lock waits up to 10 seconds. The target lock is released before the source is
            // locked, so the two locks are never held at the same time.
            using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.TimelineState, cancellationToken).ConfigureAwait(false);
            }

            // Deletion runs only after the import has completed without throwing. If the import
            // fails, the source timeline is kept.
            using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            {
                await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
