using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

/// <summary>
/// Helper class for creating new change log entity values from legacy ones.
/// </summary>
public static class LegacyEntityValueFactory
{
    /// <summary>
    /// Gets folder entity values for create or update based on the given folder resource.
    /// </summary>
    /// <param name="folder">Legacy folder resource.</param>
    public static EntityValues? CreateFolder(FolderResource folder)
    {
        return EntityValues.CreateNonNullValues(
            new("name", folder.DisplayName),
            new("color", folder.Color),
            new("key", folder.DisplayKey)
        );
    }

    /// <summary>
    /// Gets group entity values for create or update based on the given group resource and folders per ID cache.
    /// </summary>
    /// <param name="group">Legacy group resource.</param>
    /// <param name="folders">Folders per ID cache.</param>
    public static EntityValues? CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        // Materialized so the text data is parsed once, even though All and the appends below each
        // enumerate it.
        IEnumerable<KeyValuePair<string, object?>> values = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
        // A non-null name from the text data wins; the display name is only a fallback.
        if (values.All(a => a.Key != "name" || a.Value == null))
        {
            values = values.Append(new("name", group.DisplayName));
        }

        values = values
            .Append(new("color", group.Color))
            .Append(new("skipColor", group.SkipColor))
            .Append(new("icon16", group.Icon16))
            .Append(new("icon32", group.Icon32))
            .Append(new("folderId", group.FolderId != null ? folders[group.FolderId].EntityId : null))
            .Append(new("key", group.DisplayKey));

        return EntityValues.CreateNonNullValues(values.ToArray());
    }

    /// <summary>
    /// Gets group list entity values for create or update based on the given group list resource and groups per ID cache.
    /// </summary>
    /// <param name="groupList">Legacy group list resource.</param>
    /// <param name="groups">Groups per ID cache.</param>
    public static EntityValues? CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
    {
        return EntityValues.CreateNonNullValues(
            new("color", groupList.Color),
            new("groupIds", groupList.GroupIds.Select(a => groups[a].EntityId).ToArray())
        );
    }

    /// <summary>
    /// Gets activity entity values for create or update based on the given activity resource, and groups  and group lists per ID cache.
    /// Optionally considers the activity name.
    /// </summary>
    /// <param name="activity">Legacy activity resource.</param>
    /// <param name="setName">When <c>true</c>, includes the activity name; otherwise, does not include the activity name.</param>
    /// <param name="groups">Groups per ID cache.</param>
    /// <param name="groupLists">Group lists per ID cache.</param>
    public static EntityValues? CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
    {
        var interval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        // The interval is checked first, so a skipped activity never needs its group or group list
        // to be in the caches.
        if (interval == null)
        {
            // Interval for the activity is required, when it is not specified, activity is skipped
            return null;
        }

        // Nothing is parsed or looked up until ToArray runs below.
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
            .Append(new("name", setName ? activity.DisplayName : null))
            .Append(new("groupId", activity.GroupId != null ? groups[activity.GroupId].EntityId : null))
            .Append(new("groupListId", activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : null))
            .Append(new("isActive", activity.IsActive))
            .Append(interval.CreateFieldValue());

        return EntityValues.CreateNonNullValues(values.ToArray());
    }
}
