/*
 * Feeds field texts to a TableTemplateParser built from a CssParser and a QueryJsParser. The tests
 * check which texts count as tables, how leading text rows become headers, how an INCLUDE line is
 * read, and which malformed inputs throw with which message prefix. Rows split on "\r" and cells
 * on "|", but a "|" inside braces stays part of its cell.
 */
using System;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// The rules by which <see cref="TableTemplateParser"/> reads a template field's text as a table.
    /// </summary>
    public class TableTemplateParserTests
    {
        [Fact]
        public void LeadingTextRowsAreHeadersAndATextRowAfterDataRowsEndsTheTable()
        {
            // Two text rows come before one braced row, which gives two header rows and one data
            // row.
            var table = Parse("Name|Number\rPart|Code\r{{{Part.Name}}}|{{{Part.Name}}}");

            Assert.True(table.IsTable);
            Assert.Equal(2, table.HeaderRowCount);
            // The indexes are zero-based, so row 1, column 1 is "Code".
            Assert.Equal("Code", table.GetColumnHeader(1, 1).Data);
            // RowCount counts data rows only, not the header rows.
            Assert.Equal(1, table.RowCount);
            Assert.Equal(2, table.ColumnCount);

            // A text row after a data row means the text is not a table, and so does a single
            // column.
            Assert.False(Parse("{{{Part.Name}}}|{{{Part.Name}}}\rTotal|Sum").IsTable);
            Assert.False(Parse("Name\r{{{Part.Name}}}").IsTable);
        }

        [Fact]
        public void AnIncludeLineMakesTheTableConditional()
        {
            var table = Parse("INCLUDE=\"{{{Model.Name == 'Gearbox'}}}\"\rName|Number\r{{{Part.Name}}}|{{{Part.Name}}}");

            Assert.Equal("{{{Model.Name == 'Gearbox'}}}", table.IncludeExpressionSource);
            Assert.NotNull(table.IncludeExpression);
            // The INCLUDE line is not counted as a header row.
            Assert.Equal(1, table.HeaderRowCount);
            Assert.Equal(1, table.RowCount);
        }

        [Theory]
        [InlineData("INCLUDE=\"{{{Model.Name == \"Gearbox}}}\"", "Error in conditional table include expression. Have you checked your quotes?  ")]
        [InlineData("INCLUDE=\"{{{Model.Name ==}}}\"", "Error in conditional table include expression:  {{{Model.Name ==}}}\n")]
        [InlineData("A|B\r{{{Part.Name}}}|{{{Part.Name}}}|{{{Part.Name}}}", "The table has 2 columns but row 2 has 3 cells. Please make sure all rows have the same number of cells.")]
        [InlineData("A|B\r{{{Part.Name + 'STYLE=\"color: red\"'}}}|{{{Part.Name}}}", "STYLE cannot appear within the data template.")]
        public void MalformedTablesAreRefused(string text, string messageStart)
        {
            var exception = Assert.Throws<Exception>(() => Parse(text));

            Assert.StartsWith(messageStart, exception.Message);
        }

        [Fact]
        public void PipesInsideBracesStayInTheCell()
        {
            var table = Parse("A|B\r{{{Part.Name || 'none'}}}|{{{Part.Name}}} STYLE=\"color: red\"");

            Assert.Equal(2, table.ColumnCount);
            // The "||" inside the braces does not split the cell, so the row still has two cells.
            Assert.Equal("{{{Part.Name || 'none'}}}", table[0, 0].Data);
            // The STYLE after the cell's braces is removed from Data and becomes the cell's style.
            Assert.Equal("{{{Part.Name}}}", table[0, 1].Data);
            Assert.Equal(System.Drawing.Color.Red.ToArgb(), table[0, 1].Style.Color.Value.ToArgb());
        }

        private static TableTemplateInfo Parse(string text)
        {
            // The optimizer's callbacks return null or empty results, because parsing alone does
            // not need model data.
            var optimizer = new QueryJsOptimizer(null, null, () => null, id => new IDynamicObject[0], o => new string[0], null);

            return new TableTemplateParser(new CssParser(), new QueryJsParser(optimizer)).Parse(text);
        }
    }
}
