/*
 * Copies the newest image from an ImageReader into a byte array, taking the whole first plane, and
 * raises Photo with it. Any failure, including no image being ready, is swallowed without raising
 * Photo, and any acquired image is closed.
 */
using System;
using Android.Media;
using Android.Runtime;

namespace Flow.Forms.Droid
{
    public class ImageAvailableListener : Java.Lang.Object, ImageReader.IOnImageAvailableListener
    {
        public event EventHandler<byte[]> Photo;

        public void OnImageAvailable(ImageReader reader)
        {
            Image image = null;
            try
            {
                image = reader.AcquireLatestImage();
                var buffer = image.GetPlanes()[0].Buffer;
                byte[] bytes = new byte[buffer.Capacity()];
                buffer.Get(bytes);
                Photo?.Invoke(this, bytes);
            }
            catch (Exception)
            {
            }
            finally
            {
                image?.Close();
            }
        }
    }
}
