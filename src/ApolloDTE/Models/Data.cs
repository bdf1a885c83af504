/*
 * Wraps a raw string value with a type label so callers can treat hex, TLV and text payloads alike
 * through IData. TLVData differs from HexData only by its default label and by reporting IsTLV as
 * true. Every class here parses Value with TLV.parseTLVData and ignores the decryptor argument.
 */
using System.Collections.Generic;
using TelsaLio;

namespace ApolloDTE.Models
{
    /// <summary>
    /// Hex data with its type
    /// </summary>
    public class HexData : IData
    {
        public HexData(string Value, string Type = "HEX")
        {
            this.Value = Value;
            this.Type = Type;
        }

        public string Type { get; }
        public string Value { get; }
        /// <summary>
        /// Virtual so that TLVData can report true; StringData's IsTLV is not virtual and stays
        /// false.
        /// </summary>
        public virtual bool IsTLV { get { return false; } }

        public List<TLV> GetTLVs(object IDecryptor = null)
        {
            return TLV.parseTLVData(Value);
        }
    }

    /// <summary>
    /// Hex data that is a list of TLVs
    /// </summary>
    public class TLVData : HexData
    {
        public TLVData(string Value, string Type = "TLV") : base(Value, Type)
        {
        }

        public override bool IsTLV { get { return true; } }
    }

    /// <summary>
    /// Text data with its type
    /// </summary>
    public class StringData : IData
    {
        public StringData(string Value, string Type = "String")
        {
            this.Value = Value;
            this.Type = Type;
        }

        public string Type { get; }
        public string Value { get; }
        public bool IsTLV { get { return false; } }

        public List<TLV> GetTLVs(object IDecryptor = null)
        {
            return TLV.parseTLVData(Value);
        }
    }
}
