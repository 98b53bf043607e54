using System.Drawing;
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// 具有超链接功能的 RichTextBox
    /// </summary>
    public class HyperlinkRichTextBox : RichTextBox
    {
        private Font _hyperlinkFont;

        #region 样式管理方法
        /// <summary>
        /// 为选中文本应用超链接样式
        /// </summary>
        public void ApplyHyperlinkStyle()
        {
            // Blue and underlined, applied only to the current selection. The underlined font is
            // made once per control font and kept until the control is disposed, because the
            // selection may go on using it.
            SelectionColor = Color.Blue;
            if (_hyperlinkFont == null || !_hyperlinkFont.FontFamily.Equals(Font.FontFamily) || _hyperlinkFont.Size != Font.Size)
                _hyperlinkFont = new Font(Font, FontStyle.Underline);
            SelectionFont = _hyperlinkFont;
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

        protected override void Dispose(bool disposing)
        {
            if (disposing) _hyperlinkFont?.Dispose();
            base.Dispose(disposing);
        }
    }
}
