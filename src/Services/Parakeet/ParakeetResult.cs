namespace SelriLio.Services.Parakeet;

/// <summary>One Parakeet decode: the text, how long the decode took, the unpadded audio length and the backend that ran it.</summary>
public sealed record ParakeetResult(string Text, long DecodeMs, double AudioSeconds, string Backend);
