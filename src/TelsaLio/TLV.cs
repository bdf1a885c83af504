/*
 * Reads and writes BER-TLV data objects held as hex strings. The constructor and ToString build
 * one object whose length field is one, two or three bytes. parseTLVData walks a hex string into a
 * flat list in which each constructed object is followed by the objects inside its value, and
 * getTagValue looks a tag up in such a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelsaLio
{
    /// <summary>
    /// BER-TLV data object: Tag, Length and Value as hex strings
    /// </summary>
    public class TLV
    {
        public string Tag { get; }
        public string Value { get; }
        /// <summary>
        /// Length in bytes, written by ToString as stored, even when it differs from the bytes in
        /// Value.
        /// </summary>
        private int Length;

        /// <param name="length">Length of the value in bytes, -1 to take it from the value</param>
        public TLV(string tag, string value, int length = -1)
        {
            Tag = tag;
            Value = value;
            // A negative length counts the value's hex digits two to a byte, so "0840" gives 2.
            Length = length < 0 ? value.Length / 2 : length;
        }

        public override string ToString()
        {
            // Short form below 0x80, 81 plus one byte up to 0xFF, and 82 plus two bytes above
            // that. A 128-byte value gives 8180 and a 256-byte value gives 820100.
            string len = Length < 0x80 ? Length.ToString("X2") : Length < 0x100 ? "81" + Length.ToString("X2") : "82" + Length.ToString("X4");
            return Tag + len + Value;
        }

        public static implicit operator string(TLV tlv)
        {
            return tlv.ToString();
        }

        /// <summary>
        /// Parse the TLVs of a hex string in order; a constructed TLV is followed by the TLVs of its value
        /// </summary>
        public static List<TLV> parseTLVData(string data)
        {
            List<TLV> list = new List<TLV>();
            int i = 0;
            while (i < data.Length)
            {
                int start = i;
                byte first = Convert.ToByte(data.Substring(i, 2), 16);
                i += 2;
                // When the low five bits are all set, more tag bytes follow, each except the last
                // with bit 0x80 set: 9F 1A gives 9F1A, and DF DF 7A gives DFDF7A.
                if ((first & 0x1F) == 0x1F)
                {
                    byte next;
                    do
                    {
                        next = Convert.ToByte(data.Substring(i, 2), 16);
                        i += 2;
                    } while ((next & 0x80) != 0);
                }
                string tag = data.Substring(start, i - start);

                int len = Convert.ToInt32(data.Substring(i, 2), 16);
                i += 2;
                // A first length byte above 0x80 holds in its low seven bits the count of length
                // bytes after it, so 81 81 reads one more byte, 129.
                if (len > 0x80)
                {
                    int size = (len & 0x7F) * 2;
                    len = Convert.ToInt32(data.Substring(i, size), 16);
                    i += size;
                }
                // Input that ends inside a tag, length or value makes Substring throw instead of
                // ending the loop.
                string value = data.Substring(i, len * 2);
                i += len * 2;

                list.Add(new TLV(tag, value));
                // Bit 0x20 of the first tag byte marks a constructed object, whose inner objects
                // are appended right after it, so FA is listed before the tags inside it.
                if ((first & 0x20) != 0)
                    list.AddRange(parseTLVData(value));
            }
            return list;
        }

        public static string getTagValue(List<TLV> list, string tag)
        {
            // Tags are compared without regard to case, and the first match in list order wins. A
            // missing tag gives an empty string, not null.
            TLV found = list.FirstOrDefault(x => string.Equals(x.Tag, tag, StringComparison.OrdinalIgnoreCase));
            return found == null ? "" : found.Value;
        }
    }
}
