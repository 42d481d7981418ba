using System;
using System.IO;

namespace FFVI.Extensions
{
    static class StreamExtensions
    {
        /// <summary>
        /// Copies up to destLength bytes in bufferSize chunks. If src ends early the loop just
        /// stops, so dest can be shorter than destLength and the caller is not told.
        /// </summary>
        public static void CopyStreamTo(this Stream src, Stream dest, long destLength, int bufferSize = 40000)
        {
            long nBytesLeft = destLength;
            byte[] buffer = new byte[bufferSize];
            while (nBytesLeft > 0)
            {
                // read from source
                int count = (int)Math.Min(nBytesLeft, buffer.Length);
                int nBytesRead = src.Read(buffer, 0, count);
                if (nBytesRead == 0)
                {
                    // this is caused by the source stream ending before destLength bytes were read,
                    // which indicates corrupted data or we otherwise incorrectly calculated decompressed size...
                    nBytesLeft = 0;
                }
                else
                {
                    nBytesLeft -= nBytesRead;
                }


                // write to destination
                dest.Write(buffer, 0, nBytesRead);
            }
        }
    }
}
