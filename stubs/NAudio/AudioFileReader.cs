// Replacement for NAudio.Wave.AudioFileReader of the NAudio 2.2.1 package, which cannot be referenced
// here (it needs NAudio.WinForms, which is not served). It keeps the members the program calls: open
// a file by path, read it as IEEE float samples (ISampleProvider) or bytes (WaveStream, for
// WaveOutEvent.Init), TotalTime and Dispose. Like the original it reads .wav through WaveFileReader
// and other formats through Media Foundation (Windows only).

namespace NAudio.Wave;

public sealed class AudioFileReader : WaveStream, ISampleProvider
{
    private readonly WaveStream _source;
    private readonly ISampleProvider _samples;

    public AudioFileReader(string fileName)
    {
        _source = Path.GetExtension(fileName).Equals(".wav", StringComparison.OrdinalIgnoreCase)
            ? new WaveFileReader(fileName)
            : new MediaFoundationReader(fileName);
        _samples = _source.ToSampleProvider();
    }

    public override WaveFormat WaveFormat => _samples.WaveFormat;

    /// <summary>In bytes of the float output, so TotalTime comes out in the source's duration.</summary>
    public override long Length => _source.Length / _source.WaveFormat.BlockAlign * WaveFormat.BlockAlign;

    public override long Position
    {
        get => _source.Position / _source.WaveFormat.BlockAlign * WaveFormat.BlockAlign;
        set => _source.Position = value / WaveFormat.BlockAlign * _source.WaveFormat.BlockAlign;
    }

    public int Read(float[] buffer, int offset, int count) => _samples.Read(buffer, offset, count);

    public override int Read(byte[] buffer, int offset, int count)
        => Read(new WaveBuffer(buffer).FloatBuffer, offset / 4, count / 4) * 4;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _source.Dispose();
        base.Dispose(disposing);
    }
}
