/*
 * Builds an error message for a failed timeline operation, adding the timeline's owner name,
 * device name and schema type when they can be looked up. If the lookup finds no timeline or
 * throws, the message falls back to the bare timeline key. Lookup errors are logged and swallowed
 * here, so they do not replace the error being reported.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
	public class ErrorHelper
	{
		private readonly ITimelineService _timelineService;
		private readonly IUserDatabase _userDatabase;

		public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
		{
			_timelineService = timelineService;
			_userDatabase = userDatabase;
		}

		public async Task<string?> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
		{
			var timelineInfo = await GetTimelineInfoAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			if (timelineInfo == null)
			{
				// The exception is interpolated through its ToString, so the message text and
				// stack trace both follow the prefix.
				return $"Error on timeline {timelineKey}. {ex}";
			}

			return $"Error on timeline {timelineInfo.Item1}, {timelineInfo.Item2}, {timelineInfo.Item3}, {timelineInfo.Item4}. {ex}";
		}

		private async Task<Tuple<string, string, string, string>?> GetTimelineInfoAsync(string timelineKey, CancellationToken cancellationToken)
		{
			try
			{
				var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
				if (timeline == null)
				{
					return null;
				}

				// SingleOrDefault throws if more than one user comes back for the owner id, and
				// the catch below turns that into a null result. No user gives an empty display
				// name instead.
				var user = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false)).SingleOrDefault();
				return Tuple.Create(timelineKey, user?.DisplayName ?? "", timeline.GetDeviceDisplayName(), timeline.Schema.Type.Name);
			}
			catch (Exception e)
			{
				// Because every exception is caught, a cancelled token here also leads to the
				// key-only message rather than a thrown cancellation.
				ApplicationLog.WriteError(e);
				return null;
			}
		}
	}
}
