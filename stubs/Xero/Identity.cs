// Stand-in for Xero's identity and Accounting API servers, which can't be reached from here.
// This file answers the identity endpoints: authorize, token, revocation and connections.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace XeroStandIn;

public static class Identity
{
    public static void MapIdentity(this WebApplication app)
    {
        app.MapGet("/identity/connect/authorize", Authorize);
        app.MapPost("/connect/token", Token);
        app.MapPost("/connect/revocation", Revocation);
        app.MapGet("/connections", ListConnections);
        app.MapDelete("/connections/{id}", DeleteConnection);
    }

    /// <summary>
    /// This stub redirects back at once with a new code or an error, with no sign-in, consent or
    /// choice of organisation, unlike Xero, whose authorize page has the user log in and pick the
    /// organisations to connect before it redirects.
    /// </summary>
    private static IResult Authorize(HttpContext context, StandInState state)
    {
        var query = context.Request.Query;
        string clientId = query["client_id"].ToString(), redirectUri = query["redirect_uri"].ToString(), scope = query["scope"].ToString(), stateValue = query["state"].ToString();
        lock (state.Gate)
        {
            var app = state.FindApp(clientId);
            if (app == null || !app.IsWeb)
                return ErrorPage("unauthorized_client", "Unknown client or client not enabled for the authorization code flow.");
            if (!app.RedirectUris.Contains(redirectUri, StringComparer.Ordinal))
                return ErrorPage("unauthorized_client", "Invalid redirect_uri.");

            var parameters = query["response_type"] != "code"
                ? $"error=unsupported_response_type"
                : string.IsNullOrWhiteSpace(scope)
                    ? "error=invalid_scope"
                    : $"code={Uri.EscapeDataString(state.NewCode(app, redirectUri, scope.Trim()))}&scope={Uri.EscapeDataString(scope.Trim())}";
            if (!string.IsNullOrEmpty(stateValue))
                parameters += $"&state={Uri.EscapeDataString(stateValue)}";
            return Results.Redirect(redirectUri + (redirectUri.Contains('?') ? "&" : "?") + parameters);
        }
    }

    private static async Task<IResult> Token(HttpContext context, StandInState state)
    {
        var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
        lock (state.Gate)
        {
            var app = ClientFromBasic(context, state);
            if (app == null)
                return OAuthError(401, "invalid_client", "Unknown client or wrong client secret.");
            if (form == null)
                return OAuthError(400, "invalid_request", "The body must be form encoded.");

            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                {
                    if (!app.IsWeb)
                        return OAuthError(400, "unauthorized_client", "This client may not use the authorization_code grant.");
                    var code = state.TakeCode(form["code"]);
                    if (code == null || code.App != app)
                        return OAuthError(400, "invalid_grant", "The code is unknown, expired or already used.");
                    if (code.RedirectUri != form["redirect_uri"])
                        return OAuthError(400, "invalid_grant", "The redirect_uri does not match the one of the authorization request.");
                    var authEventId = Guid.NewGuid().ToString();
                    state.Connect(app, authEventId);
                    var grant = state.NewGrant(app, authEventId, code.Scope);
                    return Results.Json(state.IssueTokens(grant, code.Scope.Split(' ').Contains("offline_access")), J.Output);
                }
                case "refresh_token":
                {
                    if (!app.IsWeb)
                        return OAuthError(400, "unauthorized_client", "This client may not use the refresh_token grant.");
                    var grant = state.FindByRefreshToken(form["refresh_token"]);
                    if (grant == null || grant.App != app)
                        return OAuthError(400, "invalid_grant", "The refresh token is unknown, revoked or already used.");
                    return Results.Json(state.IssueTokens(grant, true), J.Output);
                }
                case "client_credentials":
                {
                    if (!app.IsCustom)
                        return OAuthError(400, "unauthorized_client", "This client may not use the client_credentials grant.");
                    var requested = form["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (requested.Except(app.Scopes).FirstOrDefault() is { } unknown)
                        return OAuthError(400, "invalid_scope", $"The scope '{unknown}' is not granted to this custom connection.");
                    var grant = state.NewGrant(app, app.AuthEventId!, string.Join(" ", requested.Length > 0 ? requested : app.Scopes.ToArray()));
                    return Results.Json(state.IssueTokens(grant, false), J.Output);
                }
                case "":
                    return OAuthError(400, "invalid_request", "The grant_type is missing.");
                default:
                    return OAuthError(400, "unsupported_grant_type", $"The grant type '{form["grant_type"]}' is not supported.");
            }
        }
    }

