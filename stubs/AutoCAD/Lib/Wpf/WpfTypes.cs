// Stand-in for the few WPF types (PresentationCore/PresentationFramework) that the CAD host's
// ribbon items carry; Mono has no WPF. Images are only held, never drawn.
namespace System.Windows.Media
{
    public abstract partial class ImageSource
    {
        public virtual double Width => 0;
        public virtual double Height => 0;
    }
}

namespace System.Windows.Media.Imaging
{
    public partial class BitmapImage : ImageSource
    {
        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }
}
