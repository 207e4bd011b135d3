// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): the form fields of an existing
// PDF document (ceTe.DynamicPDF.Merger.Forms), declared from what the Selmevex callers use; read with PDFsharp.
using System.Collections.Generic;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace ceTe.DynamicPDF.Merger.Forms
{
	/// <summary>
	/// The interactive form of an existing PDF document.
	/// </summary>
	public class PdfForm
	{
		internal PdfForm()
		{
		}

		/// <summary>
		/// Gets the top-level fields of the form.
		/// </summary>
		public PdfFormFieldList Fields { get; } = new PdfFormFieldList();

		internal PdfDictionary Fonts { get; private set; }

		/// <summary>
		/// Reads the AcroForm of a document opened with PDFsharp; null when it has none.
		/// </summary>
		internal static PdfForm Read(PdfSharp.Pdf.PdfDocument document)
		{
			var acroForm = document.Internals.Catalog.Elements.GetDictionary("/AcroForm");

			if (acroForm == null)
			{
				return null;
			}

			var widgetPages = new Dictionary<PdfDictionary, int>();

			for (var p = 0; p < document.PageCount; p++)
			{
				var annotations = document.Pages[p].Elements.GetArray("/Annots");

				for (var i = 0; i < (annotations?.Elements.Count ?? 0); i++)
				{
					widgetPages[annotations.Elements.GetDictionary(i)] = p + 1;
				}
			}

			var form = new PdfForm { Fonts = acroForm.Elements.GetDictionary("/DR")?.Elements.GetDictionary("/Font") };
			Read(acroForm.Elements.GetArray("/Fields"), form.Fields, widgetPages, FieldTree.Text(acroForm.Elements["/DA"]), acroForm.Elements.GetInteger("/Q"));
			return form;
		}

		private static void Read(PdfArray kids, PdfFormFieldList list, Dictionary<PdfDictionary, int> widgetPages, string appearance, int quadding)
		{
			for (var i = 0; i < (kids?.Elements.Count ?? 0); i++)
			{
				var dictionary = kids.Elements.GetDictionary(i);

				if (dictionary == null || !dictionary.Elements.ContainsKey("/T"))
				{
					continue;
				}

				var name = FieldTree.FullName(dictionary);
				var children = dictionary.Elements.GetArray("/Kids");

				if (FieldTree.IsParent(children))
				{
					var parent = new PdfFormField(name);
					Read(children, parent.ChildFields, widgetPages, appearance, quadding);
					list.Add(parent);
					continue;
				}

				var type = FieldTree.Inherited(dictionary, "/FT")?.ToString();
				var field = type == "/Tx" ? new PdfTextField(name) : type == "/Btn" ? new PdfButtonField(name) : new PdfFormField(name);
				var widget = children?.Elements.GetDictionary(0) ?? dictionary;
				var rect = widget.Elements.GetRectangle("/Rect");

				field.Width = (float)rect.Width;
				field.Height = (float)rect.Height;
				field.Left = (float)rect.X1;
				field.Top = (float)rect.Y2;
				field.DefaultValue = FieldTree.Text(FieldTree.Inherited(dictionary, "/DV")) ?? "";
				field.Value = FieldTree.Text(FieldTree.Inherited(dictionary, "/V"));
				field.Appearance = FieldTree.Text(FieldTree.Inherited(dictionary, "/DA")) ?? appearance;
				field.Align = (Align)((FieldTree.Inherited(dictionary, "/Q") as PdfInteger)?.Value ?? quadding);
				field.Widget = widget;

				if (widgetPages.TryGetValue(widget, out var pageNumber))
				{
					field.OriginalPageNumber = pageNumber;
				}

				list.Add(field);
			}
		}
	}

	/// <summary>
	/// Helpers for the AcroForm field tree of a PDF read with PDFsharp.
	/// </summary>
	internal static class FieldTree
	{
		/// <summary>
		/// Gets a field's value for a key, looked up through its parents for inheritable keys.
		/// </summary>
		internal static PdfItem Inherited(PdfDictionary field, string key)
		{
			for (; field != null; field = field.Elements.GetDictionary("/Parent"))
			{
				var item = field.Elements[key];

				if (item != null)
				{
					return item is PdfReference reference ? reference.Value : item;
				}
			}

			return null;
		}

		/// <summary>
		/// Gets the text of a string or name, or null.
		/// </summary>
		internal static string Text(PdfItem item)
		{
			return item is PdfString text ? text.Value : item is PdfName name ? name.Value.Substring(1) : null;
		}

		/// <summary>
		/// Gets whether field kids are fields (rather than widgets of one field).
		/// </summary>
		internal static bool IsParent(PdfArray kids)
		{
			return kids != null && kids.Elements.Count > 0 && kids.Elements.GetDictionary(0).Elements.ContainsKey("/T");
		}

		/// <summary>
		/// Gets the dotted full name of a field, or of the field that a widget annotation belongs to.
		/// </summary>
		internal static string FullName(PdfDictionary fieldOrWidget)
		{
			string name = null;
			var start = fieldOrWidget.Elements.ContainsKey("/T") ? fieldOrWidget : fieldOrWidget.Elements.GetDictionary("/Parent");

			for (var field = start; field != null && field.Elements.ContainsKey("/T"); field = field.Elements.GetDictionary("/Parent"))
			{
				name = name == null ? field.Elements.GetString("/T") : field.Elements.GetString("/T") + "." + name;
			}

			return name;
		}
	}

	/// <summary>
	/// A list of fields of an existing PDF document.
	/// </summary>
	public class PdfFormFieldList
	{
		private readonly List<PdfFormField> fields = new List<PdfFormField>();

		internal PdfFormFieldList()
		{
		}

		/// <summary>
		/// Gets the number of fields.
		/// </summary>
		public int Count => fields.Count;

		/// <summary>
		/// Gets the field at a zero-based index.
		/// </summary>
		public PdfFormField this[int index] => fields[index];

		internal void Add(PdfFormField field)
		{
			fields.Add(field);
		}
	}

	/// <summary>
	/// A form field of an existing PDF document.
	/// </summary>
	public class PdfFormField
	{
		internal PdfFormField(string fullName)
		{
			FullName = fullName;
		}

		/// <summary>
		/// Gets the fully qualified name of the field.
		/// </summary>
		public string FullName { get; }

		/// <summary>
		/// Gets the width of the field.
		/// </summary>
		public float Width { get; internal set; }

		/// <summary>
		/// Gets the height of the field.
		/// </summary>
		public float Height { get; internal set; }

		/// <summary>
		/// Gets the text alignment of the field.
		/// </summary>
		public Align Align { get; internal set; }

		/// <summary>
		/// Gets the child fields of the field.
		/// </summary>
		public PdfFormFieldList ChildFields { get; } = new PdfFormFieldList();

		/// <summary>
		/// Gets whether the field has child fields.
		/// </summary>
		public bool HasChildFields => ChildFields.Count > 0;

		internal string DefaultValue { get; set; }

		internal int OriginalPageNumber { get; set; } = -1;

		internal float Left { get; set; }

		internal float Top { get; set; }

		internal string Value { get; set; }

		internal string Appearance { get; set; }

		internal PdfDictionary Widget { get; set; }

		/// <summary>
		/// Gets the default value of the field.
		/// </summary>
		public string GetDefaultValue()
		{
			return DefaultValue;
		}

		/// <summary>
		/// Gets the one-based number of the page the field is on, or a negative number when it is not found.
		/// </summary>
		public int GetOriginalPageNumber()
		{
			return OriginalPageNumber;
		}

		/// <summary>
		/// Gets the left of the field in the coordinates of the given page.
		/// </summary>
		public float GetX(Page page)
		{
			return Left;
		}

		/// <summary>
		/// Gets the top of the field in the coordinates of the given page.
		/// </summary>
		public float GetY(Page page)
		{
			return page.Dimensions.Height - Top;
		}
	}

	/// <summary>
	/// A text field of an existing PDF document.
	/// </summary>
	public class PdfTextField : PdfFormField
	{
		internal PdfTextField(string fullName)
			: base(fullName)
		{
		}
	}

	/// <summary>
	/// A button field of an existing PDF document.
	/// </summary>
	public class PdfButtonField : PdfFormField
	{
		internal PdfButtonField(string fullName)
			: base(fullName)
		{
		}
	}
}
