// Stand-in for the NGraphics drawing library: colours, their parts from 0 to 1.
using System;

namespace NGraphics
{
    /// <summary>A colour: red, green, blue and opacity, each from 0 to 1.</summary>
    public struct Color
    {
        internal readonly double Red;
        internal readonly double Green;
        internal readonly double Blue;
        internal readonly double Alpha;

        public Color(double red, double green, double blue, double alpha)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }

        /// <summary>The colour of a hue (0 to 1 around the wheel), saturation and brightness.</summary>
        public static Color FromHSB(double hue, double saturation, double brightness, double alpha)
        {
            var h = (hue - Math.Floor(hue)) * 6;
            var f = h - Math.Floor(h);
            var p = brightness * (1 - saturation);
            var q = brightness * (1 - saturation * f);
            var t = brightness * (1 - saturation * (1 - f));
            switch ((int)h)
            {
                case 0: return new Color(brightness, t, p, alpha);
                case 1: return new Color(q, brightness, p, alpha);
                case 2: return new Color(p, brightness, t, alpha);
                case 3: return new Color(p, q, brightness, alpha);
                case 4: return new Color(t, p, brightness, alpha);
                default: return new Color(brightness, p, q, alpha);
            }
        }

        /// <summary>The same colour with another opacity.</summary>
        public Color WithAlpha(double alpha) => new Color(Red, Green, Blue, alpha);
    }

    /// <summary>The named colours the project draws with.</summary>
    public static class Colors
    {
        public static readonly Color Black = new Color(0, 0, 0, 1);
        public static readonly Color White = new Color(1, 1, 1, 1);
        public static readonly Color LightGray = new Color(211 / 255.0, 211 / 255.0, 211 / 255.0, 1);
        public static readonly Color Clear = new Color(0, 0, 0, 0);
    }
}
