using MelveVo.Plugin.Misc.XeroAccounting.Domain;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// The credentials of a connection to a Xero account, along with how that connection was authorized.
/// </summary>
public class XeroConnection
{
    #region Properties

    /// <summary>
    /// Gets or sets the store the connection belongs to; 0 is the connection shared by all stores.
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the type of the connection.
    /// </summary>
    public XeroConnectionType ConnectionType { get; set; }

    /// <summary>
    /// Gets or sets the client ID.
    /// </summary>
    public string ClientId { get; set; }

    /// <summary>
    /// Gets or sets the client secret.
    /// </summary>
    public string ClientSecret { get; set; }

    /// <summary>
    /// Gets or sets the authorization scopes.
    /// </summary>
    public string Scopes { get; set; }

    /// <summary>
    /// Gets or sets the refresh token.
    /// </summary>
    public string RefreshToken { get; set; }

    /// <summary>
    /// Gets or sets the ID of the connected Xero organization.
    /// </summary>
    public string TenantId { get; set; }

    /// <summary>
    /// Gets or sets a callback for persisting the refresh token, which Xero might have rotated on access.
    /// </summary>
    public Func<string, Task> SaveRefreshTokenAsync { get; set; }

    #endregion

    #region Properties

    /// <summary>
    /// Gets a value indicating whether the credentials are complete enough for any operation.
    /// </summary>
    public bool HasCredentials => !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);

    /// <summary>
    /// Gets a value indicating whether API calls are possible. Custom connections minting credentials on demand don't need a refresh token.
    /// </summary>
    public bool CanAuthorize => HasCredentials && (ConnectionType is XeroConnectionType.CustomConnection || !string.IsNullOrWhiteSpace(RefreshToken));

    #endregion
}
