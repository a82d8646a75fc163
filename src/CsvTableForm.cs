/*
 * Shows delimited text in an editable virtual grid and sends the edited text back through a
 * callback. The grid stores no cells: it reads and writes `_data` through events, and `Offset`
 * maps each grid row to a data row. When the heading box is checked, data row 0 becomes the column
 * headings and is not shown as a grid row. Edits set `_changed`, which makes closing ask whether
 * to apply. Any change to the column set or to the heading box must be followed by `Rebuild`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DaltaZo;

public sealed class CsvTableForm : Form
{
    /// <summary>
    /// Holds the parsed rows and a parallel list of quote flags, which must stay the same shape row
    /// by row.
    /// </summary>
    private readonly CsvData _data;
    /// <summary>
    /// Line ending passed to `Serialize` when the text is applied.
    /// </summary>
    private readonly string _eol;
    private readonly Action<string> _apply;
    /// <summary>
    /// In virtual mode, `RowCount` must equal the data row count minus `Offset`, or the cell events
    /// index the wrong rows.
    /// </summary>
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, VirtualMode = true, AllowUserToAddRows = false,
        AllowUserToDeleteRows = false, RowHeadersWidth = 60,
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
        SelectionMode = DataGridViewSelectionMode.CellSelect,
        BackgroundColor = SystemColors.Window
    };
    private readonly CheckBox _header = new() { Text = "1行目は見出し", AutoSize = true, Checked = true, Margin = new Padding(12, 6, 3, 3) };
    private readonly Label _info = new() { AutoSize = true, Margin = new Padding(12, 8, 3, 3) };
    /// <summary>
    /// Set by every edit and cleared by `ApplyToDocument`.
    /// </summary>
    private bool _changed;
    /// <summary>
    /// Starts at -1 so the first click on any column sorts ascending.
    /// </summary>
    private int _sortCol = -1;
    private bool _sortDesc;

    public CsvTableForm(string title, string text, string path, string eol, Action<string> apply)
    {
        Button B(string t, Action a)
        {
            Button button = new() { Text = t, AutoSize = true };
            button.Click += (_, _) => a();
            return button;
        }

        Dpi.Begin(this);
        _grid.RowHeadersWidth = Dpi.Px(this, 60);
        _eol = eol;
        _apply = apply;
        _data = CsvData.Parse(text, CsvData.GuessDelimiter(text, path));
        Text = "表で表示 - " + title;
        Size = new Size(1100, 700);
        StartPosition = FormStartPosition.CenterParent;

        FlowLayoutPanel bar = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6), WrapContents = true };
        bar.Controls.Add(B("文書に反映", ApplyToDocument));
        // With no current cell, the new column goes in at position 0.
        bar.Controls.Add(B("列を左に挿入", () => { _data.InsertColumn(CurCol()); Changed(); Rebuild(); }));
        // The last remaining column is never deleted.
        bar.Controls.Add(B("列を削除", () => { if (_data.ColumnCount > 1) { _data.DeleteColumn(CurCol()); Changed(); Rebuild(); } }));
        bar.Controls.Add(B("行を下に追加", AddRow));
        bar.Controls.Add(B("行を削除", DeleteRow));
        bar.Controls.Add(_header);
        bar.Controls.Add(_info);

        Controls.Add(_grid);
        Controls.Add(bar);
        // Toggling the heading changes `Offset`, so the headings and `RowCount` must be rebuilt.
        _header.CheckedChanged += (_, _) => Rebuild();

        _grid.CellValueNeeded += (_, e) =>
        {
            // For example, with the heading on, grid row 0 reads data row 1.
            List<string> row = _data.Rows[e.RowIndex + Offset];
            // Short rows show empty text without being padded.
            e.Value = e.ColumnIndex < row.Count ? row[e.ColumnIndex] : "";
        };
        _grid.CellValuePushed += (_, e) =>
        {
            List<string> row = _data.Rows[e.RowIndex + Offset];
            List<bool> quoted = _data.Quoted[e.RowIndex + Offset];
            // Pads both the row and its quote flags up to the edited column so the two lists stay
            // the same length.
            while (row.Count <= e.ColumnIndex) { row.Add(""); quoted.Add(false); }
            row[e.ColumnIndex] = e.Value?.ToString() ?? "";
            Changed();
        };
        // The number shown counts the heading row, so grid row 0 is labelled 2 when the heading is
        // on.
        _grid.RowPostPaint += (_, e) => TextRenderer.DrawText(e.Graphics, (e.RowIndex + Offset + 1).ToString("N0"),
            _grid.Font, new Rectangle(e.RowBounds.Left, e.RowBounds.Top, _grid.RowHeadersWidth - 6, e.RowBounds.Height),
            SystemColors.GrayText, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        _grid.ColumnHeaderMouseClick += (_, e) =>
        {
            // Clicking the same column flips the order; clicking a new column starts ascending
            // again.
            _sortDesc = _sortCol == e.ColumnIndex && !_sortDesc;
            _sortCol = e.ColumnIndex;
            _data.Sort(e.ColumnIndex, _sortDesc, _header.Checked);
            Changed();
            // Sorting keeps the column set and row count, so a repaint is enough.
            _grid.Invalidate();
        };
        FormClosing += (_, e) =>
        {
            if (!_changed)
            {
                return;
            }
            DialogResult r = MessageBox.Show(this, "表で変えた内容を文書に反映しますか？", Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel keeps the form open; No closes it and drops the edits.
            if (r == DialogResult.Cancel)
            {
                e.Cancel = true;
            }
            else if (r == DialogResult.Yes)
            {
                ApplyToDocument();
            }
        };
        Rebuild();
        Dpi.End(this);
    }

    /// <summary>
    /// The heading row is used only when a row exists, so empty data never reads `Rows[0]`.
    /// </summary>
    private int Offset => _header.Checked && _data.Rows.Count > 0 ? 1 : 0;
    private int CurCol() => _grid.CurrentCell?.ColumnIndex ?? 0;

    private void Changed()
    {
        _changed = true;
        UpdateInfo();
    }

    private void UpdateInfo()
    {
        string delim = _data.Delimiter switch { '\t' => "TSV（タブ区切り）", ';' => "セミコロン区切り", _ => "CSV（カンマ区切り）" };
        _info.Text = $"{delim}・{_data.Rows.Count - Offset:N0} 行 × {_data.ColumnCount} 列" + (_changed ? "・未反映の変更あり" : "") + "　見出しをクリックで並べ替え";
    }

    private void Rebuild()
    {
        _grid.Columns.Clear();
        // An empty table still gets one column to type into.
        int cols = Math.Max(1, _data.ColumnCount);
        for (int c = 0; c < cols; c++)
        {
            // Heading cells missing from a short first row fall back to letter names.
            string header = Offset == 1 && c < _data.Rows[0].Count ? _data.Rows[0][c] : ColumnName(c);
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = header, SortMode = DataGridViewColumnSortMode.Programmatic,
                Width = Dpi.Px(this, 140),
                DefaultCellStyle = { WrapMode = DataGridViewTriState.False }
            });
        }
        _grid.RowCount = Math.Max(0, _data.Rows.Count - Offset);
        UpdateInfo();
    }

    private static string ColumnName(int c)
    {
        StringBuilder sb = new();
        // Uses letters with no zero digit. For index 26: c=27 gives A, then c=1 gives A, so the
        // name is "AA".
        for (c++; c > 0; c = (c - 1) / 26)
        {
            sb.Insert(0, (char)('A' + (c - 1) % 26));
        }
        return sb.ToString();
    }

    private void AddRow()
    {
        // With no current cell, the new row goes after the last row; an empty grid gives -1 here.
        int pos = _grid.CurrentCell?.RowIndex ?? _grid.RowCount - 1;
        // For example, pos -1 with the heading on and one row clamps to 1, just below the heading.
        pos = Math.Clamp(pos + Offset + 1, Offset, _data.Rows.Count);
        _data.Rows.Insert(pos, Enumerable.Repeat("", _data.ColumnCount).ToList());
        _data.Quoted.Insert(pos, Enumerable.Repeat(false, _data.ColumnCount).ToList());
        // The grid shows the data rows below the heading. On an empty document with the heading
        // box on, the first row added becomes the heading, so a data row is added below it.
        _grid.RowCount = _data.Rows.Count - Offset;
        if (_grid.RowCount == 0) AddRow();
        Changed();
        _grid.Invalidate();
    }

    private void DeleteRow()
    {
        if (_grid.CurrentCell == null || _grid.RowCount == 0)
        {
            return;
        }
        // Converts the grid row to its data row.
        int index = _grid.CurrentCell.RowIndex + Offset;
        _data.Rows.RemoveAt(index);
        _data.Quoted.RemoveAt(index);
        _grid.RowCount--;
        Changed();
        _grid.Invalidate();
    }

    private void ApplyToDocument()
    {
        // Commits an open cell edit through `CellValuePushed` so the last typed value is
        // serialized.
        _grid.EndEdit();
        _apply(_data.Serialize(_eol));
        _changed = false;
        UpdateInfo();
    }
}
