using System.Drawing;
using System.IO;

namespace ZenveVia.Common.Tools
{
    public static class ImageUtils
    {
        public static Image LoadImage(string path)
        {
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return Image.FromStream(fileStream);
            }
        }
    }
}
