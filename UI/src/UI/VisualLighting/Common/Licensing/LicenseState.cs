using System;
using System.Globalization;
using System.Text.RegularExpressions;
using VisualRevitAddin.Core.Visual.Licensing.LicensingModels;

namespace UI.VisualLighting.Common.Licensing;

/// <summary>
/// Represents the result of validating a license key against the license server.
/// Contains flags indicating activation status and license state.
/// </summary>
/// <param name="Info">Activation response details from the license server, or null if no data available.</param>
/// <param name="Kind">Parsed license kind (Invalid, Trial, or Full). Determines which properties are meaningful.</param>
/// <param name="IsTrialExpired">True if the trial period has ended.</param>
/// <param name="IsLicenseExpired">True if the permanent license has expired.</param>
/// <param name="IsSeatLimitExceeded">True if the license has reached its maximum concurrent seat limit.</param>
/// <param name="IsOffline">True if validation failed due to a network error (offline mode).</param>
/// <param name="ErrorMessage">Standard error summary for the result.</param>
/// <param name="HasResult">True if the validation has completed (either success or failure).</param>
public sealed record LicenseState
{
  public ActivationResponse? Info { get; init; }
  public LicenseKind Kind { get; init; }
  public bool IsTrialExpired { get; init; }
  public bool IsLicenseExpired { get; init; }
  public bool IsSeatLimitExceeded { get; init; }
  public bool IsOffline { get; init; }
  public string? ErrorMessage { get; init; }
  public bool HasResult { get; init; }

  /// <summary>
  /// A reached seat limit counts as expired, so it disables even an unexpired trial or full
  /// licence.
  /// </summary>
  public bool IsExpiredActivation => IsTrialExpired || IsLicenseExpired || IsSeatLimitExceeded;

  public bool IsTrial => Kind == LicenseKind.Trial;
  public bool IsFull => Kind == LicenseKind.Full;

  public bool IsActiveTrial => IsTrial && !IsExpiredActivation;
  public bool IsActiveFull => IsFull && !IsExpiredActivation;

  /// <summary>
  /// True if the license is valid and NOT expired.
  /// UI should check this property before enabling license-gated features.
  /// </summary>
  public bool HasActiveValidLicense => Info is not null && (IsTrial || IsFull) && !IsExpiredActivation;

  /// <summary>
  /// Extracts the number of days remaining before the trial or full license expires.
  /// Returns null when the license is invalid, no response is available, or the message holds no day count or parseable date.
  /// </summary>
  public int? LicenseDaysRemaining => Kind is LicenseKind.Trial or LicenseKind.Full && Info is not null ? ParseDaysFromMessage(Info.NotificationMessage) : null;

  /// <summary>
  /// Extracts offline grace-period days remaining from the server response.
  /// Returns null when the response does not include an offline grace message.
  /// </summary>
  public int? OfflineGraceDaysRemaining => IsOffline && Info is not null ? ParseDaysFromMessage(Info.ErrorMessage) ?? ParseDaysFromMessage(Info.WarningMessage) : null;

  /// <summary>
  /// Returns null for a null or blank message, or when neither a day count nor a parseable date is
  /// found.
  /// </summary>
  private static int? ParseDaysFromMessage(string? message)
  {
    if (string.IsNullOrWhiteSpace(message))
      return null;

    var daysMatch = DaysRemainingRegex.Match(message);
    // A day count wins over a date when a message holds both, and only the first match is read.
    if (daysMatch.Success)
      return int.Parse(daysMatch.Groups["days"].Value);

    var dateMatch = ExpirationDateRegex.Match(message);
    // Invariant culture reads slash dates month first, so "03/04/2025" is March 4. An expiry three
    // days after today gives 3, and a past date gives 0 rather than a negative count.
    if (dateMatch.Success && DateTime.TryParse(dateMatch.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiration))
      return Math.Max(0, (int)Math.Ceiling((expiration.Date - DateTime.Today).TotalDays));

    return null;
  }

  /// <summary>Default "no result" state used before the first validation call.</summary>
  public static readonly LicenseState None = new();

  /// <summary>
  /// Matches forms such as "1 day", "5 days" or "3 day(s)", case-insensitively.
  /// </summary>
  private static readonly Regex DaysRemainingRegex = new(
      @"(?<days>\d+)\s*day(?:\(s\)|s)?",
      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  /// <summary>
  /// Accepts ISO "yyyy-MM-dd", English month names with an optional comma, and numeric slash dates.
  /// </summary>
  private static readonly Regex ExpirationDateRegex = new(
      @"\d{4}-\d{2}-\d{2}" +
      @"|(?:Jan(?:uary)?|Feb(?:ruary)?|Mar(?:ch)?|Apr(?:il)?|May|Jun(?:e)?|Jul(?:y)?|Aug(?:ust)?|Sep(?:tember)?|Oct(?:ober)?|Nov(?:ember)?|Dec(?:ember)?)\s+\d{1,2},?\s+\d{4}" +
      @"|\d{1,2}/\d{1,2}/\d{4}",
      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
