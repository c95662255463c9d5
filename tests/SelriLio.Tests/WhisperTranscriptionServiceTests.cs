/*
 * Tests that WhisperTranscriptionService rejects a file that is not a model and keeps nothing
 * loaded. Also tests that NAudio's AudioFileReader reads a 16-bit recording as float samples with
 * the right length.
 */
using NAudio.Wave;
using SelriLio.Services;

namespace SelriLio.Tests;

public sealed class WhisperTranscriptionServiceTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    [Theory]
    [InlineData(0, typeof(FileNotFoundException))]
    [InlineData(1000, typeof(FileNotFoundException))]
    [InlineData(2_000_000, typeof(InvalidOperationException))]
    public async Task LoadingAFileThatIsNotAModelFailsAndLeavesNothingLoaded(int bytes, Type expected)
    {
        var path = Path.Combine(_dir, "not-a-model.bin");
        // With zero bytes no file is written, so the missing-file case needs no extra setup.
        if (bytes > 0)
            await File.WriteAllBytesAsync(path, Enumerable.Repeat((byte)0x5A, bytes).ToArray());
        using var service = new WhisperTranscriptionService();

        await Assert.ThrowsAsync(expected, () => service.LoadModelAsync(path));
        Assert.False(service.IsModelLoaded);
        Assert.Null(service.LoadedModelPath);
    }

    [Fact]
    public void RecordingIsReadAsFloatSamplesWithItsLength()
    {
        var path = Path.Combine(_dir, "a.wav");
        using (var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1)))
            writer.WriteSamples(Enumerable.Repeat((short)16384, 24000).ToArray(), 0, 24000);

        using var reader = new AudioFileReader(path);
        var samples = new float[30000];

        // 24000 samples at 16000 per second last 1.5 s.
        Assert.Equal(TimeSpan.FromSeconds(1.5), reader.TotalTime);
        Assert.Equal(WaveFormatEncoding.IeeeFloat, reader.WaveFormat.Encoding);
        // Read returns only the 24000 samples that exist, not the size of the 30000-slot buffer.
        Assert.Equal(24000, reader.Read(samples, 0, samples.Length));
        // 16384 is half of the 16-bit full scale of 32768, so it reads back as 0.5f.
        Assert.Equal(0.5f, samples[100]);
    }
}
