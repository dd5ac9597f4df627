// Stand-in for Plugin.Media (Xam.Plugin.Media; not the real library): the camera gives the next picture the phone
// user queued with `photo PATH`, or nothing (the user cancelled) when none is queued.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public sealed class MediaImplementation
    {
        /// <summary>
        /// This is fixed to true here, whereas Plugin.Media reports whether the device actually has
        /// a usable camera.
        /// </summary>
        public bool IsCameraAvailable => true;
        public bool IsTakePhotoSupported => true;

        /// <summary>
        /// The options are ignored: the queued file is handed back as it is, not stored under
        /// Directory and Name or resized by PhotoSize.
        /// </summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            string path = null;
            lock (Phone.Hardware.Photos)
                if (Phone.Hardware.Photos.Count > 0) path = Phone.Hardware.Photos.Dequeue();
            if (path == null)
            {
                Phone.Hardware.Report("camera: cancelled");
                return Task.FromResult<MediaFile>(null);
            }
            Phone.Hardware.Report("camera: " + path);
            return Task.FromResult(new MediaFile(path, () => File.OpenRead(path)));
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Full, Small }
    public enum CameraDevice { Rear, Front }
    public enum MediaPickerModalPresentationStyle { FullScreen }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public bool SaveToAlbum { get; set; }
        public CameraDevice DefaultCamera { get; set; }
        public bool SaveMetaData { get; set; } = true;
        public int CompressionQuality { get; set; } = 100;
        public MediaPickerModalPresentationStyle ModalPresentationStyle { get; set; }
    }

    public sealed class MediaFile : IDisposable
    {
        readonly Func<Stream> streamGetter;
        bool disposed;

        public MediaFile(string path, Func<Stream> streamGetter)
        {
            Path = path;
            this.streamGetter = streamGetter;
        }

        public string Path { get; }

        /// <summary>A new stream over the picture.</summary>
        public Stream GetStream()
        {
            if (disposed) throw new ObjectDisposedException(nameof(MediaFile));
            return streamGetter();
        }

        public void Dispose() => disposed = true;
    }
}
