// Stand-in for Datalogics PDFL (third-party, not served by any registry): documents, pages, fonts and
// rendered page images (Datalogics.PDFL.Document, Page, Font, Image, SaveFlags), declared from what the
// Selmevex callers use.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Datalogics.PDFL
{
	/// <summary>
	/// An open PDF document.
	/// </summary>
	public class Document
	{
		/// <summary>
		/// Opens a PDF file.
		/// </summary>
		public Document(string filePath)
		{
			throw new NotImplementedException("J8");
		}

		/// <summary>
		/// Gets the number of pages.
		/// </summary>
		public int NumPages => throw new NotImplementedException("J8");

		/// <summary>
		/// Gets a page by its zero-based index.
		/// </summary>
		public Page GetPage(int pageIndex)
		{
			throw new NotImplementedException("J8");
		}

		/// <summary>
		/// Gets the fonts used on the pages from the first to the last zero-based page index.
		/// </summary>
		public IList<Font> GetFonts(int firstPageIndex, int lastPageIndex)
		{
			throw new NotImplementedException("J8");
		}

		/// <summary>
		/// Embeds the given fonts in the document; each font that could be embedded reports it afterwards.
		/// </summary>
		public void EmbedFonts(IEnumerable<Font> fonts)
		{
			throw new NotImplementedException("J8");
		}

		/// <summary>
		/// Saves the document to a file.
		/// </summary>
		public void Save(SaveFlags flags, string filePath)
		{
			throw new NotImplementedException("J8");
		}

		/// <summary>
		/// Closes the document.
		/// </summary>
		public void Close()
		{
			throw new NotImplementedException("J8");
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
		/// Renders the given area of the page.
		/// </summary>
		public Image GetImage(Rect area, PageImageParams imageParams)
		{
			throw new NotImplementedException("J8");
		}
	}

	/// <summary>
	/// A font used in a document.
	/// </summary>
	public class Font
	{
		internal Font(string name, bool embedded)
		{
			Name = name;
			Embedded = embedded;
		}

		/// <summary>
		/// Gets whether the font program is embedded in the document.
		/// </summary>
		public bool Embedded { get; internal set; }

		internal string Name { get; }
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
