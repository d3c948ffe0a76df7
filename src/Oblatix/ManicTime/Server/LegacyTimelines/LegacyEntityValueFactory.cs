/*
 * Builds change-log entity values for legacy folders, groups, group lists and activities. Each
 * method collects key/value pairs from the resource and passes them to
 * EntityValues.CreateNonNullValues. Legacy ids of related folders, groups and group lists are
 * translated into entity ids through the supplied dictionaries of changes. Group and activity
 * pairs start from the values parsed out of their XML text data. The dictionaries must already
 * hold every referenced id, so referenced entities have to be converted before the ones that point
 * at them.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.LegacyTimelines
{
    public static class LegacyEntityValueFactory
    {
        public static EntityValues CreateFolder(FolderResource folder)
        {
            return EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("name", folder.DisplayName),
                new KeyValuePair<string, object>("color", folder.Color),
                new KeyValuePair<string, object>("key", folder.DisplayKey)
            );
        }

        public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
        {
            // ToArray parses the XML once, so the All check and the later appends do not run the
            // parsing iterator again.
            IEnumerable<KeyValuePair<string, object>> jsonValues = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
            // DisplayName is added only when no non-null "name" pair came from text data. For
            // example, text data with a Name of Work keeps Work and ignores DisplayName.
            if (jsonValues.All(a => a.Key != "name" || a.Value == null))
            {
                jsonValues = jsonValues.Append(new KeyValuePair<string, object>("name", group.DisplayName));
            }

            // These pairs follow the text-data pairs, so a key present in both appears twice in
            // the sequence. A FolderId that is missing from folders throws KeyNotFoundException.
            return EntityValues.CreateNonNullValues
            (
                jsonValues
                    .Append(new KeyValuePair<string, object>("color", group.Color))
                    .Append(new KeyValuePair<string, object>("skipColor", group.SkipColor))
                    .Append(new KeyValuePair<string, object>("icon16", group.Icon16))
                    .Append(new KeyValuePair<string, object>("icon32", group.Icon32))
                    .Append(new KeyValuePair<string, object>("folderId", group.FolderId != null ? folders[group.FolderId].EntityId : null))
                    .Append(new KeyValuePair<string, object>("key", group.DisplayKey))
                    .ToArray()
            );
        }

        public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
        {
            // Every id in GroupIds must be a key in groups, otherwise the indexer throws
            // KeyNotFoundException.
            return EntityValues.CreateNonNullValues
            (
                new KeyValuePair<string, object>("color", groupList.Color),
                new KeyValuePair<string, object>("groupIds", groupList.GroupIds.Select(a => groups[a].EntityId).ToArray())
            );
        }

        public static EntityValues CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
        {
            var period = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
            // When CreateValidOrNull rejects the start and end times, no values are built and
            // callers receive null.
            if (period == null)
            {
                return null;
            }

            // The name is passed as null unless setName is true. Group and group list ids are
            // looked up the same way as the folder id in CreateGroup, and the period supplies its
            // own field pair.
            return EntityValues
                .CreateNonNullValues
                (
                    LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
                        .Append(new KeyValuePair<string, object>("name", setName ? activity.DisplayName : null))
                        .Append(new KeyValuePair<string, object>("groupId", activity.GroupId != null ? groups[activity.GroupId].EntityId : null))
                        .Append(new KeyValuePair<string, object>("groupListId", activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : null))
                        .Append(new KeyValuePair<string, object>("isActive", activity.IsActive))
                        .Append(period.CreateFieldValue())
                        .ToArray()
                );
        }
    }
}
