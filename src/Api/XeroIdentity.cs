using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.XeroAccounting.Api;

/// <summary>
/// Represents the answer of the identity server's token endpoint
/// </summary>
public class XeroTokenResponse
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }

    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonProperty("token_type")]
    public string TokenType { get; set; }

    [JsonProperty("scope")]
    public string Scope { get; set; }
}

/// <summary>
/// Represents an organisation (tenant) that a connection may use
/// </summary>
public class XeroTenantConnection
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("authEventId")]
    public string AuthEventId { get; set; }

    [JsonProperty("tenantId")]
    public string TenantId { get; set; }

    [JsonProperty("tenantType")]
    public string TenantType { get; set; }

    [JsonProperty("tenantName")]
    public string TenantName { get; set; }
}

/// <summary>
/// Represents an error body of the identity server or of the Accounting API
/// </summary>
public class XeroApiError
{
    public string Type { get; set; }

    public string Message { get; set; }

    public JArray Elements { get; set; }

    [JsonProperty("error")]
    public string Error { get; set; }

    [JsonProperty("error_description")]
    public string ErrorDescription { get; set; }

    public string Title { get; set; }

    public string Detail { get; set; }
}
