using System.Dynamic;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Server.Tests;

public class LegacyTimelinesTests
{
    private static readonly Dictionary<string, Change> Groups = new() { ["g1"] = new(11) };
    private static readonly DateTimeOffset Start = new(2024, 5, 1, 8, 0, 0, TimeSpan.Zero);

    [Fact]
    public void TextDataIsReadPastBomWithNumericRelatedIdAndCamelCaseNames()
    {
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(
            "\uFEFF<R><RelatedActivityId>42</RelatedActivityId><Notes>n</Notes><Empty /><IsOvernightActivity>true</IsOvernightActivity></R>").ToArray();

        Assert.Equal([new("relatedActivityId", 42), new("notes", "n")], values);
        Assert.Empty(LegacyEntityTextDataHelper.GetValuesFromTextData(null));
    }

    [Fact]
    public void TextDataIsWrittenPascalCasedUnderSchemaRootAndReadsBack()
    {
        var schema = ChangeLogSchemas.Application.Type.Name;
        dynamic other = new ExpandoObject();
        other.billable = "yes";

        string? text = LegacyEntityTextDataHelper.GetTextDataFromActivity(schema, "Activity", 7, "n", other);

        Assert.Equal("<ApplicationActivityTextData><Billable>yes</Billable><RelatedActivityId>7</RelatedActivityId><Notes>n</Notes></ApplicationActivityTextData>", text);
        Assert.Equal([new("billable", "yes"), new("relatedActivityId", 7), new("notes", "n")], LegacyEntityTextDataHelper.GetValuesFromTextData(text));
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromActivity("Unknown", "Activity", 7, "n", null));
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup(schema, "Group", new ExpandoObject()));
    }

    [Fact]
    public void ActivityWithoutValidIntervalGivesNull()
    {
        Assert.Null(LegacyEntityValueFactory.CreateActivity(new() { StartTime = Start }, true, Groups, []));
        Assert.Null(LegacyEntityValueFactory.CreateActivity(new() { StartTime = Start, EndTime = Start.AddMinutes(-1) }, true, Groups, []));
    }

    [Fact]
    public void ActivityValuesMapLegacyIdsAndDropNulls()
    {
        var values = LegacyEntityValueFactory.CreateActivity(new()
        {
            DisplayName = "a", StartTime = Start, EndTime = Start.AddHours(1), GroupId = "g1",
            TextData = "<X><RelatedActivityId>3</RelatedActivityId></X>"
        }, false, Groups, [])!;

        Assert.Equal(["relatedActivityId", "groupId", "timeInterval"], values.Keys);
        Assert.Equal(11, values["groupId"]);
        var interval = Assert.IsType<ActivityTimeInterval>(values["timeInterval"]);
        Assert.Equal(Start.AddHours(1), interval.End);
    }

    [Fact]
    public void GroupPrefersTextDataNameAndFolderWithoutValuesIsNull()
    {
        var folders = new Dictionary<string, Change> { ["f1"] = new(5) };
        var group = LegacyEntityValueFactory.CreateGroup(new()
        {
            DisplayName = "shown", TextData = "<X><Name>stored</Name></X>", FolderId = "f1", SkipColor = true
        }, folders)!;

        Assert.Equal(new Dictionary<string, object> { ["name"] = "stored", ["skipColor"] = true, ["folderId"] = 5 }, group);
        Assert.Equal("shown", LegacyEntityValueFactory.CreateGroup(new() { DisplayName = "shown" }, folders)!["name"]);
        Assert.Null(LegacyEntityValueFactory.CreateFolder(new FolderResource()));
        Assert.Equal([11], (int[])LegacyEntityValueFactory.CreateGroupList(new() { GroupIds = ["g1"] }, Groups)!["groupIds"]);
    }
}
