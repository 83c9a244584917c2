using CoreLib;
using System;
using System.Globalization;

namespace Seldevel.Common
{
	/// <summary>
	/// Structure defining a rectangle.
	/// </summary>
	public class SeldevelRect
	{
		#region " Constructor "

		/// <summary>
		/// Constructor for an empty rect.
		/// </summary>
		public SeldevelRect()
		{
		}

		/// <summary>
		/// Constructor to specify the rect.
		/// </summary>
		/// <param name="x">x</param>
		/// <param name="y">y</param>
		/// <param name="width">width</param>
		/// <param name="height">height</param>
		public SeldevelRect(float x, float y, float width, float height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		#endregion

		#region " Property "

		/// <summary>
		/// X coordinate of the rect.
		/// </summary>
		public float X { get; set; }

		/// <summary>
		/// Y coordinate of the rect.
		/// </summary>
		public float Y { get; set; }

		/// <summary>
		/// Width of the rect.
		/// </summary>
		public float Width { get; set; }

		/// <summary>
		/// Height of the rect.
		/// </summary>
		public float Height { get; set; }

		#endregion

		#region " Public Methods "

		/// <summary>
		/// Convert to string.
		/// This conversion is to store as string in session controller.
		/// </summary>
		/// <returns>The string that was converted from this instance.</returns>
		public override string ToString()
		{
			// Parse splits on a comma, so a round-trip works only if this delimiter is a comma.
			var delimiter = MenuItemInfo.JoinDisk(179);
			var texts = NetworkTable.JoinDisk(4);
			// Invariant culture keeps '.' as the decimal point, so no value contains a comma.
			// Rect(1.5, 2, 10, 20) gives "1.5,2,10,20" when the delimiter is a comma.
			texts[0] = this.X.ToString(CultureInfo.InvariantCulture);
			texts[1] = this.Y.ToString(CultureInfo.InvariantCulture);
			texts[2] = this.Width.ToString(CultureInfo.InvariantCulture);
			texts[3] = this.Height.ToString(CultureInfo.InvariantCulture);
			var result = string.Join(delimiter, texts);
			return result;
		}

		/// <summary>
		/// Convert string to <see cref="SeldevelRect"/>.
		/// This analysis is to get from a string in a session controller.
		/// </summary>
		/// <param name="str">It is string to analyze. The format is "X coordinate,Y coordinate,Width,height".</param>
		/// <returns>The <see cref="SeldevelRect"/> converted from <paramref name="str"/>.</returns>
		public SeldevelRect Parse(string str)
		{
			// Fewer than four parts throws IndexOutOfRangeException, and extra parts are ignored.
			// A non-numeric part throws FormatException.
			var texts = str.Split(new[] { ',' });
			// The result is a new instance, and the instance Parse is called on is left unchanged.
			var result = new SeldevelRect
			{
				X = float.Parse(texts[0], CultureInfo.InvariantCulture),
				Y = float.Parse(texts[1], CultureInfo.InvariantCulture),
				Width = float.Parse(texts[2], CultureInfo.InvariantCulture),
				Height = float.Parse(texts[3], CultureInfo.InvariantCulture)
			};
			return result;
		}
		#endregion
	}
}
