/*
 * Decodes one of the app's drawables into an SKBitmap on a thread-pool task. The extension is
 * stripped from the file name, and the rest is looked up as a drawable id of the activity stored
 * by Init. That resource's stream is then decoded.
 */
using System.IO;
using System.Threading.Tasks;
using Android.App;
using SkiaSharp;

namespace Net.Galvonix.UI
{
    /// <summary>
    /// Loads the app's drawables by file name as SkiaSharp bitmaps. Init must run first.
    /// </summary>
    public static class ImageUtils
    {
        static Activity activity;

        public static void Init(Activity context)
        {
            activity = context;
        }

        public static Task<SKBitmap> BitmapFromNativeFile(string fileName)
        {
            return Task.Run(() =>
            {
                int id = activity.Resources.GetIdentifier(Path.GetFileNameWithoutExtension(fileName), "drawable", activity.PackageName);
                using (Stream stream = activity.Resources.OpenRawResource(id))
                {
                    return SKBitmap.Decode(stream);
                }
            });
        }
    }
}
