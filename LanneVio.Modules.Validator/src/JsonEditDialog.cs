/*
 * Presents an editor dialog for JSON text, with a hand-painted line-number gutter beside it and
 * OK/Cancel buttons; the caller reads the edited text back through JsonText. Every text change
 * first recomputes the gutter width from the line count and then repaints it, while scrolling,
 * resizing and caret moves only repaint it. Painting asks the text box which lines are on screen
 * and draws each number at the same vertical position as its line.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanneVio.Shared;

namespace LanneVio.Modules.Validator;

public sealed class JsonEditDialog : Form
{
    private readonly RichTextBox _textBox;
    private readonly Panel _lineNumberPanel;
    private readonly Button _okButton;
    private readonly Button _cancelButton;

    public JsonEditDialog(string json)
    {
        Text = Localizer.Get("Dialog_EditJson_Title");
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(640, 480);

        // The starting width of 48 is replaced at the end of the constructor by
        // UpdateLineNumberPanelWidth.
        _lineNumberPanel = new Panel
        {
            Dock = DockStyle.Left,
            Width = 48,
            BackColor = SystemColors.ControlLight
        };
        _lineNumberPanel.Paint += LineNumberPanel_Paint;

        // A null argument gives an empty editor.
        _textBox = new RichTextBox
        {
            Multiline = true,
            Dock = DockStyle.Fill,
            AcceptsTab = true,
            ReadOnly = false,
            Enabled = true,
            TabStop = true,
            ShortcutsEnabled = true,
            Cursor = Cursors.IBeam,
            Font = new Font(FontFamily.GenericMonospace, 10F),
            Text = json ?? string.Empty,
            BackColor = SystemColors.Window,
            WordWrap = false,
            ScrollBars = RichTextBoxScrollBars.Both
        };

        // Text edits can change the number of digits, so they resize as well as repaint; the three
        // handlers below only move lines on screen, so they just repaint.
        _textBox.TextChanged += (_, _) => OnEditorChanged();
            _textBox.VScroll += (_, _) => _lineNumberPanel.Invalidate();
            _textBox.Resize += (_, _) => _lineNumberPanel.Invalidate();
            _textBox.SelectionChanged += (_, _) => _lineNumberPanel.Invalidate();

        // Each button's DialogResult closes the dialog with that result when it is clicked.
        _okButton = new Button { Text = Localizer.Get("Button_OK"), DialogResult = DialogResult.OK, AutoSize = true };
        _cancelButton = new Button { Text = Localizer.Get("Button_Cancel"), DialogResult = DialogResult.Cancel, AutoSize = true };

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(8)
        };
        // With right-to-left flow the first control added sits rightmost, so Cancel ends up to the
        // right of OK.
        footer.Controls.Add(_cancelButton);
        footer.Controls.Add(_okButton);

        var editorHost = new Panel { Dock = DockStyle.Fill };
        // The fill control is added before the left-docked gutter because docking is laid out from
        // the last-added control, so the gutter claims its strip first and the text box takes the
        // rest; editorHost and footer below follow the same rule.
        editorHost.Controls.Add(_textBox);
        editorHost.Controls.Add(_lineNumberPanel);

        Controls.Add(editorHost);
        Controls.Add(footer);

        AcceptButton = _okButton;
        CancelButton = _cancelButton;

        UpdateLineNumberPanelWidth();
    }

    /// <summary>
    /// Returns the current text whichever button closed the dialog; DialogResult tells OK from
    /// Cancel.
    /// </summary>
    public string JsonText => _textBox.Text;

    private void OnEditorChanged()
    {
        UpdateLineNumberPanelWidth();
        _lineNumberPanel.Invalidate();
    }

    /// <summary>
    /// Sizes the gutter to the widest line number plus 12 pixels, never below 36. Example: 150
    /// lines gives 3 digits, so "999" is measured in the editor font; 5 lines still measures "99",
    /// and an empty editor counts as 1 line.
    /// </summary>
    private void UpdateLineNumberPanelWidth()
    {
        var lineCount = Math.Max(1, _textBox.Lines.Length);
        int digits = Math.Max(2, lineCount.ToString().Length);
        var width = TextRenderer.MeasureText(new string('9', digits), _textBox.Font).Width + 12;
        _lineNumberPanel.Width = Math.Max(36, width);
    }

    private void LineNumberPanel_Paint(object? sender, PaintEventArgs e)
    {
        e.Graphics.Clear(_lineNumberPanel.BackColor);

        // The characters at the top-left and bottom-left corners of the client area give the first
        // and last lines on screen.
        int firstVisibleCharIndex = _textBox.GetCharIndexFromPosition(new Point(0, 0));
        int firstVisibleLine = _textBox.GetLineFromCharIndex(firstVisibleCharIndex);

        int lastVisibleCharIndex = _textBox.GetCharIndexFromPosition(new Point(0, _textBox.ClientSize.Height));
        int lastVisibleLine = _textBox.GetLineFromCharIndex(lastVisibleCharIndex);

        using var brush = new SolidBrush(SystemColors.GrayText);
        using var format = new StringFormat { Alignment = StringAlignment.Far };

        int lineHeight = _textBox.Font.Height;

        // One line past the last visible one is tried so a partly shown bottom line is numbered;
        // GetFirstCharIndexFromLine returns -1 past the end of the text, which ends painting.
        for (int line = firstVisibleLine; line <= lastVisibleLine + 1; line++)
        {
            int firstCharIndex = _textBox.GetFirstCharIndexFromLine(line);
            if (firstCharIndex < 0)
            {
                return;
            }

            int y = _textBox.GetPositionFromCharIndex(firstCharIndex).Y;

            // Lines lying wholly above or below the client area are skipped.
            if (y + lineHeight < 0)
            {
                continue;
            }
            if (y > _textBox.ClientSize.Height)
            {
                continue;
            }

            // Line indices are zero-based; the numbers shown start at 1.
            string lineNumber = (line + 1).ToString();

            // With far alignment the x coordinate is the right edge, so numbers are right-aligned
            // 6 pixels inside the gutter, at the line's own y in the text box.
            e.Graphics.DrawString(
                lineNumber,
                _textBox.Font,
                brush,
                _lineNumberPanel.Width - 6,
                y,
                format);
        }
    }
}
