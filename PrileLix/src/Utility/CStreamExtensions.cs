/*
 * Extension that copies a stream's whole content into a byte array.
 */
using System.IO;

namespace PrileLix.Utility
{
    public static class CStreamExtensions
    {
        /// <summary>
        /// Returns all bytes of the stream, from its beginning.
        /// </summary>
        public static byte[] ToByteArray(this Stream InputStream)
        {
            // A stream that cannot seek is read from its current position, so bytes already
            // consumed are not included.
            if (InputStream.CanSeek)
            {
                InputStream.Seek(0, SeekOrigin.Begin);
            }

            using (MemoryStream OutputStream = new MemoryStream())
            {
                InputStream.CopyTo(OutputStream);
                return OutputStream.ToArray();
            }
        }
    }
}
