// Stand-in for Datalogics PDFL (third-party, not served by any registry): documents, pages, fonts and
// rendered page images (Datalogics.PDFL.Document, Page, Font, Image, SaveFlags), declared from what the
// Selmevex callers use; PDFsharp reads and writes the file, Debian's pdftoppm renders its pages.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Datalogics.PDFL
{
	/// <summary>
	/// An open PDF document, read with PDFsharp.
	/// </summary>
	public class Document
	{
		/// <summary>
		/// Opens a PDF file.
		/// </summary>
		public Document(string filePath)
		{
			FilePath = filePath;
			PdfDocument = PdfReader.Open(filePath, PdfDocumentOpenMode.Modify);
		}

		/// <summary>
		/// Gets the number of pages.
		/// </summary>
		public int NumPages => PdfDocument.PageCount;

		internal string FilePath { get; }

		internal PdfDocument PdfDocument { get; }

		/// <summary>
		/// Gets a page by its zero-based index.
		/// </summary>
		public Page GetPage(int pageIndex)
		{
			var page = PdfDocument.Pages[pageIndex];
			var box = page.EffectiveCropBoxReadOnly;
			return new Page(this, pageIndex, new Rect(box.X1, box.Y1, box.X2, box.Y2), (PageRotation)((page.Rotate % 360 + 360) % 360));
		}

		/// <summary>
		/// Gets the fonts used on the pages from the first to the last zero-based page index.
		/// </summary>
		public IList<Font> GetFonts(int firstPageIndex, int lastPageIndex)
		{
			var fonts = new List<Font>();
			for (var pageIndex = firstPageIndex; pageIndex <= lastPageIndex; pageIndex++)
			{
				var fontResources = PdfDocument.Pages[pageIndex].Resources.Elements.GetDictionary("/Font");
				foreach (var key in fontResources?.Elements.Keys ?? new string[0])
				{
					var font = fontResources.Elements.GetDictionary(key);
					if (font != null && !fonts.Any(f => f.Dictionary == font))
					{
						fonts.Add(new Font(font));
					}
				}
			}
			return fonts;
		}

		/// <summary>
		/// Embeds the given fonts in the document; each font that could be embedded reports it afterwards.
		/// A TrueType font is embedded when a font file of its name is in the library's font directories.
		/// </summary>
		public void EmbedFonts(IEnumerable<Font> fonts)
		{
			var fontFiles = (Library.Current?.FontDirectories ?? new string[0]).Where(Directory.Exists)
				.SelectMany(directory => Directory.EnumerateFiles(directory, "*.ttf", SearchOption.AllDirectories)).ToList();
			foreach (var font in fonts.Where(f => !f.Embedded && f.Descriptor != null && f.IsTrueType))
			{
				var fontFile = fontFiles.FirstOrDefault(f => Font.PlainName(Path.GetFileNameWithoutExtension(f)) == Font.PlainName(font.Name));
				if (fontFile != null)
				{
					var bytes = File.ReadAllBytes(fontFile);
					var fontStream = new PdfDictionary(PdfDocument);
					fontStream.CreateStream(bytes);
					fontStream.Elements.SetInteger("/Length1", bytes.Length);
					PdfDocument.Internals.AddObject(fontStream);
					font.Descriptor.Elements.SetReference("/FontFile2", fontStream);
				}
			}
		}

		/// <summary>
		/// Saves the document to a file.
		/// </summary>
		public void Save(SaveFlags flags, string filePath)
		{
			PdfDocument.Save(filePath);
		}

		/// <summary>
		/// Closes the document; changes not saved are dropped.
		/// </summary>
		public void Close()
		{
			PdfDocument.Dispose();
		}
	}

	/// <summary>
	/// How a document is saved.
	/// </summary>
	[Flags]
	public enum SaveFlags
	{
		/// <summary>The whole document is written anew.</summary>
		Full = 1
	}

	/// <summary>
	/// A page of an open document.
	/// </summary>
	public class Page
	{
		internal Page(Document document, int pageIndex, Rect cropBox, PageRotation rotation)
		{
			Document = document;
			PageIndex = pageIndex;
			CropBox = cropBox;
			Rotation = rotation;
		}

		/// <summary>
		/// Gets the crop box of the page in default user space.
		/// </summary>
		public Rect CropBox { get; }

		/// <summary>
		/// Gets the rotation of the page.
		/// </summary>
		public PageRotation Rotation { get; }

		internal Document Document { get; }

		internal int PageIndex { get; }

		/// <summary>
		/// Renders the given area of the page (user space) at the pixel size of the parameters, with Debian's
		/// pdftoppm (poppler-utils).
		/// </summary>
		public Image GetImage(Rect area, PageImageParams imageParams)
		{
			var basePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			try
			{
				// A copy of the file whose crop box is the area; pdftoppm turns the page as /Rotate says.
				using (var copy = PdfReader.Open(Document.FilePath, PdfDocumentOpenMode.Modify))
				{
					copy.Pages[PageIndex].CropBox = new PdfRectangle(new XPoint(area.LLx, area.LLy), new XPoint(area.URx, area.URy));
					copy.Save(basePath + ".pdf");
				}
				var sideways = Rotation == PageRotation.Rotate90 || Rotation == PageRotation.Rotate270;
				var arguments = string.Format(CultureInfo.InvariantCulture, "-f {0} -l {0} -singlefile -png -cropbox -scale-to-x {1} -scale-to-y {2} \"{3}.pdf\" \"{3}\"",
					PageIndex + 1, sideways ? imageParams.PixelHeight : imageParams.PixelWidth, sideways ? imageParams.PixelWidth : imageParams.PixelHeight, basePath);
				using (var process = Process.Start(new ProcessStartInfo("pdftoppm", arguments) { UseShellExecute = false, RedirectStandardError = true }))
				{
					var errors = process.StandardError.ReadToEnd();
					process.WaitForExit();
					if (process.ExitCode != 0)
					{
						throw new InvalidOperationException("pdftoppm could not render the page: " + errors);
					}
				}
				using (var rendered = new Bitmap(basePath + ".png"))
				{
					return new Image(new Bitmap(rendered));
				}
			}
			finally
			{
				File.Delete(basePath + ".pdf");
				File.Delete(basePath + ".png");
			}
		}
	}

	/// <summary>
	/// A font used in a document.
	/// </summary>
	public class Font
	{
		internal Font(PdfDictionary dictionary)
		{
			Dictionary = dictionary;
			Program = dictionary.Elements.GetArray("/DescendantFonts")?.Elements.GetDictionary(0) ?? dictionary;
		}

		/// <summary>
		/// Gets whether the font program is embedded in the document.
		/// </summary>
		public bool Embedded => Dictionary.Elements.GetName("/Subtype") == "/Type3"
			|| new[] { "/FontFile", "/FontFile2", "/FontFile3" }.Any(key => Descriptor?.Elements.ContainsKey(key) == true);

		internal PdfDictionary Dictionary { get; }

		internal PdfDictionary Descriptor => Program.Elements.GetDictionary("/FontDescriptor");

		internal bool IsTrueType => Program.Elements.GetName("/Subtype") is "/TrueType" or "/CIDFontType2";

		internal string Name => Program.Elements.GetName("/BaseFont");

		// The font (program) dictionary: the descendant CIDFont of a Type0 font, else the font itself.
		private PdfDictionary Program { get; }

		// A font name without subset prefix, punctuation and case, to match font file names.
		internal static string PlainName(string name)
		{
			return new string(name.Substring(name.IndexOf('+') + 1).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
		}
	}

	/// <summary>
	/// A rendered image of a page.
	/// </summary>
	public class Image
	{
		internal Image(Bitmap bitmap)
		{
			Bitmap = bitmap;
		}

		/// <summary>
		/// Gets the image as a bitmap.
		/// </summary>
		public Bitmap Bitmap { get; }
	}
}
