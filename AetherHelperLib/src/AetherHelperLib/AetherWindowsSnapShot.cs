/*
 * Captures the primary screen into a bitmap and scales it to the requested width and height,
 * returning null if capture or resize fails.
 */
using System;

using System.Drawing;
using System.Windows.Forms;

namespace AetherHelperLib
{
    public class AetherWindowsSnapShot
    {

        public Bitmap GetSnapShot(int width, int height)
        {
            try
            {
                // Take a dump of the screen.
                Rectangle screenSize = Screen.PrimaryScreen.Bounds;
                using (Bitmap screenDump = new Bitmap(screenSize.Width, Screen.PrimaryScreen.Bounds.Height))
                using (Graphics memoryGraphics = Graphics.FromImage(screenDump))
                {
                    // Copies the full screen from its origin. The scaled bitmap returned is new
                    // and owned by the caller, while screenDump is disposed on leaving.
                    memoryGraphics.CopyFromScreen(0, 0, 0, 0, screenDump.Size);

                    // Resize image
                    return new Bitmap(screenDump, width, height);
                }
            }
            catch (System.Exception ex)
            {
            }

            return null;
        }

        public AetherWindowsSnapShot()
        {

        }
    }
}
