using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;

namespace AetherIconHelper
{
    /// <summary>
    /// Gives the picture shown for a file or folder: a thumbnail of an image file, else the icon
    /// the system associates with the file, drawn at the asked size.
    /// </summary>
    public class IconHelper
    {
        string[] imageextns_ =
        {
            ".bmp",".jpg",".jpeg",".gif",".tif",".tiff",".png"
        };

        public Bitmap GetIconOrThumbnail(string filepath, int width, int height, ref bool isthumbnail)
        {
            isthumbnail = false;
            if (width <= 0 || height <= 0)
                return null;

            if (File.Exists(filepath) && imageextns_.Contains(Path.GetExtension(filepath).ToLowerInvariant()))
            {
                try
                {
                    using (Image image = Image.FromFile(filepath))
                    {
                        Bitmap thumbnail = Draw(image, width, height);
                        isthumbnail = true;
                        return thumbnail;
                    }
                }
                catch (Exception)
                {
                    // not a readable image: fall back to its icon
                }
            }

            Icon icon = null;
            if (File.Exists(filepath))
                icon = Icon.ExtractAssociatedIcon(filepath);
            else if (Directory.Exists(filepath) == false)
                return null;
            if (icon == null)
                icon = SystemIcons.WinLogo;

            using (Bitmap bitmap = icon.ToBitmap())
            {
                return Draw(bitmap, width, height);
            }
        }

        private static Bitmap Draw(Image source, int width, int height)
        {
            Bitmap result = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, 0, 0, width, height);
            }
            return result;
        }
    }
}
