namespace SelriLio.Services.Parakeet;

/// <summary>Sample preparation for the Parakeet decoder.</summary>
public static class ParakeetAudio
{
    /// <summary>
    /// A copy of the samples followed by <paramref name="ms"/> of zeros: the decoder drops the last
    /// word when speech runs right up to the end of the buffer.
    /// </summary>
    public static float[] AppendSilence(float[] samples, int ms, int sampleRate)
    {
        var padded = new float[samples.Length + (int)((long)ms * sampleRate / 1000)];
        samples.CopyTo(padded, 0);
        return padded;
    }
}
