// Stand-in for the Selmevex Core host's UI controls (host program, not part of this repository):
// small WinForms controls with the members the PDF template dialog uses.

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// Special editors of a grid column.
    /// </summary>
    public enum SelmevexSpecialEditorType
    {
        None
    }
}

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    /// <summary>
    /// A text box with a "..." button and an error text.
    /// </summary>
    public class SelmevexButtonEdit : UserControl
    {
        private readonly TextBox textBox = new TextBox { Dock = DockStyle.Fill };
        private readonly Button button = new Button { Text = "...", Dock = DockStyle.Right, Width = 30 };
        private readonly ErrorProvider errorProvider = new ErrorProvider();
        private string errorText = "";

        public SelmevexButtonEdit()
        {
            Controls.Add(textBox);
            Controls.Add(button);
            Height = textBox.Height;
            button.Click += (sender, e) => ButtonClick?.Invoke(this, e);
            textBox.TextChanged += (sender, e) => EditTextChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raised when the "..." button is clicked.
        /// </summary>
        public event EventHandler ButtonClick;

        /// <summary>
        /// Raised when the text changes.
        /// </summary>
        public event EventHandler EditTextChanged;

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public override string Text
        {
            get => textBox.Text;
            set => textBox.Text = value ?? "";
        }

        /// <summary>
        /// Gets or sets the error shown beside the text box; empty shows none.
        /// </summary>
        public string ErrorText
        {
            get => errorText;
            set
            {
                errorText = value ?? "";
                errorProvider.SetError(textBox, errorText);
            }
        }
    }

    /// <summary>
    /// A colour swatch that opens a colour dialog.
    /// </summary>
    public class SelmevexColorPicker : UserControl
    {
        private Color color = Color.White;

        public SelmevexColorPicker()
        {
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = color;
            Click += (sender, e) =>
            {
                using (var dialog = new ColorDialog { Color = color })
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        Color = dialog.Color;
                    }
                }
            };
        }

        /// <summary>
        /// Raised when the colour changes.
        /// </summary>
        public event EventHandler ColorChanged;

        /// <summary>
        /// Gets or sets the colour.
        /// </summary>
        public Color Color
        {
            get => color;
            set
            {
                color = value;
                BackColor = value;
                ColorChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Tells whether a grid row may be edited.
    /// </summary>
    public class SelmevexCellEditEventArgs : EventArgs
    {
        public SelmevexCellEditEventArgs(object row)
        {
            Row = row;
        }

        public object Row { get; }

        public bool CanEdit { get; set; } = true;
    }

    /// <summary>
    /// A grid bound to a list of objects.
    /// </summary>
    public class SelmevexGridControl : UserControl
    {
        private readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false
        };

        public SelmevexGridControl()
        {
            Controls.Add(grid);
            grid.CellBeginEdit += (sender, e) =>
            {
                var args = new SelmevexCellEditEventArgs(grid.Rows[e.RowIndex].DataBoundItem);
                CellEdit?.Invoke(this, args);
                e.Cancel = !args.CanEdit;
            };
        }

        /// <summary>
        /// Raised before a cell is edited.
        /// </summary>
        public event EventHandler<SelmevexCellEditEventArgs> CellEdit;

        public object DataSource
        {
            get => grid.DataSource;
            set => grid.DataSource = value;
        }

        public bool EnableFiltering { get; set; }

        public bool ShowColumnHeader
        {
            get => grid.ColumnHeadersVisible;
            set => grid.ColumnHeadersVisible = value;
        }

        /// <summary>
        /// Gets or sets the object of the selected row.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public object SelectedRow
        {
            get => grid.CurrentRow?.DataBoundItem;
            set
            {
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.DataBoundItem == value)
                    {
                        grid.CurrentCell = row.Cells[0];
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a column showing a property of the row objects.
        /// </summary>
        public void AddColumn(string caption, bool editable, string propertyName, SelmevexSpecialEditorType editorType, int minimumWidth, int width)
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = caption,
                DataPropertyName = propertyName,
                ReadOnly = !editable,
                MinimumWidth = minimumWidth,
                Width = width
            });
        }
    }
}
