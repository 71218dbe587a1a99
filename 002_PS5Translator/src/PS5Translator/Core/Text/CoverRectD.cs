/*
 * Immutable rectangle of doubles stored as left, top, width and height; the edges and centre are
 * derived on each read.
 */
namespace PS5Translator.Core.Text;

public readonly record struct CoverRectD(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;
    public double CenterX => Left + Width * 0.5;
    public double CenterY => Top + Height * 0.5;
}
