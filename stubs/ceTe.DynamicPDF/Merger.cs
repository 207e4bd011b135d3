// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): the ceTe.DynamicPDF.Merger
// namespace (reading an existing PDF and building a new one from its pages and fields), declared from
// what the Selmevex callers use.
using System;
using System.Collections.Generic;
using ceTe.DynamicPDF.Forms;
using ceTe.DynamicPDF.Merger.Forms;

namespace ceTe.DynamicPDF.Merger
{
	/// <summary>
	/// An existing PDF document, read for its pages, form fields and text.
	/// </summary>
	public class PdfDocument
	{
		/// <summary>
		/// Reads a PDF document from its bytes.
		/// </summary>
		public PdfDocument(byte[] data)
		{
			throw new NotImplementedException("J2, J12");
		}

		/// <summary>
		/// Reads a PDF document from a file.
		/// </summary>
		public PdfDocument(string filePath)
		{
			throw new NotImplementedException("J11");
		}

		/// <summary>
		/// Gets the interactive form of the document, or null when it has none.
		/// </summary>
		public PdfForm Form { get; internal set; }

		/// <summary>
		/// Gets the pages of the document.
		/// </summary>
		public PdfPageList Pages { get; } = new PdfPageList();

		/// <summary>
		/// Gets a page by its one-based page number.
		/// </summary>
		public PdfPage GetPage(int pageNumber)
		{
			return Pages[pageNumber - 1];
		}

		/// <summary>
		/// Extracts the text of all pages.
		/// </summary>
		public string GetText()
		{
			throw new NotImplementedException("J12");
		}
	}

	/// <summary>
	/// The pages of an existing PDF document.
	/// </summary>
	public class PdfPageList
	{
		private readonly List<PdfPage> pages = new List<PdfPage>();

		internal PdfPageList()
		{
		}

		/// <summary>
		/// Gets the number of pages.
		/// </summary>
		public int Count => pages.Count;

		internal PdfPage this[int index] => pages[index];

		internal void Add(PdfPage page)
		{
			pages.Add(page);
		}
	}

	/// <summary>
	/// A page of an existing PDF document.
	/// </summary>
	public class PdfPage
	{
		internal PdfPage(PdfDocument document, int pageNumber, float width, float height, int rotate)
		{
			Document = document;
			PageNumber = pageNumber;
			Width = width;
			Height = height;
			Rotate = rotate;
		}

		internal PdfDocument Document { get; }

		internal int PageNumber { get; }

		internal float Width { get; }

		internal float Height { get; }

		internal int Rotate { get; }

		/// <summary>
		/// Gets the size of the page.
		/// </summary>
		public PageDimensions GetDimensions()
		{
			return new PageDimensions(Width, Height);
		}
	}

	/// <summary>
	/// A new document built from the pages and form fields of an existing PDF document.
	/// </summary>
	public class MergeDocument
	{
		/// <summary>
		/// Creates a document holding all pages and fields of an existing PDF document.
		/// </summary>
		public MergeDocument(PdfDocument document)
		{
			throw new NotImplementedException("J11");
		}

		/// <summary>
		/// Creates a document holding the pages of an existing PDF document, imported as the options say.
		/// </summary>
		public MergeDocument(PdfDocument document, MergeOptions options)
		{
			throw new NotImplementedException("J2");
		}

		/// <summary>
		/// Gets or sets an object that the caller attaches to the document.
		/// </summary>
		public object Tag { get; set; }

		/// <summary>
		/// Gets the interactive form of the document.
		/// </summary>
		public Form Form { get; } = new Form();

		/// <summary>
		/// Gets the pages of the document.
		/// </summary>
		public PageList Pages { get; } = new PageList();

		/// <summary>
		/// Writes the document to a PDF file.
		/// </summary>
		public void Draw(string filePath)
		{
			throw new NotImplementedException("J2");
		}
	}

	/// <summary>
	/// What is imported along with the pages of a merged document.
	/// </summary>
	public class MergeOptions
	{
		/// <summary>
		/// Creates merge options; the callers pass true so that everything, form fields included, is imported.
		/// </summary>
		public MergeOptions(bool importAllData)
		{
			ImportAllData = importAllData;
		}

		internal bool ImportAllData { get; }
	}

	/// <summary>
	/// A page of a new document that shows a page of an existing PDF document.
	/// </summary>
	public class ImportedPage : Page
	{
		/// <summary>
		/// Creates a page showing the given page, to be placed at the given page number.
		/// </summary>
		public ImportedPage(PdfPage page, int pageNumber)
		{
			PdfPage = page;
			PageNumber = pageNumber;
		}

		/// <summary>
		/// Gets or sets whether the form fields of the page are imported.
		/// </summary>
		public bool ImportFormFields { get; set; }

		/// <summary>
		/// Gets or sets whether the annotations of the page are imported.
		/// </summary>
		public bool ImportAnnotations { get; set; }

		/// <summary>
		/// Gets or sets whether all other data of the page is imported.
		/// </summary>
		public bool ImportAllOtherData { get; set; }

		internal PdfPage PdfPage { get; }

		internal int PageNumber { get; }
	}
}
