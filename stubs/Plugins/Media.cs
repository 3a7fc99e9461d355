// Stand-in for Plugin.Media: the picked or "taken" photo is a file that whoever drives the phone names.
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using Xamarin.Forms;

namespace Plugin.Media.Abstractions
{
    public class StoreCameraMediaOptions
    {
    }

    public class MediaFile
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public interface IMedia
    {
        Task<bool> Initialize();
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        bool IsPickPhotoSupported { get; }
        Task<MediaFile> PickPhotoAsync();
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        static readonly IMedia current = new MediaImplementation();

        public static IMedia Current => current;
    }

    public class MediaImplementation : IMedia
    {
        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Fixed true, where the plugin reports whether the device has a camera.
        /// </summary>
        public bool IsCameraAvailable => true;

        public bool IsTakePhotoSupported => true;

        public bool IsPickPhotoSupported => true;

        public Task<MediaFile> PickPhotoAsync()
        {
            return AskForPhoto("Pick a photo");
        }

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            // The options are ignored; the plugin uses them to name and store the photo.
            return AskForPhoto("Take a photo");
        }

        // The driver answers with the photo's file path; as on a phone, cancelling gives no file.
        static async Task<MediaFile> AskForPhoto(string title)
        {
            var path = await Host.Show(new HostDialog { Kind = "photo", Title = title, TakesText = true, Choices = { "Cancel" }, Cancel = "Cancel" });
            if (path == null || path == "Cancel" || !File.Exists(path))
                return null;
            return new MediaFile(path);
        }
    }
}
