using System.Dynamic;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class TimelineTests(ServerFactory factory) : IClassFixture<ServerFactory>
{
    /// <summary>Stores a server tag timeline ("{owner}-server", tags a, b) and a tag timeline ("{owner}-tags", tags b, c).</summary>
    private void AddTimelines(int owner) => factory.Resolve<JsonStore>().Update<Timeline>(TimelineService.StoreName, a => a.AddRange(
        new Timeline { TimelineKey = owner + "-server", OwnerId = owner, SchemaName = ServerTagTimelineService.SchemaName, Tags = ["a", "b"] },
        new Timeline { TimelineKey = owner + "-tags", OwnerId = owner, SchemaName = ChangeLogSchemas.Tag.Type.Name, Tags = ["b", "c"] }));

    private async Task<Exception> MergeAsync(string sourceKey, params Operation[] operations)
    {
        // A fresh user on every call, so granted operations never carry over between tests that
        // share the fixture.
        var user = await factory.AddUserAsync(Guid.NewGuid().ToString("N") + "@example.com", "pass", operations);
        using (factory.RunAs(user))
            return await Record.ExceptionAsync(() => factory.Resolve<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync(sourceKey, default));
    }

    private Task<Timeline> GetAsync(string key) => factory.Resolve<ITimelineService>().GetTimelineAsync(key);

    [Fact]
    public async Task MergeImportsTheTagsIntoTheServerTagTimelineAndDeletesTheSource()
    {
        // Each test uses its own owner id so that its timelines stay apart in the shared store.
        AddTimelines(101);
        Assert.Null(await MergeAsync("101-tags", Operation.EditTimelines));
        // Tags are merged without duplicates: a, b plus b, c gives a, b, c.
        Assert.Equal(["a", "b", "c"], (await GetAsync("101-server")).Tags);
        Assert.Null(await GetAsync("101-tags"));
    }

    [Fact]
    public async Task MergeOfAMissingTimelineIsNotFound() =>
        Assert.IsType<NotFoundException>(await MergeAsync("missing", Operation.EditTimelines));

    [Fact]
    public async Task TheServerTagTimelineIsNotMergedIntoItself()
    {
        AddTimelines(102);
        // Merging the server tag timeline into itself is a validation error and leaves it in
        // place.
        Assert.IsType<OperationValidationException>(await MergeAsync("102-server", Operation.EditTimelines));
        Assert.NotNull(await GetAsync("102-server"));
    }

    [Fact]
    public async Task MergeNeedsEditTimelines()
    {
        AddTimelines(103);
        // With no operations the merge is not authorized and the source timeline is kept.
        Assert.IsType<OperationNotAuthorizedException>(await MergeAsync("103-tags"));
        Assert.NotNull(await GetAsync("103-tags"));
    }

    [Fact]
    public async Task ATimelineLockWaitsUpToItsTimeout()
    {
        var locks = factory.Resolve<TimelineLockService>();
        using (await locks.LockTimelineForUpdateAsync("k", TimeSpan.FromSeconds(1), default))
            await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("k", TimeSpan.FromMilliseconds(50), default));
        (await locks.LockTimelineForUpdateAsync("k", TimeSpan.FromSeconds(1), default)).Dispose();
    }

    [Fact]
    public void AGroupTakesItsNameFromTheTextData()
    {
        var group = new GroupResource { TextData = "<TagGroupTextData><Name>n</Name><RelatedActivityId>7</RelatedActivityId></TagGroupTextData>", DisplayName = "d", Color = "red", FolderId = "f" };
        // Name and related activity id come from the XML text data, not DisplayName, and the id is
        // read as an int. Folder "f" is mapped through the change to 3.
        var values = LegacyEntityValueFactory.CreateGroup(group, new() { ["f"] = new Change(3) });
        Assert.Equal(new Dictionary<string, object> { ["name"] = "n", ["relatedActivityId"] = 7, ["color"] = "red", ["skipColor"] = false, ["folderId"] = 3 }, values);
    }

    [Fact]
    public void AnActivityKeepsItsNotes()
    {
        var start = new DateTime(2024, 1, 1);
        var activity = new ActivityResource { StartTime = start, EndTime = start.AddHours(1), TextData = "<TagActivityTextData><Notes>hi</Notes></TagActivityTextData>", DisplayName = "d", GroupId = "g", IsActive = true };
        // Notes come from the text data, and with no Name there the name is DisplayName. Group "g"
        // maps to 5.
        var values = LegacyEntityValueFactory.CreateActivity(activity, true, new() { ["g"] = new Change(5) }, new());
        Assert.Equal(new Dictionary<string, object> { ["notes"] = "hi", ["name"] = "d", ["groupId"] = 5, ["isActive"] = true, ["timeInterval"] = new ActivityTimeInterval(start, start.AddHours(1)) }, values);
    }

    [Fact]
    public void AnActivityEndingBeforeItStartsIsSkipped() =>
        Assert.Null(LegacyEntityValueFactory.CreateActivity(new ActivityResource { StartTime = new DateTime(2024, 1, 2), EndTime = new DateTime(2024, 1, 1) }, true, new(), new()));

    [Fact]
    public void TagTextDataRoundTrips()
    {
        IDictionary<string, object> other = new ExpandoObject();
        other["color"] = "red";
        var textData = LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", 7, "hi", (ExpandoObject)other);
        // Elements are written as Color, RelatedActivityId, Notes. They are PascalCase in XML and
        // camelCase when read back, with the id read back as a number.
        Assert.Equal("<TagActivityTextData><Color>red</Color><RelatedActivityId>7</RelatedActivityId><Notes>hi</Notes></TagActivityTextData>", textData);
        Assert.Equal([new("color", "red"), new("relatedActivityId", 7), new("notes", "hi")], LegacyEntityTextDataHelper.GetValuesFromTextData(textData));
    }

    [Fact]
    public void AnUnknownSchemaGivesNoTextData() =>
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromActivity("Unknown", "Activity", 7, "hi", null));

    [Fact]
    public void TextDataSkipsTheBomAndEmptyValues()
    {
        // A leading BOM is ignored and empty elements are dropped. IsOvernightActivity is not
        // returned either.
        Assert.Equal([new("name", "n")], LegacyEntityTextDataHelper.GetValuesFromTextData("\uFEFF<X><Name>n</Name><Color/><IsOvernightActivity>true</IsOvernightActivity></X>"));
        // An empty string gives an empty list, not an error.
        Assert.Empty(LegacyEntityTextDataHelper.GetValuesFromTextData(""));
    }
}
