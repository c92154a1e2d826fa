// The few WPF and Windows Forms types that UI-free files of src/ name beside their logic (a
// folder picker in Env, the crest pictures of SaveCrests and SaveLimits): declared bare here, so
// that those files compile on plain .NET for the tests. No test reaches them.
namespace System.Windows
{
    public class Window { public string Title = ""; }
    public enum MessageBoxButton { OK }
    public enum MessageBoxImage { None, Warning, Error, Information }
    public static class MessageBox { public static int Show(params object[] a) => 0; }
}
namespace System.Windows.Forms
{
    public enum DialogResult { None, OK, Cancel }
    public class FolderBrowserDialog : IDisposable { public string Description = "", SelectedPath = ""; public bool ShowNewFolderButton, UseDescriptionForTitle; public DialogResult ShowDialog() => DialogResult.Cancel; public void Dispose() { } }
}
namespace System.Windows.Media
{
    public class ImageSource { }
    public static class PixelFormats { public static readonly object Bgra32 = new object(), Pbgra32 = new object(); }
}
namespace System.Windows.Media.Imaging
{
    public class BitmapSource : System.Windows.Media.ImageSource { public int PixelWidth, PixelHeight; public static BitmapSource Create(params object[] a) => new BitmapSource(); public void Freeze() { } public void CopyPixels(params object[] a) { } }
    public class BitmapFrame : BitmapSource { public static BitmapFrame Create(params object[] a) => new BitmapFrame(); }
    public class PngBitmapEncoder { public System.Collections.Generic.List<BitmapFrame> Frames = new(); public void Save(System.IO.Stream s) { } }
}
