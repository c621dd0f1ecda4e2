/*
 * Turns a path into an image source, returning null for a null or empty path and otherwise
 * resolving it as a relative URI.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace Lorrovan.ViewModels
{
    internal static class LoadImage
    {
        public static ImageSource LoadImageSource(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            else return new BitmapImage(new Uri(url, UriKind.Relative));
        }
    }
}
