/*
 * Record carrying result text plus inference, audio, chunk and wait totals.
 */
namespace SelriLio.Services
{
    public sealed record StreamingResult(
        string Text,
        long TotalInferenceMs,
        double DecodedAudioSeconds,
        int ChunkCount,
        long FinishWaitMs);
}
