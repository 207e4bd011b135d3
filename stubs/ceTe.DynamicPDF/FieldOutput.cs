// Part of the stand-in for ceTe DynamicPDF (third-party, not served by any registry): what becomes of the
// form fields when a merge document is written with PDFsharp (retained with their new value, flattened into
// the page or removed).
using System;
using System.Collections.Generic;
using ceTe.DynamicPDF.Merger.Forms;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;

namespace ceTe.DynamicPDF.Forms
{
	/// <summary>
	/// Writes the form fields of a merge document into the PDFsharp document being saved.
	/// </summary>
	internal static class FieldOutput
	{
		/// <summary>
		/// Draws the widgets of flattened fields on a page and drops the widgets of flattened and removed fields.
		/// </summary>
		internal static void FlattenOrRemove(PdfSharp.Pdf.PdfPage page, XGraphics graphics, Dictionary<string, FormField> fields)
		{
			var annotations = page.Elements.GetArray("/Annots");

			for (var i = 0; i < (annotations?.Elements.Count ?? 0); i++)
			{
				var widget = annotations.Elements.GetDictionary(i);

				if (widget?.Elements.GetName("/Subtype") != "/Widget" || !fields.TryGetValue(FieldTree.FullName(widget), out var field) ||
					field.Output == FormFieldOutput.Retain)
				{
					continue;
				}

				if (field.Output == FormFieldOutput.Flatten)
				{
					var rect = widget.Elements.GetRectangle("/Rect");
					DrawValue(graphics, field, new XRect(rect.X1, page.MediaBox.Y2 - rect.Y2, rect.Width, rect.Height), field.Align);
				}

				annotations.Elements.RemoveAt(i--);
			}
		}

		/// <summary>
		/// Drops flattened and removed fields from the AcroForm field tree and gives retained fields their new value;
		/// returns whether no field is left in the given kids.
		/// </summary>
		internal static bool Update(PdfDictionary acroForm, PdfArray kids, Dictionary<string, FormField> fields)
		{
			for (var i = (kids?.Elements.Count ?? 0) - 1; i >= 0; i--)
			{
				var dictionary = kids.Elements.GetDictionary(i);

				if (dictionary == null || !dictionary.Elements.ContainsKey("/T"))
				{
					continue;
				}

				var children = dictionary.Elements.GetArray("/Kids");
				var remove = false;

				if (FieldTree.IsParent(children))
				{
					remove = Update(acroForm, children, fields);
				}
				else if (fields.TryGetValue(FieldTree.FullName(dictionary), out var field))
				{
					remove = field.Output != FormFieldOutput.Retain;

					if (field.Name != field.OriginalName)
					{
						// The partial name is what follows the parent's part of the full name.
						var parentLength = field.OriginalName.Length - dictionary.Elements.GetString("/T").Length;
						dictionary.Elements["/T"] = new PdfString(field.Name.Substring(parentLength), PdfStringEncoding.Unicode);
					}

					if (!remove && field.Value != field.OriginalValue)
					{
						// The old appearance no longer shows the value: the viewer draws the new one.
						dictionary.Elements["/V"] = new PdfString(field.Value ?? "", PdfStringEncoding.Unicode);
						dictionary.Elements.Remove("/AP");

						for (var k = 0; k < (children?.Elements.Count ?? 0); k++)
						{
							children.Elements.GetDictionary(k).Elements.Remove("/AP");
						}

						acroForm.Elements["/NeedAppearances"] = new PdfBoolean(true);
					}
				}

				if (remove)
				{
					kids.Elements.RemoveAt(i);
				}
			}

			return kids == null || kids.Elements.Count == 0;
		}

		private static void DrawValue(XGraphics graphics, FormField field, XRect box, Align align)
		{
			if (field.BackgroundColor != null)
			{
				graphics.DrawRectangle(new XSolidBrush(field.BackgroundColor.ToXColor()), box);
			}

			if (field.BorderColor != null)
			{
				graphics.DrawRectangle(new XPen(field.BorderColor.ToXColor(), (int)(field.BorderStyle?.Thickness ?? 0) + 1), box);
			}

			if (string.IsNullOrEmpty(field.Value))
			{
				return;
			}

			var text = field.Value.Replace("\r\n", "\n").Replace('\r', '\n');
			var inner = new XRect(box.X + 2, box.Y + 2, Math.Max(0, box.Width - 4), Math.Max(0, box.Height - 4));
			var font = (field.Font ?? Font.Helvetica).ToXFont(field.FontSize > 0 ? field.FontSize : (float)Math.Min(12, Math.Max(4, inner.Height * 0.8)));
			var brush = new XSolidBrush(field.TextColor?.ToXColor() ?? XColors.Black);

			if (text.IndexOf('\n') < 0)
			{
				graphics.DrawString(text, font, brush, inner, align == Align.Center ? XStringFormats.Center : align == Align.Right ? XStringFormats.CenterRight : XStringFormats.CenterLeft);
			}
			else
			{
				var formatter = new XTextFormatter(graphics) { Alignment = align == Align.Center ? XParagraphAlignment.Center : align == Align.Right ? XParagraphAlignment.Right : XParagraphAlignment.Left };
				formatter.DrawString(text, font, brush, inner);
			}
		}
	}
}
