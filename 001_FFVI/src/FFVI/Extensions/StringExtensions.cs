/*
 * String helpers: null defaulting, tail and in-place overwrite slicing, and a name hash that
 * ApplyPatchToObb matches against hex entry names.
 */
using System;
using FFVI.Obb;

namespace FFVI.Extensions
{
    static class StringExtensions
    {
        public static string NullToEmpty(this string str)
        {
            string r = string.Empty;
            if (str != null)
                r = str;
            return r;
        }

        public static string Last(this string str, int length)
        {
            return str.Substring(str.Length - length);
        }

        /// <summary>
        /// This overwrites rather than inserts: "abcdef".ReplaceFrom(1, "XY") inserts to get
        /// "aXYbcdef", then removes two chars at 3, giving "aXYdef".
        /// </summary>
        public static string ReplaceFrom(this string str, int index, string replacement)
        {
            return str.Insert(index, replacement).Remove(index + replacement.Length, replacement.Length);
        }

        /// <summary>
        /// Each char is shifted left by the running char sum's low five bits and added, wrapping on
        /// overflow; "A" gives sum 65, shift 1, hash 130. Null or empty gives 0.
        /// </summary>
        public static UInt32 GetHash(this string str)
        {
            if (String.IsNullOrEmpty(str))
                return 0;

            int hash = 0;
            int sum = 0;
            int i = 0;
            while (i < str.Length)
            {
                var val = str[i];
                i += 1;
                sum += val;

                int rotate = sum & 0b00_0000_0000_0000_0000_0000_0001_1111; // 31
                int shift = 32 - rotate;

                int left1 = val >> shift;
                int left1_withMask = left1 & 0b00_0000_0000_0000_0000_0000_0000_1111_1111;

                int left2 = val << rotate;
                int lr = left1_withMask | left2;

                hash = hash + lr;
            }

            return (UInt32)hash;
        }
    }
}
