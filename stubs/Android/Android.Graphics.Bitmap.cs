// Stand-in for the Android platform (Mono.Android): Bitmap and BitmapFactory over SkiaSharp.
using System.IO;
using Android.Content.Res;
using SkiaSharp;

namespace Android.Graphics
{
    public sealed class Bitmap : Java.Lang.Object
    {
        internal readonly SKBitmap Image;
        internal Bitmap(SKBitmap image) { Image = image; }
        public int Width => Image.Width;

        public enum CompressFormat { Jpeg = 0, Png = 1 }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var f = format == CompressFormat.Png ? SKEncodedImageFormat.Png : format == CompressFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Webp;
            using var data = Image.Encode(f, quality);
            if (data == null) return false;
            data.SaveTo(stream);
            return true;
        }
    }

    public static class BitmapFactory
    {
        // The drawable's image file in the app's Resources/drawable (null when it cannot be decoded).
        public static Bitmap DecodeResource(Resources res, int id)
        {
            // Only a .png file is looked up here, while the platform also decodes drawables stored
            // in other image formats.
            var b = SKBitmap.Decode(Path.Combine(Resources.Folder, "drawable", Resources.Name("Drawable", id) + ".png"));
            return b == null ? null : new Bitmap(b);
        }
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            var b = SKBitmap.Decode(new MemoryStream(data, offset, length));
            return b == null ? null : new Bitmap(b);
        }
    }
}
