using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace FirmwareUpdater.Controls
{
    /// <summary>
    /// Shows a picture from the web in an Image.
    /// </summary>
    internal static class ImageLoader
    {
        /// <summary>
        /// Fetches the picture at url on a background task and sets it as the image's Source on the image's thread.
        /// A failed download (null bytes) or data that is no picture ends the task with an exception; the image stays empty.
        /// </summary>
        public static void Load(Image image, string url)
        {
            Task.Run(() =>
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(WebService.GetDataFileFromUrl(url));
                bitmap.EndInit();
                // Frozen, the bitmap made on this thread can be used on the image's thread.
                bitmap.Freeze();
                image.Dispatcher.BeginInvoke(new Action(() => image.Source = bitmap));
            });
        }
    }
}
