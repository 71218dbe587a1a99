/*
 * Immutable value describing a captured frame: a 128-bit hash, whether ink was found, the ink
 * ratio and the frame size. Equality, hashing, ToString and deconstruction are written out member
 * by member. Equality compares all five fields, so two signatures are equal only when every field
 * matches, not just when their hashes do.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace App
{
    public readonly struct ImageSignature : IEquatable<ImageSignature>
    {
        public ImageSignature(UInt128 Hash, bool HasInk, double InkRatio, int Width, int Height)
        {
            this.Hash = Hash;
            this.HasInk = HasInk;
            this.InkRatio = InkRatio;
            this.Width = Width;
            this.Height = Height;
        }

        public UInt128 Hash { get; init; }
        public bool HasInk { get; init; }
        public double InkRatio { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }

        /// <summary>
        /// Builds a signature with the default Hash and HasInk false. OcrCache.ComputeSignature
        /// returns this for frames one pixel wide or tall, so all such frames share one Hash
        /// whatever their size.
        /// </summary>
        public static ImageSignature Create(double inkRatio = 0, int width = 0, int height = 0)
            => new(Hash: default, HasInk: false, InkRatio: inkRatio, Width: width, Height: height);

        /// <summary>
        /// Output has the form GlassFrameSnapshot { Hash = ..., HasInk = ..., InkRatio = ..., Width
        /// = ..., Height = ... }. The label is a fixed literal, not read from the type.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder;
            builder = new StringBuilder();
            builder.Append("GlassFrameSnapshot");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Appends every member as name = value using default ToString formatting, so InkRatio
        /// follows the current culture. It returns true so the caller adds a space before the
        /// closing brace.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Hash = ");
            builder.Append(Hash.ToString());
            builder.Append(", HasInk = ");
            builder.Append(HasInk.ToString());
            builder.Append(", InkRatio = ");
            builder.Append(InkRatio.ToString());
            builder.Append(", Width = ");
            builder.Append(Width.ToString());
            builder.Append(", Height = ");
            builder.Append(Height.ToString());
            return true;
        }

        public static bool operator !=(ImageSignature left, ImageSignature right)
            => !(left == right);

        public static bool operator ==(ImageSignature left, ImageSignature right)
            => left.Equals(right);

        /// <summary>
        /// Combines the five members' hashes by repeated multiply-and-add with the same constant,
        /// so field order matters. It uses the same default comparers as Equals, so equal values
        /// get equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return (((((System.Collections.Generic.EqualityComparer<UInt128>.Default.GetHashCode(Hash) * -1521134295
            + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(HasInk)) * -1521134295
            + System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(InkRatio)) * -1521134295
            + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(Width)) * -1521134295
            + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(Height)));
        }

        public override bool Equals(object? obj)
        {
            return obj is ImageSignature && Equals((ImageSignature)obj);
        }

        /// <summary>
        /// The default double comparer treats NaN as equal to NaN, so a signature with a NaN
        /// InkRatio still equals itself.
        /// </summary>
        public bool Equals(ImageSignature other)
        {
            return System.Collections.Generic.EqualityComparer<UInt128>.Default.Equals(Hash, other.Hash)
            && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(HasInk, other.HasInk)
            && System.Collections.Generic.EqualityComparer<double>.Default.Equals(InkRatio, other.InkRatio)
            && System.Collections.Generic.EqualityComparer<int>.Default.Equals(Width, other.Width)
            && System.Collections.Generic.EqualityComparer<int>.Default.Equals(Height, other.Height);
        }

        public void Deconstruct(out UInt128 Hash, out bool HasInk, out double InkRatio, out int Width, out int Height)
        {
            Hash = this.Hash;
            HasInk = this.HasInk;
            InkRatio = this.InkRatio;
            Width = this.Width;
            Height = this.Height;
        }
    }
}
