// Stand-in for Xamarin.Android's Android.Media: the EXIF orientation of a JPEG file.
using System.IO;

namespace Android.Media
{
    public enum Orientation
    {
        Undefined = 0,
        Normal = 1,
        FlipHorizontal = 2,
        Rotate180 = 3,
        FlipVertical = 4,
        Transpose = 5,
        Rotate90 = 6,
        Transverse = 7,
        Rotate270 = 8,
    }

    /// <summary>Reads the Orientation tag of a JPEG's Exif block (APP1); other tags and formats have no value here.</summary>
    public class ExifInterface : Java.Lang.Object
    {
        public const string TagOrientation = "Orientation";

        readonly int? orientation;

        public ExifInterface(string filename)
        {
            // A missing file raises .NET's FileNotFoundException here, not the Java IOException
            // that Android's ExifInterface constructor throws.
            orientation = ReadOrientation(File.ReadAllBytes(filename));
        }

        public int GetAttributeInt(string tag, int defaultValue)
        {
            return tag == TagOrientation && orientation.HasValue ? orientation.Value : defaultValue;
        }

        static int? ReadOrientation(byte[] d)
        {
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8)
            {
                return null;
            }
            int pos = 2;
            while (pos + 4 <= d.Length && d[pos] == 0xFF)
            {
                int marker = d[pos + 1];
                int length = (d[pos + 2] << 8) | d[pos + 3];
                if (marker == 0xDA || marker == 0xD9)
                {
                    break;
                }
                if (marker == 0xE1 && length >= 8 && pos + 10 <= d.Length && d[pos + 4] == 'E' && d[pos + 5] == 'x' && d[pos + 6] == 'i' && d[pos + 7] == 'f')
                {
                    return ReadTiff(d, pos + 10, pos + 2 + length);
                }
                pos += 2 + length;
            }
            return null;
        }

        static int? ReadTiff(byte[] d, int tiff, int end)
        {
            if (end > d.Length || tiff + 8 > end)
            {
                return null;
            }
            bool little = d[tiff] == 'I';
            int U16(int at) => little ? d[at] | (d[at + 1] << 8) : (d[at] << 8) | d[at + 1];
            int U32(int at) => little ? U16(at) | (U16(at + 2) << 16) : (U16(at) << 16) | U16(at + 2);
            int ifd = tiff + U32(tiff + 4);
            if (ifd + 2 > end)
            {
                return null;
            }
            int count = U16(ifd);
            for (int i = 0; i < count; i++)
            {
                int entry = ifd + 2 + i * 12;
                if (entry + 12 > end)
                {
                    break;
                }
                if (U16(entry) == 0x0112)
                {
                    return U16(entry + 8);
                }
            }
            return null;
        }
    }
}
