using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SelriLio.Audio;

/// <summary>
/// Shrinks a kept recording with Windows' own AAC encoder (Media Foundation): the capture WAV is
/// in the device's format, often 48 kHz float, several megabytes a minute.
/// </summary>
public static class AudioCompressor
{
    /// <summary>The lowest bitrate the Windows AAC encoder offers; plenty for speech.</summary>
    private const int BitRate = 96_000;

    /// <summary>The encoder takes only these rates.</summary>
    private const int EncoderSampleRate = 48_000;

    /// <summary>The .m4a path beside the WAV, or the WAV path itself when no file was produced.</summary>
    public static string CompressToAac(string wavPath)
    {
        var aacPath = Path.ChangeExtension(wavPath, ".m4a");
        MediaFoundationApi.Startup();
        try
        {
            using var reader = new WaveFileReader(wavPath);
            // Speech needs one channel, and the encoder takes 16-bit PCM at 44.1 or 48 kHz only.
            ISampleProvider samples = new MonoDownmixSampleProvider(reader.ToSampleProvider());
            if (samples.WaveFormat.SampleRate is not (44_100 or EncoderSampleRate))
                samples = new WdlResamplingSampleProvider(samples, EncoderSampleRate);
            MediaFoundationEncoder.EncodeToAac(samples.ToWaveProvider16(), aacPath, BitRate);
        }
        catch
        {
            File.Delete(aacPath);
            throw;
        }

        if (new FileInfo(aacPath) is { Exists: true, Length: > 0 })
            return aacPath;
        File.Delete(aacPath);
        return wavPath;
    }
}
