using System.Text.Json.Serialization;

namespace Zaldelin.Core;

/// <summary>
/// The signed-in identity an agent service holds: the account email, the refresh credential,
/// and the optional API origin, region, access token and token expiry.
/// </summary>
public sealed record DeviceSession(
    string Email,
    string RefreshCredential,
    string? ApiBase = null,
    string? Region = null,
    string? Token = null,
    DateTimeOffset? TokenExpiresAt = null)
{
    /// <summary>
    /// <see cref="ApiBase"/> as a validated absolute origin, or <c>null</c> when it is absent or
    /// unusable.
    /// </summary>
    [JsonIgnore]
    public Uri? ApiBaseUri => ApiBases.TryValidate(ApiBase, out var origin, out _) ? origin : null;
}

/// <summary>
/// The approval record the device flow returns: a transfer token, the API origin and the region.
/// </summary>
public sealed record DeviceApproval(
    string TransferToken,
    Uri ApiBase,
    string Region);
