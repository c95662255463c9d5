/*
 * Carries one input endpoint's identity, display name and default and active flags; ToString shows
 * only the name.
 */
namespace SelriLio.Models;

/// <summary>An input (microphone) endpoint.</summary>
public sealed class AudioDevice
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public bool IsDefault { get; init; }
    public bool IsActive { get; init; }
    public override string ToString() => Name;
}
