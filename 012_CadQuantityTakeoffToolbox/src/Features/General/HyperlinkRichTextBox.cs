/*
 * Restyles the current selection of a RichTextBox, either to blue underlined text built from the
 * control's base font or back to the control's own color and font.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;

using CadQuantityTakeoffToolbox.Runtime;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// 支持超链接样式的 RichTextBox：给当前选中的文本套上蓝色下划线样式，
    /// 或恢复为控件的普通样式。
    /// </summary>
    public class HyperlinkRichTextBox : RichTextBox
    {
        public void ApplyHyperlinkStyle()
        {
            this.SelectionColor = Color.Blue;
            this.SelectionFont = new Font(this.Font, FontStyle.Underline);
        }

        public void ApplyPlainStyle()
        {
            this.SelectionColor = this.ForeColor;
            this.SelectionFont = this.Font;
        }
    }
}
