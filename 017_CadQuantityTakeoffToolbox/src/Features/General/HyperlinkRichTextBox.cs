/*
 * A RichTextBox whose two methods restyle the current selection: blue underlined text for links,
 * or back to the control's own colour and font.
 */
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.Features.General;

public class HyperlinkRichTextBox : RichTextBox
{
    public void ApplyHyperlinkStyle()
    {
        SelectionColor = System.Drawing.Color.Blue;
        SelectionFont = new System.Drawing.Font(Font, System.Drawing.FontStyle.Underline);
    }

    public void ApplyPlainStyle()
    {
        SelectionColor = ForeColor;
        SelectionFont = Font;
    }
}
