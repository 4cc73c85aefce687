/*
 * Shows a read-only dialog with a requirement, a CV node and that node's parent, and marks every
 * occurrence of the given tokens in all three boxes in bold black on yellow. The constructor
 * cleans the inputs into fields and builds the layout. The boxes are filled when the form loads.
 * ApplyHighlights runs then and again whenever either checkbox changes, each time clearing old
 * marks with ResetRtb before HighlightAll marks each token's regex matches.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using LanneVio.SharedResources;

namespace LanneVio.Modules.Matcher.UI;

public sealed class HighlightDialog : Form
{
    private readonly RichTextBox _rtbReq;
    private readonly RichTextBox _rtbParent;
    private readonly RichTextBox _rtbNode;
    private readonly CheckBox _cbWholeWord;
    private readonly CheckBox _cbCaseSensitive;
    private readonly Button _btnCopyReq;
    private readonly Button _btnCopyNode;
    private readonly Button _btnCopyParent;

    /// <summary>
    /// Holds the non-blank, ordinal-distinct tokens; when empty, a highlight pass only clears
    /// earlier formatting.
    /// </summary>
    private readonly string[] _tokens;
    private readonly string _reqText;
    private readonly string _nodeJson;
    private readonly string _parentJson;

    // Raw title used for Text property
    private readonly string _title;

    public HighlightDialog(
        string section,
        string requirement,
        string cvSource,
        string cvText,
        IEnumerable<string> tokens,
        string nodeJson,
        string parentJson)
    {
        // Initialize controls first
        _rtbReq = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None };

        _rtbParent = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 10F)
        };

        _rtbNode = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 10F)
        };

        _cbWholeWord = new CheckBox { Text = Resource1.MatchHighlight_WholeWord, Checked = true, AutoSize = true };
        _cbCaseSensitive = new CheckBox { Text = Resource1.MatchHighlight_CaseSensitive, Checked = false, AutoSize = true };
        _btnCopyReq = new Button { Text = Resource1.MatchHighlight_CopyRequirement };
        _btnCopyNode = new Button { Text = Resource1.MatchHighlight_CopyNode };
        _btnCopyParent = new Button { Text = Resource1.MatchHighlight_CopyParent };

        // Build title + data into fields
        _title = string.Format(
            CultureInfo.CurrentCulture,
            Resource1.MatchHighlight_TitleFormat,
            section,
            cvSource);

        Text = _title;
        StartPosition = FormStartPosition.CenterParent;
        Width = 1100;
        Height = 700;

        // Blank tokens are dropped and exact duplicates removed, so "Java" and "java" both stay for
        // case-sensitive matching; a null sequence gives an empty array and no highlighting.
        _tokens = tokens?
                      .Where(t => !string.IsNullOrWhiteSpace(t))
                      .Distinct(StringComparer.Ordinal)
                      .ToArray()
                  ?? Array.Empty<string>();

        // A null requirement shows as an empty box, and the requirement copy button then does
        // nothing.
        _reqText = requirement ?? string.Empty;

        // The node box falls back to the raw CV text when no node JSON is given; if both are null
        // the box is empty.
        _nodeJson = !string.IsNullOrWhiteSpace(nodeJson)
            ? nodeJson
            : cvText ?? string.Empty;

        _parentJson = parentJson ?? string.Empty;

        // Main layout containers
        var split = new SplitContainer
        {
            Dock        = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 420
        };
        // With Horizontal orientation the 420 px splitter distance is the height of the top
        // requirement pane, and the padding applies inside that.
        split.Panel1.Padding = new Padding(10);
        split.Panel2.Padding = new Padding(10);

        // Top panel: Requirement only
        split.Panel1.Controls.Add(
            WrapGroup(Resource1.MatchHighlight_GroupRequirementTitle, _rtbReq));

        // Bottom panel: Parent (top half) + Node (bottom half)
        var lower = new TableLayoutPanel
        {
            Dock     = DockStyle.Fill,
            RowCount = 2
        };
        lower.RowStyles.Add(new RowStyle(SizeType.Percent, 50F)); // Parent
        lower.RowStyles.Add(new RowStyle(SizeType.Percent, 50F)); // Node

        lower.Controls.Add(WrapGroup(Resource1.MatchHighlight_GroupParentTitle, _rtbParent), 0, 0);
        lower.Controls.Add(WrapGroup(Resource1.MatchHighlight_GroupNodeTitle, _rtbNode), 0, 1);

        split.Panel2.Controls.Add(lower);

        var bar = new FlowLayoutPanel
        {
            Dock          = DockStyle.Bottom,
            AutoSize      = true,
            Padding       = new Padding(8, 8, 8, 0)
        };
        bar.Controls.Add(_cbWholeWord);
        bar.Controls.Add(_cbCaseSensitive);
        bar.Controls.Add(_btnCopyReq);
        bar.Controls.Add(_btnCopyParent);
        bar.Controls.Add(_btnCopyNode);

        // Adding the Fill split before the Bottom bar lets the bar dock its strip first, so the
        // split fills only the space left above it.
        Controls.Add(split);
        Controls.Add(bar);

        // Actual RTB content loaded on Load
        Load += (_, __) =>
        {
            _rtbReq.Text    = _reqText;
            // The placeholder shown for a missing parent is searched like any other text, so a
            // token that appears in it gets highlighted too.
            _rtbParent.Text = string.IsNullOrWhiteSpace(_parentJson)
                ? Resource1.MatchHighlight_NoParentAvailable
                : _parentJson;
            _rtbNode.Text   = _nodeJson;
            // Highlighting has to run after the text is set, because match positions come from
            // each box's current Text.
            ApplyHighlights();
        };

        _cbWholeWord.CheckedChanged   += (_, __) => ApplyHighlights();
        _cbCaseSensitive.CheckedChanged += (_, __) => ApplyHighlights();

        _btnCopyReq.Click += (_, __) =>
        {
            if (!string.IsNullOrEmpty(_rtbReq.Text))
            {
                Clipboard.SetText(_rtbReq.Text);
            }
        };
        _btnCopyParent.Click += (_, __) => Clipboard.SetText(_rtbParent.Text);
        _btnCopyNode.Click += (_, __) =>
        {
            if (!string.IsNullOrEmpty(_rtbNode.Text))
            {
                Clipboard.SetText(_rtbNode.Text);
            }
        };
    }

    /// <summary>
    /// Places a control inside a titled group box that fills its cell with 10 px padding; each of
    /// the three text boxes is wrapped this way.
    /// </summary>
    private static GroupBox WrapGroup(string title, Control inner)
    {
        var gb = new GroupBox
        {
            Text    = title,
            Dock    = DockStyle.Fill,
            Padding = new Padding(10)
        };
        gb.Controls.Add(inner);
        return gb;
    }

    private void ApplyHighlights()
    {
        // Clear previous highlight back colors on each RTB
        ResetRtb(_rtbReq);
        ResetRtb(_rtbParent);
        ResetRtb(_rtbNode);

        // This return comes after the reset, so marks left from an earlier pass are still cleared.
        if (_tokens.Length == 0)
        {
            return;
        }

        // Both checkbox states are read once per pass and apply to every token alike.
        var regexOptions = _cbCaseSensitive.Checked ? RegexOptions.None : RegexOptions.IgnoreCase;
        // For example, the token Java gives \bJava\b with Whole word on, which skips the Java
        // inside JavaScript; with it off the pattern is just Java, and that part of JavaScript is
        // marked.
        string wordBoundary = _cbWholeWord.Checked ? @"\b" : string.Empty;

        foreach (string token in _tokens)
        {
            // Escaping makes regex characters in a token, such as + or ., match literally.
            string escaped = Regex.Escape(token);
            string pattern = wordBoundary + escaped + wordBoundary;

            HighlightAll(_rtbReq, pattern, regexOptions);
            HighlightAll(_rtbParent, pattern, regexOptions);
            HighlightAll(_rtbNode, pattern, regexOptions);
        }
    }

    /// <summary>
    /// Sets all text back to window colors and the box's plain font, then restores the caller's
    /// selection so the caret does not move.
    /// </summary>
    private static void ResetRtb(RichTextBox rtb)
    {
        int origStart = rtb.SelectionStart;
        int origLen = rtb.SelectionLength;

        rtb.SelectAll();
        rtb.SelectionBackColor = SystemColors.Window;
        rtb.SelectionColor = SystemColors.WindowText;
        rtb.SelectionFont = rtb.Font;

        rtb.Select(origStart, origLen);
    }

    /// <summary>
    /// Matches come from a snapshot of Text, and restyling changes only colors and font, so later
    /// match indexes stay valid. Where tokens overlap, the same style is applied again. The
    /// selection ends collapsed at the start.
    /// </summary>
    private static void HighlightAll(RichTextBox rtb, string pattern, RegexOptions options)
    {
        foreach (Match m in Regex.Matches(rtb.Text, pattern, options))
        {
            rtb.Select(m.Index, m.Length);
            rtb.SelectionBackColor = Color.Yellow;
            rtb.SelectionColor = Color.Black;
            rtb.SelectionFont = new Font(rtb.Font, FontStyle.Bold);
        }

        // Reset selection (no change to text)
        rtb.Select(0, 0);
    }
}
