// Stand-in for the Windows API Code Pack's ShellFile (Microsoft.WindowsAPICodePack.Shell): only
// the video frame size and media duration that AetherHelperLib's WindowsFileOperations reads.
// There is no shell property store here; the values are read from the file itself where its
// format carries them in a fixed place (the "mvhd" and "tkhd" boxes of MP4/MOV files), and are
// empty otherwise, as the shell reports a property it does not know.
using System;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellProperty<T>
    {
        public ShellProperty(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }

    public class PropertySystemVideo
    {
        public ShellProperty<uint?> FrameWidth { get; internal set; }
        public ShellProperty<uint?> FrameHeight { get; internal set; }
    }

    public class PropertySystemMedia
    {
        public ShellProperty<ulong?> Duration { get; internal set; }
    }

    public class PropertySystem
    {
        public PropertySystemVideo Video { get; internal set; }
        public PropertySystemMedia Media { get; internal set; }
    }

    public class ShellProperties
    {
        public PropertySystem System { get; internal set; }
    }

    public class ShellFile : IDisposable
    {
        public ShellProperties Properties { get; private set; }

        private ShellFile(uint? width, uint? height, ulong? duration)
        {
            Properties = new ShellProperties
            {
                System = new PropertySystem
                {
                    Video = new PropertySystemVideo { FrameWidth = new ShellProperty<uint?>(width), FrameHeight = new ShellProperty<uint?>(height) },
                    Media = new PropertySystemMedia { Duration = new ShellProperty<ulong?>(duration) }
                }
            };
        }

        public static ShellFile FromFilePath(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException(path);
            byte[] data = File.ReadAllBytes(path);
            uint? width = null, height = null;
            ulong? duration = null;
            int mvhd = Find(data, "mvhd");
            if (mvhd > 0 && mvhd + 20 <= data.Length)
            {
                // version 0: 4 flags, 4 created, 4 modified, 4 timescale, 4 duration
                uint timescale = BigEndian(data, mvhd + 12);
                uint length = BigEndian(data, mvhd + 16);
                if (timescale > 0)
                    duration = (ulong)length * 10000000UL / timescale;
            }
            int tkhd = Find(data, "tkhd");
            if (tkhd > 0 && tkhd + 84 <= data.Length)
            {
                // version 0: width and height are 16.16 fixed point at the end of the 84-byte box body
                width = BigEndian(data, tkhd + 76) >> 16;
                height = BigEndian(data, tkhd + 80) >> 16;
            }
            return new ShellFile(width, height, duration);
        }

        private static int Find(byte[] data, string tag)
        {
            for (int i = 4; i + 4 <= data.Length; i++)
            {
                if (data[i] == tag[0] && data[i + 1] == tag[1] && data[i + 2] == tag[2] && data[i + 3] == tag[3])
                    return i + 4;
            }
            return -1;
        }

        private static uint BigEndian(byte[] data, int offset)
        {
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }

        public void Dispose()
        {
            Properties = null;
        }
    }
}
