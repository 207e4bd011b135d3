// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): the table page element of
// the ceTe.DynamicPDF.PageElements namespace (Table2 with its rows, columns, cells, borders and
// padding), declared from what the Selmevex callers use.
using System;
using System.Collections.Generic;

namespace ceTe.DynamicPDF.PageElements
{
	/// <summary>
	/// A table of rows and columns that can overflow onto further pages.
	/// </summary>
	public class Table2 : PageElement
	{
		/// <summary>
		/// Creates an empty table in the given area.
		/// </summary>
		public Table2(float x, float y, float width, float height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
			Rows = new Row2List(this);
			Columns = new Column2List();
			CellDefault = new CellDefault();
			Border = new TableBorder();
		}

		/// <summary>
		/// Gets or sets the top of the table.
		/// </summary>
		public float Y { get; set; }

		/// <summary>
		/// Gets the width of the table.
		/// </summary>
		public float Width { get; }

		/// <summary>
		/// Gets or sets the rotation of the table in degrees.
		/// </summary>
		public float Angle { get; set; }

		/// <summary>
		/// Gets or sets how many leading rows are repeated on overflow pages.
		/// </summary>
		public int RepeatColumnHeaderCount { get; set; }

		/// <summary>
		/// Gets or sets how many leading columns are repeated as row headers.
		/// </summary>
		public int RepeatRowHeaderCount { get; set; }

		/// <summary>
		/// Gets or sets the space between cells.
		/// </summary>
		public float CellSpacing { get; set; }

		/// <summary>
		/// Gets the rows of the table.
		/// </summary>
		public Row2List Rows { get; }

		/// <summary>
		/// Gets the columns of the table.
		/// </summary>
		public Column2List Columns { get; }

		/// <summary>
		/// Gets the defaults for the table's cells.
		/// </summary>
		public CellDefault CellDefault { get; }

		/// <summary>
		/// Gets the border of the table.
		/// </summary>
		public TableBorder Border { get; }

		internal float X { get; }

		internal float Height { get; }

		/// <summary>
		/// Gets a table holding the rows that do not fit in this table's area, or null when all fit.
		/// </summary>
		public Table2 GetOverflowRows()
		{
			throw new NotImplementedException("J2");
		}

		/// <summary>
		/// Gets the height of the rows that fit in the table's area.
		/// </summary>
		public float GetVisibleHeight()
		{
			throw new NotImplementedException("J2");
		}
	}

	/// <summary>
	/// The rows of a table.
	/// </summary>
	public class Row2List
	{
		private readonly List<Row2> rows = new List<Row2>();
		private readonly Table2 table;

		internal Row2List(Table2 table)
		{
			this.table = table;
		}

		/// <summary>
		/// Gets the number of rows.
		/// </summary>
		public int Count => rows.Count;

		/// <summary>
		/// Adds an empty row.
		/// </summary>
		public Row2 Add()
		{
			var row = new Row2(table);
			rows.Add(row);
			return row;
		}

		internal IReadOnlyList<Row2> Items => rows;
	}

	/// <summary>
	/// A row of a table.
	/// </summary>
	public class Row2
	{
		internal Row2(Table2 table)
		{
			Table = table;
			Cells = new Cell2List(this);
			CellDefault = new CellDefault();
		}

		/// <summary>
		/// Gets the cells of the row.
		/// </summary>
		public Cell2List Cells { get; }

		/// <summary>
		/// Gets the defaults for the row's cells.
		/// </summary>
		public CellDefault CellDefault { get; }

		/// <summary>
		/// Gets or sets the minimum height of the row.
		/// </summary>
		public float Height { get; set; }

		internal Table2 Table { get; }
	}

	/// <summary>
	/// The columns of a table.
	/// </summary>
	public class Column2List
	{
		private readonly List<Column2> columns = new List<Column2>();

		internal Column2List()
		{
		}

		/// <summary>
		/// Gets the number of columns.
		/// </summary>
		public int Count => columns.Count;

		/// <summary>
		/// Gets the column at a zero-based index.
		/// </summary>
		public Column2 this[int index] => columns[index];

		/// <summary>
		/// Adds a column of the given width.
		/// </summary>
		public Column2 Add(float width)
		{
			var column = new Column2(width);
			columns.Add(column);
			return column;
		}
	}

	/// <summary>
	/// A column of a table.
	/// </summary>
	public class Column2
	{
		internal Column2(float width)
		{
			Width = width;
		}

		/// <summary>
		/// Gets the width of the column.
		/// </summary>
		public float Width { get; }
	}

	/// <summary>
	/// The cells of a table row.
	/// </summary>
	public class Cell2List
	{
		private readonly List<Cell2> cells = new List<Cell2>();
		private readonly Row2 row;

		internal Cell2List(Row2 row)
		{
			this.row = row;
		}

		/// <summary>
		/// Adds a cell holding text.
		/// </summary>
		public Cell2 Add(string text)
		{
			return Add(new Cell2(row, text, null));
		}

