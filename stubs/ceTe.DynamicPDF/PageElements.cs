// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): the simple page elements of
// the ceTe.DynamicPDF.PageElements namespace (Group, AreaGroup, Label, Link, Image), declared from what
// the Selmevex callers use and drawn with PDFsharp.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ceTe.DynamicPDF.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ceTe.DynamicPDF.PageElements
{
	/// <summary>
	/// A group of page elements.
	/// </summary>
	public class Group : PageElement
	{
		private readonly List<PageElement> elements = new List<PageElement>();

		internal Group()
		{
		}

		/// <summary>
		/// Adds a page element to the group.
		/// </summary>
		public void Add(PageElement element)
		{
			elements.Add(element);
		}

		internal IReadOnlyList<PageElement> Elements => elements;

		internal override void Draw(XGraphics graphics, Page page)
		{
			foreach (var element in Elements)
			{
				element.Draw(graphics, page);
			}
		}
	}

	/// <summary>
	/// A group of page elements that occupies an area of a given size.
	/// </summary>
	public class AreaGroup : Group
	{
		/// <summary>
		/// Creates an empty group of the given size.
		/// </summary>
		public AreaGroup(float width, float height)
		{
			Width = width;
			Height = height;
		}

		internal float Width { get; }

		internal float Height { get; }
	}

	/// <summary>
	/// A single-line text element.
	/// </summary>
	public class Label : PageElement
	{
		/// <summary>
		/// Creates a label with its text, area, font, font size and colour.
		/// </summary>
		public Label(string text, float x, float y, float width, float height, Font font, float fontSize, ceTe.DynamicPDF.Color textColor)
		{
			Text = text;
			X = x;
			Y = y;
			Width = width;
			Height = height;
			Font = font;
			FontSize = fontSize;
			TextColor = textColor;
		}

		/// <summary>
		/// Gets or sets whether the text is underlined.
		/// </summary>
		public bool Underline { get; set; }

		internal string Text { get; }

		internal float X { get; }

		internal float Y { get; }

		internal float Width { get; }

		internal float Height { get; }

		internal Font Font { get; }

		internal float FontSize { get; }

		internal ceTe.DynamicPDF.Color TextColor { get; }

		internal override void Draw(XGraphics graphics, Page page)
		{
			var font = Font.ToXFont(FontSize);
			var color = TextColor.ToXColor();

			graphics.DrawString(Text, font, new XSolidBrush(color), X, Y, XStringFormats.TopLeft);

			if (Underline)
			{
				var textWidth = graphics.MeasureString(Text, font).Width;

				graphics.DrawLine(new XPen(color, FontSize / 15), X, Y + FontSize, X + textWidth, Y + FontSize);
			}
		}
	}

	/// <summary>
	/// A clickable area that performs an action.
	/// </summary>
	public class Link : PageElement
	{
		/// <summary>
		/// Creates a link area that performs the given URL action.
		/// </summary>
		public Link(float x, float y, float width, float height, UrlAction action)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
			Action = action;
		}

		internal float X { get; }

		internal float Y { get; }

		internal float Width { get; }

		internal float Height { get; }

		internal UrlAction Action { get; }

		/// <summary>
		/// Adds a web link annotation over the area, as the current transformation places it on the page.
		/// </summary>
		internal override void Draw(XGraphics graphics, Page page)
		{
			var area = new XRect(graphics.Transform.Transform(new XPoint(X, Y)), graphics.Transform.Transform(new XPoint(X + Width, Y + Height)));
			var pageHeight = graphics.PdfPage.Height.Point;

			graphics.PdfPage.AddWebLink(new PdfRectangle(new XPoint(area.Left, pageHeight - area.Bottom), new XPoint(area.Right, pageHeight - area.Top)), Action.Url);
		}
	}

	/// <summary>
	/// An image placed on a page.
	/// </summary>
	public class Image : PageElement
	{
		private XImage xImage;

		/// <summary>
		/// Creates an image element from a bitmap at a position and scale.
		/// </summary>
		public Image(Bitmap bitmap, float x, float y, float scale)
		{
			Bitmap = bitmap;
			X = x;
			Y = y;
			Scale = scale;
		}

		/// <summary>
		/// Creates an image element from encoded image data at a position and scale.
		/// </summary>
		public Image(ImageData imageData, float x, float y, float scale)
		{
			ImageData = imageData;
			X = x;
			Y = y;
			Scale = scale;
		}

		internal Bitmap Bitmap { get; }

		internal ImageData ImageData { get; }

		internal float X { get; }

		internal float Y { get; }

		internal float Scale { get; }

		internal float DisplayHeight => GetXImage().PixelHeight * Scale;

		internal override void Draw(XGraphics graphics, Page page)
		{
			var image = GetXImage();

			graphics.DrawImage(image, X, Y, image.PixelWidth * Scale, image.PixelHeight * Scale);
		}

		private XImage GetXImage()
		{
			if (xImage == null)
			{
				var stream = new MemoryStream();

				if (ImageData != null)
				{
					stream.Write(ImageData.Data, 0, ImageData.Data.Length);
				}
				else
				{
					Bitmap.Save(stream, ImageFormat.Png);
				}

				stream.Position = 0;
				xImage = XImage.FromStream(stream);
			}

			return xImage;
		}

	}
}
