namespace PS5Translator.Core.Vision
{
    /// <summary>
    /// Thin immutable BGRA image.
    /// </summary>
    public sealed record BgraImage(byte[] Pixels, int Width, int Height, int Stride);
}
