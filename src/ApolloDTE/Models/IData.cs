/*
 * Exposes device data as type and value strings, with optional TLV parsing through a decryptor
 * object.
 */
using TelsaLio;
using System;
using System.Collections.Generic;

namespace ApolloDTE.Models
{
    public interface IData
    {
        string Type { get; }
        string Value { get; }
        bool IsTLV { get; }
        List<TLV> GetTLVs(object IDecryptor = null);
    }
}
