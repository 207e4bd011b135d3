// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): the table page element of
// the ceTe.DynamicPDF.PageElements namespace (Table2 with its rows, columns, cells, borders and
// padding), declared from what the Selmevex callers use and drawn with PDFsharp.
using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Drawing;

namespace ceTe.DynamicPDF.PageElements
{
	/// <summary>
	/// A table of rows and columns that can overflow onto further pages.
	/// </summary>
	public class Table2 : PageElement
	{
		private static XGraphics measureContext;

		/// <summary>
		/// Creates an empty table in the given area.
		/// </summary>
		public Table2(float x, float y, float width, float height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
			Rows = new Row2List();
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
		/// The overflow table repeats the header rows.
		/// </summary>
		public Table2 GetOverflowRows()
		{
			var fittingRowCount = GetFittingRowCount();

			if (fittingRowCount == Rows.Count)
			{
				return null;
			}

			var overflow = new Table2(X, Y, Width, Height)
			{
				Angle = Angle,
				RepeatColumnHeaderCount = RepeatColumnHeaderCount,
				RepeatRowHeaderCount = RepeatRowHeaderCount,
				CellSpacing = CellSpacing
			};

			overflow.CellDefault.Font = CellDefault.Font;
			overflow.Border.Width = Border.Width;
			overflow.Border.LineStyle = Border.LineStyle;
			overflow.Border.Color = Border.Color;

			for (var c = 0; c < Columns.Count; c++)
			{
				overflow.Columns.Add(Columns[c].Width);
			}

			foreach (var row in Rows.Items.Take(HeaderRowCount).Concat(Rows.Items.Skip(fittingRowCount)))
			{
				overflow.Rows.Add(row);
			}

			return overflow;
		}

		/// <summary>
		/// Gets the height of the rows that fit in the table's area.
		/// </summary>
		public float GetVisibleHeight()
		{
			return CellSpacing + Rows.Items.Take(GetFittingRowCount()).Sum(row => GetRowHeight(row) + CellSpacing);
		}

		internal override void Draw(XGraphics graphics, Page page)
		{
			var state = graphics.Save();
			var y = CellSpacing;

			graphics.TranslateTransform(X, Y);
			graphics.RotateTransform(Angle);

			foreach (var row in Rows.Items.Take(GetFittingRowCount()))
			{
				var height = GetRowHeight(row);

				foreach (var (cell, x, width) in LayOutCells(row))
				{
					DrawCell(graphics, page, cell, x, y, width, height);
				}

				y += height + CellSpacing;
			}

			if (Border.LineStyle != LineStyle.None && Border.Width > 0)
			{
				var tableWidth = CellSpacing + Enumerable.Range(0, Columns.Count).Sum(c => Columns[c].Width + CellSpacing);

				graphics.DrawRectangle(CreatePen(Border.Color, Border.Width, Border.LineStyle), 0, 0, tableWidth, y);
			}

			graphics.Restore(state);
		}

		private int HeaderRowCount => Math.Min(RepeatColumnHeaderCount, Rows.Count);

		// The rows that fit in the area, but at least one row after the header rows so that overflow goes on.
		private int GetFittingRowCount()
		{
			var height = CellSpacing;
			var count = 0;

			foreach (var row in Rows.Items)
			{
				height += GetRowHeight(row) + CellSpacing;

				if (height > Height + 0.01f && count > HeaderRowCount)
				{
					break;
				}

				count++;
			}

			return count;
		}

		private IEnumerable<(Cell2 Cell, float X, float Width)> LayOutCells(Row2 row)
		{
			var x = CellSpacing;
			var column = 0;

			foreach (var cell in row.Cells.Items)
			{
				if (column >= Columns.Count)
				{
					yield break;
				}

				var span = Math.Max(1, Math.Min(cell.ColumnSpan, Columns.Count - column));
				var width = Enumerable.Range(column, span).Sum(c => Columns[c].Width) + CellSpacing * (span - 1);

				yield return (cell, x, width);
				x += width + CellSpacing;
				column += span;
			}
		}

		private float GetRowHeight(Row2 row)
		{
			return LayOutCells(row).Select(c => GetPadding(c.Cell).Top + GetPadding(c.Cell).Bottom + GetContentHeight(c.Cell, c.Width)).DefaultIfEmpty(0).Max(h => Math.Max(h, row.Height));
		}

		private float GetContentHeight(Cell2 cell, float width)
		{
			if (cell.Element is Image image)
			{
				return image.DisplayHeight;
			}

			if (cell.Element is AreaGroup group)
			{
				return group.Height;
			}

			var font = GetFont(cell);

			return cell.Element != null ? 0 : WrapText(cell.Text, font, width - GetPadding(cell).Left - GetPadding(cell).Right).Count * (float)font.GetHeight();
		}

		private static CellPadding GetPadding(Cell2 cell)
		{
			return cell.Padding ?? new CellPadding(0);
		}

		private XFont GetFont(Cell2 cell)
		{
			return (cell.Font ?? cell.Row.CellDefault.Font ?? CellDefault.Font ?? Font.Helvetica).ToXFont(cell.FontSize ?? 12);
		}

		private void DrawCell(XGraphics graphics, Page page, Cell2 cell, float x, float y, float width, float height)
		{
			var padding = GetPadding(cell);
			var innerWidth = width - padding.Left - padding.Right;
			var freeHeight = height - padding.Top - padding.Bottom - GetContentHeight(cell, width);
			var top = y + padding.Top + (cell.VAlign == VAlign.Center ? freeHeight / 2 : cell.VAlign == VAlign.Bottom ? freeHeight : 0);

			if (cell.BackgroundColor != null)
			{
				graphics.DrawRectangle(new XSolidBrush(cell.BackgroundColor.ToXColor()), x, y, width, height);
			}

			if (cell.Element != null)
			{
				var state = graphics.Save();

				graphics.TranslateTransform(x + padding.Left, top);
				cell.Element.Draw(graphics, page);
				graphics.Restore(state);
			}
			else
			{
				var font = GetFont(cell);
				var brush = new XSolidBrush(cell.TextColor?.ToXColor() ?? XColors.Black);

				foreach (var line in WrapText(cell.Text, font, innerWidth))
				{
					var freeWidth = innerWidth - (float)MeasureContext.MeasureString(line, font).Width;
					var left = x + padding.Left + (cell.Align == TextAlign.Center ? freeWidth / 2 : cell.Align == TextAlign.Right ? freeWidth : 0);

					graphics.DrawString(line, font, brush, left, top, XStringFormats.TopLeft);
					top += (float)font.GetHeight();
				}
			}

			DrawBorderSide(graphics, cell.Border.Left, x, y, x, y + height);
			DrawBorderSide(graphics, cell.Border.Top, x, y, x + width, y);
			DrawBorderSide(graphics, cell.Border.Right, x + width, y, x + width, y + height);
			DrawBorderSide(graphics, cell.Border.Bottom, x, y + height, x + width, y + height);
		}

		private void DrawBorderSide(XGraphics graphics, CellBorderSide side, float x1, float y1, float x2, float y2)
		{
			var lineStyle = side.LineStyle ?? Border.LineStyle;
			var width = side.Width ?? Border.Width;

			if (lineStyle != LineStyle.None && width > 0)
			{
				graphics.DrawLine(CreatePen(side.Color ?? Border.Color, width, lineStyle), x1, y1, x2, y2);
			}
		}

		private static XPen CreatePen(Color color, float width, LineStyle lineStyle)
		{
			return new XPen(color?.ToXColor() ?? XColors.Black, width)
			{
				DashStyle = lineStyle == LineStyle.Dash ? XDashStyle.Dash : XDashStyle.Solid
			};
		}

		internal static XGraphics MeasureContext => measureContext ??= XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);

		// Breaks the text into lines at line breaks and, word by word, where a line gets wider than the width.
		private static List<string> WrapText(string text, XFont font, float width)
		{
			var lines = new List<string>();

			foreach (var paragraph in (text ?? "").Replace("\r\n", "\n").Split('\r', '\n'))
			{
				var line = "";

				foreach (var word in paragraph.Split(' '))
				{
					var candidate = line.Length == 0 ? word : line + " " + word;

					if (line.Length > 0 && MeasureContext.MeasureString(candidate, font).Width > width)
					{
						lines.Add(line);
						line = word;
					}
					else
					{
						line = candidate;
					}
				}

				lines.Add(line);
			}

			return lines;
		}
	}

	/// <summary>
	/// The rows of a table.
	/// </summary>
	public class Row2List
	{
		private readonly List<Row2> rows = new List<Row2>();

		internal Row2List()
		{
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
			var row = new Row2();
			rows.Add(row);
			return row;
		}

		internal IReadOnlyList<Row2> Items => rows;

		internal void Add(Row2 row)
		{
			rows.Add(row);
		}
	}

	/// <summary>
	/// A row of a table.
	/// </summary>
	public class Row2
	{
		internal Row2()
		{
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
