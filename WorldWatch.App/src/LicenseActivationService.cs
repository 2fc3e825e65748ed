/*
 * Turns a typed license key into a canonical form, checks it against a fixed pattern, and asks an
 * HTTP service whether the key is active for the expected app ID. ActivateAsync drives the flow.
 * It normalizes the input, rejects bad formats before any request, then sorts the reply into not
 * found, HTTP error, success or an unexpected payload. Every outcome, including thrown exceptions,
 * comes back as a LicenseActivationResult rather than an exception.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace WorldWatch.App;

internal sealed class LicenseActivationService
{
    private const string ActivationUrl = "https://license-worker.example/";
    /// <summary>
    /// Compared case-insensitively with the reply's app_id. A reply counts as success only when it
    /// matches and the status is active.
    /// </summary>
    private const string ExpectedAppId = "YOUR_APP_ID";

    /// <summary>
    /// Maps these dash-like characters, including full-width ones, to an ASCII hyphen so that
    /// pasted keys can still pass the format check.
    /// </summary>
    private static readonly Regex HyphenNormalizer = new Regex("[‐‑‒–—―ー－−]", RegexOptions.Compiled);
    private static readonly Regex WhitespaceNormalizer = new Regex("\\s+", RegexOptions.Compiled);
    /// <summary>
    /// The pattern needs the WM26 prefix followed by three groups of four characters. Those
    /// characters are uppercase letters and digits, leaving out I, O, 0 and 1.
    /// </summary>
    private static readonly Regex LicenseFormatPattern = new Regex("^WM26-[ABCDEFGHJKLMNPQRSTUVWXYZ23456789]{4}-[ABCDEFGHJKLMNPQRSTUVWXYZ23456789]{4}-[ABCDEFGHJKLMNPQRSTUVWXYZ23456789]{4}$", RegexOptions.Compiled);

    private readonly HttpClient _httpClient;

    public LicenseActivationService(HttpClient? httpClient = null)
    {
        // A supplied client is used as given. Only the client built here gets the 8-second
        // timeout.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    }

    /// <summary>
    /// Returns an uppercase key with the hyphens rebuilt when it has exactly 16 non-hyphen
    /// characters. For example, "wm26 abcd–efgh jkmn" becomes "WM26ABCD-EFGHJKMN", which compacts
    /// to "WM26ABCDEFGHJKMN" (16 characters) and yields "WM26-ABCD-EFGH-JKMN". Null input yields an
    /// empty string.
    /// </summary>
    public string NormalizeLicenseKeyInput(string? rawInput)
    {
        var normalized = (rawInput ?? string.Empty).Trim().ToUpperInvariant();
        normalized = HyphenNormalizer.Replace(normalized, "-");
        normalized = WhitespaceNormalizer.Replace(normalized, string.Empty);

        var compact = normalized.Replace("-", string.Empty, StringComparison.Ordinal);
        // This checks only the length, not the allowed characters. Input of any other length is
        // returned with its own hyphens, and IsValidLicenseFormat decides whether it passes.
        if (compact.Length == 16)
        {
            return $"{compact.Substring(0, 4)}-{compact.Substring(4, 4)}-{compact.Substring(8, 4)}-{compact.Substring(12, 4)}";
        }

        return normalized;
    }

    public bool IsValidLicenseFormat(string? normalizedKey)
    {
        return !string.IsNullOrWhiteSpace(normalizedKey) && LicenseFormatPattern.IsMatch(normalizedKey);
    }

    public async Task<LicenseActivationResult> ActivateAsync(string? rawInput, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeLicenseKeyInput(rawInput);
        // A failed format check returns at once, so no request is sent for malformed keys.
        if (!IsValidLicenseFormat(normalized))
        {
            return new LicenseActivationResult(
                IsSuccess: false,
                NormalizedLicenseKey: normalized,
                ErrorKind: LicenseActivationErrorKind.InvalidFormat,
                LastResult: "invalid_format",
                LastError: "invalid_format",
                LicenseSource: string.Empty,
                ResponseStatus: null,
                ResponseAppId: null);
        }

        try
        {
            // The key is escaped and added as a query string to the base URL.
            var url = ActivationUrl + "?key=" + Uri.EscapeDataString(normalized);
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            var body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();

            // This check runs before the status-code check, so a 404 is reported as NotFound, not
            // as an HTTP error. A 200 reply whose body contains the phrase also counts as
            // NotFound.
            var notFound = response.StatusCode == HttpStatusCode.NotFound || ContainsToken(body, "license not found");
            if (notFound)
            {
                return new LicenseActivationResult(
                    IsSuccess: false,
                    NormalizedLicenseKey: normalized,
                    ErrorKind: LicenseActivationErrorKind.NotFound,
                    LastResult: "license_not_found",
                    LastError: "license_not_found",
                    LicenseSource: string.Empty,
                    ResponseStatus: null,
                    ResponseAppId: null);
            }

            if (!response.IsSuccessStatusCode)
            {
                return new LicenseActivationResult(
                    IsSuccess: false,
                    NormalizedLicenseKey: normalized,
                    ErrorKind: LicenseActivationErrorKind.Unexpected,
                    LastResult: $"http_{(int)response.StatusCode}",
                    LastError: string.IsNullOrWhiteSpace(body) ? $"http_{(int)response.StatusCode}" : body,
                    LicenseSource: string.Empty,
                    ResponseStatus: null,
                    ResponseAppId: null);
            }

            // A body that is not JSON makes Parse throw. The general catch below then reports it
            // as unexpected_exception.
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            // A missing property gives null. A property that is not a string makes GetString
            // throw, which also ends in the general catch.
            var status = root.TryGetProperty("status", out var statusEl) ? statusEl.GetString() : null;
            var appId = root.TryGetProperty("app_id", out var appIdEl) ? appIdEl.GetString() : null;

            if (string.Equals(status, "active", StringComparison.OrdinalIgnoreCase)
                && string.Equals(appId, ExpectedAppId, StringComparison.OrdinalIgnoreCase))
            {
                return new LicenseActivationResult(
                    IsSuccess: true,
                    NormalizedLicenseKey: normalized,
                    ErrorKind: LicenseActivationErrorKind.None,
                    LastResult: "activated",
                    LastError: string.Empty,
                    LicenseSource: "cloudflare_worker",
                    ResponseStatus: status,
                    ResponseAppId: appId);
            }

            // The reply was successful and parsed, but the status or app ID did not match.
            // Whatever values arrived are still returned for diagnosis.
            return new LicenseActivationResult(
                IsSuccess: false,
                NormalizedLicenseKey: normalized,
                ErrorKind: LicenseActivationErrorKind.Unexpected,
                LastResult: "unexpected_response",
                LastError: "unexpected_response",
                LicenseSource: string.Empty,
                ResponseStatus: status,
                ResponseAppId: appId);
        }
        catch (HttpRequestException)
        {
            return new LicenseActivationResult(
                IsSuccess: false,
                NormalizedLicenseKey: normalized,
                ErrorKind: LicenseActivationErrorKind.Network,
                LastResult: "network_error",
                LastError: "network_error",
                LicenseSource: string.Empty,
                ResponseStatus: null,
                ResponseAppId: null);
        }
        catch (TaskCanceledException)
        {
            // The client timeout and the caller's own cancellation both end up here, and both are
            // reported as network_timeout.
            return new LicenseActivationResult(
                IsSuccess: false,
                NormalizedLicenseKey: normalized,
                ErrorKind: LicenseActivationErrorKind.Network,
                LastResult: "network_timeout",
                LastError: "network_timeout",
                LicenseSource: string.Empty,
                ResponseStatus: null,
                ResponseAppId: null);
        }
        catch (Exception)
        {
            return new LicenseActivationResult(
                IsSuccess: false,
                NormalizedLicenseKey: normalized,
                ErrorKind: LicenseActivationErrorKind.Unexpected,
                LastResult: "unexpected_exception",
                LastError: "unexpected_exception",
                LicenseSource: string.Empty,
                ResponseStatus: null,
                ResponseAppId: null);
        }
    }

    private static bool ContainsToken(string? text, string token)
    {
        // The match is case-insensitive. Null or whitespace-only text never matches.
        return !string.IsNullOrWhiteSpace(text)
            && text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

/// <summary>
/// Holds the outcome of one activation attempt. ResponseStatus and ResponseAppId are filled only
/// when a JSON reply was parsed. LicenseSource is non-empty only on success.
/// </summary>
public sealed record LicenseActivationResult(
    bool IsSuccess,
    string NormalizedLicenseKey,
    LicenseActivationErrorKind ErrorKind,
    string LastResult,
    string LastError,
    string LicenseSource,
    string? ResponseStatus,
    string? ResponseAppId);
