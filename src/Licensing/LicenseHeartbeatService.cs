/*
 * Runs one signed online license check and stores the result. RunDueAsync reads the stored receive
 * time and calls SendAsync when no valid time is stored or when it is older than the refresh
 * interval plus random jitter. SendAsync builds a request for the current host with a fresh nonce
 * and timestamp, posts it under a timeout and has ValidationResponseVerifier check the reply. It
 * then saves the accepted response with first-seen times for Revoked and NotFound verdicts.
 * Failures after settings load go through RecordFailureAsync, which writes only the attempt time
 * and error text. The stored verdict therefore stays in place.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using Nop.Core.Domain.Logging;
using Nop.Plugin.Misc.ReportBuilder.Services.ScheduleTasks;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace Nop.Plugin.Misc.ReportBuilder.Licensing
{
    /// <summary>
    /// Performs one online validation attempt against the license server and
    /// persists the signed verdict envelope. Shared by the scheduled
    /// heartbeat task and the interactive "re-verify now" admin button.
    ///
    /// Hard invariants:
    ///  - never throws: every failure is caught, logged, and recorded as status text;
    ///  - never destroys the stored verdict or licensing state on failure;
    ///  - the verdict covers exactly the host sent in the request.
    /// </summary>
    public class LicenseHeartbeatService(
        IHttpClientFactory httpClientFactory,
        ILogger logger,
        IPluginService pluginService,
        IReportBuilderLicenseService licenseService,
        ISettingService settingService) : ILicenseHeartbeatService
    {
        /// <summary>
        /// Sixteen bytes from a cryptographic RNG, base64url-encoded. The same value goes into the
        /// request and is passed again to ValidationResponseVerifier.Verify with the reply.
        /// </summary>
        private static string NewNonce()
        {
            var bytes = RandomNumberGenerator.GetBytes(16);
            return LicenseBase64Url.Encode(bytes);
        }

        /// <summary>
        /// Gives the version sent to the server. A missing descriptor or any exception from the
        /// lookup gives "unknown", so the request can still go out.
        /// </summary>
        private async Task<string> GetPluginVersionAsync()
        {
            try
            {
                var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(
                    ReportBuilderLicenseDefaults.ProductSystemName);
                return descriptor?.Version ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Records a failed attempt by changing only the attempt time and the error.
        /// OnlineValidationResponse and the first-seen times keep their previous values. Each field
        /// is saved by its own SaveSettingAsync call.
        /// </summary>
        private async Task RecordFailureAsync(ReportBuilderSettings settings, string attemptUtc, string error)
        {
            settings.OnlineValidationLastAttemptAtUtc = attemptUtc;
            settings.OnlineValidationLastError = error;
            await settingService.SaveSettingAsync(settings, s => s.OnlineValidationLastAttemptAtUtc);
            await settingService.SaveSettingAsync(settings, s => s.OnlineValidationLastError);
            // Without clearing the settings cache and the cached status, later loads could still see
            // the previous attempt time and error.
            await settingService.ClearCacheAsync();
            licenseService.InvalidateCache();
        }

        /// <inheritdoc />
        public virtual async Task<LicenseHeartbeatOutcome> SendAsync()
        {
            // enforcement off: do nothing, touch nothing — not even the server.
            if (!ReportBuilderLicenseDefaults.EnforcementOn)
                return LicenseHeartbeatOutcome.Disabled();

            // Taken once, before any work, so that the stored receive time and any failure record
            // share one round-trip ("O") timestamp. RunDueAsync later parses it with
            // RoundtripKind.
            var attemptUtc = DateTime.UtcNow.ToString("O");
            // Loaded before the try so the catch block can record the failure on this same
            // settings object.
            var settings = await settingService.LoadSettingAsync<ReportBuilderSettings>();

            try
            {
                // The host comes from the license service status. An empty or whitespace host ends
                // the attempt as "no host" without contacting the server.
                var status = await licenseService.GetStatusAsync();
                var host = status.CurrentHost;
                if (string.IsNullOrWhiteSpace(host))
                {
                    await RecordFailureAsync(settings, attemptUtc, "no host");
                    return LicenseHeartbeatOutcome.Failed("no host");
                }

                var nonce = NewNonce();
                // A separate timestamp from attemptUtc. It is sent in the request and given to the
                // verifier together with the nonce.
                var clientTimestamp = DateTime.UtcNow.ToString("O");
                // LicenseKey is sent trimmed, or as null when blank, so a store without a key is
                // still checked for its host.
                var request = new ValidationRequest
                {
                    Schema = ReportBuilderLicenseDefaults.ValidationRequestSchema,
                    Product = ReportBuilderLicenseDefaults.ProductSystemName,
                    Domain = host,
                    LicenseKey = string.IsNullOrWhiteSpace(settings.LicenseKey) ? null : settings.LicenseKey.Trim(),
                    PluginVersion = await GetPluginVersionAsync(),
                    NopVersion = "4.90.4",
                    Nonce = nonce,
                    ClientTimestamp = clientTimestamp
                };

                var httpClient = httpClientFactory.CreateClient(ReportBuilderLicenseDefaults.HeartbeatHttpClientName);
                // One token covers both the POST and reading the body, so the whole exchange has a
                // single limit of OnlineValidationTimeoutSeconds (8). When it expires, the
                // cancellation exception reaches the catch below and is recorded as "unavailable".
                using var cts = new CancellationTokenSource(
                    TimeSpan.FromSeconds(ReportBuilderLicenseDefaults.OnlineValidationTimeoutSeconds));

                using var httpResponse = await httpClient.PostAsJsonAsync(
                    ReportBuilderLicenseDefaults.LicenseServerValidateUrl, request, cts.Token);

                // A non-success reply is recorded with its numeric code, for example "HTTP 503".
                // Nothing from its body is stored.
                if (!httpResponse.IsSuccessStatusCode)
                {
                    var error = $"HTTP {(int)httpResponse.StatusCode}";
                    await RecordFailureAsync(settings, attemptUtc, error);
                    return LicenseHeartbeatOutcome.Failed(error);
                }

                var envelope = await httpResponse.Content.ReadFromJsonAsync<ValidationResponseEnvelope>(
                    cancellationToken: cts.Token);

                // envelope?.Response passes null when the body deserializes to null. Any null
                // verdict is recorded as "unverified response", and nothing from the reply is
                // saved.
                var verdict = ValidationResponseVerifier.Verify(envelope?.Response, host, nonce, clientTimestamp);
                if (verdict == null)
                {
                    await RecordFailureAsync(settings, attemptUtc, "unverified response");
                    return LicenseHeartbeatOutcome.Failed("unverified response");
                }

                // A null status becomes "", so the comparisons below work and the outcome carries
                // "".
                var verdictStatus = verdict.Status ?? string.Empty;

                // Stores the raw signed response string, not the parsed verdict. The receive and
                // attempt times are both set to attemptUtc, and the previous error is cleared.
                settings.OnlineValidationResponse = envelope!.Response;
                settings.OnlineValidationReceivedAtUtc = attemptUtc;
                settings.OnlineValidationLastAttemptAtUtc = attemptUtc;
                settings.OnlineValidationLastError = string.Empty;

                // The first-seen time survives repeated Revoked verdicts: Revoked on day 1 and
                // again on day 2 keeps the day 1 time. Any other status clears it.
                if (verdictStatus.Equals("Revoked", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(settings.OnlineValidationRevokedFirstSeenAtUtc))
                        settings.OnlineValidationRevokedFirstSeenAtUtc = attemptUtc;
                }
                else
                {
                    settings.OnlineValidationRevokedFirstSeenAtUtc = string.Empty;
                }

                // Same rule for NotFound: the first observation is kept while NotFound repeats and
                // is cleared by any other status.
                if (verdictStatus.Equals("NotFound", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(settings.OnlineValidationNotFoundFirstSeenAtUtc))
                        settings.OnlineValidationNotFoundFirstSeenAtUtc = attemptUtc;
                }
                else
                {
                    settings.OnlineValidationNotFoundFirstSeenAtUtc = string.Empty;
                }

                // All six changed fields are saved before both caches are cleared, so status
                // recomputed afterwards sees them together.
                await settingService.SaveSettingAsync(settings, s => s.OnlineValidationResponse);
                await settingService.SaveSettingAsync(settings, s => s.OnlineValidationReceivedAtUtc);
                await settingService.SaveSettingAsync(settings, s => s.OnlineValidationLastAttemptAtUtc);
                await settingService.SaveSettingAsync(settings, s => s.OnlineValidationLastError);
                await settingService.SaveSettingAsync(settings, s => s.OnlineValidationRevokedFirstSeenAtUtc);
                await settingService.SaveSettingAsync(settings, s => s.OnlineValidationNotFoundFirstSeenAtUtc);
                await settingService.ClearCacheAsync();
                licenseService.InvalidateCache();

                return LicenseHeartbeatOutcome.Ok(verdictStatus);
            }
            catch (Exception exception)
            {
                // already-stored verdict stays untouched.
                await logger.WarningAsync(
                    "ReportBuilder: online license validation attempt failed (failing open).",
                    exception);
                // Guarded separately so that a failure while saving the failure record cannot
                // escape SendAsync.
                try
                {
                    await RecordFailureAsync(settings, attemptUtc, "unavailable");
                }
                catch
                {
                    // can't even record the failure (DB trouble?) — nothing else to do.
                }
                return LicenseHeartbeatOutcome.Failed("unavailable");
            }
        }

        /// <inheritdoc />
        public virtual async Task RunDueAsync()
        {
            // With enforcement off, the stored settings are neither read nor written.
            if (!ReportBuilderLicenseDefaults.EnforcementOn)
                return;

            var settings = await settingService.LoadSettingAsync<ReportBuilderSettings>();

            // Starts as due, so a missing or unparsable receive time makes a send happen right
            // away.
            var due = true;
            if (DateTime.TryParse(
                    settings.OnlineValidationReceivedAtUtc,
                    null,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out var receivedAtUtc))
            {
                // GetInt32(0, 61) gives 0 to 60 minutes, drawn again on every call. With 24 hours
                // and 37 minutes of jitter, a response received 24h40m ago is due, but one
                // received 24h30m ago is not.
                var jitterMinutes = RandomNumberGenerator.GetInt32(0, 61);
                var threshold = TimeSpan.FromHours(ReportBuilderLicenseDefaults.OnlineValidationRefreshHours)
                                + TimeSpan.FromMinutes(jitterMinutes);
                // RoundtripKind keeps the UTC kind of an "O" string ending in "Z", and
                // ToUniversalTime normalizes any offset before the subtraction.
                due = DateTime.UtcNow - receivedAtUtc.ToUniversalTime() >= threshold;
            }

            if (due)
                await SendAsync();
        }
    }
}
