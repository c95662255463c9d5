namespace SelriLio.Services;

/// <summary>
/// Waits for held modifier keys (Ctrl, Alt, Win) to be released.
///
/// <para>Injected output combines with whatever is physically held, so the dictation
/// shortcut's own modifiers would turn typed keys into shortcuts (a "V" landing as
/// Ctrl+V) if output started while they are still down.</para>
///
/// <para><b>Fail soft, and bounded.</b> <see cref="WaitAsync"/> never hangs: it reports
/// false once the timeout passes with a modifier still held, and the caller goes on.</para>
/// </summary>
public static class ModifierRelease
{
    /// <summary>Generous for a human release, short enough to end a held shortcut.</summary>
    public const int DefaultTimeoutMs = 2000;

    private const int PollMs = 15;

    public static async Task<bool> WaitAsync(Func<bool> anyModifierHeld, int timeoutMs = DefaultTimeoutMs)
    {
        // TickCount64 is monotonic, so clock changes cannot stretch or cut the timeout.
        var deadline = Environment.TickCount64 + timeoutMs;
        // Checked before the first delay, so nothing held returns true at once.
        while (anyModifierHeld())
        {
            if (Environment.TickCount64 >= deadline)
                return false;
            await Task.Delay(PollMs);
        }
        return true;
    }
}
