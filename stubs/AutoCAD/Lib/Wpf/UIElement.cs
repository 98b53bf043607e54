// Stand-in for the WPF element types a palette can carry (System.Windows.UIElement, Controls.UserControl):
// Mono has no WPF, so they only hold their content; a palette refuses to show them (PaletteSet.AddVisual).
namespace System.Windows
{
    public partial class UIElement
    {
    }
}

namespace System.Windows.Controls
{
    public partial class UserControl : UIElement
    {
        public object Content { get; set; }
    }
}
