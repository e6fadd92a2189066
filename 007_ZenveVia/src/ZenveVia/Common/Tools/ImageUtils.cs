using System.Drawing;
using System.IO;

namespace ZenveVia.Common.Tools
{
    public static class ImageUtils
    {
        /// <summary>
        /// FileShare.ReadWrite lets the image load while another process still has the file open
        /// for writing.
        /// </summary>
        public static Image LoadImage(string path)
        {
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The image reads its stream for as long as it lives, so it gets its own copy.
                var memoryStream = new MemoryStream();
                fileStream.CopyTo(memoryStream);
                return Image.FromStream(memoryStream);
            }
        }
    }
}
