// Stand-in for the NGraphics drawing library: points, sizes and rectangles in pixels.
namespace NGraphics
{
    public struct Point
    {
        public double X { get; set; }
        public double Y { get; set; }

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Size
    {
        public double Width { get; set; }
        public double Height { get; set; }

        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct Rect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>The rectangle at the origin with the given size.</summary>
        public Rect(Size size) : this(0, 0, size.Width, size.Height)
        {
        }

        public double Bottom => Y + Height;

        /// <summary>Grows the rectangle by dx on the left and right and by dy at the top and bottom (shrinks it when negative).</summary>
        public void Inflate(double dx, double dy)
        {
            X -= dx;
            Y -= dy;
            Width += 2 * dx;
            Height += 2 * dy;
        }
    }
}
