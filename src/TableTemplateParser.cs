/*
 * Turns pipe-delimited table template text into a TableTemplateInfo, or into a result marked as
 * not a table. Parse masks pipes inside triple-brace placeholders, splits the text into rows on
 * carriage returns, and can strip and compile a leading INCLUDE line with the injected expression
 * parser. It then sorts each row into column headers, data rows or a not-a-table outcome.
 * ParseCellData takes the STYLE and ITEMS directives out of each cell, leaving the rest as its
 * Data. TableTemplateInfo keeps header rows and data rows apart and takes its column count from
 * whichever was added first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class TableTemplateParser
    {
        public TableTemplateParser(ICssParser cssParser, QueryJsParser jsParser)
        {
            this.cssParser = cssParser;
            this.jsParser = jsParser;
        }

        public TableTemplateInfo Parse(string templateText)
        {
            // Yank out any pipe (|) characters inside a data template placeholder and 
            // replace them temporarily with a string token.  Later we'll substitute the 
            // original pipe back in.
            var buffer = "";
            // Counts runs of consecutive braces; any other character resets both counts, so only
            // an unbroken "{{{" opens a placeholder and only "}}}" closes it.
            int openBraceCount = 0, closeBraceCount = 0;
            var insideDataTemplatePlaceholder = false;
            for (var i = 0; i < templateText.Length; i++)
            {
                if (templateText[i] == '{')
                {
                    openBraceCount++;
                    if (openBraceCount == 3)
                        insideDataTemplatePlaceholder = true;
                }
                else if (templateText[i] == '}')
                {
                    closeBraceCount++;
                    if (closeBraceCount == 3)
                        insideDataTemplatePlaceholder = false;
                }
                else
                {
                    openBraceCount = 0;
                    closeBraceCount = 0;
                }

                // Masking stops the later split on '|' from cutting a placeholder apart:
                // "{{{a|b}}}|x" becomes "{{{a@@PIPE@@b}}}|x", which splits into two cells, not
                // three.
                if (insideDataTemplatePlaceholder && templateText[i] == '|')
                    buffer += PipeReplacement;
                else
                    buffer += templateText[i].ToString();
            }

            var info = new TableTemplateInfo(true);
            // Splits only on "\r", so with CRLF text each later row starts with "\n"; the Trim on
            // each row removes it.
            var rows = buffer.Trim().Split(new[] { "\r" }, StringSplitOptions.None);

            // Is this a conditional table?  Conditional tables have the form:
            //
            //    INCLUDE "XYZ..."
            //    1|2|3
            //    4|5|6
            if (rows.Length > 0)
            {
                var firstLine = rows[0].Trim();
                int includeTokenLength, includeTokenIndexInText;
                // A null result means the first line holds no INCLUDE expression; the token offset
                // and length are not used here.
                var includeExpressionSource = includeParser.Parse(firstLine, out includeTokenIndexInText, out includeTokenLength);
                if (includeExpressionSource != null)
                {
                    // Restores any pipes masked earlier, so the expression compiles from the text
                    // as written.
                    includeExpressionSource = includeExpressionSource.Replace(PipeReplacement, "|");

                    try
                    {
                        info.IncludeExpression = jsParser.Parse(includeExpressionSource);
                        info.IncludeExpressionSource = includeExpressionSource;
                    }
                    catch (QueryJsException qje)
                    {
                        var errorFragment = QueryJsParser.FormatErrorAtSourceIndex(includeExpressionSource, qje.SourceIndex);
                        string explanation;
                        // When the first line does not hold exactly two double quotes, for example
                        // a single unclosed quote, the message hints that the quoting is wrong.
                        if (CountOccurrencesOfSubstring(firstLine, "\"", StringComparison.InvariantCulture) != 2)
                        {
                            explanation = "Error in conditional table include expression. Have you checked your quotes?  " + errorFragment;
                        }
                        else
                        {
                            explanation = "Error in conditional table include expression:  " + errorFragment;
                        }

                        throw new Exception(explanation);
                    }

                    // Drops the INCLUDE line so it is not read as a header or data row; row
                    // numbers in later messages therefore count from the line after it.
                    rows = rows.Skip(1).ToArray();
                }
            }

            // Reached when the template held only an INCLUDE line.
            if (rows.Length == 0)
                return new TableTemplateInfo(false);

            for (var i = 0; i < rows.Length; i++)
            {
                var row = rows[i].Trim();
                // Each cell is trimmed and its masked pipes restored after the split, so pipes
                // inside placeholders survive as cell content.
                var cellContents = row.Split(new[] { "|" }, StringSplitOptions.None).Select(t => t.Trim().Replace(PipeReplacement, "|")).ToArray();

                // Is this an empty row?  If so then add an empty row to the table info so that we can
                // honor its spacing when we build the table.
                if (row == "")
                {
                    // The placeholder row holds ColumnCount null entries, or none if no width is
                    // known yet, so code reading Rows must allow null cells.
                    info.AddRow(new TableTemplateCellData[info.ColumnCount]);
                    continue;
                }

                // Check whether this row is a header row.
                var rowCellData = cellContents.Select(ParseCellData).ToArray();
                // A row counts as a header row when any cell's Data, read after STYLE and ITEMS
                // are removed, is not wrapped in triple braces; "Name|{{{x}}}" is therefore a
                // header row.
                var headerRow = rowCellData.All(d => d.Data.StartsWith(@"{{{") && d.Data.EndsWith(@"}}}")) == false;
                if (headerRow)
                {
                    // If there's been no data rows specified and we're still defining headers,
                    // then this'll be an additional header record to the latest.
                    if (info.RowCount == 0 && row.Contains("{{{") == false && row.Contains("}}}") == false)
                    {
                        if (rowCellData.Length < 1)
                            return new TableTemplateInfo(false); // Well formed, but worthless input.  Probably is a verbose page empty definition.

                        info.AddColumnHeaders(rowCellData);
                        continue;
                    }

                    // A header row after the data rows have started means this isn't a table.
                    if (rowCellData.Any(c => c.DynamicStyle != null))
                        throw new CssParserException("Dynamic styles are not allowed in column headers.");
                    
                    return new TableTemplateInfo(false);
                }

                // A one-cell data row is treated as not a table when no cell anywhere has a static
                // Style; DynamicStyle is not checked here.
                if (rowCellData.Length < 2)
                {
                    // Is there a processing directive left behind on just a single cell?  If so, then that means this
                    // isn't a dudded-up CSV header or data row but probably a verbose page empty definition if
                    // nothing in the table is styled.
                    var remainingCellContentsAreUnstyled = rowCellData.All(c => c.Style == null);
                    if (remainingCellContentsAreUnstyled)
                    {
                        var columnHeadersAreUnstyled = !info.HasColumnHeaders || info.AllColumnHeaders.All(h => h.Style == null);
                        if(columnHeadersAreUnstyled)
                        {
                            var dataRowsAreUnStyled = info.Rows.All(r => r.All(c => c == null || c.Style == null));
                            if (dataRowsAreUnStyled)
                                return new TableTemplateInfo(false); // This is an extra-verbose page empty definition.
                        }
                    }
                }

                // The width is set by the first header row or, failing that, the first row added;
                // the zero guard lets that first row set it. For example, with three header cells,
                // a two-cell row fails with "row 2" when it is the second row after any INCLUDE
                // line.
                if (info.ColumnCount > 0 && rowCellData.Length != info.ColumnCount)
                    throw new Exception($"The table has {info.ColumnCount} columns but row {i + 1} has {rowCellData.Length} cells. Please make sure all rows have the same number of cells.");

                info.AddRow(rowCellData);
            }

            return info;
        }

        /// <summary>
        /// Counts non-overlapping matches by moving past each hit, so counting "\"" in a line
        /// holding two quotes gives 2.
        /// </summary>
        private static int CountOccurrencesOfSubstring(string text, string substring, StringComparison stringComparison)
        {
            var count = 0;
            int index = 0;
            while ((index = text.IndexOf(substring, index, stringComparison)) != -1)
            {
                index += substring.Length;
                count++;
            }

            return count;
        }

        /// <summary>
        /// Any literal occurrence of this token in the template is also turned into a pipe when the
        /// text is restored.
        /// </summary>
        private const string PipeReplacement = @"@@PIPE@@";
        private readonly ICssParser cssParser;
        private readonly QueryJsParser jsParser;
        /// <summary>
        /// Each parser finds one directive keyword in a string and returns its expression text with
        /// the token's offset and length.
        /// </summary>
        private readonly QueryJsExpressionValueParser styleParser = new("STYLE");
        private readonly QueryJsExpressionValueParser itemsParser = new("ITEMS");
        private readonly QueryJsExpressionValueParser includeParser = new("INCLUDE");

        private TableTemplateCellData ParseCellData(string cellContents)
        {
            // Stays -1 unless the cell starts with "{{{", so the checks that a directive lies
            // outside the data template apply only to such cells.
            var dataEndIndex = -1;

            if (cellContents.StartsWith(@"{{{"))
            {
                dataEndIndex = cellContents.IndexOf(@"}}}", StringComparison.Ordinal);
            }

            var remainingContents = cellContents;
            CssProperties styles = null;
            QueryJsAstNode dynamicStyles = null;
            var styleExpression = styleParser.Parse(remainingContents, out var tokenOffset, out var tokenTextLength);
            if (styleExpression != null)
            {
                // For example, a STYLE token at offset 4 in a cell whose "}}}" is at 15 lies
                // inside the placeholder and is rejected.
                if (tokenOffset < dataEndIndex)
                    throw new Exception("STYLE cannot appear within the data template. It can only be specified after the data template's closing braces (}}}).");

                // A STYLE value wrapped in triple braces is compiled as a dynamic expression; any
                // other value is parsed as static CSS, so a cell gets one or the other, never
                // both.
                if (styleExpression.StartsWith(@"{{{") && styleExpression.EndsWith(@"}}}"))
                {
                    try
                    {
                        dynamicStyles = jsParser.Parse(styleExpression);
                    }
                    catch (QueryJsException qje)
                    {
                        throw new Exception("Error in cell style:  " + QueryJsParser.FormatErrorAtSourceIndex(styleExpression, qje.SourceIndex));
                    }
                }
                else
                {
                    styles = cssParser.Parse(styleExpression);
                }

                // Cuts the directive's token out of the cell so Data keeps only the remaining
                // content; ITEMS is then searched in this shortened text.
                remainingContents = remainingContents.Substring(0, tokenOffset) + remainingContents.Substring(tokenOffset + tokenTextLength);
                remainingContents = remainingContents.Trim();
            }

            QueryJsAstNode customCollectionExpression = null;
            var customCollectionSourceText = itemsParser.Parse(remainingContents, out tokenOffset, out tokenTextLength);
            if (customCollectionSourceText != null)
            {
                // The offset is measured in the text after STYLE was removed, while dataEndIndex
                // comes from the original cell.
                if (tokenOffset < dataEndIndex)
                    throw new Exception("ITEMS cannot appear within the data template. It can only be specified after the data template's closing braces (}}}).");

                try
                {
                    customCollectionExpression = jsParser.Parse(customCollectionSourceText);
                }
                catch (QueryJsException qje)
                {
                    var errorFragment = QueryJsParser.FormatErrorAtSourceIndex(customCollectionSourceText, qje.SourceIndex);
                    string explanation;
                    // The quote hint counts quotes in the cell text left after STYLE removal.
                    if (CountOccurrencesOfSubstring(remainingContents, "\"", StringComparison.InvariantCulture) != 2)
                    {
                        explanation = "Error in cell custom items collection expression. Have you checked your quotes?  " + errorFragment;
                    }
                    else
                    {
                        explanation = "Error in cell custom items collection expression:  " + errorFragment;
                    }

                    throw new Exception(explanation);
                }

                remainingContents = remainingContents.Substring(0, tokenOffset) + remainingContents.Substring(tokenOffset + tokenTextLength);
                remainingContents = remainingContents.Trim();
            }

            // StyleSource keeps the raw STYLE text whether it became a static or a dynamic style.
            return new TableTemplateCellData
            {
                Data = remainingContents,
                Style = styles,
                DynamicStyle = dynamicStyles,
                StyleSource = styleExpression,
                CustomItemsCollectionExpressionSource = customCollectionSourceText,
                CustomItemsCollectionExpression = customCollectionExpression,
            };
        }
    }

    public class TableTemplateCellData
    {
        public string Data { get; set; }
        public CssProperties Style { get; set; }
        public QueryJsAstNode DynamicStyle { get; set; }
        public string StyleSource { get; set; }
        public string CustomItemsCollectionExpressionSource { get; set; }
        public QueryJsAstNode CustomItemsCollectionExpression { get; set; }
    }

    /// <summary>
    /// Holds the parse result: column header rows and data rows in separate lists, plus an optional
    /// compiled INCLUDE expression.
    /// </summary>
    public class TableTemplateInfo
    {
        /// <summary>
        /// Parse uses false for text it rejects; such a result carries no rows or headers.
        /// </summary>
        public TableTemplateInfo(bool isTable)
        {
            IsTable = isTable;
        }

        public bool IsTable { get; }

        public int ColumnCount
        {
            get
            {
                // The header width takes priority; when there are no headers, the first data row,
                // which may be an empty placeholder row, sets the width.
                if (HasColumnHeaders)
                    return headerRows[0].Length; // column headers and columns count must always be the same

                if (RowCount == 0)
                    return 0;

                return cellData[0].Length;
            }
        }

        public int RowCount => cellData.Count;

        public bool HasColumnHeaders => headerRows.Count > 0;

        /// <summary>
        /// The first index selects the header row and the second selects the column.
        /// </summary>
        public TableTemplateCellData GetColumnHeader(int headerRowIndex, int headerRowColumn)
        {
            return headerRows[headerRowIndex][headerRowColumn];
        }

        public IEnumerable<TableTemplateCellData[]> Rows => cellData;

        public IEnumerable<TableTemplateCellData> AllColumnHeaders => headerRows.SelectMany(r => r);

        public int HeaderRowCount => headerRows.Count;

        public QueryJsAstNode IncludeExpression { get; set; }
        public string IncludeExpressionSource { get; set; }

        /// <summary>
        /// Indexes data rows only; header rows are reached through GetColumnHeader or
        /// AllColumnHeaders.
        /// </summary>
        public TableTemplateCellData this[int row, int column] => cellData[row][column];

        public void AddRow(TableTemplateCellData[] rowData)
        {
            cellData.Add(rowData);
        }

        public void AddColumnHeaders(TableTemplateCellData[] headerData)
        {
            headerRows.Add(headerData);
        }

        /// <summary>
        /// Header rows are never counted in RowCount or returned by Rows.
        /// </summary>
        private readonly List<TableTemplateCellData[]> headerRows = new();
        private readonly List<TableTemplateCellData[]> cellData = new();
    }
}
