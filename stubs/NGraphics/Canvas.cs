// Stand-in for the NGraphics drawing library: the canvas the graphs are drawn on, its path operations and
// the CanvasEx helpers built on the canvas' own calls.
using System;
using System.Collections.Generic;

namespace NGraphics
{
    /// <summary>Where text starts against its frame.</summary>
    public enum TextAlignment
    {
        Left,
    }

    /// <summary>How much room a text takes in a font.</summary>
    public struct TextMetrics
    {
        public double Width => Size.Width;
        public Size Size { get; }

        internal TextMetrics(Size size)
        {
            Size = size;
        }
    }

    /// <summary>One step of a path.</summary>
    public abstract class PathOp
    {
        internal readonly Point Point;

        internal PathOp(double x, double y)
        {
            Point = new Point(x, y);
        }
    }

    /// <summary>Starts a new piece of the path at a point.</summary>
    public class MoveTo : PathOp
    {
        public MoveTo(double x, double y) : base(x, y)
        {
        }
    }

    /// <summary>A straight line from the last point to this one.</summary>
    public class LineTo : PathOp
    {
        public LineTo(double x, double y) : base(x, y)
        {
        }
    }

    /// <summary>
    /// A drawing surface. Coordinates are pixels, y downwards, taken through the current transform; text is
    /// placed by its baseline: the Y of a text's frame or point is where the baseline lies.
    /// A null pen draws no outline, a null brush no fill.
    /// </summary>
    public interface ICanvas
    {
        /// <summary>Keeps the current transform until the matching <see cref="RestoreState"/>.</summary>
        void SaveState();

        void RestoreState();

        /// <summary>Applies the affine transform x' = a x + c y + e, y' = b x + d y + f before the current one.</summary>
        void Transform(double a, double b, double c, double d, double e, double f);

        TextMetrics MeasureText(string text, Font font);

        void DrawText(string text, Rect frame, Font font, TextAlignment alignment, Pen pen, Brush brush);

        void DrawPath(IEnumerable<PathOp> ops, Pen pen, Brush brush);

        void DrawRectangle(Rect frame, Pen pen, Brush brush);

        void DrawEllipse(Rect frame, Pen pen, Brush brush);
    }

    /// <summary>Shorthands over the calls of <see cref="ICanvas"/>.</summary>
    public static class CanvasEx
    {
        public static void Translate(this ICanvas canvas, double dx, double dy) => canvas.Transform(1, 0, 0, 1, dx, dy);

        public static void Scale(this ICanvas canvas, double sx, double sy) => canvas.Transform(sx, 0, 0, sy, 0, 0);

        /// <summary>Turns the drawing by an angle in degrees, clockwise on the screen when positive.</summary>
        public static void Rotate(this ICanvas canvas, double degrees)
        {
            var r = degrees * Math.PI / 180;
            canvas.Transform(Math.Cos(r), Math.Sin(r), -Math.Sin(r), Math.Cos(r), 0, 0);
        }

        public static void FillRectangle(this ICanvas canvas, double x, double y, double width, double height, Color color) =>
            canvas.DrawRectangle(new Rect(x, y, width, height), null, new SolidBrush(color));

        public static void FillRectangle(this ICanvas canvas, Rect frame, Color color) => canvas.DrawRectangle(frame, null, new SolidBrush(color));

        public static void FillRectangle(this ICanvas canvas, Rect frame, Brush brush) => canvas.DrawRectangle(frame, null, brush);

        public static void StrokeRectangle(this ICanvas canvas, Rect frame, Color color, double width) => canvas.DrawRectangle(frame, new Pen(color, width), null);

        public static void DrawRectangle(this ICanvas canvas, double x, double y, double width, double height, Pen pen, Brush brush) =>
            canvas.DrawRectangle(new Rect(x, y, width, height), pen, brush);

        public static void DrawRectangle(this ICanvas canvas, Rect frame, Pen pen, Brush brush) => canvas.DrawRectangle(frame, pen, brush);

        public static void DrawEllipse(this ICanvas canvas, double x, double y, double width, double height, Pen pen, Brush brush) =>
            canvas.DrawEllipse(new Rect(x, y, width, height), pen, brush);

        public static void DrawLine(this ICanvas canvas, double x1, double y1, double x2, double y2, Color color, double width) =>
            canvas.DrawPath(new PathOp[] { new MoveTo(x1, y1), new LineTo(x2, y2) }, new Pen(color, width), null);

        /// <summary>Draws text starting at a point on its baseline.</summary>
        public static void DrawText(this ICanvas canvas, string text, Point point, Font font, Brush brush) =>
            canvas.DrawText(text, new Rect(point.X, point.Y, 0, 0), font, TextAlignment.Left, null, brush);
    }
}
