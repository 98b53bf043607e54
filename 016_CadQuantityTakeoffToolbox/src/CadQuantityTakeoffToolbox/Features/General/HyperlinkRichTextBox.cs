using System.Drawing;
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// 具有超链接功能的 RichTextBox
    /// </summary>
    public class HyperlinkRichTextBox : RichTextBox
    {
        #region 样式管理方法
        /// <summary>
        /// 为选中文本应用超链接样式
        /// </summary>
        public void ApplyHyperlinkStyle()
        {
            // Blue and underlined, applied only to the current selection. Each call creates a new
            // Font object.
            SelectionColor = Color.Blue;
            SelectionFont = new Font(Font, FontStyle.Underline);
        }

        /// <summary>
        /// 为选中文本应用普通样式
        /// </summary>
        public void ApplyPlainStyle()
        {
            // Restores the control's own colour and font on the selection.
            SelectionColor = ForeColor;
            SelectionFont = Font;
        }
        #endregion
    }
}
