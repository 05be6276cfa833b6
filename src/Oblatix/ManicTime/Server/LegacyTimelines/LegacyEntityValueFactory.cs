/*
 * Builds EntityValues for legacy folders, groups, group lists and activities, passing each pair
 * array to CreateNonNullValues. Group and activity values start from pairs parsed out of their XML
 * text data. Folder, group and group list references are translated to entity ids through
 * dictionaries of Change records keyed by the legacy id.
 */
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder) =>
        EntityValues.CreateNonNullValues(new[]
        {
            new KeyValuePair<string, object>("name", folder.DisplayName),
            new KeyValuePair<string, object>("color", folder.Color),
            new KeyValuePair<string, object>("key", folder.DisplayKey)
        });

    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        // Materialized so the text data is parsed only once, rather than again by All and by the
        // final enumeration.
        IEnumerable<KeyValuePair<string, object>> values = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
        // A name from text data wins; DisplayName is added only when there is no name pair with a
        // non-null value.
        if (values.All(pair => pair.Key != "name" || pair.Value == null))
        {
            values = values.Append(new KeyValuePair<string, object>("name", group.DisplayName));
        }
        values = values
            .Append(new KeyValuePair<string, object>("color", group.Color))
            .Append(new KeyValuePair<string, object>("skipColor", group.SkipColor))
            .Append(new KeyValuePair<string, object>("icon16", group.Icon16))
            .Append(new KeyValuePair<string, object>("icon32", group.Icon32));
        // A FolderId missing from the dictionary throws KeyNotFoundException; a null FolderId
        // yields a null folderId value.
        int? folderId = group.FolderId != null ? folders[group.FolderId].EntityId : null;
        return EntityValues.CreateNonNullValues(values
            .Append(new KeyValuePair<string, object>("folderId", folderId!))
            .Append(new KeyValuePair<string, object>("key", group.DisplayKey))
            .ToArray());
    }

    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups) =>
        EntityValues.CreateNonNullValues(new[]
        {
            new KeyValuePair<string, object>("color", groupList.Color),
            new KeyValuePair<string, object>("groupIds", groupList.GroupIds.Select(groupId => groups[groupId].EntityId).ToArray())
        });

    public static EntityValues? CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
    {
        // Activities whose start and end do not form a valid interval produce null instead of
        // values.
        var interval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (interval == null)
        {
            return null;
        }
        int? groupId = activity.GroupId != null ? groups[activity.GroupId].EntityId : null;
        int? groupListId = activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : null;
        // Unlike CreateGroup, the text data name is not checked here. When setName is false, the
        // appended name pair carries null.
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
            .Append(new KeyValuePair<string, object>("name", (setName ? activity.DisplayName : null)!))
            .Append(new KeyValuePair<string, object>("groupId", groupId!))
            .Append(new KeyValuePair<string, object>("groupListId", groupListId!))
            .Append(new KeyValuePair<string, object>("isActive", activity.IsActive))
            .Append(interval.CreateFieldValue());
        return EntityValues.CreateNonNullValues(values.ToArray());
    }
}
