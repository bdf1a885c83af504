/*
 * Converts between hex strings, bytes and ASCII, reads little-endian numbers from the front of a
 * hex string, splits one list by whether its items occur in another, and writes prefixed debug
 * lines. The endian readers go through HexStringSwapOrder, which itself uses the two conversion
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TelsaLio
{
    /// <summary>
    /// Hex string helpers
    /// </summary>
    public static class utils
    {
        public static string HexToASCIIString(string hex)
        {
            return Encoding.ASCII.GetString(HexStringToByteArray(hex));
        }

        public static byte[] HexStringToByteArray(string hex)
        {
            // Throws FormatException on an odd number of digits or a non-hex character;
            // ToHexString below writes uppercase digits.
            return Convert.FromHexString(hex);
        }

        public static string ByteArrayToHexString(byte[] data)
        {
            return Convert.ToHexString(data);
        }

        /// <summary>
        /// Reverse the byte order of a hex string
        /// </summary>
        public static string HexStringSwapOrder(string hex)
        {
            // Reverses whole bytes, not digits, so "0100" becomes "0001".
            return ByteArrayToHexString(HexStringToByteArray(hex).Reverse().ToArray());
        }

        public static UInt16 GetLittleEndianU16(string hex)
        {
            // Only the first two bytes count: "0100FFFF" gives 0x0001 = 1, and fewer than four
            // digits make Substring throw.
            return Convert.ToUInt16(HexStringSwapOrder(hex.Substring(0, 4)), 16);
        }

        public static UInt32 GetLittleEndianU32(string hex)
        {
            // Reads the first four bytes: "00010000" becomes "00000100", which is 256.
            return Convert.ToUInt32(HexStringSwapOrder(hex.Substring(0, 8)), 16);
        }

        /// <summary>
        /// Split target into the items that have an equal item in source (matched) and the others (unmatched)
        /// </summary>
        /// <returns>true when no target item is unmatched</returns>
        public static bool CompareList<T>(IEnumerable<T> source, IEnumerable<T> target, out IEnumerable<T> matched, out IEnumerable<T> unmatched, Comparison<T> compare = null)
        {
            // Without a comparison, a type that doesn't implement IComparable makes the default
            // comparer throw as soon as two items are compared.
            if (compare == null) compare = Comparer<T>.Default.Compare;
            // Source is read into a list once, because every target item scans all of it.
            List<T> sourceList = source.ToList();
            // Target items are tested in target order, and duplicates are kept. A group with no
            // items comes back empty from the lookup, so both lists exist even when all or none
            // match, and an empty target returns true.
            ILookup<bool, T> found = target.ToLookup(t => sourceList.Any(s => compare(s, t) == 0));
            matched = found[true].ToList();
            unmatched = found[false].ToList();
            return !unmatched.Any();
        }
    }

    /// <summary>
    /// Debug output
    /// </summary>
    public static class Debug
    {
        public static void Trace(string message)
        {
            // Fully qualified because this class's own name hides System.Diagnostics.Debug here.
            // Those WriteLine calls are compiled only into builds that define DEBUG.
            System.Diagnostics.Debug.WriteLine("Trace: " + message);
        }

        public static void Function(string message)
        {
            System.Diagnostics.Debug.WriteLine("Function: " + message);
        }

        public static void Error(string message)
        {
            System.Diagnostics.Debug.WriteLine("Error: " + message);
        }
    }
}
