namespace SelriLio.Services;

/// <summary>How dictation behaves in one app; a setting the profile leaves out keeps the normal behaviour.</summary>
public sealed class AppProfile
{
    /// <summary>A space after each dictation, so the next one does not run into it. Off for apps that trim or reject it.</summary>
    public bool TrailingSpace { get; init; } = true;
}