		/// <summary>
		/// Adds a cell holding a page element.
		/// </summary>
		public Cell2 Add(PageElement element)
		{
			return Add(new Cell2(row, null, element));
		}

		internal IReadOnlyList<Cell2> Items => cells;

		private Cell2 Add(Cell2 cell)
		{
			cells.Add(cell);
			return cell;
		}
	}

	/// <summary>
	/// A cell of a table row; unset formatting comes from the row's and the table's cell defaults.
	/// </summary>
	public class Cell2
	{
		internal Cell2(Row2 row, string text, PageElement element)
		{
			Row = row;
			Text = text;
			Element = element;
			Border = new CellBorder();
		}

		/// <summary>
		/// Gets the row of the cell.
		/// </summary>
		public Row2 Row { get; }

		/// <summary>
		/// Gets or sets the font, or null for the default.
		/// </summary>
		public Font Font { get; set; }

		/// <summary>
		/// Gets or sets the font size, or null for the default.
		/// </summary>
		public float? FontSize { get; set; }

		/// <summary>
		/// Gets or sets the text colour, or null for the default.
		/// </summary>
		public ceTe.DynamicPDF.Color TextColor { get; set; }

		/// <summary>
		/// Gets or sets the background colour, or null for none.
		/// </summary>
		public ceTe.DynamicPDF.Color BackgroundColor { get; set; }

		/// <summary>
		/// Gets or sets the horizontal alignment, or null for the default.
		/// </summary>
		public TextAlign? Align { get; set; }

		/// <summary>
		/// Gets or sets the vertical alignment, or null for the default.
		/// </summary>
		public VAlign? VAlign { get; set; }

		/// <summary>
		/// Gets or sets the padding, or null for the default.
		/// </summary>
		public CellPadding Padding { get; set; }

		/// <summary>
		/// Gets or sets the number of columns the cell spans.
		/// </summary>
		public int ColumnSpan { get; set; } = 1;

		/// <summary>
		/// Gets the border of the cell.
		/// </summary>
		public CellBorder Border { get; }

		internal string Text { get; }

		internal PageElement Element { get; }
	}

	/// <summary>
	/// Default formatting for cells.
	/// </summary>
	public class CellDefault
	{
		internal CellDefault()
		{
		}

		/// <summary>
		/// Gets or sets the default font, or null to inherit.
		/// </summary>
		public Font Font { get; set; }
	}

	/// <summary>
	/// The padding of a cell on each side.
	/// </summary>
	public class CellPadding
	{
		/// <summary>
		/// Creates a padding with the same value on every side.
		/// </summary>
		public CellPadding(float padding)
		{
			Left = padding;
			Top = padding;
			Right = padding;
			Bottom = padding;
		}

		/// <summary>
		/// Gets or sets the left padding.
		/// </summary>
		public float Left { get; set; }

		/// <summary>
		/// Gets or sets the top padding.
		/// </summary>
		public float Top { get; set; }

		/// <summary>
		/// Gets or sets the right padding.
		/// </summary>
		public float Right { get; set; }

		/// <summary>
		/// Gets or sets the bottom padding.
		/// </summary>
		public float Bottom { get; set; }
	}

	/// <summary>
	/// The four border sides of a cell.
	/// </summary>
	public class CellBorder
	{
		internal CellBorder()
		{
		}

		/// <summary>
		/// Gets the left side.
		/// </summary>
		public CellBorderSide Left { get; } = new CellBorderSide();

		/// <summary>
		/// Gets the top side.
		/// </summary>
		public CellBorderSide Top { get; } = new CellBorderSide();

		/// <summary>
		/// Gets the right side.
		/// </summary>
		public CellBorderSide Right { get; } = new CellBorderSide();

		/// <summary>
		/// Gets the bottom side.
		/// </summary>
		public CellBorderSide Bottom { get; } = new CellBorderSide();
	}

	/// <summary>
	/// One side of a cell border; unset values come from the table border.
	/// </summary>
	public class CellBorderSide
	{
		internal CellBorderSide()
		{
		}

		/// <summary>
		/// Gets or sets the line width, or null for the default.
		/// </summary>
		public float? Width { get; set; }

		/// <summary>
		/// Gets or sets the line style, or null for the default.
		/// </summary>
		public LineStyle? LineStyle { get; set; }

		/// <summary>
		/// Gets or sets the line colour, or null for the default.
		/// </summary>
		public ceTe.DynamicPDF.Color Color { get; set; }
	}

	/// <summary>
	/// The border of a table.
	/// </summary>
	public class TableBorder
	{
		internal TableBorder()
		{
		}

		/// <summary>
		/// Gets or sets the line width.
		/// </summary>
		public float Width { get; set; }

		/// <summary>
		/// Gets or sets the line style.
		/// </summary>
		public LineStyle LineStyle { get; set; }

		/// <summary>
		/// Gets or sets the line colour.
		/// </summary>
		public ceTe.DynamicPDF.Color Color { get; set; }
	}
}
