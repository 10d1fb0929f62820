/*
 * Keeps the app's pictures and brushes as static objects that are made once and shared. Pictures
 * are loaded from the app's resource pack URI through LoadBitmapImage, which TalnerelFiles uses as
 * well. Brushes are built from fixed RGB bytes. Each property returns the same instance on every
 * read once it exists. A failed picture load is reported to the main window's message log, when
 * that window exists, and leaves the field null.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PocketCloudDesktopApp.DataSource
{
    /// <summary>
    /// The app's pictures and colours. Each is made on its first use and kept; MainWindow touches all of them
    /// on the UI thread at start, so they belong to that thread.
    /// </summary>
    public static class TalnerelImages
    {
        /// <summary>
        /// Same resource prefix as TalnerelFiles; the file name is appended to it.
        /// </summary>
        private const string ImageFolder = "/PocketCloudDesktopApp;component/Images/";

        private static ImageSource m_AppleBack, m_AppleLogo, m_CloudBack, m_CloudLogo, m_DropboxBack, m_DropboxLogo;
        private static ImageSource m_GreyBack, m_RemoteDesktopApple, m_RemoteDesktopWindows, m_UpdaterLogo, m_WindowBack, m_WindowLogo;

        private static SolidColorBrush m_DellDarkGray, m_TorritixBrush, m_TorritixBurgandy, m_TorritixDarkBlue, m_TorritixDarkGray;
        private static SolidColorBrush m_TorritixDropHue, m_TorritixDropHueBorder, m_TorritixLightBlue, m_TorritixLightGray;
        private static SolidColorBrush m_TorritixMediumGray, m_TorritixTeal, m_TransparentBrush;

        public static ImageSource AppleBack { get { return Image(ref m_AppleBack, "AppleBack.png"); } }
        public static ImageSource AppleLogo { get { return Image(ref m_AppleLogo, "AppleLogo.png"); } }
        public static ImageSource CloudBack { get { return Image(ref m_CloudBack, "CloudBack.png"); } }
        public static ImageSource CloudLogo { get { return Image(ref m_CloudLogo, "CloudLogo.png"); } }
        public static ImageSource DropboxBack { get { return Image(ref m_DropboxBack, "DropboxBack.png"); } }
        public static ImageSource DropboxLogo { get { return Image(ref m_DropboxLogo, "DropboxLogo.png"); } }
        public static ImageSource GreyBack { get { return Image(ref m_GreyBack, "GreyBack.png"); } }
        public static ImageSource RemoteDesktopApple { get { return Image(ref m_RemoteDesktopApple, "RemoteDesktopApple.png"); } }
        public static ImageSource RemoteDesktopWindows { get { return Image(ref m_RemoteDesktopWindows, "RemoteDesktopWindows.png"); } }
        public static ImageSource UpdaterLogo { get { return Image(ref m_UpdaterLogo, "UpdaterLogo.png"); } }
        public static ImageSource WindowBack { get { return Image(ref m_WindowBack, "WindowBack.png"); } }
        public static ImageSource WindowLogo { get { return Image(ref m_WindowLogo, "WindowLogo.png"); } }

        /// <summary>
        /// Color.FromRgb makes an opaque colour (alpha 255). The three bytes are red, green and
        /// blue.
        /// </summary>
        public static SolidColorBrush DellDarkGray { get { return Brush(ref m_DellDarkGray, 0x44, 0x44, 0x44); } }
        public static SolidColorBrush TorritixBrush { get { return Brush(ref m_TorritixBrush, 0x00, 0x7D, 0xB8); } }
        public static SolidColorBrush TorritixBurgandy { get { return Brush(ref m_TorritixBurgandy, 0x80, 0x1F, 0x2F); } }
        public static SolidColorBrush TorritixDarkBlue { get { return Brush(ref m_TorritixDarkBlue, 0x1F, 0x3A, 0x5F); } }
        public static SolidColorBrush TorritixDarkGray { get { return Brush(ref m_TorritixDarkGray, 0x5A, 0x5A, 0x5A); } }
        public static SolidColorBrush TorritixDropHue { get { return Brush(ref m_TorritixDropHue, 0xD9, 0xEE, 0xF8); } }
        public static SolidColorBrush TorritixDropHueBorder { get { return Brush(ref m_TorritixDropHueBorder, 0x6C, 0xB4, 0xD9); } }
        public static SolidColorBrush TorritixLightBlue { get { return Brush(ref m_TorritixLightBlue, 0x9C, 0xD2, 0xEC); } }
        public static SolidColorBrush TorritixLightGray { get { return Brush(ref m_TorritixLightGray, 0xE6, 0xE6, 0xE6); } }
        public static SolidColorBrush TorritixMediumGray { get { return Brush(ref m_TorritixMediumGray, 0xA0, 0xA0, 0xA0); } }
        public static SolidColorBrush TorritixTeal { get { return Brush(ref m_TorritixTeal, 0x00, 0x96, 0x88); } }

        /// <summary>
        /// Built from the named transparent colour, because Brush only makes opaque colours.
        /// </summary>
        public static SolidColorBrush TransparentBrush
        {
            get
            {
                if (m_TransparentBrush == null)
                {
                    m_TransparentBrush = new SolidColorBrush(Colors.Transparent);
                }
                return m_TransparentBrush;
            }
        }

        /// <summary>
        /// Loads the picture at the given pack URI (e.g. "/PocketCloudDesktopApp;component/Images/files.png")
        /// into imagesource; on failure imagesource stays as it was.
        /// </summary>
        public static void LoadBitmapImage(ref ImageSource imagesource, string imageUri)
        {
            try
            {
                // WPF allows UriSource to be set only between BeginInit and EndInit; a bad URI
                // throws inside this block and lands in the catch.
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // RelativeOrAbsolute accepts a path starting with "/" as a relative URI, which WPF
                // resolves against the application's resources.
                bitmapImage.UriSource = new Uri(imageUri, UriKind.RelativeOrAbsolute);
                bitmapImage.EndInit();
                // Assigned only after EndInit, so a failure never leaves a half-built image in the
                // caller's field.
                imagesource = bitmapImage;
            }
            catch (Exception e)
            {
                // A picture can be read before the main window exists; in that case the failure is
                // not reported anywhere.
                if (MainWindow.TheMainWindow != null)
                {
                    MainWindow.TheMainWindow.TalnerelMessage("[?LoadBitmapImage] " + imageUri + ": " + e.Message);
                }
            }
        }

        private static ImageSource Image(ref ImageSource image, string filename)
        {
            // A null field causes a load; a failed load keeps it null, so the next read tries
            // again.
            if (image == null)
            {
                LoadBitmapImage(ref image, ImageFolder + filename);
            }
            return image;
        }

        /// <summary>
        /// Creates the brush on first read and returns the stored instance on every later read.
        /// </summary>
        private static SolidColorBrush Brush(ref SolidColorBrush brush, byte r, byte g, byte b)
        {
            if (brush == null)
            {
                brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            }
            return brush;
        }
    }
}
