/*
 * A RichTextBox whose two methods restyle the current selection: blue underlined text for links,
 * or back to the control's own colour and font.
 */
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.Features.General;

public class HyperlinkRichTextBox : RichTextBox
{
    // Made once per control font and kept until the control is disposed: the selection keeps using it.
    private System.Drawing.Font? _hyperlinkFont;

    public void ApplyHyperlinkStyle()
    {
        SelectionColor = System.Drawing.Color.Blue;
        if (_hyperlinkFont is null || !_hyperlinkFont.FontFamily.Equals(Font.FontFamily) || _hyperlinkFont.Size != Font.Size)
            _hyperlinkFont = new System.Drawing.Font(Font, System.Drawing.FontStyle.Underline);
        SelectionFont = _hyperlinkFont;
    }

    public void ApplyPlainStyle()
    {
        SelectionColor = ForeColor;
        SelectionFont = Font;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _hyperlinkFont?.Dispose();
        base.Dispose(disposing);
    }
}
