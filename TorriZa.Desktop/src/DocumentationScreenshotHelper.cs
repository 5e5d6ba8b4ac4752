using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TorriZa.Desktop
{
    /// <summary>
    /// Documentation capture: started with "--screenshot &lt;file.png&gt;", the program renders the
    /// activation window to that PNG and ends.
    /// </summary>
    public static class DocumentationScreenshotHelper
    {
        private const string ScreenshotSwitch = "--screenshot";

        public static bool TryGetOutputPath(string[] args, out string outputPath)
        {
            outputPath = null;
            if (args == null)
                return false;

            int index = Array.FindIndex(args, a => string.Equals(a, ScreenshotSwitch, StringComparison.OrdinalIgnoreCase));
            if (index < 0 || index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]))
                return false;

            outputPath = Path.GetFullPath(args[index + 1]);
            return true;
        }

        /// <summary>Renders the shown window once it has laid out, saves the PNG and ends the program.</summary>
        public static void CaptureActivationWindow(Window window, string outputPath)
        {
            window.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
            {
                // The window's root element: its client area with the background.
                var root = (FrameworkElement)VisualTreeHelper.GetChild(window, 0);
                DpiScale dpi = VisualTreeHelper.GetDpi(window);
                var bitmap = new RenderTargetBitmap(
                    (int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX),
                    (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY),
                    dpi.PixelsPerInchX,
                    dpi.PixelsPerInchY,
                    PixelFormats.Pbgra32);
                bitmap.Render(root);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                using (FileStream stream = File.Create(outputPath))
                    encoder.Save(stream);

                Application.Current.Shutdown();
            }));
        }
    }
}
