/*
 * Fills templated form fields of a PDF template with values computed by QueryJs expressions
 * against a CAD product, and writes the result to a temporary PDF whose path is returned.
 * ProcessStaticFields runs two passes. The first draws every table-templated text field as a
 * Table2 on its page, inserts copies of the template page for rows that overflow, and records each
 * field's output page. The second reloads that output, evaluates INCLUDE expressions on button
 * fields, fills simple fields with page-aware values and handles leftover table fields. One
 * QueryJsParser and one QueryJsInterpreter serve every step, so interpreter state such as return
 * types, object context and record counters is set before each evaluation, and table styling flows
 * through one CssProperties object that each cell's style is layered onto in turn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using Selmevex.Core.Component.Render.Implementation.Toolkits;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Utility;
using ceTe.DynamicPDF;
using System.Linq;
using System.Windows.Media.Imaging;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility.Math;
using ceTe.DynamicPDF.Imaging;
using ceTe.DynamicPDF.Merger;
using ceTe.DynamicPDF.Merger.Forms;
using ceTe.DynamicPDF.PageElements;
using ceTe.DynamicPDF.PageElements.Forms;
using ceTe.DynamicPDF.Text;
using ISelmevexCoreDynamicObject = Selmevex.Core.Framework.DynamicObjectModel.IDynamicObject;
using PdfDocument = ceTe.DynamicPDF.Merger.PdfDocument;
using PdfFormField = ceTe.DynamicPDF.Merger.Forms.PdfFormField;
using FormField = ceTe.DynamicPDF.Forms.FormField;
using FormFieldOutput = ceTe.DynamicPDF.Forms.FormFieldOutput;
using Color = System.Drawing.Color;
using Font = ceTe.DynamicPDF.Font;
using Image = ceTe.DynamicPDF.PageElements.Image;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	public static class StaticPdf
	{
		/// <summary>
		/// Returns null when the template has no templated text field and no button field.
		/// Otherwise it returns the path of a new temporary PDF that the caller must use and
		/// delete. warning is set only when the interpreter reported undefined output, and errors
		/// in a field's script or CSS surface as exceptions that name the field.
		/// </summary>
		public static string ProcessStaticFields(ICadDocument cadDocument, string templateFilename, out string warning, PdfExportPreferences exportPreferences, string pdfFilename)
		{
			warning = null;
			var product = cadDocument.GetProduct();

			// Load the signature pdf as the altered pdf. Then change the values of the text fields to what they should be on the 
			// altered pdf. Then save the altered pdf and merge it with the signature pdf.
			var pdfTemplate = CreatePdfDocument(templateFilename);
			// Pass one edits this merge copy of the template, while pdfTemplate stays unchanged
			// and is still read for field positions and default values.
			var mergeTemplate = new MergeDocument(pdfTemplate, new MergeOptions(true)) { Tag = null };
			// Only text fields whose default value contains both {{{ and }}} count as templates.
			var textFields = GetTextFields(pdfTemplate);
			var fieldNameToPageNumberMap = new Dictionary<string, PageNumbers>();

			// Button fields matter only for their INCLUDE expressions in pass two, so a template
			// with neither kind of field is left alone.
			if (textFields.Count == 0 && GetButtonFields(pdfTemplate).Count == 0)
			{
				return null;
			}

			// Maps an original template page number to the overflow pages inserted after it in
			// pass one; GetOutputPageNumber sums these to shift later pages.
			var pageOverflowInfo = new ListMap<int, ceTe.DynamicPDF.Page>(10);
			// Image generators are created on demand per specification and cached here so that
			// repeated images reuse them; all of them are disposed in the finally block.
			var imageGenerators = new Dictionary<ImageGeneratorSpecification, IViewImageGenerator>();
			// Scripts call this to render a view image; a null last argument falls back to
			// exportPreferences.ShowGdtInFront.
			Func<ISelmevexCoreDynamicObject, int, int, int, int, int, RenderMode, bool?, Bitmap> imageGeneratorFunction = (ISelmevexCoreDynamicObject context, int w, int h, int r, int g, int b, RenderMode rm, bool? pmi) =>
				ViewImageGenerator.GenerateImage(imageGenerators, context, w, h, r, g, b, Color.LightSkyBlue, rm, pmi ?? exportPreferences.ShowGdtInFront, ReducedPointFont.PointSize13, exportPreferences.RemoveUndesiredIllustrationLines, cadDocument);
			Func<ICadGdtAnnotation, Bitmap> gdtImageGeneratorFunction = QueryJsHelpers.GetGenerateAnnotationImageFunction(new GdtImageGenerator(), cadDocument);
			// The optimizer and the interpreter receive the same attribute lookups and product
			// accessors, so parsed trees and their evaluation see the same data.
			var optimizer = new QueryJsOptimizer(StandardDynamicObjectTypes.GetAttributeIdByAttributeName, QueryJsHelpers.GetAttributeValue, product.GetTopLevelObject, product.GetDynamicObjectCollectionForExport, QueryJsHelpers.GetAttributeNames, gdtImageGeneratorFunction);
			var parser = new QueryJsParser(optimizer);
			var interpreter = new QueryJsInterpreter(StandardDynamicObjectTypes.GetAttributeIdByAttributeName, QueryJsHelpers.GetAttributeValue, imageGeneratorFunction, product.GetTopLevelObject, product.GetDynamicObjectCollectionForExport, QueryJsHelpers.GetAttributeNames, gdtImageGeneratorFunction);
			// String is the default return type; other methods widen it for one evaluation and
			// then set it back to string.
			interpreter.SetAllowedReturnTypes(typeof(string));
			// Scripts can read every export preference through Settings, plus the output file's
			// name and full path; for example, a pdfFilename of parts\out.pdf gives an ExportFile
			// of out.pdf and an absolute ExportFileFullPath.
			var exportPrefKeyValues = PreferenceOptionMapper.GetKeyValuePairs(exportPreferences);
			exportPrefKeyValues["ExportFile"] = Path.GetFileName(pdfFilename);
			exportPrefKeyValues["ExportFileFullPath"] = Path.GetFullPath(pdfFilename);
			interpreter.Settings = exportPrefKeyValues;
			var cssParser = new CssParser();
			var tableParser = new TableTemplateParser(cssParser, parser);
			// GetTempFileName creates an empty file; pass one draws into it, and pass two deletes
			// it after writing its own temp file.
			var tempTemplateFile = Path.GetTempFileName();

			try
			{
				foreach (var pdfTemplateField in textFields)
				{
					var mergeTextField = mergeTemplate.Form.Fields[pdfTemplateField.FullName];
					var defaultValue = pdfTemplateField.GetDefaultValue();
					TableTemplateInfo tableInfo;

					try
					{
						// Parse splits the default value into table cells; a value that is not a
						// table yields IsTable false and is handled as a simple field in pass two.
						tableInfo = tableParser.Parse(defaultValue);
					}
					catch (CssParserException e)
					{
						// CSS errors are rewrapped so the message names the field; other
						// exceptions propagate unchanged.
						throw CreateStaticFieldException(pdfTemplateField.FullName, e);
					}

					if (tableInfo.IsTable)
					{
						// A null page-number map makes each table compute its page from the
						// overflow pages added so far, so tables are placed in the order
						// GetTextFields returns them.
						ReplaceTextFieldWithTable(mergeTemplate, pdfTemplateField, tableInfo, mergeTextField, parser, interpreter, product, cssParser, pageOverflowInfo, templateFilename, null);
					}
				}

				// Precompute the page numbers for any text that contains an overflow table. In the fill-in-fields step,
				// the page containing the fields will be overwritten by the equivalent page with the overflow table,
				// so we can't compute the overflow pages in that step.
				foreach (var pdfTemplateField in textFields)
				{
					// Every templated field, simple ones included, gets its page here, after all
					// pass-one overflow pages exist; pass two reads these numbers instead of
					// recomputing them from the altered document.
					fieldNameToPageNumberMap[pdfTemplateField.FullName] = GetOutputPageNumber(pageOverflowInfo, pdfTemplateField, null);
				}

				// Writes the template with its tables and overflow pages to the temp file, which
				// pass two reopens from disk.
				mergeTemplate.Draw(tempTemplateFile);

				// Pass 2: Fill in SIMPLE template fields and remove TABLE template fields
				tempTemplateFile = PerformSecondPassToFillSimpleFieldsAndRemoveTableFields(tempTemplateFile, tableParser, product, parser, interpreter, cssParser, templateFilename,
					exportPreferences, fieldNameToPageNumberMap);

				// The warning is built only when some output was undefined. The optimizer and
				// interpreter warnings follow the fixed text, separated by a line break only when
				// both exist, and concatenating a null adds nothing.
				if (interpreter.HadUndefinedValueOutput)
				{
					warning = "One or more undefined values were exported to PDF static table cells. There may be incorrect attribute/property names in the template, or required data may be missing from the CAD model...\r\n\r\n";
					warning += optimizer.Warning;

					if (optimizer.Warning != null && interpreter.Warning != null)
					{
						warning += "\r\n";
					}

					warning += interpreter.Warning;
				}
			}
			catch
			{
				// On any failure, the temp file that tempTemplateFile names at that moment is
				// deleted before rethrowing, so the caller receives no path.
				File.Delete(tempTemplateFile);
				throw;
			}
			finally
			{
				// Runs on success and failure alike, releasing every cached image generator.
				foreach (var generator in imageGenerators.Values)
				{
					generator.Dispose();
				}
			}

			// This is the pass-two file; the pass-one file was already deleted inside that pass.
			return tempTemplateFile;
		}

		/// <summary>
		/// Pairs a field's page number in the unmodified template with its 1-based page in the
		/// output after earlier overflow pages; for example, Original 5 and Output 7 when two
		/// overflow pages were inserted before page 5.
		/// </summary>
		[Obfuscation(Exclude = true)]
		private class PageNumbers
		{
			public int Original { get; }
			public int Output { get; }

			public PageNumbers(int original, int output)
			{
				Original = original;
				Output = output;
			}
		}

		private static PdfDocument CreatePdfDocument(string templateFilename)
		{
			// The document is built from bytes rather than from the path, so pass two can delete
			// the file it loaded from.
			var data = File.ReadAllBytes(templateFilename);
			return new PdfDocument(data);
		}

		private static List<PdfFormField> GetTextFields(PdfDocument pdfDocument)
		{
			// Fields that are not PdfTextField are skipped before their default value is read; the
			// two marker checks are independent, so a value with }}} before {{{ also passes.
			return DynamicPdfHelpers.GetFormFields(pdfDocument, field =>
			{
				if (!(field is PdfTextField))
				{
					return false;
				}

				var defaultValue = field.GetDefaultValue();

				return defaultValue.Contains("{{{") && defaultValue.Contains("}}}");
			});
		}

		private static List<PdfFormField> GetButtonFields(PdfDocument pdfDocument)
		{
			// Button fields are returned whatever their name; ConditionallyRemoveButtonFields then
			// filters them for INCLUDE.
			return DynamicPdfHelpers.GetFormFields(pdfDocument, field => field is PdfButtonField);
		}

		/// <summary>
		/// Reloads the pass-one output and resolves button INCLUDE expressions. Then, for each
		/// templated text field, it either redraws the field as a table, removes it, or fills it
		/// with its evaluated text. Finally it writes a fresh temp file, deletes the input temp
		/// file and returns the new path.
		/// </summary>
		private static string PerformSecondPassToFillSimpleFieldsAndRemoveTableFields(string tempTemplateFile, TableTemplateParser tableParser, ICadProduct product, QueryJsParser parser, 
			QueryJsInterpreter interpreter, CssParser cssParser, string templateFilename, PdfExportPreferences exportPreferences, Dictionary<string, PageNumbers> fieldNameToPageNumberMap)
		{
			// A fresh overflow map is used because pages added in pass one are already in the
			// loaded document, and their offsets are already in fieldNameToPageNumberMap.
			var pageOverflowInfo = new ListMap<int, ceTe.DynamicPDF.Page>(10);
			var pdfDocument = CreatePdfDocument(tempTemplateFile);
			var templateMergeDoc = new MergeDocument(pdfDocument, new MergeOptions(true)) { Tag = null };

			// This 2nd pass would be better if we only knew which fields needed processing and how many fields existed in the document.

			AccountForEmbeddedPages(exportPreferences.TemplateSettings.EmbeddedFileNames, out var numberOfEmbeddedPagesBeforeTemplate, out var totalNumberOfEmbeddedPages);
			// PageCount covers the template output plus every embedded file page; for example, 4
			// template pages and 4 embedded pages give 8.
			interpreter.PageCount = pdfDocument.Pages.Count + totalNumberOfEmbeddedPages;
			// Buttons are resolved before any text field is evaluated, with the interpreter's page
			// count already set.
			ConditionallyRemoveButtonFields(parser, interpreter, pdfDocument, templateMergeDoc);

			foreach (var pdfTemplateField in GetTextFields(pdfDocument))
			{
				var mergeTextField = templateMergeDoc.Form.Fields[pdfTemplateField.FullName];
				var defaultValue = pdfTemplateField.GetDefaultValue();

				var tableInfo = tableParser.Parse(defaultValue);

				if (tableInfo.IsTable)
				{
					// Table fields still present in the pass-one output are removed without
					// drawing, except names containing COPY_WITH_OVERFLOW, which are drawn again
					// at the page recorded in fieldNameToPageNumberMap.
					if (pdfTemplateField.FullName.Contains("COPY_WITH_OVERFLOW"))
					{
						// See TableTemplateInfo.AddTableTemplateCellData. For POF we must replace the post-processed table code with the placeholder.
						ReplaceTextFieldWithTable(templateMergeDoc, pdfTemplateField, tableInfo, mergeTextField, parser, interpreter, product, cssParser, pageOverflowInfo, templateFilename, fieldNameToPageNumberMap);
					}
					else
					{
						mergeTextField.Output = FormFieldOutput.Remove;
					}
				}
				else
				{
					// A value that is not a single template statement after trimming returns null
					// and leaves the field as it is.
					var simpleFieldInfo = QueryJsHelpers.GetTemplatedFieldInfo(defaultValue.Trim());

					if (simpleFieldInfo != null)
					{
						// Fields seen in pass one are found in the map; any other field's page is
						// computed from this pass's overflow map.
						var pageNumbers = GetOutputPageNumber(pageOverflowInfo, pdfTemplateField, fieldNameToPageNumberMap);

						if (pageNumbers.Output < 0)
						{
							throw new Exception("Unable to determine page number for field '" + pdfTemplateField.FullName + "'. Check to make sure the field has a unique name.");
						}

						// Scripts see the page number in the final combined output; for example,
						// output page 2 with 3 embedded pages ahead of the template becomes page
						// 5.
						interpreter.PageNumber = pageNumbers.Output + numberOfEmbeddedPagesBeforeTemplate;

						// Simple template field. Just use the page overflow info to get the page number. The table is replaced if the table field is before the simple field.
						var interpretedValue = GetInterpretedValueForSimpleTemplateField(product, parser, pdfTemplateField.FullName, simpleFieldInfo.Statement, interpreter);
						mergeTextField.Value = interpretedValue;
						// Retain keeps the filled field as an editable form field, while Flatten
						// draws the value into the page and removes the field.
						mergeTextField.Output = simpleFieldInfo.PreserveFieldOption ? FormFieldOutput.Retain : FormFieldOutput.Flatten;
					}
				}
			}

			var newTempTemplateFile = Path.GetTempFileName();

			templateMergeDoc.Draw(newTempTemplateFile);

			// The pass-one file is deleted only after the new file is drawn; since the loaded
			// document came from bytes, the file is not held open.
			File.Delete(tempTemplateFile);
			
			return newTempTemplateFile;
		}

		/// <summary>
		/// A button whose name carries an INCLUDE expression is evaluated as a boolean: false
		/// removes the button, and true keeps it and strips the expression from its name. Buttons
		/// without INCLUDE are untouched.
		/// </summary>
		private static void ConditionallyRemoveButtonFields(QueryJsParser parser, QueryJsInterpreter interpreter, PdfDocument pdfDocument, MergeDocument templateMergeDoc)
		{
			var buttonFields = GetButtonFields(pdfDocument);
			var includeExpressionParser = new QueryJsExpressionValueParser("INCLUDE");

			foreach (var buttonField in buttonFields)
			{
				// nameIndex is where the INCLUDE expression starts in the name; a null result
				// means the name has none.
				var includeExpression = includeExpressionParser.Parse(buttonField.FullName, out var nameIndex, out _);

				if (includeExpression != null)
				{
					QueryJsAstNode parsedIncludeExpression;

					try
					{
						parsedIncludeExpression = parser.Parse(includeExpression);
					}
					catch (QueryJsException e)
					{
						throw CreateStaticFieldJsException(buttonField.FullName, includeExpression, e);
					}

					var includeRecord = InterpretIncludeExpression(interpreter, parsedIncludeExpression, includeExpression, buttonField.FullName);
					var mergeButtonField = templateMergeDoc.Form.Fields[buttonField.FullName];

					if (!includeRecord)
					{
						mergeButtonField.Output = FormFieldOutput.Remove;
					}
					else
					{
						// Keeps only the part of the name before the expression, minus trailing
						// spaces.
						mergeButtonField.Name = mergeButtonField.Name.Substring(0, nameIndex).TrimEnd();
					}
				}
			}
		}

		/// <summary>
		/// Walks the embedded file list in order, and files listed before the reserved template
		/// marker count as pages before the template. A PDF adds its page count, any other existing
		/// file adds one page, and missing files add nothing; for example, a 3-page PDF, the
		/// marker, then an image give 3 before and 4 in total.
		/// </summary>
		private static void AccountForEmbeddedPages(IEnumerable<string> embeddedFileNames, out int numberOfEmbeddedPagesBeforeTemplate, out int totalNumberOfEmbeddedPages)
		{
			numberOfEmbeddedPagesBeforeTemplate = 0;
			totalNumberOfEmbeddedPages = 0;
			var isEmbedded = false;

			foreach (var filename in embeddedFileNames)
			{
				// Once the marker is seen, later files count toward the total only.
				if (filename == ReservedWords.Pdf3DAndTemplateContentFile)
				{
					isEmbedded = true;
				}
				else
				{
					if (File.Exists(filename))
					{
						int numberOfPages;

						if (string.Equals(Path.GetExtension(filename), ".pdf", StringComparison.OrdinalIgnoreCase))
						{
							var document = CreatePdfDocument(filename);
							numberOfPages = document.Pages.Count;
						}
						else
						{
							numberOfPages = 1;
						}

						if (!isEmbedded)
						{
							numberOfEmbeddedPagesBeforeTemplate += numberOfPages;
						}

						totalNumberOfEmbeddedPages += numberOfPages;
					}
				}
			}
		}

		/// <summary>
		/// Replaces a templated text field with a Table2 drawn in the field's rectangle on its
		/// output page, laying out header rows and then data rows evaluated per record. Rows that
		/// don't fit spill onto inserted copies of the template page.
		/// </summary>
		private static void ReplaceTextFieldWithTable(MergeDocument templateMergeDoc, PdfFormField textField, TableTemplateInfo tableInfo, FormField mergeTextField, 
			QueryJsParser parser, QueryJsInterpreter interpreter, ICadProduct product, CssParser cssParser, ListMap<int, ceTe.DynamicPDF.Page> pageOverflowInfo, string pdfTemplateFile, 
			Dictionary<string, PageNumbers> fieldNameToPageNumberMap)
		{
			// Remove the field, the table will take its place (both simple/MScript and table fields)
			var fieldName = textField.FullName;

			// Removing the field before the INCLUDE check means a table that is excluded also
			// hides its placeholder field.
			mergeTextField.Output = FormFieldOutput.Remove;

			if (tableInfo.IncludeExpression != null)
			{
				var includeRecord = InterpretIncludeExpression(interpreter, tableInfo.IncludeExpression, tableInfo.IncludeExpressionSource, fieldName);

				if (!includeRecord)
				{
					return;
				}
			}

			// Output is 1-based, hence the index Output - 1 below.
			var pageNumbers = GetOutputPageNumber(pageOverflowInfo, textField, fieldNameToPageNumberMap);

			var originalPage = templateMergeDoc.Pages[pageNumbers.Output - 1];
			// Only a 90-degree rotation is treated as rotated; any other value is laid out as
			// unrotated.
			var pageRotated = originalPage.Rotate == 90;
			var x = textField.GetX(originalPage);
			var y = textField.GetY(originalPage);
			var height = textField.Height;
			// The table is narrowed by the border on both sides; for example, a 200-wide field
			// with a Medium border of 1 gives 198.
			var width = textField.Width - GetTableBorderWidth(mergeTextField) * 2f;

			// On a rotated page the table is drawn at -90 degrees starting from the field's bottom
			// edge, so its width runs along the field's height and the two values are swapped.
			if (pageRotated)
			{
				// textField.GetX and .GetY are showing coordinates not in the rotated coordinate system
				y += height;
				var fieldHeight = height;

				height = width;
				width = fieldHeight;
			}

			// Header rows repeat on each overflow part because RepeatColumnHeaderCount is set to
			// the header row count.
			var table = new Table2(x, y, width, height)
			{
				Angle = originalPage.Rotate == 90 ? -90 : 0,
				RepeatColumnHeaderCount = tableInfo.HeaderRowCount,
				RepeatRowHeaderCount = tableInfo.ColumnCount
			};

			// Update default style.
			var currentStyle = SetDefaultStyle(mergeTextField, textField, width, tableInfo);

			// AddTableColumns layers header or first-row styles onto currentStyle to size each
			// column, which leaves those styles in it; this is why the style is rebuilt after
			// formatting.
			AddTableColumns(tableInfo, currentStyle, table);
			// Table spacing, border and default font come from the field and from the style left
			// by column sizing.
			SetTableFormatting(mergeTextField, table, currentStyle);

			// Reset the width
			currentStyle = SetDefaultStyle(mergeTextField, textField, width, tableInfo);

			// Put header data.
			for (var r = 0; r < tableInfo.HeaderRowCount; r++)
			{
				// Header cells take their literal Data, and each cell's style is applied on top of
				// whatever earlier header cells left in currentStyle.
				var row = table.Rows.Add();

				for (var c = 0; c < tableInfo.ColumnCount; c++)
				{
					var cellInfo = tableInfo.GetColumnHeader(r, c);

					// Apply style on top of current style
					currentStyle.UpdateFrom(cellInfo.Style);

					var cell = row.Cells.Add(cellInfo.Data);

					SetCellFormat(c, table, cell, currentStyle);
				}
			}

			// Parses every templated cell once; the trees are then reused for every record.
			ParseTemplateCells(tableInfo, parser, tableInfo.ColumnCount, fieldName, out var rowTypes, out var parsedExpressions);

			// Data rows start from the style left by the last header cell, if there are header
			// rows.
			BuildTableData(tableInfo, interpreter, product, rowTypes, fieldName, table, parsedExpressions, currentStyle, cssParser);

			// A table with no rows at all, such as a table without headers whose collection is
			// empty, is not drawn.
			if (table.Rows.Count > 0)
			{
				AddTableToPageAndHandleOverflow(templateMergeDoc, originalPage, table, pageOverflowInfo, pageNumbers, pdfTemplateFile, textField, currentStyle);
			}
		}

		/// <summary>
		/// Evaluates an INCLUDE expression as a bool with TrackUndefinedOutput off, then restores
		/// string-only results and tracking on success. Script errors are rewrapped with the field
		/// name and the expression source.
		/// </summary>
		private static bool InterpretIncludeExpression(QueryJsInterpreter interpreter, QueryJsAstNode includeExpression, string includeExpressionSource, string fieldName)
		{
			bool includeRecord;

			try
			{
				interpreter.SetAllowedReturnTypes(typeof(bool));
				interpreter.TrackUndefinedOutput = false;
				includeRecord = (bool) interpreter.Interpret(includeExpression);
				interpreter.SetAllowedReturnTypes(typeof(string));
				interpreter.TrackUndefinedOutput = true;
			}
			catch (QueryJsException e)
			{
				throw CreateStaticFieldJsException(fieldName, includeExpressionSource, e);
			}

			return includeRecord;
		}

		/// <summary>
		/// Returns the precomputed pair when the map has the field. Otherwise it takes the field's
		/// original page and adds the overflow pages inserted after every earlier page. For
		/// example, a field on page 5, with 2 overflow pages after page 2 and 1 after page 5, gives
		/// output 7; pages after page 5 itself are excluded because they follow it.
		/// </summary>
		private static PageNumbers GetOutputPageNumber(IEnumerable<KeyValuePair<int, List<ceTe.DynamicPDF.Page>>> pageOverflowInfo, PdfFormField pdfField, 
			Dictionary<string, PageNumbers> fieldNameToPageNumberMap)
		{
			// Iterate all pages with overflow tables that we have passed (the page preceding the table has been processed already). 
			// This gets us to the destination page (the overflowed page)
			// BUT - the page may not have a table at all. So we have to underestimate and project from there.
			var fieldName = pdfField.FullName;

			if (fieldNameToPageNumberMap != null && fieldNameToPageNumberMap.TryGetValue(fieldName, out var pageNumbers))
			{
				return pageNumbers;
			}

			var pageNumber = pdfField.GetOriginalPageNumber();
			var originalPageNumber = pageNumber;

			if (pageNumber < 0)
			{
				throw new Exception("Could not find PDF field '" + fieldName + "'. It is possible that this field does not have a unique name. " +
				                    "This field will be ignored.");
			}

			var originalPageOffset = pageOverflowInfo.Sum(i => i.Key < pageNumber ? i.Value.Count : 0);

			pageNumber += originalPageOffset;
			
			return new PageNumbers(originalPageNumber, pageNumber);
		}

		/// <summary>
		/// Sizes columns from the first header row when there are column headers, otherwise from
		/// the first data row; with neither, no columns are added.
		/// </summary>
		private static void AddTableColumns(TableTemplateInfo tableInfo, CssProperties currentStyle, Table2 table)
		{
			// Add columns to the table
			var hasHeader = false;

			if (tableInfo.HasColumnHeaders)
			{
				for (var c = 0; c < tableInfo.ColumnCount; c++)
				{
					var cellInfo = tableInfo.GetColumnHeader(0, c);
					hasHeader = true;

					currentStyle.UpdateFrom(cellInfo.Style);
					table.Columns.Add(GetColumnWidth(tableInfo, currentStyle, table.Width));
				}
			}

			if (!hasHeader && tableInfo.RowCount > 0)
			{
				for (var c = 0; c < tableInfo.ColumnCount; c++)
				{
					currentStyle.UpdateFrom(tableInfo[0, c].Style);
					table.Columns.Add(GetColumnWidth(tableInfo, currentStyle, table.Width));
				}
			}
		}

		/// <summary>
		/// A percentage is taken of the table width less border spacing on both sides of every
		/// column; for example, width 300, spacing 2 and 3 columns leave 292, so 25% gives 73. Any
		/// other width is used as given.
		/// </summary>
		private static float GetColumnWidth(TableTemplateInfo tableInfo, CssProperties currentStyle, float tableWidth)
		{
			var rowBorderSpacing = currentStyle.BorderSpacing ?? 0;
			var availableWidth = tableWidth - rowBorderSpacing * (tableInfo.ColumnCount + 1);
			var width = currentStyle.Width;

			if (width.IsPercentage)
			{
				return (float)(availableWidth * (width.Value * 0.01));
			}

			return (float)width.Value;
		}

		/// <summary>
		/// Builds the starting cell style from the field: equal column widths, its colors, its font
		/// size, its alignment, bold or italic from standard font classes, and a border. It is
		/// called twice because column sizing changes the returned object.
		/// </summary>
		private static CssProperties SetDefaultStyle(FormField mergeTextField, PdfFormField pdfField, float tableAreaWidth, TableTemplateInfo tableInfo)
		{
			// Add an extra bit onto the width to account for the fact that back in al the formatting is 5px wide
			var columnWidth = tableAreaWidth / tableInfo.ColumnCount - 10;

			var currentStyle = new CssProperties
			{
				Width = new CssWidthValue
				{
					IsPercentage = false,
					Value = columnWidth
				},
				VerticalAlign = CssVerticalAlign.Top
			};

			// Set the defaults.
			if (mergeTextField.TextColor is RgbColor color)
			{
				currentStyle.Color = new Color4f(color.R, color.G, color.B).ToDotNet;
			}

			var fill = mergeTextField.BackgroundColor;

			if (fill != null)
			{
				currentStyle.BackgroundColor = new Color4f(fill.R, fill.G, fill.B).ToDotNet;
			}

			currentStyle.BorderSpacing = 0;
			currentStyle.SetPadding(3);

			// A field font size of 0 means none is set, so 10 is used.
			currentStyle.FontSize = mergeTextField.FontSize == 0 ? 10 : mergeTextField.FontSize;

			switch (pdfField.Align)
			{
				case ceTe.DynamicPDF.Align.Left:
					currentStyle.TextAlign = CssTextAlign.Left;
					break;
				case ceTe.DynamicPDF.Align.Center:
					currentStyle.TextAlign = CssTextAlign.Center;
					break;
				case ceTe.DynamicPDF.Align.Right:
					currentStyle.TextAlign = CssTextAlign.Right;
					break;
			}

			// Bold comes from any bold standard font, while italic is set only for the two Times
			// italic fonts.
			if (mergeTextField.Font is CourierBold || mergeTextField.Font is CourierBoldOblique || mergeTextField.Font is HelveticaBold ||
			    mergeTextField.Font is HelveticaBoldOblique || mergeTextField.Font is TimesBold || mergeTextField.Font is TimesBoldItalic)
			{
				currentStyle.FontWeight = CssFontWeight.Bold;
			}

			if (mergeTextField.Font is TimesBoldItalic || mergeTextField.Font is TimesItalic)
			{
				currentStyle.FontStyle = CssFontStyle.Italic;
			}

			var border = new CssBorder
			{
				Width = GetTableBorderWidth(mergeTextField),
				LineStyle = CssBorderLineStyle.Solid,
				Color = Color.Black
			};

			if (mergeTextField.BorderColor is RgbColor rgbColor)
			{
				// Field color components run from 0 to 1 and are scaled to 0 to 255; for example,
				// 0.5 becomes 127 after truncation.
				border.Color = Color.FromArgb((int) (rgbColor.R * 255), (int) (rgbColor.G * 255), (int) (rgbColor.B * 255));
			}

			currentStyle.SetBorder(border);
			return currentStyle;
		}

		/// <summary>
		/// Maps the field border thickness to a width: Thin is 0.25, Medium is 1 and Thick is 2,
		/// and no border style or any other thickness gives 0.25.
		/// </summary>
		private static float GetTableBorderWidth(FormField mergeTextField)
		{
			if (mergeTextField.BorderStyle != null)
			{
				switch (mergeTextField.BorderStyle.Thickness)
				{
					case BorderThickness.Thin:
						return 0.25f;
					case BorderThickness.Medium:
						return 1;
					case BorderThickness.Thick:
						return 2;
				}
			}

			return 0.25f; // Border width is always measured in portrait dimensions
		}

		/// <summary>
		/// Copies currentStyle onto one cell: background, padding, font size, alignment, text
		/// color, font variant, row height, column span and each side's border. Unset padding sides
		/// become 0, and unset border sides get a 0.25 solid black line.
		/// </summary>
		private static void SetCellFormat(int columnIndex, Table2 table, Cell2 cell, CssProperties currentStyle)
		{
			if (currentStyle.BackgroundColor != null)
			{
				cell.BackgroundColor = new RgbColor(currentStyle.BackgroundColor.Value.R, currentStyle.BackgroundColor.Value.G, currentStyle.BackgroundColor.Value.B);
			}

			var left = 0D;

			if (currentStyle.PaddingLeft != null)
			{
				left = currentStyle.PaddingLeft.Value;
			}

			var top = 0D;

			if (currentStyle.PaddingTop != null)
			{
				top = currentStyle.PaddingTop.Value;
			}

			var right = 0D;

			if (currentStyle.PaddingRight != null)
			{
				right = currentStyle.PaddingRight.Value;
			}

			var bottom = 0D;

			if (currentStyle.PaddingBottom != null)
			{
				bottom = currentStyle.PaddingBottom.Value;
			}

			cell.Padding = new CellPadding(0)
			{
				Left = (float)left,
				Top = (float)top,
				Right = (float)right,
				Bottom = (float)bottom
			};

			if (currentStyle.FontSize != null)
			{
				cell.FontSize = (float)currentStyle.FontSize.Value;
			}

			if (currentStyle.TextAlign != null)
			{
				switch (currentStyle.TextAlign.Value)
				{
					case CssTextAlign.Left:
						cell.Align = TextAlign.Left;
						break;
					case CssTextAlign.Center:
						cell.Align = TextAlign.Center;
						break;
					case CssTextAlign.Right:
						cell.Align = TextAlign.Right;
						break;
					case CssTextAlign.Justified:
						cell.Align = TextAlign.Justify;
						break;
				}
			}

			if (currentStyle.VerticalAlign != null)
			{
				switch (currentStyle.VerticalAlign.Value)
				{
					case CssVerticalAlign.Top:
						cell.VAlign = VAlign.Top;
						break;
					case CssVerticalAlign.Bottom:
						cell.VAlign = VAlign.Bottom;
						break;
					case CssVerticalAlign.Middle:
						cell.VAlign = VAlign.Center;
						break;
				}
			}

			if (currentStyle.Color != null)
			{
				cell.TextColor = new RgbColor(currentStyle.Color.Value.R, currentStyle.Color.Value.G, currentStyle.Color.Value.B);
			}

			// The effective font is the cell's own, else the row default, else the table default
			// set by SetTableFormatting.
			var font = cell.Font ?? cell.Row.CellDefault.Font ?? table.CellDefault.Font;

			try
			{
				// If the encoder is not a SingleByteEncoder the cast throws, and the catch leaves
				// the font as it was; a null font leaves encoding null and matches no case.
				var encoding = (SingleByteEncoder)font?.Encoder;

				// Style is resolved first and the weight step reads its result, so the two
				// combine; for example, Helvetica with italic and bold becomes HelveticaOblique
				// and then HelveticaBoldOblique.
				if (currentStyle.FontStyle != null)
				{
					switch (currentStyle.FontStyle.Value)
					{
						case CssFontStyle.Normal:
							if (font is CourierBoldOblique)
							{
								cell.Font = new CourierBold(encoding);
							}
							else if (font is CourierOblique)
							{
								cell.Font = new Courier(encoding);
							}
							else if (font is HelveticaBoldOblique)
							{
								cell.Font = new HelveticaBold(encoding);
							}
							else if (font is HelveticaOblique)
							{
								cell.Font = new Helvetica(encoding);
							}
							else if (font is TimesBoldItalic)
							{
								cell.Font = new TimesBold(encoding);
							}
							else if (font is TimesItalic)
							{
								cell.Font = new TimesRoman(encoding);
							}

							break;

						case CssFontStyle.Italic:
							if (font is Courier)
							{
								cell.Font = new CourierOblique(encoding);
							}
							else if (font is CourierBold)
							{
								cell.Font = new CourierBoldOblique(encoding);
							}
							else if (font is Helvetica)
							{
								cell.Font = new HelveticaOblique(encoding);
							}
							else if (font is HelveticaBold)
							{
								cell.Font = new HelveticaBoldOblique(encoding);
							}
							else if (font is TimesBold)
							{
								cell.Font = new TimesBoldItalic(encoding);
							}
							else if (font is TimesRoman)
							{
								cell.Font = new TimesItalic(encoding);
							}

							break;
					}
				}

				// Picks up the variant chosen by the style step, if any.
				font = cell.Font ?? font;

				if (currentStyle.FontWeight != null)
				{
					switch (currentStyle.FontWeight.Value)
					{
						case CssFontWeight.Normal:
							if (font is CourierBold)
							{
								cell.Font = new Courier(encoding);
							}
							else if (font is CourierBoldOblique)
							{
								cell.Font = new CourierOblique(encoding);
							}
							else if (font is HelveticaBold)
							{
								cell.Font = new Helvetica(encoding);
							}
							else if (font is HelveticaBoldOblique)
							{
								cell.Font = new HelveticaOblique(encoding);
							}
							else if (font is TimesBold)
							{
								cell.Font = new TimesRoman(encoding);
							}
							else if (font is TimesBoldItalic)
							{
								cell.Font = new TimesItalic(encoding);
							}

							break;

						case CssFontWeight.Bold:
							if (font is Courier)
							{
								cell.Font = new CourierBold(encoding);
							}
							else if (font is CourierOblique)
							{
								cell.Font = new CourierBoldOblique(encoding);
							}
							else if (font is Helvetica)
							{
								cell.Font = new HelveticaBold(encoding);
							}
							else if (font is HelveticaOblique)
							{
								cell.Font = new HelveticaBoldOblique(encoding);
							}
							else if (font is TimesItalic)
							{
								cell.Font = new TimesBoldItalic(encoding);
							}
							else if (font is TimesRoman)
							{
								cell.Font = new TimesBold(encoding);
							}

							break;
					}
				}
			}
			catch (Exception)
			{
				// This is not critical, but it would be nice to report this information to the user.
			}

			// Height is set on the whole row, so the last cell in the row that carries a height
			// decides it.
			if (currentStyle.Height != null)
			{
				cell.Row.Height = (float)currentStyle.Height.Value;
			}

			// column-span all is accepted only in the first column, where the cell then spans
			// every column added by AddTableColumns.
			if (currentStyle.ColumnSpan == CssColumnSpan.All)
			{
				if (columnIndex > 0)
				{
					throw new Exception("Found column-span set to 'all' in column #" + (columnIndex + 1) + ". The column-span property " +
					                    "can only be set to 'all' in the first column. You probably need to set column-span to none in the second column.");
				}

				cell.ColumnSpan = table.Columns.Count;
			}

			cell.Border.Left.Width = BuildCellBorderWidth(currentStyle.BorderLeft);
			cell.Border.Top.Width = BuildCellBorderWidth(currentStyle.BorderTop);
			cell.Border.Right.Width = BuildCellBorderWidth(currentStyle.BorderRight);
			cell.Border.Bottom.Width = BuildCellBorderWidth(currentStyle.BorderBottom);

			cell.Border.Left.LineStyle = BuildCellBorderLineStyle(currentStyle.BorderLeft);
			cell.Border.Top.LineStyle = BuildCellBorderLineStyle(currentStyle.BorderTop);
			cell.Border.Right.LineStyle = BuildCellBorderLineStyle(currentStyle.BorderRight);
			cell.Border.Bottom.LineStyle = BuildCellBorderLineStyle(currentStyle.BorderBottom);

			cell.Border.Left.Color = BuildCellBorderColor(currentStyle.BorderLeft);
			cell.Border.Top.Color = BuildCellBorderColor(currentStyle.BorderTop);
			cell.Border.Right.Color = BuildCellBorderColor(currentStyle.BorderRight);
			cell.Border.Bottom.Color = BuildCellBorderColor(currentStyle.BorderBottom);
		}

		/// <summary>
		/// CSS color channels from 0 to 255 become 0 to 1, so 255 gives 1; a missing border or
		/// color gives black.
		/// </summary>
		private static ceTe.DynamicPDF.Color BuildCellBorderColor(CssBorder border)
		{
			if (border is object &&
				border.Color.HasValue)
			{
				var color = border.Color.Value;
				return new RgbColor(color.R / 255f, color.G / 255f, color.B / 255f);
			}

			return new RgbColor(0, 0, 0);
		}

		/// <summary>
		/// Line styles other than none, solid and dashed, and a missing border, all map to Solid.
		/// </summary>
		private static LineStyle BuildCellBorderLineStyle(CssBorder border)
		{
			if (border is object &&
			    border.LineStyle.HasValue)
			{
				switch (border.LineStyle.Value)
				{
					case CssBorderLineStyle.None:
						return LineStyle.None;

					case CssBorderLineStyle.Solid:
						return LineStyle.Solid;

					case CssBorderLineStyle.Dashed:
						return LineStyle.Dash;
				}
			}

			return LineStyle.Solid;
		}

		/// <summary>
		/// A missing border or width gives 0.25, the same as a thin field border.
		/// </summary>
		private static float? BuildCellBorderWidth(CssBorder border)
		{
			if (border is object &&
			    border.Width.HasValue)
			{
				return (float)border.Width.Value;
			}

			return 0.25f;
		}

		/// <summary>
		/// Applies table-level spacing and border, taking TableBorder when it is set and the top
		/// border otherwise, and then picks the default cell font.
		/// </summary>
		private static void SetTableFormatting(FormField mergeTextField, Table2 table, CssProperties currentStyle)
		{
			// My thought is that the foo-all property only exists for cells, so the css parser doesn't parse the Formats on rows and
			// tables, yet the documentation implies that the phrase "foo-all" can appear anywhere in the style statement of a template.
			if (currentStyle.BorderSpacing != null)
			{
				table.CellSpacing = (float)currentStyle.BorderSpacing.Value;
			}

			SetTableBorderStyle(table, currentStyle.TableBorder ?? currentStyle.BorderTop);

			if (mergeTextField.Font != null)
			{
				Font font = null;

				try
				{
					// Prefers the installed system font with the field font's name; if loading
					// fails or gives null, the field's own font is used.
					font = ceTe.DynamicPDF.Font.LoadSystemFont(mergeTextField.Font.Name);
				}
				catch (Exception)
				{
					// This is not critical, but it would be nice to report this information to the user.
				}

				table.CellDefault.Font = font ?? mergeTextField.Font;
			}
		}

		/// <summary>
		/// Only the set parts of the border change the table; an unset color, style or width keeps
		/// the Table2 value.
		/// </summary>
		private static void SetTableBorderStyle(Table2 table, CssBorder border)
		{
			if (border.Color != null)
			{
				var color = border.Color.Value;

				table.Border.Color = new RgbColor(color.R / 255f, color.G / 255f, color.B / 255f);
			}

			if (border.LineStyle != null)
			{
				var lineStyle = border.LineStyle.Value;

				if (lineStyle == CssBorderLineStyle.None)
				{
					table.Border.LineStyle = LineStyle.None;
				}
				else if (lineStyle == CssBorderLineStyle.Dashed)
				{
					table.Border.LineStyle = LineStyle.Dash;
				}
				else if (lineStyle == CssBorderLineStyle.Solid)
				{
					table.Border.LineStyle = LineStyle.Solid;
				}
			}

			if (border.Width != null)
			{
				table.Border.Width = (float)border.Width.Value;
			}
		}

		/// <summary>
		/// Only a bottom position moves the table, shifting it down by the unused field height; for
		/// example, a 200-high field with a visible table height of 120 moves the table 80 down.
		/// </summary>
		private static void SetTablePosition(PdfFormField textField, ceTe.DynamicPDF.Page page, Table2 table, CssProperties currentStyle)
		{
			if (currentStyle.TablePosition == null)
			{
				// Default position
				return;
			}

			if (currentStyle.TablePosition.Value == CssTablePosition.Bottom)
			{
				// The default position is top.
				// If you only use form.Add(element) without specifying (x, y), DynamicPDF always uses the top left corner.
				table.Y += textField.Height - table.GetVisibleHeight();
			}
		}

		/// <summary>
		/// Draws the table on its page and each overflow part on a page after it. It reuses
		/// overflow pages already created for the same original page by an earlier table, and
		/// otherwise inserts a fresh import of the template page.
		/// </summary>
		private static void AddTableToPageAndHandleOverflow(MergeDocument templateMergeDoc, ceTe.DynamicPDF.Page page, Table2 table, ListMap<int, ceTe.DynamicPDF.Page> pageOverflowInfo,
			PageNumbers pageNumbers, string pdfTemplateFile, PdfFormField textField, CssProperties currentStyle)
		{
			// Overflow pages already made for this original page, indexed by overflow step.
			var pages = pageOverflowInfo.GetList(pageNumbers.Original) ?? new List<ceTe.DynamicPDF.Page>(10);
			var overflowTables = new List<Table2>();

			// Handle overflow tables
			for (var ovTable = table.GetOverflowRows(); ovTable != null; ovTable = ovTable.GetOverflowRows())
			{
				// The whole overflow chain is collected before anything is placed; each part holds
				// the rows that did not fit in the part before it.
				overflowTables.Add(ovTable);
			}

			// The first part stays on the field's own page.
			SetTablePosition(textField, page, table, currentStyle);
			page.Elements.Add(table);

			for (var p = 0; p < overflowTables.Count; p++)
			{
				var overflowTable = overflowTables[p];
				ceTe.DynamicPDF.Page overflowPage;

				// Each part gets the page's rotation, matching the angle of the first part.
				overflowTable.Angle = page.Rotate == 90 ? -90 : 0;

				// Create new page and add overflow.
				if (pages.Count >= p + 1)
				{
					// The table has already overflowed to this page.
					overflowPage = pages[p];
				}
				else
				{
					// The copy comes from the original template file at the original page number,
					// so it carries the template's static content and fields, not tables already
					// drawn on the output page.
					var pdfPage = CreatePdfDocument(pdfTemplateFile).GetPage(pageNumbers.Original);
					overflowPage = new ImportedPage(pdfPage, pageNumbers.Output)
					{
						ImportFormFields = true,
						ImportAllOtherData = true,
						ImportAnnotations = true
					};

					overflowPage.Dimensions = pdfPage.GetDimensions();

					pageOverflowInfo.Add(pageNumbers.Original, overflowPage);
					// Pages is 0-based while Output is 1-based, so index Output + p puts part p
					// right after the field's page and the earlier parts; for example, Output 3
					// inserts at 3, then 4.
					templateMergeDoc.Pages.Insert(pageNumbers.Output + p, overflowPage);
				}

				SetTablePosition(textField, overflowPage, overflowTable, currentStyle);
				overflowPage.Elements.Add(overflowTable);
			}
		}

		/// <summary>
		/// Records, for one templated cell, which object collection its expression reads, plus any
		/// custom ITEMS expression and its source text.
		/// </summary>
		[Obfuscation(Exclude = true)]
		private class RowInfo
		{
			public RowInfo(DynamicObjectTypeId objectTypeId, QueryJsAstNode customCollectionExpression, string customItemsCollectionExpressionSource)
			{
				ObjectTypeId = objectTypeId;
				CustomCollectionExpression = customCollectionExpression;
				CustomItemsCollectionExpressionSource = customItemsCollectionExpressionSource;
			}

			public DynamicObjectTypeId ObjectTypeId { get; }
			public QueryJsAstNode CustomCollectionExpression { get; }
			public string CustomItemsCollectionExpressionSource { get; }
		}

		/// <summary>
		/// Parses each cell wrapped in {{{ and }}} and records its RowInfo under its row; other
		/// cells keep a null tree and are emitted empty. Errors name the field and show the failing
		/// cell's text.
		/// </summary>
		private static void ParseTemplateCells(TableTemplateInfo tableInfo, QueryJsParser parser, int columnCount, string fieldName,
			out ListMap<int, RowInfo> rowTypes, out List<QueryJsAstNode[]> parsedExpressions)
		{
			parsedExpressions = new List<QueryJsAstNode[]>();
			rowTypes = new ListMap<int, RowInfo>(100);

			// Parse template fields.
			for (var r = 0; r < tableInfo.RowCount; r++)
			{
				parsedExpressions.Add(new QueryJsAstNode[columnCount]);

				for (var c = 0; c < columnCount; c++)
				{
					// A missing cell reads as an empty string.
					var data = tableInfo[r, c]?.Data ?? "";

					try
					{
						if (data.StartsWith("{{{", StringComparison.OrdinalIgnoreCase) && data.EndsWith("}}}", StringComparison.OrdinalIgnoreCase))
						{
							parsedExpressions[r][c] = parser.Parse(tableInfo[r, c].Data);

							var objectTypeId = QueryJsObjectCollectionSearchVisitor.DetectObjectType(parsedExpressions[r][c]);

							// Each templated cell adds an entry, so one row can list several
							// object types.
							rowTypes.Add(r, new RowInfo(objectTypeId, tableInfo[r, c].CustomItemsCollectionExpression, tableInfo[r, c].CustomItemsCollectionExpressionSource));
						}
					}
					catch (QueryJsException ex)
					{
						throw CreateStaticFieldJsException(fieldName, data, ex);
					}
				}
			}
		}

		/// <summary>
		/// For each template row, decides what to iterate (nothing, a built-in object collection,
		/// or a custom ITEMS collection) and emits that row once per record. A row with zero
		/// records emits nothing.
		/// </summary>
		private static void BuildTableData(TableTemplateInfo tableInfo, QueryJsInterpreter interpreter, ICadProduct product, ListMap<int, RowInfo> rowTypes, string fieldName,
			Table2 table, List<QueryJsAstNode[]> parsedExpressions, CssProperties currentStyle, CssParser cssParser)
		{
			for (var r = 0; r < tableInfo.RowCount; r++)
			{
				// See how many distinct row types there are. The most generic one is either empty, AllModelDataObjects, AllModelTradesProperties, or Modelspace that 
				// DISTINCT must be applied to
				var rowInfoList = rowTypes.GetList(r) ?? new List<RowInfo>();
				var distinctObjectTypes = rowInfoList.Select(l => l.ObjectTypeId).Distinct().ToArray();
				var customCollectionExpressions = rowInfoList.Select(l => l.CustomCollectionExpression).Where(e => e != null).ToArray();
				// A row with several types uses the most generic one; InvalidId means no
				// collection.
				var mostGenericObjectType = QueryJsHelpers.GetMostGenericObjectTypeId(distinctObjectTypes);

				// More than one ITEMS expression in a row is rejected.
				if (customCollectionExpressions.Length > 1)
				{
					throw new Exception("Error in PDF template field named '" + fieldName + "'. When using a custom collection, the ITEMS=\"...\" can only be specified once.");
				}

				if (mostGenericObjectType == DynamicObjectTypeId.InvalidId)
				{
					// Not iterating among some cad data
					if (distinctObjectTypes.Count(rt => rt != DynamicObjectTypeId.InvalidId) > 1)
					{
						throw new Exception("Incompatible object types are referenced in row " + (r + 1) + " of field '" + fieldName + "'.");
					}
					else
					{
						ThrowExceptionIfCustomCollectionIsDefined(fieldName, customCollectionExpressions, mostGenericObjectType);
					}

					// Without a collection, the row is emitted once with no object context, a
					// record count of 0 and a record number of 1.
					interpreter.ObjectContext = null;
					interpreter.RecordCount = 0;
					interpreter.RecordNumber = 1;
					interpreter.ResetTableData();
					InterpretTemplatedCells(fieldName, tableInfo, interpreter, table, parsedExpressions, r, false, currentStyle, cssParser);
				}
				else
				{
					// The list of CAD objects to iterate
					IEnumerable<object> records;
					
					// A CustomCollection row requires an ITEMS expression, and that expression
					// must return object[].
					if (mostGenericObjectType == DynamicObjectTypeId.CustomCollection)
					{
						if (customCollectionExpressions.Length == 0)
						{
							throw new Exception("Error in PDF template field named '" + fieldName + "'. Custom items collection has not been specified with ITEMS=...");
						}

						try
						{
							interpreter.SetAllowedReturnTypes(typeof(object[]));
							records = (object[]) interpreter.Interpret(customCollectionExpressions[0]);
							interpreter.SetAllowedReturnTypes(typeof(string));
						}
						catch (QueryJsException ex)
						{
							// The error shows the source of the first ITEMS expression in the row.
							throw CreateStaticFieldJsException(fieldName, rowInfoList.Select(l => l.CustomItemsCollectionExpressionSource).First(e => e != null), ex);
						}
					}
					else
					{
						ThrowExceptionIfCustomCollectionIsDefined(fieldName, customCollectionExpressions, mostGenericObjectType);
						records = product.GetDynamicObjectCollectionForExport(mostGenericObjectType);
					}

					// Materialized once so that the count and the array can be exposed to scripts
					// while each record is visited.
					var recordArray = records.ToArray();

					interpreter.RecordCount = recordArray.Length;
					interpreter.Records = recordArray;

					for (var i = 0; i < recordArray.Length; i++)
					{
						interpreter.ObjectContext = recordArray[i];
						interpreter.RecordNumber = i + 1;

						InterpretTemplatedCells(fieldName, tableInfo, interpreter, table, parsedExpressions, r, false, currentStyle, cssParser);
					}

					// Cleared so that later rows and fields don't see these records.
					interpreter.Records = null;
				}
			}
		}

		/// <summary>
		/// Rejects an ITEMS expression in a row that is not iterating a custom collection; the
		/// message names the built-in type, or says unknown.
		/// </summary>
		private static void ThrowExceptionIfCustomCollectionIsDefined(string fieldName, QueryJsAstNode[] customCollectionExpressions, DynamicObjectTypeId objectTypeId)
		{
			if (customCollectionExpressions.Length == 1)
			{
				var type = StandardDynamicObjectTypes.TypeById(objectTypeId);
				var objectTypeName = type != null ? type.DisplayName : "unknown";

				throw new Exception("Error in PDF template field named '" + fieldName + "'. Custom collections (ITEMS=\"...\") cannot be mixed with the built-in collection '" + objectTypeName + "'.");
			}
		}

		/// <summary>
		/// Emits one or more table rows for template row r: the do-while builds a row, then
		/// NextTableRecord may advance the interpreter's table data to produce another. Values may
		/// be strings, bitmaps or hyperlinks; null values and untemplated cells become empty, and
		/// forceEmptyValues blanks every cell.
		/// </summary>
		private static void InterpretTemplatedCells(string fieldName, TableTemplateInfo tableInfo, QueryJsInterpreter interpreter, Table2 table, List<QueryJsAstNode[]> parsedExpressions,
			int r, bool forceEmptyValues, CssProperties currentStyle, CssParser cssParser)
		{
			// Starts the table data fresh so that records from earlier rows don't continue here.
			interpreter.ResetTableData();

			do
			{
				var rowData = new object[tableInfo.ColumnCount];

				for (var c = 0; c < tableInfo.ColumnCount; c++)
				{
					// Evaluate the templated cell
					if (parsedExpressions[r][c] == null || forceEmptyValues)
					{
						rowData[c] = "";
					}
					else
					{
						try
						{
							interpreter.SetAllowedReturnTypes(typeof(string), typeof(Bitmap), typeof(Hyperlink));
							var value = interpreter.Interpret(parsedExpressions[r][c]);
							interpreter.SetAllowedReturnTypes(typeof(string));

							// Queried cells are always interpreted as marked up.
							rowData[c] = value ?? "";
						}
						catch (QueryJsException ex)
						{
							throw CreateStaticFieldJsException(fieldName, tableInfo[r, c].Data, ex);
						}
					}
				}

				// Add row
				var row = table.Rows.Add();

				for (var c = 0; c < tableInfo.ColumnCount; c++)
				{
					var style = tableInfo[r, c]?.Style;

					// A dynamic style is used only when the cell has no static style; it is
					// evaluated for each emitted row, and its CSS errors are rewrapped with the
					// field name.
					if (style == null && tableInfo[r, c]?.DynamicStyle != null)
					{
						try
						{
							var cssString = (string) interpreter.Interpret(tableInfo[r, c].DynamicStyle);

							style = cssParser.Parse(cssString);
						}
						catch (QueryJsException ex)
						{
							throw CreateStaticFieldJsException(fieldName, tableInfo[r, c].StyleSource, ex);
						}
						catch (CssParserException ex)
						{
							throw CreateStaticFieldException(fieldName, ex);
						}
					}

					// Apply style on top of current style
					currentStyle.UpdateFrom(style);

					var value = rowData[c];
					var bitmap = value as Bitmap;
					Cell2 cell;

					if (bitmap != null)
					{
						// Images are scaled to fit the column width minus padding.
						var availableWidth = GetAvailableWidth(table.Columns[c], currentStyle);
						var image = ConstructCellImage(bitmap, availableWidth);
						
						cell = row.Cells.Add(image);
					}
					else if (value is Hyperlink)
					{
						cell = row.Cells.Add(DynamicPdfHelpers.GetLink((Hyperlink) value, currentStyle));
					}
					else
					{
						cell = row.Cells.Add(value as string);
					}
					
					SetCellFormat(c, table, cell, currentStyle);
				}
			} while (interpreter.NextTableRecord());
		}

		/// <summary>
		/// For example, a 100-wide column with padding of 3 on both sides leaves 94.
		/// </summary>
		private static float GetAvailableWidth(Column2 column, CssProperties currentStyle)
		{
			var pad = (float)(currentStyle.PaddingLeft ?? 0);

			if (currentStyle.PaddingRight != null)
			{
				pad += (float)currentStyle.PaddingRight.Value;
			}

			return column.Width - pad;
		}
		
		/// <summary>
		/// The scale is the available width over the bitmap width, capped at 1 so images are never
		/// enlarged; for example, 94 over 200 gives 0.47, and a zero-width bitmap counts as 1 wide.
		/// A bitmap tagged Illustration is converted to grey scale.
		/// </summary>
		private static Image ConstructCellImage(Bitmap bitmap, float availableWidth)
		{
			// Add an image
			var imageWidth = bitmap.Width;

			if (imageWidth == 0)
			{
				imageWidth = 1;
			}

			var ratio = availableWidth / imageWidth;

			if (ratio > 1)
			{
				ratio = 1;
			}

			// BUG TT10518 - I do wish there was a better way of determining 'Illustration' other than actual string evaluation
			if (bitmap.Tag is string s && s == "Illustration")
			{
				return ConstructGreyScaleCellImage(bitmap, ratio);
			}

			return new Image(bitmap, 0, 0, ratio);
		}

		// Names WPF types, so it is a method of its own: a runtime without WPF can still build plain image cells.
		private static Image ConstructGreyScaleCellImage(Bitmap bitmap, float ratio)
		{
			// The bitmap is round-tripped through PNG into a WPF BitmapImage; OnLoad decodes
			// everything at EndInit, so the stream can be disposed right after.
			var bitmapImage = new BitmapImage();

			using (var memStream = new MemoryStream())
			{
				bitmap.Save(memStream, System.Drawing.Imaging.ImageFormat.Png);
				memStream.Position = 0;

				bitmapImage.BeginInit();
				bitmapImage.StreamSource = memStream;
				bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
				//This is an important step - see https://stackoverflow.com/questions/38109797/wpf-jpegbitmapdecoder-losing-image-pixels-at-narrow-image-edges
				bitmapImage.DecodePixelWidth = bitmap.Width;
				bitmapImage.EndInit();
			}

			var greyScaleImage = new FormatConvertedBitmap();

			greyScaleImage.BeginInit();

			greyScaleImage.Source = bitmapImage;
			// Gray4 keeps 4 bits per pixel, which gives 16 grey levels.
			greyScaleImage.DestinationFormat = System.Windows.Media.PixelFormats.Gray4;

			greyScaleImage.EndInit();

			using (var memStream = new MemoryStream())
			{
				// Create encoder with desired output format.
				// For example, if you had a .jpg image, you'd create a JpegBitmapEncoder here.
				var encoder = new PngBitmapEncoder();

				// Specify the image source
				encoder.Frames.Add(BitmapFrame.Create(greyScaleImage)); // converting to BitmapFrame is important

				// Save the image to the memory stream
				encoder.Save(memStream);

				// Move the stream pointer to the start to be reread by the PngImageData
				memStream.Seek(0, SeekOrigin.Begin);
				// The grey image is re-encoded as PNG and handed to DynamicPDF with the same scale
				// a color image would get.
				return new Image(new PngImageData(memStream), 0, 0, ratio);
			}
		}

		/// <summary>
		/// Evaluates a simple field's statement to text. Without a collection it runs once with a
		/// record count of 1 and rejects hyperlinks, which only tables can hold. With a collection
		/// it joins every record's table rows with CRLF, so records giving A and B yield A, CRLF,
		/// B; an empty collection yields an empty string.
		/// </summary>
		private static string GetInterpretedValueForSimpleTemplateField(ICadProduct product, QueryJsParser parser, string fieldName, string value, QueryJsInterpreter interpreter)
		{
			object result = "";

			try
			{
				var parsedNode = parser.Parse(value);
				var objectTypeId = QueryJsObjectCollectionSearchVisitor.DetectObjectType(parsedNode);

				if (objectTypeId == DynamicObjectTypeId.InvalidId)
				{
					interpreter.ObjectContext = null;
					interpreter.RecordCount = 1;
					interpreter.RecordNumber = 1;
					interpreter.ResetTableData();
					interpreter.SetAllowedReturnTypes(typeof(Hyperlink), typeof(string));
					result = interpreter.Interpret(parsedNode);

					if (result is Hyperlink hyperlink)
					{
						throw new Exception("The link " + hyperlink.Link + " was not inserted into a table. Check to make sure link is inside single/multi cell table");
					}
				}
				else
				{
					var records = product.GetDynamicObjectCollectionForExport(objectTypeId).ToArray();

					interpreter.RecordCount = records.Length;
					interpreter.Records = records;

					for (var i = 0; i < records.Length; i++)
					{
						interpreter.ObjectContext = records[i];
						interpreter.RecordNumber = i + 1;
						interpreter.ResetTableData();

						do
						{
							// Within one record, rows after the first are separated by a line
							// break.
							if (interpreter.TableRowNumber > 1)
							{
								result += "\r\n";
							}
							
							// Adding a string to an object concatenates them as text, so result
							// stays a string.
							result += (string)interpreter.Interpret(parsedNode);
						} while (interpreter.NextTableRecord());

						if (i < records.Length - 1)
						{
							result += "\r\n";
						}
					}

					if (records.Length == 0)
					{
						result = "";
					}

					interpreter.Records = null;
				}
			}
			catch (QueryJsException ex)
			{
				throw CreateStaticFieldJsException(fieldName, value, ex);
			}

			return (string)result ?? "";
		}

		/// <summary>
		/// The message shows the field name, the script error, and the source text marked at the
		/// error index.
		/// </summary>
		private static Exception CreateStaticFieldJsException(string fieldName, string fieldValue, QueryJsException exception)
		{
			return new Exception("Error in PDF template field named '" + fieldName + "'.\n" +
				                 exception.Message + ":\n" + QueryJsParser.FormatErrorAtSourceIndex(fieldValue, exception.SourceIndex));
		}

		private static Exception CreateStaticFieldException(string fieldName, Exception exception)
		{
			return new Exception("Error in PDF template field named '" + fieldName + "'.\n" + exception.Message);
		}
	}
}
