/*
 * Reads SoundManager's private Themes table and helpers through reflection. It checks that every
 * distinct file named by any theme resolves to a path and can be read. WAV files go through the
 * program's own decoder, and MP3 files are checked by loading their first frame with NAudio.
 */
using System.Reflection;
using NAudio.Wave;
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class SoundAssetsTests
{
    /// <summary>
    /// The null-forgiving lookup fails the test if no static non-public method has that name.
    /// </summary>
    private static object? CallPrivate(string method, params object?[] args) =>
        typeof(SoundManager).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    [Fact]
    public void EveryThemeFile_IsInTheOutput_AndIsAValidFileOfItsFormat()
    {
        var themes = (Dictionary<string, (string Start, string Stop, string Cancel)>)typeof(SoundManager)
            .GetField("Themes", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        foreach (var name in themes.Values.SelectMany(t => new[] { t.Start, t.Stop, t.Cancel }).Distinct())
        {
            var path = Assert.IsType<string>(CallPrivate("ResolveSoundPath", name));
            if (name.EndsWith(".wav"))
            {
                // Decoded as the program does it: 48 kHz mono 16-bit, under a second.
                var pcm = Assert.IsType<byte[]>(CallPrivate("DecodeToMono16Pcm", path, null));
                // 96,000 bytes is one second of 48 kHz mono audio at two bytes per sample.
                Assert.InRange(pcm.Length, 1, 96_000);
                continue;
            }
            // MP3 goes through Media Foundation, Windows only; the first frame must start the file.
            Assert.EndsWith(".mp3", name);
            using var stream = File.OpenRead(path);
            var frame = Mp3Frame.LoadFromStream(stream);
            Assert.Equal(0, frame.FileOffset);
        }
    }
}
