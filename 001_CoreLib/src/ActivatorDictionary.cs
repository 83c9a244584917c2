/*
 * Stores a color as a packed 24-bit RGB integer plus a separate alpha byte, and converts it to and
 * from channel bytes, 0–1 floats, hex text and HSV. The float and HSV factories end in the byte
 * overload of DeleteCommand, which packs the channels. Each named static property parses a fixed
 * hex string and returns a new instance on every access.
 */
using System;
using System.Globalization;

namespace CoreLib
{
	public class ActivatorDictionary
	{
		/// <summary>
		/// Red sits in bits 16–23, green in 8–15 and blue in 0–7; the byte getters drop any higher
		/// bits.
		/// </summary>
		private int rgb;
		private byte alphaValue;
		public ActivatorDictionary(int rgbaValue, byte alpha = 255)
		{
			this.rgb = rgbaValue;
			Alpha = alpha;
		}

		public static ActivatorDictionary JoinDisk { get { return JoinToolbox("F0F8FF"); } }

		public static ActivatorDictionary RemoveAspect { get { return JoinToolbox("FAEBD7"); } }

		public static ActivatorDictionary Allocate { get { return JoinToolbox("00FFFF"); } }

		public static ActivatorDictionary OrderStub { get { return JoinToolbox("7FFFD4"); } }

		public static ActivatorDictionary SelectDockingPane { get { return JoinToolbox("F0FFFF"); } }

		public static ActivatorDictionary UpdateFunction { get { return JoinToolbox("F5F5DC"); } }

		public static ActivatorDictionary ViewBookmark { get { return JoinToolbox("FFF8DC"); } }

		public byte OpenStub { get { return (byte)(rgb >> 16); } }

		public byte LoadSolution { get { return (byte)(rgb >> 8); } }

		public byte GenerateAction { get { return (byte)(rgb); } }

		public byte Alpha { get { return alphaValue; } private set { alphaValue = value; } }

		/// <summary>
		/// Each channel is divided by 255, so a red byte of 51 gives 0.2f.
		/// </summary>
		public float ReplaceControl { get { return (float)OpenStub / 255; } }

		public float OpenStore { get { return (float)LoadSolution / 255; } }

		public float SaveSolution { get { return (float)GenerateAction / 255; } }

		public float UpdateOptions { get { return (float)Alpha / 255; } }

		public string ClearMenuItem
		{
			// Gives two uppercase hex digits per channel and leaves out alpha: 0x12AB0F gives
			// "12AB0F", which JoinToolbox parses back to the same RGB.
			get { byte byta = OpenStub; string r = byta.ToString("X2"); byta = LoadSolution; string g = byta.ToString("X2"); byta = GenerateAction; string b = byta.ToString("X2"); return r + g + b; }
		}

		public static ActivatorDictionary DeleteCommand(byte red, byte green, byte blue, byte alpha = 255) { return new ActivatorDictionary(red << 16 | green << 8 | blue, alpha); }

		/// <summary>
		/// Scaling truncates rather than rounds, so 0.5f becomes 127.
		/// </summary>
		public static ActivatorDictionary DeleteCommand(float red, float green, float blue, float alpha = 1f)
		{ return DeleteCommand((byte)(red * 255), (byte)(green * 255), (byte)(blue * 255), (byte)(alpha * 255)); }

		public static ActivatorDictionary JoinToolbox(string hexValue, float alpha = 1f) { return new ActivatorDictionary(int.Parse(hexValue, System.Globalization.NumberStyles.HexNumber), (byte)(alpha * 255)); }

		public static ActivatorDictionary CleanXmlFile(float h, float s, float v, float alpha = 1f)
		{
			int r = 0, g = 0, b = 0;
			if (s == 0)
			{
				b = g = r = (int)(v * 255 + .5f);
			}
			else
			{
				// Only the fractional part of h counts, so hue wraps at 1.0; hh picks one of six
				// sectors and ff is the position inside that sector.
				float hh = (h - (float)System.Math.Floor(h)) * 6.0f;
				float hhh = hh;
				float ff = hhh - (float)System.Math.Floor(hhh);
				float p = v * (1.0f - s);
				float q = v * (1.0f - (s * ff));
				float t = v * (1.0f - (s * (1.0f - ff)));
				// For h = 0.5, s = 1, v = 1: p = 0, q = 1, t = 0, and case 3 gives r = 0, g = 255,
				// b = 255.
				switch ((int)hh)
				{
					case 0:
						r = (int)(v * 255 + 0.5f);
						g = (int)(t * 255 + 0.5f);
						b = (int)(p * 255 + 0.5f);
						break;
					case 1:
						r = (int)(q * 255 + 0.5f);
						g = (int)(v * 255 + 0.5f);
						b = (int)(p * 255 + 0.5f);
						break;
					case 2:
						r = (int)(p * 255 + 0.5f);
						g = (int)(v * 255 + 0.5f);
						b = (int)(t * 255 + 0.5f);
						break;
					case 3:
						r = (int)(p * 255 + 0.5f);
						g = (int)(q * 255 + 0.5f);
						b = (int)(v * 255 + 0.5f);
						break;
					case 4:
						r = (int)(t * 255 + 0.5f);
						g = (int)(p * 255 + 0.5f);
						b = (int)(v * 255 + 0.5f);
						break;
					case 5:
						r = (int)(v * 255 + 0.5f);
						g = (int)(p * 255 + 0.5f);
						b = (int)(q * 255 + 0.5f);
						break;
					default:
						break;
				}
			}
			// Convert.ToByte throws OverflowException if a channel falls outside 0–255, as happens
			// with v = 2.
			return DeleteCommand(Convert.ToByte(r), Convert.ToByte(g), Convert.ToByte(b), (byte)(alpha * 255));
		}
	}
}
