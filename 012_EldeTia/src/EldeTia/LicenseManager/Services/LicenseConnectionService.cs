/*
 * Fetches licence details from a licence server over HTTP, optionally through a proxy, and reports
 * the result through callbacks as well as the return value. A transport error, a refusal status,
 * or an empty or unparsable body is logged and passed to errorAction, and the method returns
 * false. Only a parsed answer reaches callback, followed by true.
 */
using System.Net;
using System.Text.Json;
using EldeTia.Common.Logging;
using EldeTia.LicenseManager.Model;
using EldeTia.LicenseManager.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace EldeTia.LicenseManager.Services;

/// <summary>
/// Asks the licence server at licenseServerUrl for the licence of the given user; any answer but a
/// success carrying licence details goes to errorAction.
/// </summary>
public class LicenseConnectionService : ILicenseConnectionService {
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Case-insensitive matching lets the server send licenseId or LicenseId alike.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public async Task<bool> TryGetLicenseDetailsAsync(string licenseServerUrl, NetworkCredential serverCredentials, string proxyHost,
        int proxyPort, ICredentials proxyCredentials, Action<LicenseDetails> callback, Action<Exception> errorAction) {
        try {
            using var handler = new HttpClientHandler { Credentials = serverCredentials };
            if (!string.IsNullOrWhiteSpace(proxyHost)) {
                // The port is added only when positive; with 0 or less, proxyHost is used as
                // given.
                handler.Proxy = new WebProxy(proxyPort > 0 ? $"{proxyHost}:{proxyPort}" : proxyHost) { Credentials = proxyCredentials };
                handler.UseProxy = true;
            }

            using var client = new HttpClient(handler);
            using var response = await client.GetAsync(licenseServerUrl);
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode) {
                // The body is read before the status check, so the refusal message carries the
                // server's own text.
                throw new HttpRequestException($"The license server refused the request ({(int)response.StatusCode} {response.ReasonPhrase}): {content}", null, response.StatusCode);
            }

            // A body of JSON null deserializes to null and is turned into an error here.
            var licenseDetails = JsonSerializer.Deserialize<LicenseDetails>(content, JsonOptions)
                ?? throw new InvalidDataException("The license server answered without license details.");
            // The callback runs inside the try, so an exception it throws is also logged, passed
            // to errorAction and yields false.
            callback(licenseDetails);
            return true;
        } catch (Exception exception) {
            Log.LogWarning(exception, "License request to {Url} failed", licenseServerUrl);
            errorAction(exception);
            return false;
        }
    }
}
