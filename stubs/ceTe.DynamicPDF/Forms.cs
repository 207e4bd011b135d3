// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): the form fields of a document
// being built (ceTe.DynamicPDF.Forms) and the field border style (ceTe.DynamicPDF.PageElements.Forms),
// declared from what the Selmevex callers use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ceTe.DynamicPDF.Merger.Forms;
using ceTe.DynamicPDF.PageElements.Forms;
using PdfSharp.Pdf;

namespace ceTe.DynamicPDF.Forms
{
	/// <summary>
	/// The interactive form of a document.
	/// </summary>
	public class Form
	{
		internal Form()
		{
			Fields = new FormFieldList();
		}

		/// <summary>
		/// Gets the fields of the form.
		/// </summary>
		public FormFieldList Fields { get; }
	}

	/// <summary>
	/// The fields of a form, found by name.
	/// </summary>
	public class FormFieldList : IEnumerable<FormField>
	{
		private readonly List<FormField> fields = new List<FormField>();

		internal FormFieldList()
		{
		}

		/// <summary>
		/// Gets the field with the given name, or null when there is none.
		/// </summary>
		public FormField this[string name] => fields.Find(field => string.Equals(field.Name, name, StringComparison.Ordinal));

		/// <summary>
		/// Returns an enumerator over the fields.
		/// </summary>
		public IEnumerator<FormField> GetEnumerator()
		{
			return fields.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		internal void Add(FormField field)
		{
			fields.Add(field);
		}
	}

	/// <summary>
	/// A form field of a document being built: its value, appearance and what happens to it on output.
	/// </summary>
	public class FormField
	{
		internal FormField(string name)
		{
			Name = OriginalName = name;
		}

		/// <summary>
		/// Creates the field of a document being built from a field of an existing PDF document: its value, and its
		/// font, size and text colour from its default appearance (fonts named in the form's resources).
		/// </summary>
		internal FormField(PdfFormField field, PdfDictionary fonts)
			: this(field.FullName)
		{
			Value = OriginalValue = field.Value;
			Align = field.Align;
			var operands = new List<double>();
			string fontName = null;

			foreach (var token in (field.Appearance ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
				{
					operands.Add(number);
					continue;
				}

				switch (token)
				{
					case "Tf":
						FontSize = operands.Count > 0 ? (float)operands[operands.Count - 1] : 0;
						var baseFont = fontName == null ? null : fonts?.Elements.GetDictionary(fontName)?.Elements.GetName("/BaseFont");
						Font = fontName == null ? null : Font.FromName((baseFont ?? fontName).Substring(1));
						break;
					case "g":
					case "rg":
					case "k":
						TextColor = RgbColor.FromComponents(operands);
						break;
					default:
						fontName = token.StartsWith("/", StringComparison.Ordinal) ? token : fontName;
						break;
				}

				operands.Clear();
			}

			var characteristics = field.Widget.Elements.GetDictionary("/MK");
			BackgroundColor = GetColor(characteristics?.Elements.GetArray("/BG"));
			BorderColor = GetColor(characteristics?.Elements.GetArray("/BC"));

			if (BorderColor != null)
			{
				var width = field.Widget.Elements.GetDictionary("/BS")?.Elements.GetReal("/W") ?? 1;
				BorderStyle = new BorderStyle(width < 1.5 ? BorderThickness.Thin : width < 2.5 ? BorderThickness.Medium : BorderThickness.Thick);
			}
		}

		/// <summary>
		/// Gets or sets the name of the field.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets the full name the field has in the existing PDF document.
		/// </summary>
		internal string OriginalName { get; }

		/// <summary>
		/// Gets or sets the value of the field.
		/// </summary>
		public string Value { get; set; }

		/// <summary>
		/// Gets or sets whether the field is kept, flattened or removed on output.
		/// </summary>
		public FormFieldOutput Output { get; set; }

		/// <summary>
		/// Gets the text colour of the field.
		/// </summary>
		public ceTe.DynamicPDF.Color TextColor { get; internal set; }

		/// <summary>
		/// Gets the background colour of the field, or null for none.
		/// </summary>
		public RgbColor BackgroundColor { get; internal set; }

		/// <summary>
		/// Gets the border colour of the field, or null for none.
		/// </summary>
		public ceTe.DynamicPDF.Color BorderColor { get; internal set; }

		/// <summary>
		/// Gets the border style of the field, or null for none.
		/// </summary>
		public BorderStyle BorderStyle { get; internal set; }

		/// <summary>
		/// Gets the font of the field.
		/// </summary>
		public Font Font { get; internal set; }

		/// <summary>
		/// Gets the font size of the field; 0 means automatic.
		/// </summary>
		public float FontSize { get; internal set; }

		internal string OriginalValue { get; }

		internal Align Align { get; }

		private static RgbColor GetColor(PdfArray components)
		{
			return components == null ? null : RgbColor.FromComponents(Enumerable.Range(0, components.Elements.Count).Select(components.Elements.GetReal).ToList());
		}
	}

	/// <summary>
	/// What happens to a form field when the document is output.
	/// </summary>
	public enum FormFieldOutput
	{
		/// <summary>The field stays an interactive field.</summary>
		Retain,
		/// <summary>The field's value is drawn on the page and the field removed.</summary>
		Flatten,
		/// <summary>The field and its value are removed.</summary>
		Remove
	}
}

namespace ceTe.DynamicPDF.PageElements.Forms
{
	/// <summary>
	/// The border style of a form field.
	/// </summary>
	public class BorderStyle
	{
		internal BorderStyle(BorderThickness thickness)
		{
			Thickness = thickness;
		}

		/// <summary>
		/// Gets the thickness of the border.
		/// </summary>
		public BorderThickness Thickness { get; }
	}

	/// <summary>
	/// Thickness of a form field border.
	/// </summary>
	public enum BorderThickness
	{
		/// <summary>A thin border.</summary>
		Thin,
		/// <summary>A medium border.</summary>
		Medium,
		/// <summary>A thick border.</summary>
		Thick
	}
}
