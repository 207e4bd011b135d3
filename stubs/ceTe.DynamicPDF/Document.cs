// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): the page model of the
// ceTe.DynamicPDF namespace (Page, PageList, PageDimensions, PageElement, UrlAction), declared from
// what the Selmevex callers use.
using System.Collections.Generic;
using ceTe.DynamicPDF.PageElements;
using PdfSharp.Drawing;

namespace ceTe.DynamicPDF
{
	/// <summary>
	/// A page of a document that page elements can be added to.
	/// </summary>
	public class Page
	{
		internal Page()
		{
			Elements = new Group();
		}

		/// <summary>
		/// Gets the rotation of the page in degrees.
		/// </summary>
		public int Rotate { get; internal set; }

		/// <summary>
		/// Gets the page elements drawn on the page.
		/// </summary>
		public Group Elements { get; }

		/// <summary>
		/// Gets or sets the size of the page.
		/// </summary>
		public PageDimensions Dimensions { get; set; }
	}

	/// <summary>
	/// The ordered pages of a document.
	/// </summary>
	public class PageList
	{
		private readonly List<Page> pages = new List<Page>();

		internal PageList()
		{
		}

		/// <summary>
		/// Gets the page at a zero-based index.
		/// </summary>
		public Page this[int index] => pages[index];

		/// <summary>
		/// Inserts a page at a zero-based index.
		/// </summary>
		public void Insert(int index, Page page)
		{
			pages.Insert(index, page);
		}

		internal int Count => pages.Count;

		internal void Add(Page page)
		{
			pages.Add(page);
		}
	}

	/// <summary>
	/// The size of a page in points.
	/// </summary>
	public class PageDimensions
	{
		internal PageDimensions(float width, float height)
		{
			Width = width;
			Height = height;
		}

		internal float Width { get; }

		internal float Height { get; }
	}

	/// <summary>
	/// Base class of everything that can be placed on a page.
	/// </summary>
	public abstract class PageElement
	{
		internal PageElement()
		{
		}

		/// <summary>
		/// Draws the element on a page; coordinates are points from the top-left corner of the page.
		/// </summary>
		internal virtual void Draw(XGraphics graphics, Page page)
		{
		}
	}

	/// <summary>
	/// An action that opens a URL.
	/// </summary>
	public class UrlAction
	{
		/// <summary>
		/// Creates an action that opens the given URL.
		/// </summary>
		public UrlAction(string url)
		{
			Url = url;
		}

		internal string Url { get; }
	}
}
