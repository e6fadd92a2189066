using PeltaVio;
using ZenveVia.Common.Tools;
using Serilog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Jalmetec.Tools
{
    public static class ScreenCapture
    {
        public static byte[] GetThumbnail()
        {
            using (var screenBitmap = GetScreenBitmap())
            using (var thumbnailBitmap = ResizeImage(screenBitmap))
            {
                return EncodeImage(thumbnailBitmap);
            }
        }

        public static bool PostSnapshot(string capturepath, string url)
        {
            try
            {
                var image = FileUtils.ReadAllBytes(capturepath);
                var dynPars = new Dictionary<string, object>
                {
                    { "screenshot", new FormUpload.FileParameter(image, "screenshot" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".png", "application/octet-stream") }
                };

                using (var response = FormUpload.MultipartFormDataPost(url, "Jalmetec", dynPars, "PUT"))
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    Log.Debug("Screenshot response - " + streamReader.ReadToEnd());
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error screenshot upload.");
                return false;
            }
        }

        public static bool TakeSnapshot(string capturePath)
        {
            try
            {
                FileUtils.DeleteFileIfExist(capturePath);
                using (var screenBitmap = GetScreenBitmap())
                {
                    screenBitmap.Save(capturePath, ImageFormat.Png);
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error screenshot capture.");
                return false;
            }
        }

        private static byte[] EncodeImage(Bitmap image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        private static Bitmap GetScreenBitmap()
        {
            var left = SystemInformation.VirtualScreen.Left;
            var top = SystemInformation.VirtualScreen.Top;
            var width = SystemInformation.VirtualScreen.Width;
            var height = SystemInformation.VirtualScreen.Height;

            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.CopyFromScreen(left, top, 0, 0, bitmap.Size, CopyPixelOperation.SourceCopy);
            }

            return bitmap;
        }

        private static Bitmap ResizeImage(Bitmap screenshot)
        {
            try
            {
                // calculate width
                var maxWith = 200;
                double scaleFactor = maxWith / (double)screenshot.Width;
                var width = maxWith;
                var height = (int)(screenshot.Height * scaleFactor);

                var thumbnail = new Bitmap(width, height);

                using (var g = Graphics.FromImage(thumbnail))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(screenshot, new Rectangle(0, 0, width, height));

                    return thumbnail;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error resizing image");
                return null;
            }
        }
    }
}
