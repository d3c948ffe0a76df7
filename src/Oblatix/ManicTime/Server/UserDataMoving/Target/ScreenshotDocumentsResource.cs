/*
 * Holds the data that identifies one screenshot's documents: user, environment, capture time and
 * sequence.
 */
using System;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
    public string? OpenIdConnectUserId { get; set; }
    public string? EnvironmentId { get; set; }
    public DateTimeOffset ScreenshotTime { get; set; }
    public long Sequence { get; set; }

    /// <summary>
    /// Copies all four arguments into a new instance without validation, so null IDs are stored as
    /// given.
    /// </summary>
    public static ScreenshotDocumentsResource Create(string? openIdConnectUserId, string? environmentId,
        DateTimeOffset screenshotTime,
        long sequence)
    {
        return new ScreenshotDocumentsResource { OpenIdConnectUserId = openIdConnectUserId, EnvironmentId = environmentId, ScreenshotTime = screenshotTime, Sequence = sequence };
    }
}
