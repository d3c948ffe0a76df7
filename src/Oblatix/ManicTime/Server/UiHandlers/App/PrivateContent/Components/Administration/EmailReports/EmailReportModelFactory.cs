/*
 * Converts stored email report definitions into UI models for the administration pages.
 * CreateModelsAsync loads every user once and builds a user-id-to-email lookup. It then fetches
 * the translated template for the recipients summary and maps each report through
 * EmailReportModel.FromEmailReport, using that shared lookup and template.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Mailing.EmailReport;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

public class EmailReportModelFactory
{
    private readonly IUserDatabase _userDatabase;
    private readonly TranslationCache _translationCache;

    public EmailReportModelFactory(IUserDatabase userDatabase, TranslationCache translationCache)
    {
        _userDatabase = userDatabase;
        _translationCache = translationCache;
    }

    public async Task<EmailReportModel[]> CreateModelsAsync(IEnumerable<EmailReport> mailReports, CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken);
        // ToDictionary throws an ArgumentException if two users share a UserId, so user ids must
        // be unique here.
        var userEmailsById = users.ToDictionary(a => a.UserId, a => a.Email);
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
        // A missing or null translation entry falls back to this English template with its two
        // placeholders.
        var recipientsDisplayTranslation = translation.Mapper.GetValueOrDefault("administration.emailReports.recipientsDisplay") ?? "{recipient} and {noOfOtherRecipients} other recipients";
        return mailReports
            .Select(a => EmailReportModel.FromEmailReport(a, userEmailsById, recipientsDisplayTranslation))
            .WhereNotNull()
            .ToArray();
    }
}
