using System;
using System.Linq;
using System.IO;

namespace FFVI_Explore.Extensions
{
	/// <summary>
	/// Class containing extension methods for the Stream interface.
	/// </summary>
	public static class StreamExtensions
	{
		/// <summary>
		/// Copies a given length of bytes from the current stream to the destination stream.
		/// </summary>
		/// <param name="src">The source stream from where the copied bytes will be read.</param>
		/// <param name="dest">The destination stream where the copied bytes will be written.</param>
		/// <param name="destLength">Number of bytes to copy.</param>
		/// <param name="bufferSize">Size of the chunks it copies in.</param>
		public static void CopyStreamTo(this Stream src, Stream dest, long destLength, int bufferSize = 40000)
		{
			long totalCount = destLength;
			byte[] buffer = new byte[bufferSize];
			while (totalCount > 0)
			{
				int amountToCopy = (int)Math.Min(totalCount, buffer.Length);
				int amountRead = src.Read(buffer, 0, amountToCopy);
				// A zero read means the source ended early, so the loop stops with fewer bytes
				// copied than asked. At the default size, 100000 bytes copy as 40000, 40000 and
				// 20000.
				if (amountRead == 0)
					totalCount = 0;
				else
					totalCount -= amountRead;

				dest.Write(buffer, 0, amountRead);
			}
		}
	}
}
