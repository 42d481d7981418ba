using FFVI;

namespace FFVI_Explore.Extensions
{
	/// <summary>
	/// Class containing Extension methods for strings.
	/// </summary>
	internal static class StringExtensions
	{
		/// <summary>
		/// Helper method to include string.Empty as a null check.
		/// </summary>
		/// <param name="str">The string to act on.</param>
		/// <returns>A non-null string, either the original or string.Empty.</returns>
		public static string NullToEmpty(this string str)
		{
			string result = string.Empty;
			if (str != null) result = str;
			return result;
		}

		/// <summary>
		/// Helper method that returns a specified ending section of the string.<br />
		/// For instance, for a string 'AABBCC' and a length of 4, this method would return 'BBCC'.
		/// </summary>
		/// <param name="str">The string to act on.</param>
		/// <param name="length">The length to take from the end.</param>
		/// <returns>The portion of the string which is the last 'length' characters.</returns>
		public static string Last(this string str, int length)
		{
			// Throws ArgumentOutOfRangeException when length exceeds the string's length or is
			// negative.
			return str.Substring(str.Length - length);
		}

		/// <summary>
		/// Helper method that replaces a specified portion of the string with the given string,
		/// without changing the size of the string.
		/// </summary>
		/// <param name="str">The string to act on.</param>
		/// <param name="index">The index to start the replacement at.</param>
		/// <param name="replacement">The string to replace part of this string with.</param>
		/// <returns>The replaced string.</returns>
		public static string ReplaceFrom(this string str, int index, string replacement)
		{
			// The length stays the same only while index plus replacement length fits in the
			// string. For example, "AABBCC", 2, "XY" becomes "AAXYBBCC" and then "AAXYCC".
			return str.Insert(index, replacement).Remove(index + replacement.Length, replacement.Length);
		}

		/// <summary>
		/// Method to get the commonly used hash from a string.
		/// </summary>
		/// <param name="str">The string to act on.</param>
		/// <returns>The hash of the string.</returns>
		public static uint GetHash(this string str)
		{
			// Null and empty strings both hash to 0.
			if (string.IsNullOrEmpty(str)) return 0;

			int hash = 0;
			int acc = 0;
			for (int i = 0; i < str.Length; i++)
			{
				char c = str[i];
				acc += c;

				// The rotation amount comes from the running character sum. For "A" (65), the
				// shift is 1 and the right shift is 31, so this adds 130.
				int shift = acc & 0x1F;
				int right = 32 - shift;

				// When the shift is 0, right is 32. C# masks int shift counts to five bits, so
				// this becomes c >> 0 and adds the low byte of c.
				int fromRight = (c >> right) & 0xFF;
				int fromLeft = (c << shift);

				int rotated = fromRight | fromLeft;

				hash += rotated;
			}

			return (uint)hash;
		}
	}
}
