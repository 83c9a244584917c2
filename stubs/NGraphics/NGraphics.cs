// Stand-in for the NGraphics drawing library, which no registry serves: only the types and members the
// project uses. The canvas the graphs are drawn on is ICanvas (Canvas.cs); ImageCanvas (ImageCanvas.cs)
// records the drawing as SVG and gives it back as an IImage that can be saved.
using System.IO;

namespace NGraphics
{
    /// <summary>A picture that can be saved.</summary>
    public interface IImage
    {
        /// <summary>Writes the picture as an SVG document.</summary>
        void SaveAsSvg(Stream stream);
    }

    /// <summary>A canvas whose drawing becomes an <see cref="IImage"/>.</summary>
    public interface IImageCanvas : ICanvas
    {
        /// <summary>The picture of everything drawn so far.</summary>
        IImage GetImage();
    }

    /// <summary>What a shape is filled with.</summary>
    public abstract class Brush
    {
    }

    /// <summary>A fill of one colour.</summary>
    public class SolidBrush : Brush
    {
        internal readonly Color Color;

        public SolidBrush(Color color)
        {
            Color = color;
        }
    }

    /// <summary>How lines are stroked: colour and width.</summary>
    public class Pen
    {
        internal readonly Color Color;
        internal readonly double Width;

        public Pen(Color color, double width)
        {
            Color = color;
            Width = width;
        }
    }

    /// <summary>A font family and its size in pixels.</summary>
    public class Font
    {
        internal readonly string Family;
        internal readonly double Size;

        public Font(string family, double size)
        {
            Family = family;
            Size = size;
        }
    }
}
