// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): the form fields of an existing
// PDF document (ceTe.DynamicPDF.Merger.Forms), declared from what the Selmevex callers use.
using System;
using System.Collections.Generic;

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
			throw new NotImplementedException("J2");
		}

		/// <summary>
		/// Gets the top of the field in the coordinates of the given page.
		/// </summary>
		public float GetY(Page page)
		{
			throw new NotImplementedException("J2");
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
