// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): the font classes of the
// ceTe.DynamicPDF namespace (Font and the twelve standard PDF fonts the Selmevex callers name).
using System;
using ceTe.DynamicPDF.Text;

namespace ceTe.DynamicPDF
{
	/// <summary>
	/// Base class of fonts.
	/// </summary>
	public abstract class Font
	{
		private static readonly Font helvetica = new Helvetica(SingleByteEncoder.WinAnsi);

		internal Font(string name, Encoder encoder)
		{
			Name = name;
			Encoder = encoder;
		}

		/// <summary>
		/// Gets the name of the font.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// Gets the encoder that maps text to the font's character codes.
		/// </summary>
		public Encoder Encoder { get; }

		/// <summary>
		/// Gets the standard Helvetica font.
		/// </summary>
		public static Font Helvetica => helvetica;

		/// <summary>
		/// Loads a font installed on the system by its name.
		/// </summary>
		public static Font LoadSystemFont(string name)
		{
			throw new NotImplementedException("J2");
		}
	}

	/// <summary>
	/// The standard Courier font.
	/// </summary>
	public class Courier : Font
	{
		/// <summary>
		/// Creates the font with the given encoder.
		/// </summary>
		public Courier(SingleByteEncoder encoder)
			: base("Courier", encoder ?? SingleByteEncoder.WinAnsi)
		{
		}
	}

	/// <summary>
	/// The standard bold Courier font.
	/// </summary>
	public class CourierBold : Font
	{
		/// <summary>
		/// Creates the font with the given encoder.
		/// </summary>
		public CourierBold(SingleByteEncoder encoder)
			: base("Courier-Bold", encoder ?? SingleByteEncoder.WinAnsi)
		{
		}
	}

	/// <summary>
	/// The standard oblique Courier font.
	/// </summary>
	public class CourierOblique : Font
	{
		/// <summary>
		/// Creates the font with the given encoder.
		/// </summary>
		public CourierOblique(SingleByteEncoder encoder)
			: base("Courier-Oblique", encoder ?? SingleByteEncoder.WinAnsi)
		{
		}
	}

	/// <summary>
	/// The standard bold oblique Courier font.
	/// </summary>
	public class CourierBoldOblique : Font
	{
		/// <summary>
		/// Creates the font with the given encoder.
		/// </summary>
		public CourierBoldOblique(SingleByteEncoder encoder)
			: base("Courier-BoldOblique", encoder ?? SingleByteEncoder.WinAnsi)
		{
		}
	}

	/// <summary>
	/// The standard Helvetica font.
	/// </summary>
	public class Helvetica : Font
	{
		/// <summary>
		/// Creates the font with the given encoder.
		/// </summary>
		public Helvetica(SingleByteEncoder encoder)
			: base("Helvetica", encoder ?? SingleByteEncoder.WinAnsi)
		{
		}
	}

	/// <summary>
	/// The standard bold Helvetica font.
	/// </summary>
	public class HelveticaBold : Font
	{
		/// <summary>
		/// Creates the font with the given encoder.
		/// </summary>
		public HelveticaBold(SingleByteEncoder encoder)
			: base("Helvetica-Bold", encoder ?? SingleByteEncoder.WinAnsi)
		{
		}
	}

	/// <summary>
	/// The standard oblique Helvetica font.
	/// </summary>
	public class HelveticaOblique : Font
	{
		/// <summary>
		/// Creates the font with the given encoder.
		/// </summary>
		public HelveticaOblique(SingleByteEncoder encoder)
			: base("Helvetica-Oblique", encoder ?? SingleByteEncoder.WinAnsi)
		{
		}
	}

	/// <summary>
	/// The standard bold oblique Helvetica font.
	/// </summary>
	public class HelveticaBoldOblique : Font
	{
		/// <summary>
		/// Creates the font with the given encoder.
		/// </summary>
		public HelveticaBoldOblique(SingleByteEncoder encoder)
			: base("Helvetica-BoldOblique", encoder ?? SingleByteEncoder.WinAnsi)
		{
		}
	}

	/// <summary>
	/// The standard Times Roman font.
	/// </summary>
	public class TimesRoman : Font
	{
		/// <summary>
		/// Creates the font with the given encoder.
		/// </summary>
		public TimesRoman(SingleByteEncoder encoder)
			: base("Times-Roman", encoder ?? SingleByteEncoder.WinAnsi)
		{
		}
	}

	/// <summary>
	/// The standard bold Times font.
	/// </summary>
	public class TimesBold : Font
	{
		/// <summary>
		/// Creates the font with the given encoder.
		/// </summary>
		public TimesBold(SingleByteEncoder encoder)
			: base("Times-Bold", encoder ?? SingleByteEncoder.WinAnsi)
		{
		}
	}

	/// <summary>
	/// The standard italic Times font.
	/// </summary>
	public class TimesItalic : Font
	{
		/// <summary>
		/// Creates the font with the given encoder.
		/// </summary>
		public TimesItalic(SingleByteEncoder encoder)
			: base("Times-Italic", encoder ?? SingleByteEncoder.WinAnsi)
		{
		}
	}

	/// <summary>
	/// The standard bold italic Times font.
	/// </summary>
	public class TimesBoldItalic : Font
	{
		/// <summary>
		/// Creates the font with the given encoder.
		/// </summary>
		public TimesBoldItalic(SingleByteEncoder encoder)
			: base("Times-BoldItalic", encoder ?? SingleByteEncoder.WinAnsi)
		{
		}
	}
}
