using System.Runtime.InteropServices;

namespace SelriLio.Helpers;

/// <summary>
/// Plain text on the clipboard through Win32, which the paste path and the pages share. Another app
/// may hold the clipboard open for a moment, so opening is retried briefly.
/// </summary>
public static class ClipboardManager
{
    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 0x2;
    private const int OpenAttempts = 10;
    private const int OpenRetryMs = 20;

    private static readonly IntPtr HWND_MESSAGE = new(-3);

    /// <summary>
    /// The clipboard's owner: opened with no window, EmptyClipboard leaves the clipboard without an
    /// owner and SetClipboardData fails. A message-only window made by the first caller, the UI thread,
    /// whose loop answers the messages Windows sends the owner.
    /// </summary>
    private static readonly Lazy<IntPtr> Owner = new(() =>
        CreateWindowEx(0, "STATIC", null, 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string? windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern int CountClipboardFormats();

    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardData(uint format);

    [DllImport("user32.dll")]
    private static extern IntPtr SetClipboardData(uint format, IntPtr memory);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr memory);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr memory);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalFree(IntPtr memory);

    /// <summary>False when the clipboard could not be opened or written.</summary>
    public static bool SetText(string text)
    {
        if (!TryOpen())
            return false;
        try
        {
            EmptyClipboard();
            // UTF-16 plus the terminating null; the clipboard owns the memory once SetClipboardData succeeds.
            var memory = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)((text.Length + 1) * 2));
            var target = GlobalLock(memory);
            Marshal.Copy(text.ToCharArray(), 0, target, text.Length);
            Marshal.WriteInt16(target, text.Length * 2, 0);
            GlobalUnlock(memory);
            if (SetClipboardData(CF_UNICODETEXT, memory) != IntPtr.Zero)
                return true;
            GlobalFree(memory);
            return false;
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>
    /// The clipboard's text, or null. <paramref name="otherContent"/> is true when it holds something
    /// that is not text (an image, files), which a text-only restore cannot bring back.
    /// </summary>
    internal static string? GetText(out bool otherContent)
    {
        otherContent = false;
        if (!TryOpen())
            return null;
        try
        {
            var memory = GetClipboardData(CF_UNICODETEXT);
            if (memory == IntPtr.Zero)
            {
                otherContent = CountClipboardFormats() > 0;
                return null;
            }
            var source = GlobalLock(memory);
            try
            {
                return Marshal.PtrToStringUni(source);
            }
            finally
            {
                GlobalUnlock(memory);
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    private static bool TryOpen()
    {
        for (var attempt = 0; attempt < OpenAttempts; attempt++)
        {
            if (OpenClipboard(Owner.Value))
                return true;
            Thread.Sleep(OpenRetryMs);
        }
        return false;
    }
}
