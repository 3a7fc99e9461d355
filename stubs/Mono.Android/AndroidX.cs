// Stand-in for AndroidX.Core (AndroidX.Core.Content.FileProvider, AndroidX.Core.App).
using Android.Content;

namespace AndroidX.Core.Content
{
    public class FileProvider : Java.Lang.Object
    {
        /// <summary>content://authority/ROOT/path for a file under one of the app's file_paths roots, else IllegalArgumentException.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            return ContentResolver.ContentUri(authority, file.AbsolutePath);
        }
    }
}

namespace AndroidX.Core.App
{
    public class ActivityCompat : Java.Lang.Object
    {
    }
}
