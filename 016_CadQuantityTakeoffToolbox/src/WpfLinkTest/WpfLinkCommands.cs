/*
 * Registers an AutoCAD command that builds one dockable palette hosting the WPF link editor and
 * shows it. The static field holds the palette across calls, so later runs only make it visible
 * again.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using WpfLinkTest;

namespace WpfLinkTest
{
    public class WpfLinkCommands
    {
        private static PaletteSet _paletteSet;

        [CommandMethod("WpfLinkTest")]
        public static void ShowWpfLinkTest()
        {
            // The palette and editor are built only on the first run. Later runs reuse the static
            // instance, so added entries persist while the palette is hidden.
            if (_paletteSet == null)
            {
                _paletteSet = new PaletteSet(
                    "WPF超链接测试",
                    new System.Guid("A1B2C3D4-E5F6-7890-ABCD-EF1234567890")
                );
                _paletteSet.Style = PaletteSetStyles.ShowPropertiesMenu
                    | PaletteSetStyles.ShowAutoHideButton
                    | PaletteSetStyles.ShowCloseButton;
                _paletteSet.Size = new System.Drawing.Size(620, 450);
                _paletteSet.MinimumSize = new System.Drawing.Size(400, 300);

                var editor = new WpfLinkEdit();
                _paletteSet.AddVisual("超链接编辑器", editor);
            }

            _paletteSet.Visible = true;
        }
    }
}
