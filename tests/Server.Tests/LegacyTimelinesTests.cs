using System.Dynamic;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Server.Tests;

public class LegacyTimelinesTests
{
    /// <summary>
    /// Key-to-value lookup: folder "f" becomes 7, group "g" becomes 8, and group list "l" becomes
    /// 9.
    /// </summary>
    private static readonly Dictionary<string, Change> Changes = new() { ["f"] = new(7), ["g"] = new(8), ["l"] = new(9) };

    [Fact]
    public void Factory_TurnsFolderAndGroupListIntoValues_WithoutNulls()
    {
        // Only set properties appear, and no key holds null.
        Assert.Equal(new EntityValues { ["name"] = "F", ["key"] = "k" },
            LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "F", DisplayKey = "k" }));
        // GroupIds "g" and "l" become 8 and 9 through Changes.
        Assert.Equal(new EntityValues { ["color"] = "c", ["groupIds"] = new[] { 8, 9 } },
            LegacyEntityValueFactory.CreateGroupList(new GroupListResource { Color = "c", GroupIds = ["g", "l"] }, Changes));
    }

    /// <summary>
    /// Without text data the display name is used. A Name inside the text data takes precedence.
    /// </summary>
    [Theory]
    [InlineData(null, "Display")]
    [InlineData("<ApplicationGroupTextData><Name>Own</Name><IsOvernightActivity>true</IsOvernightActivity><Icon /></ApplicationGroupTextData>", "Own")]
    public void Factory_TurnsGroupIntoValues_PreferringTheNameInItsTextData(string? textData, string name)
    {
        var group = new GroupResource { DisplayName = "Display", Color = "red", FolderId = "f", TextData = textData };

        // folderId 7 comes from "f".
        Assert.Equal(new EntityValues { ["name"] = name, ["color"] = "red", ["skipColor"] = false, ["folderId"] = 7 },
            LegacyEntityValueFactory.CreateGroup(group, Changes));
    }

    [Fact]
    public void Factory_TurnsActivityIntoValues_AndSkipsOneEndingBeforeItStarts()
    {
        var start = DateTimeOffset.UnixEpoch;
        var activity = new ActivityResource
        {
            DisplayName = "A", StartTime = start, EndTime = start.AddHours(1), GroupId = "g", GroupListId = "l",
            TextData = "<ApplicationActivityTextData><Notes>n</Notes><RelatedActivityId>3</RelatedActivityId></ApplicationActivityTextData>"
        };

        // relatedActivityId is parsed from the text into the int 3. The interval spans exactly one
        // hour.
        Assert.Equal(new EntityValues
        {
            ["notes"] = "n", ["relatedActivityId"] = 3, ["name"] = "A", ["groupId"] = 8, ["groupListId"] = 9, ["isActive"] = false,
            ["timeInterval"] = new ActivityTimeInterval(start, start.AddHours(1))
        }, LegacyEntityValueFactory.CreateActivity(activity, true, Changes, Changes));
        // One tick before the start makes the interval negative, so no values are produced.
        activity.EndTime = start.AddTicks(-1);
        Assert.Null(LegacyEntityValueFactory.CreateActivity(activity, true, Changes, Changes));
    }

    [Fact]
    public void TextData_RoundTrips_DroppingALeadingBom_AndAnUnknownSchemaGivesNull()
    {
        var other = new ExpandoObject();
        ((IDictionary<string, object>)other)["project"] = "P";

        var textData = LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", 5, "n", other);

        Assert.StartsWith("<TagActivityTextData>", textData);
        // Values come back in this order, and the leading BOM is ignored.
        Assert.Equal([new("project", "P"), new("relatedActivityId", 5), new("notes", "n")],
            LegacyEntityTextDataHelper.GetValuesFromTextData("\uFEFF" + textData));
        // An unknown schema name gives null instead of throwing.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromActivity("Unknown", "Activity", 5, "n", other));
    }
}
