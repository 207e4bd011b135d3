// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): the ceTe.DynamicPDF.Merger
// namespace (reading an existing PDF and building a new one from its pages and fields), declared from
// what the Selmevex callers use. PDFsharp reads and writes the documents, PdfPig extracts their text.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ceTe.DynamicPDF.Forms;
using ceTe.DynamicPDF.Merger.Forms;
using ceTe.DynamicPDF.Replacement;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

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
			Data = data;

			using (var document = PdfReader.Open(new MemoryStream(data), PdfDocumentOpenMode.Import))
			{
				for (var i = 0; i < document.PageCount; i++)
				{
					var page = document.Pages[i];
					Pages.Add(new PdfPage(this, i + 1, (float)page.MediaBox.Width, (float)page.MediaBox.Height, page.Rotate));
				}

				Form = PdfForm.Read(document);
			}
		}

		/// <summary>
		/// Reads a PDF document from a file.
		/// </summary>
		public PdfDocument(string filePath)
			: this(File.ReadAllBytes(filePath))
		{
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
			using (var document = UglyToad.PdfPig.PdfDocument.Open(Data))
			{
				return string.Join("\n", document.GetPages().Select(page => ContentOrderTextExtractor.GetText(page)));
			}
		}

		internal byte[] Data { get; }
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
		private readonly PdfDocument document;

		/// <summary>
		/// Creates a document holding all pages and fields of an existing PDF document.
		/// </summary>
		public MergeDocument(PdfDocument document)
			: this(document, new MergeOptions(true))
		{
		}

		/// <summary>
		/// Creates a document holding the pages of an existing PDF document, imported as the options say.
		/// </summary>
		public MergeDocument(PdfDocument document, MergeOptions options)
		{
			// The options are ignored in this stub, so pages and form fields are always taken
			// over, whereas DynamicPDF leaves out the data that the options turn off.
			this.document = document;

			for (var i = 0; i < document.Pages.Count; i++)
			{
				Pages.Add(new Page { Rotate = document.Pages[i].Rotate, Dimensions = document.Pages[i].GetDimensions() });
			}

			if (document.Form != null)
			{
				AddFields(document.Form.Fields, document.Form.Fonts);
			}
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
			DejaVuFontResolver.EnsureInstalled();
			var fields = new Dictionary<string, FormField>();
			var sources = new Dictionary<PdfDocument, PdfSharp.Pdf.PdfDocument>();

			foreach (var field in Form.Fields.Reverse())
			{
				fields[field.OriginalName] = field;
			}

			using (var output = PdfReader.Open(new MemoryStream(document.Data), PdfDocumentOpenMode.Modify))
			{
				for (var i = 0; i < Pages.Count; i++)
				{
					if (Pages[i] is ImportedPage imported)
					{
						var source = imported.PdfPage.Document;

						if (!sources.TryGetValue(source, out var opened))
						{
							opened = PdfReader.Open(new MemoryStream(source.Data), PdfDocumentOpenMode.Import);
							sources[source] = opened;
						}

						output.Pages.Insert(i, opened.Pages[imported.PdfPage.PageNumber - 1]);
					}

					using (var graphics = XGraphics.FromPdfPage(output.Pages[i], XGraphicsPdfPageOptions.Append))
					{
						// PDFsharp writes an appended content stream left empty as a broken flate stream: a saved and
						// restored state keeps it valid when nothing else is drawn.
						graphics.Restore(graphics.Save());
						FieldOutput.FlattenOrRemove(output.Pages[i], graphics, fields);

						Pages[i].Elements.Draw(graphics, Pages[i]);
					}
				}

				var acroForm = output.Internals.Catalog.Elements.GetDictionary("/AcroForm");

				if (acroForm != null)
				{
					FieldOutput.Update(acroForm, acroForm.Elements.GetArray("/Fields"), fields);
				}

				output.Save(filePath);
			}
		}

		private void AddFields(PdfFormFieldList list, PdfSharp.Pdf.PdfDictionary fonts)
		{
			for (var i = 0; i < list.Count; i++)
			{
				if (list[i].HasChildFields)
				{
					AddFields(list[i].ChildFields, fonts);
				}
				else
				{
					Form.Fields.Add(new FormField(list[i], fonts));
				}
			}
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
		}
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
			// This stub never reads ImportFormFields, ImportAnnotations or ImportAllOtherData,
			// whereas DynamicPDF imports only the parts of the page that these turn on.
			PdfPage = page;
			Rotate = page.Rotate;
			Dimensions = page.GetDimensions();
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
	}
}
