// Stand-in for the NGraphics drawing library: a canvas that records what is drawn on it as SVG elements,
// and the picture it gives, which is saved as an SVG document (any SVG viewer shows it;
// `rsvg-convert -o x.png x.svg` of Debian's librsvg2-bin turns it into PNG).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace NGraphics
{
    /// <summary>A canvas of a fixed size whose drawing becomes an SVG picture.</summary>
    public class ImageCanvas : IImageCanvas
    {
        readonly Size size;
        readonly StringBuilder body = new StringBuilder();
        readonly Stack<double[]> saved = new Stack<double[]>();
        double[] matrix = { 1, 0, 0, 1, 0, 0 };

        public ImageCanvas(Size size)
        {
            this.size = size;
        }

        public void SaveState() => saved.Push((double[])matrix.Clone());

        public void RestoreState() => matrix = saved.Pop();

        public void Transform(double a, double b, double c, double d, double e, double f)
        {
            var m = matrix;
            matrix = new[]
            {
                m[0] * a + m[2] * b, m[1] * a + m[3] * b,
                m[0] * c + m[2] * d, m[1] * c + m[3] * d,
                m[0] * e + m[2] * f + m[4], m[1] * e + m[3] * f + m[5],
            };
        }

        /// <summary>
        /// Estimates the room of a text from the usual widths of the letters of sans-serif fonts (no font
        /// file is read); the height is the font size.
        /// </summary>
        public TextMetrics MeasureText(string text, Font font)
        {
            double ems = 0;
            foreach (var ch in text ?? string.Empty)
            {
                if (" .,:;'|!()[]ilIjtf1".IndexOf(ch) >= 0) ems += 0.32;
                else if ("mwMW@%".IndexOf(ch) >= 0) ems += 0.9;
                else if (char.IsUpper(ch)) ems += 0.7;
                else ems += 0.6;
            }
            return new TextMetrics(new Size(ems * font.Size, font.Size));
        }

        public void DrawText(string text, Rect frame, Font font, TextAlignment alignment, Pen pen, Brush brush)
        {
            if (string.IsNullOrEmpty(text)) return;
            Element("<text x=\"{0}\" y=\"{1}\" font-family=\"{2}, sans-serif\" font-size=\"{3}\" xml:space=\"preserve\"", frame.X, frame.Y,
                SecurityElement.Escape(font.Family), font.Size);
            Paint(pen, brush);
            body.Append('>').Append(SecurityElement.Escape(text)).Append("</text>\n");
        }

        public void DrawPath(IEnumerable<PathOp> ops, Pen pen, Brush brush)
        {
            var d = new StringBuilder();
            foreach (var op in ops)
            {
                d.Append(op is MoveTo ? "M" : "L").Append(Num(op.Point.X)).Append(' ').Append(Num(op.Point.Y)).Append(' ');
            }
            if (d.Length == 0) return;
            Element("<path d=\"{0}\"", d.ToString().TrimEnd());
            Paint(pen, brush);
            body.Append("/>\n");
        }

        public void DrawRectangle(Rect frame, Pen pen, Brush brush)
        {
            Element("<rect x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\"", frame.X, frame.Y, frame.Width, frame.Height);
            Paint(pen, brush);
            body.Append("/>\n");
        }

        public void DrawEllipse(Rect frame, Pen pen, Brush brush)
        {
            Element("<ellipse cx=\"{0}\" cy=\"{1}\" rx=\"{2}\" ry=\"{3}\"", frame.X + frame.Width / 2, frame.Y + frame.Height / 2,
                frame.Width / 2, frame.Height / 2);
            Paint(pen, brush);
            body.Append("/>\n");
        }

        public IImage GetImage()
        {
            var svg = new StringBuilder();
            svg.AppendFormat(CultureInfo.InvariantCulture,
                "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\" viewBox=\"0 0 {0} {1}\">\n", Num(size.Width), Num(size.Height));
            svg.Append(body).Append("</svg>\n");
            return new SvgImage(svg.ToString());
        }

        // Opens an element with its attributes and the current transform.
        void Element(string format, params object[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] is double v) args[i] = Num(v);
            }
            body.AppendFormat(CultureInfo.InvariantCulture, format, args);
            var m = matrix;
            if (m[0] != 1 || m[1] != 0 || m[2] != 0 || m[3] != 1 || m[4] != 0 || m[5] != 0)
            {
                body.Append(" transform=\"matrix(").Append(string.Join(" ", System.Array.ConvertAll(m, Num))).Append(")\"");
            }
        }

        void Paint(Pen pen, Brush brush)
        {
            if (brush is SolidBrush solid)
            {
                body.Append(" fill=\"").Append(Rgb(solid.Color)).Append("\" fill-opacity=\"").Append(Num(solid.Color.Alpha)).Append('"');
            }
            else
            {
                body.Append(" fill=\"none\"");
            }
            if (pen != null)
            {
                body.Append(" stroke=\"").Append(Rgb(pen.Color)).Append("\" stroke-opacity=\"").Append(Num(pen.Color.Alpha))
                    .Append("\" stroke-width=\"").Append(Num(pen.Width)).Append('"');
            }
        }

        static string Rgb(Color color) =>
            string.Format(CultureInfo.InvariantCulture, "rgb({0},{1},{2})", Part(color.Red), Part(color.Green), Part(color.Blue));

        static int Part(double part) => (int)System.Math.Round(System.Math.Clamp(part, 0, 1) * 255);

        static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>A picture held as an SVG document.</summary>
    class SvgImage : IImage
    {
        readonly string svg;

        internal SvgImage(string svg)
        {
            this.svg = svg;
        }

        public void SaveAsSvg(Stream stream)
        {
            var bytes = new UTF8Encoding(false).GetBytes(svg);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
