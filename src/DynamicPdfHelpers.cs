using System;
using System.Collections.Generic;
using System.IO;

using ceTe.DynamicPDF;
using ceTe.DynamicPDF.PageElements;
using ceTe.DynamicPDF.Merger;
using ceTe.DynamicPDF.Merger.Forms;

using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public static class DynamicPdfHelpers
    {
        /// <summary>
        /// Extracts the text from a PDF file.
        /// </summary>
        /// <param name="pdfFilename">A string containing the PDF filename.</param>
        public static string GetText(string pdfFilename)
        {
            // Loads the whole file into memory before parsing.
            PdfDocument pdfDoc = new PdfDocument(File.ReadAllBytes(pdfFilename));
            return pdfDoc.GetText();
        }

        /// <summary>
        /// Gets the number of form fields.
        /// </summary>
        /// <param name="pdfFilename">PDF file</param>
        public static int GetNumberOfFields(string pdfFilename)
        {
            PdfDocument pdfDoc = new PdfDocument(File.ReadAllBytes(pdfFilename));
            var allFields = GetFormFields(pdfDoc, (field) => {
                // Accepts every leaf, so the count excludes parent fields that only group
                // children.
                return true;
            });
            return allFields.Count;
        }

        /// <summary>
        /// Gets the form fields.
        /// </summary>
        /// <returns>The form fields.</returns>
        /// <param name="pdfDocument">PDF document.</param>
        /// <param name="filterFunc">Filter func.</param>
        public static List<PdfFormField> GetFormFields(PdfDocument pdfDocument, Func<PdfFormField, bool> filterFunc)
        {
            List<PdfFormField> fields = new List<PdfFormField>();

            // If there is an interactive form, look for the form fields
            if (pdfDocument.Form != null)
            {
                GetFormFields(pdfDocument.Form.Fields, fields, filterFunc);
            }

            // Empty when the document has no interactive form.
            return fields;
        }

        /// <summary>
        /// Gets the form fields.
        /// </summary>
        /// <returns>The form fields.</returns>
        /// <param name="pdfFieldList">PDF field list.</param>
        /// <param name="fields">Fields.</param>
        /// <param name="filterFunc">Filter func.</param>
        private static void GetFormFields(PdfFormFieldList pdfFieldList,
                                          List<PdfFormField> fields,
                                          Func<PdfFormField, bool> filterFunc)
        {
            for (int i = 0; i < pdfFieldList.Count; i++)
            {
                PdfFormField field = pdfFieldList[i];

                // Only leaf fields reach the filter and the result. A field with children is never
                // added itself; its children are searched at any depth.
                if (field.HasChildFields)
                {
                    GetFormFields(field.ChildFields, fields, filterFunc);
                }
                else
                {
                    if (filterFunc(field))
                    {
                        fields.Add(field);
                    }
                }
            }
        }

        public static AreaGroup GetLink(Hyperlink input, CssProperties style)
        {
            var width = (float)style.Width.Value;
            // Height falls back to the font size when the style gives none. Width and FontSize are
            // read without a check, so the style must set both.
            var height = (float)(style.Height.HasValue ? style.Height.Value : style.FontSize.Value);
            var fontSize = (float)style.FontSize.Value;
            var group = new AreaGroup(width, height);

            var textLabel = new Label(input.Text, 0, 0, width, height, Font.Helvetica, fontSize, RgbColor.Blue);
            textLabel.Underline = true;
            var urlAction = new UrlAction(input.Link.ToString());
            // The link covers the same rectangle as the label, so the whole label area is
            // clickable.
            var linkElement = new Link(0, 0, width, height, urlAction);

            group.Add(textLabel);
            group.Add(linkElement);

            return group;
        }
    }
}