    private static async Task<IResult> Revocation(HttpContext context, StandInState state)
    {
        var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
        lock (state.Gate)
        {
            var app = ClientFromBasic(context, state);
            if (app == null)
                return OAuthError(401, "invalid_client", "Unknown client or wrong client secret.");
            if (string.IsNullOrEmpty(form?["token"]))
                return OAuthError(400, "invalid_request", "The token is missing.");
            var grant = state.FindByRefreshToken(form["token"]);
            if (grant != null && grant.App == app)
                state.Revoke(grant);
            return Results.Ok();
        }
    }

    private static IResult ListConnections(HttpContext context, StandInState state)
    {
        lock (state.Gate)
        {
            var grant = state.Authenticate(context.Request.Headers.Authorization);
            if (grant == null)
                return Unauthorized();
            var list = state.Connections.Where(c => c.ClientId == grant.App.ClientId).Select(c => (JsonNode)new JsonObject
            {
                ["id"] = c.Id,
                ["authEventId"] = c.AuthEventId,
                ["tenantId"] = c.TenantId,
                ["tenantType"] = "ORGANISATION",
                ["tenantName"] = state.Tenants.TryGetValue(c.TenantId, out var tenant) ? (string?)tenant.Organisation["Name"] : null,
                ["createdDateUtc"] = c.Created.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture),
                ["updatedDateUtc"] = c.Updated.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture)
            }).ToArray();
            return Results.Text(new JsonArray(list).ToJsonString(J.Output), "application/json");
        }
    }

    private static IResult DeleteConnection(HttpContext context, StandInState state, string id)
    {
        lock (state.Gate)
        {
            var grant = state.Authenticate(context.Request.Headers.Authorization);
            if (grant == null)
                return Unauthorized();
            var removed = state.Connections.RemoveAll(c => c.ClientId == grant.App.ClientId && string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
            return removed > 0 ? Results.NoContent() : Results.Json(Problem(404, "NotFound", "The connection could not be found."), J.Output, statusCode: 404);
        }
    }

    /// <summary>The registered app named by the Basic authorization header, when the secret matches.</summary>
    private static AppRegistration? ClientFromBasic(HttpContext context, StandInState state)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return null;
        string decoded;
        try
        {
            decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
        }
        catch (FormatException)
        {
            return null;
        }
        var colon = decoded.IndexOf(':');
        if (colon < 0)
            return null;
        var app = state.FindApp(decoded[..colon]);
        return app != null && app.ClientSecret == decoded[(colon + 1)..] ? app : null;
    }

    public static JsonObject Problem(int status, string title, string detail) =>
        new() { ["Type"] = null, ["Title"] = title, ["Status"] = status, ["Detail"] = detail };

    public static IResult Unauthorized() =>
        Results.Json(Problem(401, "Unauthorized", "AuthenticationUnsuccessful"), J.Output, statusCode: 401);

    private static IResult OAuthError(int status, string error, string description) =>
        Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, J.Output, statusCode: status);

    private static IResult ErrorPage(string error, string description) => Results.Content(
        $"<!DOCTYPE html><html><head><title>Xero | Authorization error</title></head><body><h1>Sorry, something went wrong</h1>" +
        $"<p>Error: {WebUtility.HtmlEncode(error)}</p><p>{WebUtility.HtmlEncode(description)}</p></body></html>",
        "text/html; charset=utf-8", Encoding.UTF8, 400);
}
