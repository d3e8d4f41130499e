/*
 * Wraps the Xero identity and Accounting endpoints behind one class: token exchange, refresh and
 * revocation, plus typed calls that all funnel through SendAsync. SendAsync asks
 * GetAccessTokenAsync for a bearer token, sends the request, classifies the response into a
 * XeroResponse and decides whether to repeat it. Process-wide static dictionaries hold the shared
 * state. These are cached access tokens keyed by a hash of the credentials, a map from each
 * replaced refresh token to its successor, and per-tenant daily-quota lockouts. Rotated refresh
 * tokens are pushed back to the caller through the connection's save callback, so every instance
 * sees the same grant lineage.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Services.Configuration;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Shared Xero Accounting API client.
/// </summary>
public class XeroHttpClient
{
    #region Fields

    /// <summary>
    /// Receives SendAsync's per-attempt request and response dump, and every other debug message
    /// routed through LogMessageAsync, but only while debug output is enabled.
    /// </summary>
    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly HttpClient _httpClient;
    /// <summary>
    /// Used for the failure that needs attention even without debug output: a rotated refresh token
    /// that could not be persisted.
    /// </summary>
    protected readonly ILogger _logger;
    protected readonly ISettingService _settingService;

    /// <summary>
    /// Null until the first IsDebugEnabledAsync call. After that, this instance keeps the value it
    /// loaded and does not see later setting changes.
    /// </summary>
    private bool? _debugEnabled;

    #endregion

    #region Ctor

    /// <summary>
    /// Mutates the injected HttpClient so that per-request CancellationTokenSources are the only
    /// timeouts and every call asks for JSON.
    /// </summary>
    public XeroHttpClient(ZENDATRALogger zendatraLogger, HttpClient httpClient, ILogger logger, ISettingService settingService)
    {
        //Cancellation is controlled per request by CancellationTokenSource.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        // TryParseAdd silently skips the value instead of throwing if it cannot be parsed.
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd("nopCommerce-Xero-Accounting");
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        _zendatraLogger = zendatraLogger;
        _httpClient = httpClient;
        _logger = logger;
        _settingService = settingService;
    }

    #endregion

    #region Constants

    /// <summary>
    /// Keep date-only values independent from the store time zone.
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture,
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Decimal
    };

    //Access tokens are intentionally static so background tasks and individual store
    //operations can reuse the same Xero grant across transient objects.
    private static readonly ConcurrentDictionary<string, (string Token, DateTime ExpiresAtUtc, string RefreshToken)> AccessTokens = new();
    /// <summary>
    /// A single process-wide gate around token renewal for every store and connection. Renewals run
    /// one at a time, so two callers holding the same refresh token cannot both spend it.
    /// </summary>
    private static readonly SemaphoreSlim TokenLock = new(1, 1);

    /// <summary>
    /// Maps a refresh token to the token that replaced it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> RefreshTokenRotations = new();
    /// <summary>
    /// Maps a tenant id to the UTC moment its daily quota lockout ends. Entries are written on a
    /// daily 429 and removed lazily by IsDailyLimitReached once expired.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> TenantDailyLimits = new();

    /// <summary>
    /// The name under which the stored connection (the refresh token) is kept.
    /// </summary>

    #endregion
    
    #region Methods

    /// <summary>
    /// Mask a secret while keeping enough characters for administrator correlation.
    /// </summary>
    public static string Mask(string secret)
    {
        // Null and empty both give an empty string, so log lines stay readable when a token is
        // absent.
        if (string.IsNullOrEmpty(secret))
            return string.Empty;

        // Only secrets longer than 12 characters reveal their last four; a 40-character token logs
        // as "***" plus its final 4 characters, while an 8-character one is fully hidden.
        if (secret.Length > 12)
            return "***" + secret[^4..];

        return "***";
    }

    /// <summary>
    /// Create a non-reversible cache key for credentials and refresh tokens.
    /// </summary>
    protected static string GetHash(string text)
    {
        // SHA-256 over UTF-8 bytes, returned as 64 uppercase hex characters. A null input hashes
        // the same as an empty string.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Include every value that changes the authenticated context.
    /// </summary>
    protected static string GetAccessTokenKey(XeroConnection connection, string refreshToken)
    {
        // Custom connections have no refresh token, so their key covers client id, secret and
        // scopes. OAuth keys cover client id and refresh token, so each rotation produces a new
        // cache key, and a cached token cannot be served for a superseded grant.
        return connection.ConnectionType == XeroConnectionType.CustomConnection
            ? GetHash($"Custom|{connection.ClientId?.Trim()}|{connection.ClientSecret?.Trim()}|{connection.Scopes}")
            : GetHash($"Oauth2|{connection.ClientId?.Trim()}|{refreshToken?.Trim()}");
    }

    /// <summary>
    /// Read and cache the debug logging setting.
    /// </summary>
    protected async Task<bool> IsDebugEnabledAsync()
    {
        // Loads settings only on the first call per instance; the null-coalescing assignment
        // caches the flag afterwards.
        _debugEnabled ??= (await _settingService.LoadSettingAsync<XeroAccountingSettings>()).showDebugInfo;
        return _debugEnabled.Value;
    }

    /// <summary>
    /// Write diagnostics when debug logging is enabled.
    /// </summary>
    protected async Task LogMessageAsync(string message)
    {
        // Message strings are still built by callers even when debug output is off.
        if (await IsDebugEnabledAsync())
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Read a numeric Xero quota header.
    /// </summary>
    protected static int? ReadIntHeader(HttpResponseMessage response, string name)
    {
        // Missing response or missing header gives null, which callers treat as "quota unknown"
        // rather than zero.
        if (response == null || !response.Headers.TryGetValues(name, out var values))
            return null;

        // Only the first header value is read; a non-numeric value also yields null.
        return int.TryParse(values.FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>
    /// Read a string Xero header.
    /// </summary>
    protected static string ReadHeader(HttpResponseMessage response, string name)
    {
        if (response == null || !response.Headers.TryGetValues(name, out var values))
            return null;

        return values.FirstOrDefault();
    }

    /// <summary>
    /// Respect Retry-After and otherwise use a short exponential backoff.
    /// </summary>
    protected static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
    {
        // Xero may send Retry-After either as a delay or as an absolute date; both forms are
        // honoured before falling back.
        var retryAfter = response?.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
            return delta;

        if (retryAfter?.Date is { } date && date > DateTimeOffset.UtcNow)
            return date - DateTimeOffset.UtcNow;

        // Backoff doubles from one second: attempt 1 waits 1s, attempt 2 waits 2s, attempt 3 waits
        // 4s. A null response, as after a network error, always takes this path.
        return TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
    }

    /// <summary>
    /// Build a query string from the non-empty parameters.
    /// </summary>
    protected static string BuildQuery(IEnumerable<KeyValuePair<string, string>> query)
    {
        // Parameters with null or empty values are dropped, so optional filters can be passed
        // unconditionally. Values are escaped, keys are used as given, e.g. ("order", "Code ASC")
        // becomes "order=Code%20ASC".
        var parameters = query?.Where(parameter => !string.IsNullOrEmpty(parameter.Value))
            .Select(parameter => $"{parameter.Key}={Uri.EscapeDataString(parameter.Value)}")
            .ToList();

        // Null input or no surviving parameters gives an empty string, so the result can be
        // appended to any path.
        return parameters != null && parameters.Any() ? $"?{string.Join("&", parameters)}" : string.Empty;
    }

    /// <summary>
    /// Authenticate a token request with the confidential client credentials.
    /// </summary>
    protected static AuthenticationHeaderValue GetBasicAuthorization(string clientId, string clientSecret)
    {
        // Both parts are trimmed before encoding, so stray whitespace from configuration does not
        // change the credentials sent.
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{clientId?.Trim()}:{clientSecret?.Trim()}"));
        return new AuthenticationHeaderValue("Basic", credentials);
    }

    /// <summary>
    /// Request a token from the token endpoint.
    /// </summary>
    protected virtual async Task<(XeroTokenResponse Token, string Error, string ErrorCode)> RequestTokenAsync(string clientId, string clientSecret, IList<KeyValuePair<string, string>> form)
    {
        // Every token grant goes through here. The form carries the grant type, and the client
        // credentials travel in the Basic header rather than the body.
        using var request = new HttpRequestMessage(HttpMethod.Post, XeroAccountingDefaults.TokenUrl)
        {
            Content = new FormUrlEncodedContent(form)
        };

        request.Headers.Authorization = GetBasicAuthorization(clientId, clientSecret);

        // The 30-second limit covers both sending and reading the body; expiry surfaces as
        // OperationCanceledException below.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Captured only so that log lines can say which grant was attempted.
        var grantType = form.FirstOrDefault(field => field.Key == "grant_type").Value;
        try
        {
            using var response = await _httpClient.SendAsync(request, timeout.Token);
            var body = await response.Content.ReadAsStringAsync(timeout.Token);

            if (!response.IsSuccessStatusCode)
            {
                // The parsed error code lets GetAccessTokenAsync tell a rejected client
                // ("unauthorized_client") from a dead refresh token ("invalid_grant").
                var (message, code) = ParseError((int)response.StatusCode, body);
                await LogMessageAsync($"Token request: {grantType}, {XeroAccountingDefaults.TokenUrl}, {clientId}{Environment.NewLine}Error: {message}");
                return (null, message, code);
            }

            var token = JsonConvert.DeserializeObject<XeroTokenResponse>(body, SerializerSettings);
            // A 2xx reply without an access token is treated as a failure with no error code.
            if (string.IsNullOrEmpty(token?.AccessToken))
                return (null, "Token response did not contain an access token.", null);

            //Refresh tokens are bearer credentials. They may be shown to administrators,
            //but they must not be written to debug logs or request diagnostics.
            await LogMessageAsync($"Token request: {grantType}, {XeroAccountingDefaults.TokenUrl}, {clientId}, Access token: {Mask(token.AccessToken)}, Expiration: {token.ExpiresIn}, Refresh token: {Mask(token.RefreshToken)}, Scope: {token.Scope}");

            // The caller decides how to cache or persist the token; nothing is stored here.
            return (token, null, null);
        }
        catch (OperationCanceledException)
        {
            // Only timeouts and HttpRequestException are turned into an error tuple; other
            // exceptions reach the caller.
            return (null, "Timeout retrieving the token.", null);
        }
        catch (HttpRequestException exc)
        {
            return (null, $"Error requesting the token: {exc.Message}", null);
        }
    }

    /// <summary>
    /// Build the lineage key for one refresh-token value.
    /// </summary>
    protected static string GetRotationKey(XeroConnection connection, string refreshToken)
    {
        // Unlike GetAccessTokenKey, this key has no connection-type prefix because only OAuth
        // refresh tokens are ever rotated.
        return GetHash($"{connection.ClientId?.Trim()}|{refreshToken?.Trim()}");
    }

    /// <summary>
    /// Advance to the newest generation known from the original refresh token.
    /// </summary>
    protected static string GetNewestRefreshToken(XeroConnection connection, string refreshToken)
    {
        // Follows the rotation chain: if A was replaced by B and B by C, starting from A returns
        // C. A token with no recorded successor comes back trimmed but otherwise unchanged, and
        // null stays null.
        var current = refreshToken?.Trim();
        for (var depth = 0; depth < 1000 && !string.IsNullOrEmpty(current); depth++)
        {
            // Stops at a missing link, an empty successor, or a token mapped to itself; the
            // 1000-step cap bounds the walk even if the map ever formed a longer cycle.
            if (!RefreshTokenRotations.TryGetValue(GetRotationKey(connection, current), out var next) || string.IsNullOrEmpty(next) || next == current)
                break;

            current = next;
        }

        return current;
    }

    /// <summary>
    /// Persist the rotated refresh token, trying twice.
    /// </summary>
    protected virtual async Task SaveRotatedRefreshTokenAsync(XeroConnection connection, string refreshToken)
    {
        // Without a save callback the rotation lives only in the in-memory maps.
        if (connection.SaveRefreshTokenAsync == null)
            return;

        // Two attempts; the first failure is swallowed silently and only the second is logged as
        // an error. Nothing is thrown, so token renewal still succeeds in memory.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                await connection.SaveRefreshTokenAsync(refreshToken);
                await LogMessageAsync($"Persisted rotated Xero refresh token for store {connection.StoreId}: {Mask(refreshToken)}.");
                break;
            }
            catch (Exception exc)
            {
                // The in-memory rotation map still points to the new token, so this process keeps
                // working; the stored value is what falls behind.
                if (attempt == 2)
                    await _logger.ErrorAsync($"Could not persist rotated Xero refresh token for store {connection.StoreId}. Reconnect Xero if synchronization still fails.", exc);
            }
        }
    }

    /// <summary>
    /// Convert the lockout response into an absolute UTC timestamp.
    /// </summary>
    protected static DateTime GetRetryAtUtc(HttpResponseMessage response, TimeSpan fallback)
    {
        // Same Retry-After handling as GetRetryDelay, but returns an absolute UTC time so the
        // lockout can be stored and compared later.
        var retryAfter = response?.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
            return DateTime.UtcNow.Add(delta);

        if (retryAfter?.Date is { } date && date > DateTimeOffset.UtcNow)
            return date.UtcDateTime;

        // Used when Retry-After is absent or already in the past; SendAsync passes one hour for
        // daily limits.
        return DateTime.UtcNow.Add(fallback);
    }

    /// <summary>
    /// Convert Xero error bodies into user-readable messages.
    /// </summary>
    public static (string Message, string ErrorCode) ParseError(int statusCode, string body)
    {
        // A status of zero or below means there was no HTTP response, so no "HTTP n" prefix is
        // shown.
        var prefix = statusCode > 0 ? $"HTTP {statusCode}" : "An error occurred";

        if (string.IsNullOrWhiteSpace(body))
            return (prefix, null);

        try
        {
            // Non-object JSON, such as an array, and unparsable text fall through to the raw-body
            // message at the end.
            if (JToken.Parse(body) is JObject root)
            {
                var error = root.ToObject<XeroApiError>();
                var validationMessages = new List<string>();

                // Validation messages are collected from anywhere inside each element,
                // de-duplicated in first-seen order and joined with spaces. Two elements both
                // failing with the same message produce it once.
                if (error?.Elements != null)
                    foreach (var element in error.Elements.OfType<JObject>())
                        foreach (var detail in element.SelectTokens("$..ValidationErrors[*].Message"))
                        {
                            var message = detail.ToString();
                            if (!string.IsNullOrWhiteSpace(message) && !validationMessages.Contains(message))
                                validationMessages.Add(message);
                        }

                if (validationMessages.Any())
                    return ($"{prefix}: {string.Join(" ", validationMessages)}", error.Type);

                // OAuth-style bodies: {"error":"invalid_grant"} gives ("HTTP 400: invalid_grant",
                // "invalid_grant"); TrimEnd removes the trailing space when there is no
                // description.
                if (!string.IsNullOrWhiteSpace(error?.Error))
                    return ($"{prefix}: {error.Error} {error.ErrorDescription}".TrimEnd(), error.Error);

                // Problem-details bodies use the title as the error code.
                if (!string.IsNullOrWhiteSpace(error?.Detail))
                    return ($"{prefix}: {error.Title} {error.Detail}".Trim(), error.Title);

                if (!string.IsNullOrWhiteSpace(error?.Message))
                    return ($"{prefix}: {error.Message}", error.Type);
            }
        }
        catch
        {
        }

        // Fallback keeps at most the first 500 characters of the body, so an HTML error page
        // cannot flood the message.
        return ($"{prefix}: {(body.Length > 500 ? body[..500] : body)}", null);
    }

    /// <summary>
    /// Join the distinct validation messages into one text.
    /// </summary>
    public static string FormatValidationErrors(IList<XeroValidationError> validationErrors)
    {
        // Null entries, blank messages and duplicates are skipped.
        var messages = validationErrors?.Select(error => error?.Message)
            .Where(message => !string.IsNullOrWhiteSpace(message))
            .Distinct()
            .ToList();

        // Returns null rather than an empty string when nothing remains, so callers can use null
        // checks.
        return messages != null && messages.Any() ? string.Join(" ", messages) : null;
    }

    /// <summary>
    /// Escape a document number for the constrained Xero WHERE syntax.
    /// </summary>
    public static string EscapeWhereValue(string value)
    {
        // Backslashes are doubled before quotes are escaped. Reversing the order would double the
        // backslash just added for each quote. For example, a"b becomes a\"b, and a\b becomes
        // a\\b. Null becomes an empty string.
        return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Format date-only fields independently of the nopCommerce store time zone.
    /// </summary>
    public static string FormatDate(DateTime date)
    {
        // The DateTime components are formatted as they are, with no UTC or time zone conversion,
        // so 31 December stays 2024-12-31 whatever the Kind.
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Create a Base64URL state value accepted by both URL encoders and OAuth 2.0.
    /// </summary>
    public static string CreateState()
    {
        // 24 random bytes encode to exactly 32 Base64 characters with no padding. The replacements
        // turn the result into the URL-safe alphabet, so the value survives query strings
        // unchanged.
        var bytes = RandomNumberGenerator.GetBytes(24);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Describe the browser-visible OAuth consent page.
    /// </summary>
    public static string BuildAuthorizationUrl(string clientId, string redirectUri, string scopes, string state)
    {
        // BuildQuery drops empty values, so a null scope or state is omitted from the URL rather
        // than sent blank.
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("response_type", "code"),
            new("client_id", clientId?.Trim()),
            new("redirect_uri", redirectUri),
            new("scope", scopes),
            new("state", state)
        };

        return $"{XeroAccountingDefaults.AuthorizeUrl}{BuildQuery(parameters)}";
    }

    /// <summary>
    /// Combine OpenID Connect with the accounting API in a single consent grant.
    /// </summary>
    public static string GetScopes(XeroConnectionType connectionType, bool useLegacyScopes)
    {
        // Custom connections get only the API scopes; other connection types prepend the OpenID
        // scopes, separated by a space.
        var apiScopes = useLegacyScopes ? XeroAccountingDefaults.LegacyScopes : XeroAccountingDefaults.GranularScopes;
        return connectionType == XeroConnectionType.CustomConnection
            ? apiScopes
            : $"{XeroAccountingDefaults.OpenIdScopes} {apiScopes}";
    }

    /// <summary>
    /// Read the authentication event claim from the access token payload.
    /// </summary>
    public static string GetAuthenticationEventId(string accessToken)
    {
        try
        {
            // Reads the middle, payload segment of a JWT-shaped token; fewer than two
            // dot-separated parts gives null.
            var parts = accessToken?.Split('.');
            if (parts == null || parts.Length < 2)
                return null;

            // Base64URL to standard Base64, then pad to a multiple of four: a 10-character payload
            // gains 2 '=' and a 12-character one gains none.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            return JObject.Parse(json).Value<string>("authentication_event_id");
        }
        catch
        {
            // Any decoding or JSON failure means "no claim" instead of an exception.
            return null;
        }
    }

    /// <summary>
    /// Check whether the cached per-tenant daily quota lockout is still active.
    /// </summary>
    public static bool IsDailyLimitReached(string tenantId)
    {
        // Blank tenant ids never count as locked.
        if (string.IsNullOrWhiteSpace(tenantId) || !TenantDailyLimits.TryGetValue(tenantId, out var retryAtUtc))
            return false;

        if (retryAtUtc > DateTime.UtcNow)
            return true;

        // Expired lockouts are removed here on first read after they lapse, so no cleanup job is
        // needed.
        TenantDailyLimits.TryRemove(tenantId, out _);
        return false;
    }

    /// <summary>
    /// Remove cached access tokens, for example after credentials are changed.
    /// </summary>
    public static void ClearAccessTokens()
    {
        // The rotation map is kept, so previously stored refresh tokens can still be advanced to
        // their newest generation after a cache flush.
        AccessTokens.Clear();
        TenantDailyLimits.Clear();
    }

    /// <summary>
    /// Exchange OAuth callback code for a token set.
    /// </summary>
    public virtual async Task<(XeroTokenResponse Token, string Error)> ExchangeCodeAsync(string clientId, string clientSecret, string code, string redirectUri)
    {
        // Blank credentials are rejected before any network call.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            return (null, "Client ID and Client Secret are required.");

        // The redirect URI must match the one used to build the consent URL or the token endpoint
        // rejects the code.
        var result = await RequestTokenAsync(clientId, clientSecret, new List<KeyValuePair<string, string>>
        {
            new("grant_type", "authorization_code"),
            new("code", code),
            new("redirect_uri", redirectUri)
        });

        var token = result.Token;
        var error = result.Error;

        if (token == null)
            return (null, error);

        // Without a refresh token the connection could not be renewed later, so the token set is
        // rejected as a whole.
        if (string.IsNullOrWhiteSpace(token.RefreshToken))
            return (null, "The authorization did not return a refresh token. Confirm the installed Xero app has offline access.");

        return (token, null);
    }

    /// <summary>
    /// Get a valid access token, renewing if necessary.
    /// </summary>
    public virtual async Task<(string AccessToken, string Error)> GetAccessTokenAsync(XeroConnection connection, bool renew = false)
    {
        // Resolution order: validate, advance the refresh token through the rotation map, use a
        // cached token, and only then renew under the lock.
        if (connection == null || !connection.HasCredentials)
            return (null, "Client ID and Client Secret are required.");

        var isCustomConnection = connection.ConnectionType == XeroConnectionType.CustomConnection;
        if (!isCustomConnection && string.IsNullOrWhiteSpace(connection.RefreshToken))
            return (null, "The store is not connected to Xero.");

        //Prefer the local rotation index before touching the network. This avoids an
        //unnecessary token request caused by a stale configuration value.
        if (!isCustomConnection)
        {
            // If another operation already rotated this grant, switch to the newest refresh token
            // and persist it. A stale stored value is then corrected without spending it at Xero.
            var newestRefreshToken = GetNewestRefreshToken(connection, connection.RefreshToken);
            if (!string.IsNullOrEmpty(newestRefreshToken) && newestRefreshToken != connection.RefreshToken.Trim())
            {
                connection.RefreshToken = newestRefreshToken;
                await SaveRotatedRefreshTokenAsync(connection, newestRefreshToken);
            }
        }

        // Lock-free fast path: an unexpired cached token is returned unless the caller explicitly
        // asked for renewal.
        var cacheKey = GetAccessTokenKey(connection, connection.RefreshToken);
        if (!renew && AccessTokens.TryGetValue(cacheKey, out var cached) && cached.ExpiresAtUtc > DateTime.UtcNow)
            return (cached.Token, null);

        // Waiting here serializes renewals for all connections in the process.
        await TokenLock.WaitAsync();
        try
        {
            if (!isCustomConnection)
            {
                //Another waiting operation may have completed a renewal while this one
                //was waiting for the lock. Re-check before calling Xero again.
                connection.RefreshToken = GetNewestRefreshToken(connection, connection.RefreshToken);
            }
            // Recomputed because the refresh token may have moved while this call was waiting.
            cacheKey = GetAccessTokenKey(connection, connection.RefreshToken);

            // When renewal was requested after a 401, a cached token is accepted only if it still
            // has more than 19 minutes left. That is true of one freshly issued by a concurrent
            // renewal, while the older token that was just rejected normally fails the test.
            if (AccessTokens.TryGetValue(cacheKey, out cached) && cached.ExpiresAtUtc > DateTime.UtcNow && (!renew || cached.ExpiresAtUtc > DateTime.UtcNow.AddMinutes(19)))
                return (cached.Token, null);

            var form = isCustomConnection
                ? new List<KeyValuePair<string, string>>
                {
                    new("grant_type", "client_credentials"),
                    new("scope", connection.Scopes)
                }
                : new List<KeyValuePair<string, string>>
                {
                    new("grant_type", "refresh_token"),
                    new("refresh_token", connection.RefreshToken.Trim())
                };

            // Custom connections use client credentials with their configured scopes; OAuth
            // connections spend the current refresh token.
            var result = await RequestTokenAsync(connection.ClientId, connection.ClientSecret, form);
            var token = result.Token;
            var error = result.Error;

            if (token == null)
            {
                // Maps the two OAuth error codes that need different administrator actions to
                // specific messages; anything else gets the generic message.
                if (string.Equals(result.ErrorCode, "unauthorized_client", StringComparison.InvariantCultureIgnoreCase))
                    return (null, $"Xero rejected the Client ID or Client Secret. Check the configured values and connect again. {error}");

                if (string.Equals(result.ErrorCode, "invalid_grant", StringComparison.InvariantCultureIgnoreCase))
                    return (null, $"Xero rejected the refresh token. Connect the store to Xero again. {error}");

                return (null, $"Unable to renew the Xero access token. {error} If this is the first connection, connect the store to Xero before running a synchronization.");
            }

            // A missing or zero expires_in is treated as 1800 seconds. The renewal margin is
            // subtracted so the cached token is replaced before Xero expires it. Any result under
            // a minute is raised to one minute, so even a very short-lived token is cached for a
            // minute.
            var expiresInSeconds = token.ExpiresIn > 0 ? token.ExpiresIn : 1800;
            var cacheLifetime = TimeSpan.FromSeconds(expiresInSeconds) - XeroAccountingDefaults.AccessTokenRenewalMargin;
            if (cacheLifetime < TimeSpan.FromMinutes(1))
                cacheLifetime = TimeSpan.FromMinutes(1);
            var expirationUtc = DateTime.UtcNow.Add(cacheLifetime);

            if (isCustomConnection)
            {
                //Client-credentials grants never return OAuth 2.0 refresh tokens.
                AccessTokens[cacheKey] = (token.AccessToken, expirationUtc, null);
                // Custom tokens are cached under the key computed inside the lock; there is no
                // lineage to record.
                return (token.AccessToken, null);
            }

            var previousRefreshToken = connection.RefreshToken.Trim();
            // If Xero does not rotate the refresh token, the previous one remains the current
            // generation.
            var newRefreshToken = string.IsNullOrWhiteSpace(token.RefreshToken) ? previousRefreshToken : token.RefreshToken.Trim();

            // Cached under the new refresh token's key, which is the key later lookups will
            // compute once the connection is updated.
            AccessTokens[GetAccessTokenKey(connection, newRefreshToken)] = (token.AccessToken, expirationUtc, newRefreshToken);
            if (newRefreshToken != previousRefreshToken)
            {
                // Records previous to new so any caller still holding the old token advances
                // through GetNewestRefreshToken. The old cache entry is dropped because that grant
                // is spent.
                RefreshTokenRotations[GetRotationKey(connection, previousRefreshToken)] = newRefreshToken;
                AccessTokens.TryRemove(GetAccessTokenKey(connection, previousRefreshToken), out _);

                connection.RefreshToken = newRefreshToken;
                // Persisted while the lock is held, so the stored value is updated before another
                // renewal can start.
                await SaveRotatedRefreshTokenAsync(connection, newRefreshToken);
            }

            return (token.AccessToken, null);
        }
        finally
        {
            // Released on every path, including early returns and exceptions.
            TokenLock.Release();
        }
    }

    /// <summary>
    /// Remember a freshly returned access token without flushing unrelated tokens.
    /// </summary>
    public static void RememberAccessToken(XeroConnection connection, XeroTokenResponse token)
    {
        // Ignored when there is no connection or no access token, so callers can pass results
        // through unchecked.
        if (connection == null || string.IsNullOrEmpty(token?.AccessToken))
            return;

        var expiresInSeconds = token.ExpiresIn > 0 ? token.ExpiresIn : 1800;
        var cacheLifetime = TimeSpan.FromSeconds(expiresInSeconds) - XeroAccountingDefaults.AccessTokenRenewalMargin;
        if (cacheLifetime < TimeSpan.FromMinutes(1))
            cacheLifetime = TimeSpan.FromMinutes(1);

        // Adds or replaces only the entry for the connection's current refresh token; other grants
        // stay cached. Lifetime follows the same formula as GetAccessTokenAsync.
        AccessTokens[GetAccessTokenKey(connection, connection.RefreshToken)] = (token.AccessToken, DateTime.UtcNow.Add(cacheLifetime), connection.RefreshToken?.Trim());
    }

    /// <summary>
    /// Revoke a specific refresh token during disconnect or credential replacement.
    /// </summary>
    public virtual async Task<string> RevokeRefreshTokenAsync(string clientId, string clientSecret, string refreshToken)
    {
        // Null means success, and a blank token counts as nothing to revoke.
        if (string.IsNullOrWhiteSpace(refreshToken))
            return null;

        using var request = new HttpRequestMessage(HttpMethod.Post, XeroAccountingDefaults.RevocationUrl)
        {
            Content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new("token", refreshToken.Trim())
            })
        };

        request.Headers.Authorization = GetBasicAuthorization(clientId, clientSecret);

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            // A success status ends the call without reading the body.
            using var response = await _httpClient.SendAsync(request, timeout.Token);
            if (response.IsSuccessStatusCode)
                return null;

            var body = await response.Content.ReadAsStringAsync(timeout.Token);
            // Only the message is returned; the error code is not used here.
            return ParseError((int)response.StatusCode, body).Message;
        }
        catch (OperationCanceledException)
        {
            return "Timeout revoking the Xero token.";
        }
        catch (HttpRequestException exc)
        {
            return $"Error revoking the Xero token: {exc.Message}";
        }
    }

    #endregion

    #region Xero API calls

    /// <summary>
    /// Runs one logical call as a loop of attempts. Each pass checks the tenant lockout, gets a
    /// token, sends, classifies the reply, logs it and either returns or waits and repeats.
    /// canRepeat limits repeats after timeouts, network errors and 5xx to GETs and requests
    /// carrying an idempotency key, so a non-idempotent write is not submitted twice.
    /// </summary>
    public virtual async Task<XeroResponse<TResult>> SendAsync<TResult>(XeroConnection connection, HttpMethod method, string url, object body = null, string idempotencyKey = null, bool sendTenant = true)
    {
        //Serialize the body once. Repeating an operation must submit the same payload
        //and idempotency key instead of regenerating either between attempts.
        var json = body != null ? JsonConvert.SerializeObject(body, SerializerSettings) : null;
        var canRepeat = method == HttpMethod.Get || !string.IsNullOrEmpty(idempotencyKey);
        // Allows exactly one renew-and-retry after a 401; a second 401 is returned as an
        // authorization error.
        var tokenRenewed = false;

        for (var attempt = 1; ; attempt++)
        {
            // A fresh result per attempt, so status, body and error from a failed attempt never
            // leak into the next one.
            var result = new XeroResponse<TResult>
            {
                Method = method.Method,
                Url = url,
                RequestBody = json
            };

            //Skip tenant requests while the daily quota lockout is active.
            if (sendTenant && IsDailyLimitReached(connection?.TenantId))
            {
                result.DailyLimitReached = true;
                // Falls back to one hour from now if the entry was removed between the check and
                // this read.
                result.RetryAtUtc = TenantDailyLimits.TryGetValue(connection.TenantId, out var retryAtUtc) ? retryAtUtc : DateTime.UtcNow.AddHours(1);
                result.Error = $"The daily Xero API limit for this organization has been reached. Synchronization will resume on {result.RetryAtUtc:g}.";
                return result;
            }

            // tokenRenewed is true only after a 401, which forces GetAccessTokenAsync past its
            // cache.
            var (token, error) = await GetAccessTokenAsync(connection, tokenRenewed);
            if (string.IsNullOrEmpty(token))
            {
                result.Error = error;
                result.IsAuthorizationError = true;
                return result;
            }

            // Tenant-scoped calls cannot be sent without a tenant id; connection-level calls pass
            // sendTenant false and skip this.
            if (sendTenant && string.IsNullOrWhiteSpace(connection.TenantId))
            {
                result.Error = "Xero has not selected an organization. Select Connect with Xero again.";
                result.IsAuthorizationError = true;
                return result;
            }
            
            using var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            if (sendTenant)
                request.Headers.TryAddWithoutValidation("xero-tenant-id", connection.TenantId.Trim());

            if (!string.IsNullOrEmpty(idempotencyKey))
                request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey.Length > 128 ? idempotencyKey[..128] : idempotencyKey);

            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            // Each attempt gets its own timeout covering both the send and the body read.
            using var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(XeroAccountingDefaults.RequestTimeoutSeconds));
            
            HttpResponseMessage response = null;
            var retry = false;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                response = await _httpClient.SendAsync(request, requestTimeout.Token);
                var responseBody = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                stopwatch.Stop();

                result.StatusCode = (int)response.StatusCode;
                result.Body = responseBody;
                result.IsSuccess = response.IsSuccessStatusCode;
                // Quota headers are read on every response, including errors, so callers can
                // throttle before hitting a limit.
                result.DayLimitRemaining = ReadIntHeader(response, "X-DayLimit-Remaining");
                result.MinuteLimitRemaining = ReadIntHeader(response, "X-MinLimit-Remaining");

                // A first 401 renews the token and repeats at once without delay. The attempt
                // counter still advances, and `continue` leaves the scope, which disposes the
                // request and timeout.
                if (response.StatusCode == HttpStatusCode.Unauthorized && !tokenRenewed)
                {
                    tokenRenewed = true;
                    await LogMessageAsync($"Unauthorized, {method.Method}, {url}, Xero rejected the access token ({Mask(token)}). Renewing and retrying once.");
                    response.Dispose();
                    continue;
                }

                if (result.IsSuccess)
                {
                    // An empty success body leaves Data at its default value rather than failing.
                    if (!string.IsNullOrWhiteSpace(responseBody))
                    {
                        try
                        {
                            result.Data = JsonConvert.DeserializeObject<TResult>(responseBody, SerializerSettings);
                        }
                        catch (Exception exc)
                        {
                            // A 2xx whose body cannot be deserialized is reported as a failure,
                            // with no retry.
                            result.IsSuccess = false;
                            result.Error = $"Unable to read the Xero response. {exc.Message}";
                        }
                    }
                }
                else
                {
                    (result.Error, result.ErrorCode) = ParseError(result.StatusCode, responseBody);
                    // 400 marks Xero validation failures; 401 and 403 mark authorization problems.
                    result.IsValidationError = response.StatusCode == HttpStatusCode.BadRequest;
                    result.IsAuthorizationError = response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden;

                    if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        //Xero reports 429 for several quota scopes. Only the daily tenant
                        //quota should pause later tenant-scoped operations until the retry time.
                        var limitProblem = ReadHeader(response, "X-Rate-Limit-Problem");
                        // A day-scope 429 is recognized either from the rate-limit problem header
                        // or from a day quota of exactly zero. It then records a tenant lockout
                        // and is not retried. Any other 429, such as a minute limit, is retried
                        // even for non-repeatable methods.
                        var dailyLimitExhausted = limitProblem?.Contains("day", StringComparison.InvariantCultureIgnoreCase) == true ||
                            result.DayLimitRemaining == 0;

                        if (dailyLimitExhausted)
                        {
                            result.DailyLimitReached = true;
                            result.RetryAtUtc = GetRetryAtUtc(response, TimeSpan.FromHours(1));
                            if (!string.IsNullOrWhiteSpace(connection.TenantId))
                                TenantDailyLimits[connection.TenantId] = result.RetryAtUtc.Value;

                            result.Error = $"{result.Error} The daily Xero API limit has been reached. Synchronization will resume on {result.RetryAtUtc:g}.";
                        }
                        else
                        {
                            retry = true;
                        }
                    }

                    // Server errors are repeated only when canRepeat allows it.
                    if (result.StatusCode >= 500)
                        retry = canRepeat;
                }
            }
            catch (OperationCanceledException)
            {
                stopwatch.Stop();
                result.Error = $"Xero did not finish the operation in {XeroAccountingDefaults.RequestTimeoutSeconds} seconds.";
                result.IsTimeout = true;
                // The request may have reached Xero before timing out, so only repeatable calls
                // are tried again.
                retry = canRepeat;
            }
            catch (HttpRequestException exc)
            {
                stopwatch.Stop();
                result.Error = $"Network error calling Xero: {exc.Message}";
                retry = canRepeat;
            }

            // Recorded for every attempt, including failed ones.
            result.DurationMs = (int)stopwatch.ElapsedMilliseconds;

            // Request and response bodies are capped at 20000 characters each; the token is
            // masked.
            if (await IsDebugEnabledAsync())
                await _zendatraLogger.LogMessageAsync($"Attempt {attempt}, {method.Method}, {url}, {result.StatusCode}, {result.DurationMs}ms, Access token: {Mask(token)}, Tenant: {connection.TenantId}, Idempotency: {idempotencyKey}, DayLimit: {result.DayLimitRemaining}, MinLimit: {result.MinuteLimitRemaining}{Environment.NewLine}Request: {Truncate(json, 20000)}{Environment.NewLine}Response: {Truncate(result.Body, 20000)}" +
                    (string.IsNullOrEmpty(result.Error) ? string.Empty : $"{Environment.NewLine}Error: {result.Error}"));

            //Capture the delay before disposing the response. The next attempt creates
            //a fresh request, content stream, headers, and cancellation token.
            var delay = retry ? GetRetryDelay(response, attempt) : TimeSpan.Zero;
            // The response is null when SendAsync itself threw; GetRetryDelay then uses plain
            // backoff.
            response?.Dispose();

            // Stops when the attempt is final, attempts are used up, or the server asks for a
            // longer wait than allowed. For example, a GET returning 503 without Retry-After waits
            // 1s, then 2s, then 4s, until MaxAttemptsPerRequest is reached.
            if (!retry || attempt >= XeroAccountingDefaults.MaxAttemptsPerRequest || delay > XeroAccountingDefaults.MaxRetryDelay)
            {
                //Preserve the reset time for minute-scope limits. Daily limits already
                //have a persisted timestamp from RetryAfter.
                if (result.StatusCode == 429 && !result.DailyLimitReached)
                {
                    result.IsRateLimited = true;
                    result.RetryAtUtc = DateTime.UtcNow.Add(delay > TimeSpan.Zero ? delay : TimeSpan.FromMinutes(1));
                }

                return result;
            }

            // The 401 renewal path never reaches this wait, so its repeat is immediate.
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay);
        }
    }

    public virtual Task<XeroResponse<XeroEnvelope>> SendAccountingAsync(XeroConnection connection, HttpMethod method, string path, IEnumerable<KeyValuePair<string, string>> query = null, object body = null, string idempotencyKey = null)
    {
        // Accounting calls are always tenant-scoped, so the lockout check and tenant header apply.
        // The query string is built after the path, with empty parameters dropped.
        return SendAsync<XeroEnvelope>(connection, method, $"{XeroAccountingDefaults.APIAddress}{path}{BuildQuery(query)}", body, idempotencyKey);
    }

    /// <summary>
    /// Shorten verbose validation responses before writing them to debug logs.
    /// </summary>
    public static string Truncate(string text, int maxLength)
    {
        // Text at or under the limit, as well as null or empty text, is returned unchanged.
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text;

        // The result can be up to three characters longer than maxLength because of the ellipsis.
        return text[..maxLength] + "...";
    }

    public virtual Task<XeroResponse<List<XeroTenantConnection>>> GetTenantsAsync(XeroConnection connection)
    {
        // The connections endpoint lists tenants for the grant itself, so it runs without a tenant
        // id. This lets it work before any tenant is chosen and bypasses the daily lockout.
        return SendAsync<List<XeroTenantConnection>>(connection, HttpMethod.Get, XeroAccountingDefaults.ConnectionsUrl, sendTenant: false);
    }

    /// <summary>
    /// Remove only the selected tenant link.
    /// </summary>
    public virtual Task<XeroResponse<JToken>> DeleteTenantConnectionAsync(XeroConnection connection, string connectionId)
    {
        // Also sent without a tenant header. No idempotency key is given, so a timeout or 5xx is
        // not repeated.
        return SendAsync<JToken>(connection, HttpMethod.Delete, $"{XeroAccountingDefaults.ConnectionsUrl}/{Uri.EscapeDataString(connectionId)}", sendTenant: false);
    }

    public virtual Task<XeroResponse<XeroEnvelope>> GetOrganisationAsync(XeroConnection connection)
    {
        // GETs are always repeatable on timeouts, network errors and 5xx.
        return SendAccountingAsync(connection, HttpMethod.Get, "/Organisation");
    }

    /// <summary>
    /// List the accounts in stable account-code order.
    /// </summary>
    public virtual Task<XeroResponse<XeroEnvelope>> GetAccountsAsync(XeroConnection connection)
    {
        // The order parameter is passed to Xero; no sorting happens here.
        return SendAccountingAsync(connection, HttpMethod.Get, "/Accounts", new List<KeyValuePair<string, string>> { new("order", "Code ASC") });
    }

    /// <summary>
    /// List tax rates.
    /// </summary>
    public virtual Task<XeroResponse<XeroEnvelope>> GetTaxRatesAsync(XeroConnection connection)
    {
        return SendAccountingAsync(connection, HttpMethod.Get, "/TaxRates", new List<KeyValuePair<string, string>> { new("order", "Name ASC") });
    }

    /// <summary>
    /// List tracking categories.
    /// </summary>
    public virtual Task<XeroResponse<XeroEnvelope>> GetTrackingCategoriesAsync(XeroConnection connection)
    {
        return SendAccountingAsync(connection, HttpMethod.Get, "/TrackingCategories", new List<KeyValuePair<string, string>> { new("order", "Name ASC") });
    }

    public virtual Task<XeroResponse<XeroEnvelope>> GetBrandingThemesAsync(XeroConnection connection)
    {
        return SendAccountingAsync(connection, HttpMethod.Get, "/BrandingThemes");
    }
    
    /// <summary>
    /// Search contacts with a Xero WHERE filter.
    /// </summary>
    public virtual Task<XeroResponse<XeroEnvelope>> FindContactsAsync(XeroConnection connection, string where)
    {
        // The WHERE expression is sent as given; callers should pass values through
        // EscapeWhereValue. Archived contacts are excluded.
        return SendAccountingAsync(connection, HttpMethod.Get, "/Contacts", new List<KeyValuePair<string, string>> { new("where", where), new("includeArchived", "false") });
    }

    /// <summary>
    /// Submit a contact.
    /// </summary>
    public virtual Task<XeroResponse<XeroEnvelope>> CreateContactAsync(XeroConnection connection, XeroContact contact, string idempotencyKey)
    {
        // PUT is repeatable only when the idempotency key is non-empty.
        return SendAccountingAsync(connection, HttpMethod.Put, "/Contacts", null, new XeroEnvelope { Contacts = new List<XeroContact> { contact } }, idempotencyKey);
    }

    /// <summary>
    /// List Xero items.
    /// </summary>
    public virtual Task<XeroResponse<XeroEnvelope>> GetItemsAsync(XeroConnection connection)
    {
        return SendAccountingAsync(connection, HttpMethod.Get, "/Items", new List<KeyValuePair<string, string>> { new("order", "Name ASC") });
    }

    /// <summary>
    /// Upsert a batch of items.
    /// </summary>
    public virtual Task<XeroResponse<XeroEnvelope>> CreateItemsAsync(XeroConnection connection, IList<XeroItem> items, string idempotencyKey)
    {
        // summarizeErrors=false asks for per-item validation results instead of a single summary
        // error. unitdp=4 asks for unit amounts to four decimal places.
        return SendAccountingAsync(connection, HttpMethod.Put, "/Items", new List<KeyValuePair<string, string>> { new("summarizeErrors", "false"), new("unitdp", "4") }, new XeroEnvelope { Items = items.ToList() }, idempotencyKey);
    }

    public virtual Task<XeroResponse<XeroEnvelope>> CreateInvoiceAsync(XeroConnection connection, XeroInvoice invoice, string idempotencyKey)
    {
        // Sends one invoice wrapped in the envelope's list, with four-decimal unit amounts.
        return SendAccountingAsync(connection, HttpMethod.Put, "/Invoices", new List<KeyValuePair<string, string>> { new("unitdp", "4") }, new XeroEnvelope { Invoices = new List<XeroInvoice> { invoice } }, idempotencyKey);
    }

    /// <summary>
    /// Search invoices with a Xero WHERE filter.
    /// </summary>
    public virtual Task<XeroResponse<XeroEnvelope>> FindInvoicesAsync(XeroConnection connection, string where)
    {
        // Results are ordered by date, oldest first, and archived invoices are excluded.
        return SendAccountingAsync(connection, HttpMethod.Get, "/Invoices", new List<KeyValuePair<string, string>> { new("where", where), new("includeArchived", "false"), new("order", "Date ASC") });
    }

    /// <summary>
    /// Retrieve an invoice by ID.
    /// </summary>
    public virtual Task<XeroResponse<XeroEnvelope>> GetInvoiceAsync(XeroConnection connection, string invoiceId)
    {
        // Also requests four-decimal unit amounts so returned line amounts match what was sent.
        return SendAccountingAsync(connection, HttpMethod.Get, $"/Invoices/{Uri.EscapeDataString(invoiceId)}", new List<KeyValuePair<string, string>> { new("unitDP", "4") });
    }

    /// <summary>
    /// Update the status of an invoice.
    /// </summary>
    public virtual Task<XeroResponse<XeroEnvelope>> UpdateInvoiceStatusAsync(XeroConnection connection, string invoiceId, string status)
    {
        // Only the id and status are set, and the serializer drops null properties. The call
        // carries no idempotency key, so it is not repeated after a timeout or 5xx.
        return SendAccountingAsync(connection, HttpMethod.Post, $"/Invoices/{Uri.EscapeDataString(invoiceId)}", null, new XeroEnvelope { Invoices = new List<XeroInvoice> { new() { InvoiceID = invoiceId, Status = status } } });
    }

    public virtual Task<XeroResponse<XeroEnvelope>> EmailInvoiceAsync(XeroConnection connection, string invoiceId)
    {
        // Sends an empty JSON object as the body; without an idempotency key, timeouts and 5xx are
        // not repeated.
        return SendAccountingAsync(connection, HttpMethod.Post, $"/Invoices/{Uri.EscapeDataString(invoiceId)}/Email", null, new JObject());
    }

    public virtual Task<XeroResponse<XeroEnvelope>> CreatePaymentAsync(XeroConnection connection, XeroPayment payment, string idempotencyKey)
    {
        // One payment per request, repeatable only with a non-empty idempotency key.
        return SendAccountingAsync(connection, HttpMethod.Put, "/Payments", null, new XeroEnvelope { Payments = new List<XeroPayment> { payment } }, idempotencyKey);
    }

    public virtual Task<XeroResponse<XeroEnvelope>> CreateCreditNoteAsync(XeroConnection connection, XeroCreditNote creditNote, string idempotencyKey)
    {
        // Four-decimal unit amounts, as with invoices.
        return SendAccountingAsync(connection, HttpMethod.Put, "/CreditNotes", new List<KeyValuePair<string, string>> { new("unitdp", "4") }, new XeroEnvelope { CreditNotes = new List<XeroCreditNote> { creditNote } }, idempotencyKey);
    }

    /// <summary>
    /// Search credit notes with a Xero WHERE filter.
    /// </summary>
    public virtual Task<XeroResponse<XeroEnvelope>> FindCreditNotesAsync(XeroConnection connection, string where)
    {
        // Unlike FindInvoicesAsync, includeArchived is not passed here.
        return SendAccountingAsync(connection, HttpMethod.Get, "/CreditNotes", new List<KeyValuePair<string, string>> { new("where", where), new("order", "Date ASC") });
    }

    public virtual Task<XeroResponse<XeroEnvelope>> GetCreditNoteAsync(XeroConnection connection, string creditNoteId)
    {
        // The id is escaped, so any value only ever forms a single path segment.
        return SendAccountingAsync(connection, HttpMethod.Get, $"/CreditNotes/{Uri.EscapeDataString(creditNoteId)}");
    }

    /// <summary>
    /// Allocate a credit note to an invoice.
    /// </summary>
    public virtual Task<XeroResponse<XeroEnvelope>> AllocateCreditNoteAsync(XeroConnection connection, string creditNoteId, XeroAllocation allocation, string idempotencyKey)
    {
        // The allocation is posted under the credit note's own path; the target invoice is carried
        // inside the allocation body.
        return SendAccountingAsync(connection, HttpMethod.Put, $"/CreditNotes/{Uri.EscapeDataString(creditNoteId)}/Allocations", null, new XeroEnvelope { Allocations = new List<XeroAllocation> { allocation } }, idempotencyKey);
    }

    #endregion
}
