// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): the font classes of the
// ceTe.DynamicPDF namespace (Font and the twelve standard PDF fonts the Selmevex callers name). Every font
// draws through PDFsharp with the DejaVu font resolver.
using System;
using System.IO;
using System.Linq;
using ceTe.DynamicPDF.Replacement;
using ceTe.DynamicPDF.Text;
using PdfSharp.Drawing;

namespace ceTe.DynamicPDF
{
	/// <summary>
	/// Base class of fonts.
	/// </summary>
	public abstract class Font
	{
		private const string SystemFontDirectory = "/usr/share/fonts";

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
			// Font files are named like "DejaVuSans-Bold.ttf": compare without spaces and hyphens.
			string Key(string text) => text.Replace(" ", "").Replace("-", "");
			var installed = Directory.Exists(SystemFontDirectory) && Directory.EnumerateFiles(SystemFontDirectory, "*", SearchOption.AllDirectories)
				.Any(file => (file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)) &&
					string.Equals(Key(Path.GetFileNameWithoutExtension(file)), Key(name), StringComparison.OrdinalIgnoreCase));

			if (!installed)
			{
				throw new ArgumentException("The font '" + name + "' is not installed.", nameof(name));
			}

			return new SystemFont(name);
		}

		/// <summary>
		/// Gets the standard font that a PDF font name (such as a /BaseFont) names.
		/// </summary>
		internal static Font FromName(string name)
		{
			var bold = name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0;
			var italic = name.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Oblique", StringComparison.OrdinalIgnoreCase) >= 0;

			if (name.StartsWith("Cour", StringComparison.OrdinalIgnoreCase))
			{
				return bold ? (italic ? new CourierBoldOblique(null) : new CourierBold(null)) : italic ? new CourierOblique(null) : new Courier(null);
			}

			if (name.StartsWith("Ti", StringComparison.OrdinalIgnoreCase))
			{
				return bold ? (italic ? new TimesBoldItalic(null) : new TimesBold(null)) : italic ? new TimesItalic(null) : new TimesRoman(null);
			}

			return bold ? (italic ? new HelveticaBoldOblique(null) : new HelveticaBold(null)) : italic ? new HelveticaOblique(null) : new Helvetica(null);
		}

		/// <summary>
		/// Gets the PDFsharp font of this font at a size in points; bold and italic follow the font's name.
		/// </summary>
		internal XFont ToXFont(float size)
		{
			DejaVuFontResolver.EnsureInstalled();
			var style = XFontStyleEx.Regular;

			if (Name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				style |= XFontStyleEx.Bold;
			}

			if (Name.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) >= 0 || Name.IndexOf("Oblique", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				style |= XFontStyleEx.Italic;
			}

			return new XFont(Name.Split('-')[0], size, style);
		}
	}

	/// <summary>
	/// A font installed on the system, loaded by <see cref="Font.LoadSystemFont"/>.
	/// </summary>
	internal sealed class SystemFont : Font
	{
		internal SystemFont(string name)
			: base(name, SingleByteEncoder.WinAnsi)
		{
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
