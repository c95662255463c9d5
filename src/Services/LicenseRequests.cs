using System.Text.Json.Serialization;

namespace SelriLio.Services;

/// <summary>Body of Polar's customer-portal license-key activate call; the label names this PC.</summary>
public sealed record LicenseActivateRequest<TKey, TOrganizationId, TLabel>(
    [property: JsonPropertyName("key")] TKey Key,
    [property: JsonPropertyName("organization_id")] TOrganizationId OrganizationId,
    [property: JsonPropertyName("label")] TLabel Label);

/// <summary>Body of Polar's customer-portal validate and deactivate calls, naming one activation.</summary>
public sealed record LicenseKeyRequest<TKey, TOrganizationId, TActivationId>(
    [property: JsonPropertyName("key")] TKey Key,
    [property: JsonPropertyName("organization_id")] TOrganizationId OrganizationId,
    [property: JsonPropertyName("activation_id")] TActivationId ActivationId);
