// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): colours and alignment/line
// style enumerations of the ceTe.DynamicPDF namespace, declared from what the Selmevex callers use.
using System.Collections.Generic;
using PdfSharp.Drawing;

namespace ceTe.DynamicPDF
{
	/// <summary>
	/// Base class of colours.
	/// </summary>
	public abstract class Color
	{
		internal Color()
		{
		}

		/// <summary>
		/// Gets the PDFsharp colour of this colour.
		/// </summary>
		internal abstract XColor ToXColor();
	}

	/// <summary>
	/// An RGB colour with components from 0 to 1.
	/// </summary>
	public class RgbColor : Color
	{
		/// <summary>
		/// Creates a colour from its red, green and blue components.
		/// </summary>
		public RgbColor(float r, float g, float b)
		{
			R = r;
			G = g;
			B = b;
		}

		/// <summary>
		/// Gets the red component.
		/// </summary>
		public float R { get; }

		/// <summary>
		/// Gets the green component.
		/// </summary>
		public float G { get; }

		/// <summary>
		/// Gets the blue component.
		/// </summary>
		public float B { get; }

		/// <summary>
		/// Gets pure blue.
		/// </summary>
		public static RgbColor Blue => new RgbColor(0, 0, 1);

		internal override XColor ToXColor()
		{
			return XColor.FromArgb((int)(R * 255 + 0.5f), (int)(G * 255 + 0.5f), (int)(B * 255 + 0.5f));
		}

		/// <summary>
		/// Gets the colour of PDF colour components: one gray, three RGB or four CMYK values; null for none.
		/// </summary>
		internal static RgbColor FromComponents(IList<double> c)
		{
			switch (c.Count)
			{
				case 1:
					return new RgbColor((float)c[0], (float)c[0], (float)c[0]);
				case 3:
					return new RgbColor((float)c[0], (float)c[1], (float)c[2]);
				case 4:
					return new RgbColor((float)((1 - c[0]) * (1 - c[3])), (float)((1 - c[1]) * (1 - c[3])), (float)((1 - c[2]) * (1 - c[3])));
				default:
					return null;
			}
		}
	}

	/// <summary>
	/// Horizontal alignment of a form field.
	/// </summary>
	public enum Align
	{
		/// <summary>Left aligned.</summary>
		Left,
		/// <summary>Centred.</summary>
		Center,
		/// <summary>Right aligned.</summary>
		Right
	}

	/// <summary>
	/// Horizontal alignment of text.
	/// </summary>
	public enum TextAlign
	{
		/// <summary>Left aligned.</summary>
		Left,
		/// <summary>Centred.</summary>
		Center,
		/// <summary>Right aligned.</summary>
		Right,
		/// <summary>Justified.</summary>
		Justify
	}

	/// <summary>
	/// Vertical alignment.
	/// </summary>
	public enum VAlign
	{
		/// <summary>Top aligned.</summary>
		Top,
		/// <summary>Centred.</summary>
		Center,
		/// <summary>Bottom aligned.</summary>
		Bottom
	}

	/// <summary>
	/// Style of a line.
	/// </summary>
	public enum LineStyle
	{
		/// <summary>A solid line.</summary>
		Solid,
		/// <summary>A dashed line.</summary>
		Dash,
		/// <summary>No line.</summary>
		None
	}
}
