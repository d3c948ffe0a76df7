using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Oblatix.ManicTime.Server.Mailing.EmailReport;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

/// <summary>
/// Two users (ann may edit email reports, bob may not) and two reports in the global settings.
/// </summary>
public class EmailReportFactory : ServerFactory, IAsyncLifetime
{
    /// <summary>
    /// Runs once for the fixture, so every test in the class shares these users and reports.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Only ann holds the operation that the mailing requests need.
        var ann = await AddUserAsync("ann@example.com", "Ann-Pass-1", Operation.EditEmailReportsSettings);
        var bob = await AddUserAsync("bob@example.com", "Bob-Pass-1");
        using var updater = await Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default);
        updater.Set("mailing.enabled", true);
        // r2 puts id 99, which belongs to no user, between real users, so the summary has to skip
        // unknown ids.
        updater.Set("emailReports", new[] { new EmailReport("r1", "Daily", [ann.UserId]), new EmailReport("r2", "Weekly", [bob.UserId, 99, ann.UserId]) });
        await updater.CommitAsync(default);
    }

    Task IAsyncLifetime.DisposeAsync() => Task.CompletedTask;
}

public class EmailReportTests(EmailReportFactory factory) : IClassFixture<EmailReportFactory>
{
    private static async Task<JsonNode> PostAsync(HttpClient client, string requestName, object request)
    {
        // UI requests are posted to /ui/ followed by the request type name.
        var response = await client.PostAsJsonAsync("/ui/" + requestName, request);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task GetMailingSettingsGivesTheReportsAndThePickerData()
    {
        // An empty object, because this request has no fields.
        var json = await PostAsync(factory.CreateClient("ann@example.com", "Ann-Pass-1"), "GetMailingSettingsRequest", new { });

        Assert.True(json["mailingEnabled"]!.GetValue<bool>());
        // Recipients are given as e-mail addresses, not user ids.
        Assert.Equal("""{"id":"r1","name":"Daily","recipients":["ann@example.com"],"recipientsDisplay":"ann@example.com"}""",
            json["mailReports"]![0]!.ToJsonString());
        // bob is named first, 99 has no user and is skipped, and ann is the one other recipient.
        Assert.Equal("bob@example.com and 1 other recipients", json["mailReports"]![1]!["recipientsDisplay"]!.GetValue<string>());
        // The picker lists every user in this order, with the admin first.
        Assert.Equal([ServerFactory.AdminName, "ann@example.com", "bob@example.com"],
            json["userPickerData"]!["users"]!.AsArray().Select(a => a!["email"]!.GetValue<string>()));
        // This fixture creates no teams.
        Assert.Empty(json["userPickerData"]!["teams"]!.AsArray());
    }

    [Fact]
    public async Task GetMailReportGivesTheReportWithTheIdOrNull()
    {
        var client = factory.CreateAdminClient();
        foreach (var id in new[] { "r1", "r2" })
            Assert.Equal(id, (await PostAsync(client, "GetMailReportRequest", new { mailReportId = id }))["emailReport"]!["id"]!.GetValue<string>());
        // An unknown id gives a null report, not an error status.
        Assert.Equal("""{"emailReport":null}""", (await PostAsync(client, "GetMailReportRequest", new { mailReportId = "r3" })).ToJsonString());
    }

    [Fact]
    public async Task AnonymousCallerIsRefused()
    {
        var response = await factory.CreateClient().PostAsJsonAsync("/ui/GetMailReportRequest", new { mailReportId = "r1" });
        // No credentials gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task UserWithoutTheOperationIsForbidden()
    {
        var response = await factory.CreateClient("bob@example.com", "Bob-Pass-1").PostAsJsonAsync("/ui/GetMailingSettingsRequest", new { });
        // A user who is signed in but lacks the operation gets 403, not 401.
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Fact]
    public async Task UnknownRequestIsNotFound()
    {
        var response = await factory.CreateAdminClient().PostAsJsonAsync("/ui/NoSuchRequest", new { });
        // An unknown request name gives 404.
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Theory]
    [InlineData(new[] { 1 }, "a@x.org")]
    [InlineData(new[] { 1, 5, 2, 3 }, "a@x.org and 2 other recipients")]
    [InlineData(new[] { 5 }, null)]
    public void RecipientsSummaryNamesTheFirstRecipientAndCountsTheOthers(int[] recipients, string? expected)
    {
        var emails = new Dictionary<int, string> { [1] = "a@x.org", [2] = "b@x.org", [3] = "c@x.org" };
        // The template's {recipient} and {noOfOtherRecipients} are filled in.
        var model = EmailReportModel.FromEmailReport(new EmailReport("r", "R", recipients), emails, "{recipient} and {noOfOtherRecipients} other recipients");
        Assert.Equal(expected, model?.RecipientsDisplay);
    }
}
