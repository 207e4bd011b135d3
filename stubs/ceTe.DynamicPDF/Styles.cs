// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): colours and alignment/line
// style enumerations of the ceTe.DynamicPDF namespace, declared from what the Selmevex callers use.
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
