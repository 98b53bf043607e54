// Stand-in for WPF's host of a Windows Forms control (System.Windows.Forms.Integration.WindowsFormsHost,
// WindowsFormsIntegration): Mono has no WPF, so it only holds its child; a palette still refuses WPF content.
namespace System.Windows.Forms.Integration
{
    public class WindowsFormsHost : UIElement
    {
        public Control Child { get; set; }
    }
}
