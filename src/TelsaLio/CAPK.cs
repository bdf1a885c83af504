/*
 * Loads a set of keys from XML, strips whitespace from their hex fields and turns each key into
 * TLV hex text (tags DFDF79 to DFDF7D), into key/value pairs for checking, or into one
 * concatenated block. The UpdateCAKey overloads push one key through two callbacks in a fixed
 * order: buildPackage is invoked, its GetResult is read, and Update then gets both the tag text
 * and that result. The UpdateCAKeys overloads loop over a whole set, using each key's array
 * position as the slot and PaymentBrandGroupID as the database number, and stop at the first
 * false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace TelsaLio
{
    /// <summary>
    /// Holds the nested key types and the static update helpers that feed keys to caller-supplied
    /// callbacks.
    /// </summary>
    public class CAPK
    {
        /// <summary>
        /// XML root for one key set: two attributes plus a PKeys element holding PKey items.
        /// </summary>
        public class CAPKeys
        {
            [XmlAttribute("PaymentBrandGroupID")]
            public string PaymentBrandGroupID;

            [XmlAttribute("PaymentBrandGroupDescription")]
            public string PaymentBrandGroupDescription;

            /// <summary>
            /// Starts as an empty array, so a freshly constructed set has no keys rather than a
            /// null array.
            /// </summary>
            [XmlArray("PKeys")]
            [XmlArrayItem("PKey", typeof(CAPKItem))]
            public CAPKItem[] PKey = new CAPKItem[0];

            /// <summary>
            /// Deserializes a set and then trims every key, so the hex lengths computed later count
            /// only hex digits and not the indentation or line breaks of the XML text.
            /// </summary>
            public static CAPKeys fromReader(StreamReader reader)
            {
                var serializer = new XmlSerializer(typeof(CAPKeys));

                var capKeys = (CAPKeys)serializer.Deserialize(reader);
                foreach (var key in capKeys.PKey)
                {
                    key.Trim();
                }

                return capKeys;
            }

            /// <summary>
            /// The reader is disposed when the using block ends, after deserialization has
            /// finished.
            /// </summary>
            public static CAPKeys fromFile(string file)
            {
                using (var reader = new System.IO.StreamReader(file))
                {
                    return fromReader(reader);
                }
            }

            /// <summary>
            /// Serializes this set to the named file through XmlSerializer, in the same shape
            /// fromReader reads.
            /// </summary>
            public void ToXMLFile(string fileName)
            {
                var serializer = new XmlSerializer(typeof(CAPKeys));
                using (var textWriter = new System.IO.StreamWriter(fileName))
                {
                    serializer.Serialize(textWriter, this);
                    textWriter.Close();
                }
            }

            /// <summary>
            /// Flattens all keys into one list, prefixing each pair's key with the 1-based key
            /// position and a dash, e.g. the second key's pairs start with "2-".
            /// </summary>
            public List<KeyValuePair<string, string>> ToTagList()
            {
                List<KeyValuePair<string, string>> keys = new List<KeyValuePair<string, string>>();
                for (int i = 0; i < PKey.Length; i++)
                {
                    var verify = PKey[i].ToTagVerifyList();
                    // ToList runs the Select inside this iteration, so the captured i is still the
                    // current index when the prefix is built.
                    keys = keys.Concat(verify.Select(x => new KeyValuePair<string, string>((i + 1).ToString() + "-" + x.Key, x.Value))).ToList();
                }
                return keys;
            }
        }

        /// <summary>
        /// One key with every field held as a string; instances order by their verify list text.
        /// </summary>
        public class CAPKItem:IComparable<CAPKItem>
        {
            public string RID = "";
            public string Name = "";
            public string Description = "";
            public string RIDKeyIndex = "";
            public string HashAlgorithmIndicator = "";
            public string PublicKeyAlgorithmIndicator = "";
            
            public string ModulusLength = "";
            public string ExponentLength = "";
            public string Exponent = "";
            public string CheckSum = "";
            public string Modulus = "";

            /// <summary>
            /// Removes every whitespace character (regex \s) from the hex fields; Name and
            /// Description are left as they are.
            /// </summary>
            internal void Trim()
            {
                var regex = new System.Text.RegularExpressions.Regex(@"\s");
                RID = regex.Replace(RID, "");
                RIDKeyIndex = regex.Replace(RIDKeyIndex, "");
                HashAlgorithmIndicator = regex.Replace(HashAlgorithmIndicator, "");
                PublicKeyAlgorithmIndicator = regex.Replace(PublicKeyAlgorithmIndicator, "");
                ModulusLength = regex.Replace(ModulusLength, "");
                ExponentLength = regex.Replace(ExponentLength, "");
                Exponent = regex.Replace(Exponent, "");
                CheckSum = regex.Replace(CheckSum, "");
                Modulus = regex.Replace(Modulus, "");
            }

            /// <summary>
            /// Builds a BER-style length in hex from a byte count: below 0x80 it is one byte, above
            /// that a 81/82/83/84 prefix tells how many length bytes follow.
            /// </summary>
            internal string MakeTagLength(int len)
            {
                // Covers 0 to 0x7F, e.g. 5 gives "05"; the checks below replace it for larger
                // values.
                var strLen = len.ToString("X2");

                // Traced: 128 gives "8180", 256 gives "820100", and 0xFFFF reaches the "83" branch
                // as "8300FFFF".
                if (len >= 0xFFFFFF) strLen = "84" + len.ToString("X8");
                else if (len >= 0xFFFF) strLen = "83" + len.ToString("X6");
                else if (len >= 0x100) strLen = "82" + len.ToString("X4");
                else if (len >= 0x80) strLen = "81" + len.ToString("X2");

                return strLen;
            }

            /// <summary>
            /// Concatenates five TLV items in a fixed order (RID, key index, modulus, exponent,
            /// checksum); the two algorithm indicators are not sent.
            /// </summary>
            internal string ToTagList()
            {
                // The value is hex text, so its byte length is half the character count, e.g.
                // "A000000003" is 10 characters, 5 bytes, length "05"; an odd count rounds down.
                var rid = new EMVTagXML.TagCfg() { Tag = "DFDF79", TagValue = RID.Replace(" ", "").Replace(System.Environment.NewLine, "").Replace("\t", "").Replace("\n", "").Replace("\r", "") };
                rid.TagLen = MakeTagLength(rid.TagValue.Length / 2);

                var keyIndex = new EMVTagXML.TagCfg() { Tag = "DFDF7A", TagValue = RIDKeyIndex.Replace(" ", "").Replace(System.Environment.NewLine, "").Replace("\t", "").Replace("\n", "").Replace("\r", "") };
                keyIndex.TagLen = MakeTagLength(keyIndex.TagValue.Length / 2);

                var modulus = new EMVTagXML.TagCfg() { Tag = "DFDF7B", TagValue = Modulus.Replace(" ", "").Replace(System.Environment.NewLine, "").Replace("\t", "").Replace("\n", "").Replace("\r", "") };
                modulus.TagLen = MakeTagLength(modulus.TagValue.Length / 2);

                var exponent = new EMVTagXML.TagCfg() { Tag = "DFDF7C", TagValue = Exponent.Replace(" ", "").Replace(System.Environment.NewLine, "").Replace("\t", "").Replace("\n", "").Replace("\r", "") };
                exponent.TagLen = MakeTagLength(exponent.TagValue.Length / 2);

                var checkSum = new EMVTagXML.TagCfg() { Tag = "DFDF7D", TagValue = CheckSum.Replace(" ", "").Replace(System.Environment.NewLine, "").Replace("\t", "").Replace("\n", "").Replace("\r", "") };
                checkSum.TagLen = MakeTagLength(checkSum.TagValue.Length / 2);

                return rid.ToString() + keyIndex.ToString() + modulus.ToString() + exponent.ToString() + checkSum.ToString();
                
            }

            /// <summary>
            /// Rebuilds a key from TLV text holding the same five tags that ToTagList writes.
            /// </summary>
            internal static CAPKItem FromTagList(string TagList)
            {
                var tagList = TLV.parseTLVData(TagList);

                CAPKItem key = new CAPKItem();
                key.RID = TLV.getTagValue(tagList, "DFDF79");
                key.RIDKeyIndex = TLV.getTagValue(tagList, "DFDF7A");
                // These indicators are not carried in the tag list, so both are set to "01".
                key.HashAlgorithmIndicator = "01";
                key.PublicKeyAlgorithmIndicator = "01";

                key.Modulus = TLV.getTagValue(tagList, "DFDF7B");
                // Stores the byte count as decimal text, e.g. 256 hex characters of modulus give
                // "128".
                key.ModulusLength = (key.Modulus.Length / 2).ToString();

                key.Exponent = TLV.getTagValue(tagList, "DFDF7C");
                key.CheckSum = TLV.getTagValue(tagList, "DFDF7D");
                key.ExponentLength = (key.Exponent.Length / 2).ToString();

                return key;
            }

            /// <summary>
            /// Same five tags as ToTagList, with values upper-cased but not stripped of whitespace,
            /// so it relies on Trim having run (as fromReader does) for correct lengths.
            /// </summary>
            public List<KeyValuePair<string, string>> ToTagVerifyList()
            {
                var rid = new EMVTagXML.TagCfg() { Tag = "DFDF79", TagLen = MakeTagLength(RID.Length / 2), TagValue = RID.ToUpper() };
                var keyIndex = new EMVTagXML.TagCfg() { Tag = "DFDF7A", TagLen = MakeTagLength(RIDKeyIndex.Length / 2), TagValue = RIDKeyIndex.ToUpper() };
                var modulus = new EMVTagXML.TagCfg() { Tag = "DFDF7B", TagLen = MakeTagLength(Modulus.Length / 2), TagValue = Modulus.ToUpper() };
                var exponent = new EMVTagXML.TagCfg() { Tag = "DFDF7C", TagLen = MakeTagLength(Exponent.Length / 2), TagValue = Exponent.ToUpper() };
                var checkSum = new EMVTagXML.TagCfg() { Tag = "DFDF7D", TagLen = MakeTagLength(CheckSum.Length / 2), TagValue = CheckSum.ToUpper() };

                var list = new List<KeyValuePair<string, string>>();
                list.Add(rid.ToKeyValuePair());
                list.Add(keyIndex.ToKeyValuePair());
                list.Add(modulus.ToKeyValuePair());
                list.Add(exponent.ToKeyValuePair());
                list.Add(checkSum.ToKeyValuePair());
                return list;
            }

            /// <summary>
            /// Joins the fields into one hex string: RID, then index, indicators and lengths each
            /// left-padded with zeros to at least two characters, then exponent, checksum and
            /// modulus.
            /// </summary>
            internal string ToDynaProBigBlockData()
            {
                return RID +
                RIDKeyIndex.PadLeft(2, '0') +
                HashAlgorithmIndicator.PadLeft(2, '0') +
                PublicKeyAlgorithmIndicator.PadLeft(2, '0') +
                ModulusLength.PadLeft(2, '0') +
                ExponentLength.PadLeft(2, '0') +
                (Exponent.TrimStart(new char[] { '0' }) == "3" ? Exponent.PadLeft(2, '0') : Exponent.PadLeft(6, '0')) +
                CheckSum +
                Modulus;
            }

            /// <summary>
            /// Orders keys by a culture-aware string comparison of their joined verify pairs, so
            /// RID decides first; other must not be null.
            /// </summary>
            public int CompareTo(CAPKItem other)
            {
                var me = string.Join("", ToTagVerifyList());
                var o = string.Join("", other.ToTagVerifyList());
                return string.Compare(me, o);
            }


        }


        /// <summary>
        /// Builds the TLV text for one key and returns false at once if it is blank.
        /// </summary>
        internal static bool UpdateCAKey(CAPK.CAPKItem tag, int slot, int database, CallbackOperation<int, int, string, string> buildPackage, CallbackOperation<int, int, string, string, bool> Update)
        {
            var strTagList = tag.ToTagList();
            if (!string.IsNullOrWhiteSpace(strTagList))
            {
                // GetResult is read right after Invoke, and Update runs only when buildPackage
                // returned true; the result of Update is returned.
                bool bContinue = buildPackage.Invoke(slot, database, strTagList);
                string tagcontent = buildPackage.GetResult();
                if (bContinue)
                {
                    bContinue = Update.Invoke(slot, database, strTagList, tagcontent);
                    return bContinue;
                }
            }
            return false;
        }


        /// <summary>
        /// Same flow as above for tag text that is already built.
        /// </summary>
        internal static bool UpdateCAKey(string tag, int slot, int database, CallbackOperation<int, int, string, string> buildPackage, CallbackOperation<int, int, string, string, bool> Update)
        {
            var strTagList = tag;
            if (!string.IsNullOrWhiteSpace(strTagList))
            {
                bool bContinue = buildPackage.Invoke(slot, database, strTagList);
                string tagcontent = buildPackage.GetResult();
                if (bContinue)
                {
                    bContinue = Update.Invoke(slot, database, strTagList, tagcontent);
                    return bContinue;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the package synchronously and awaits only the Update callback.
        /// </summary>
        internal async static System.Threading.Tasks.Task<bool> UpdateCAKey(string tag, int slot, int database, CallbackOperation<int, int, string, string> buildPackage, AsyncCallbackOperation<int, int, string, string, bool> Update)
        {
            var strTagList = tag;
            if (!string.IsNullOrWhiteSpace(strTagList))
            {
                bool bContinue = buildPackage.Invoke(slot, database, strTagList);
                string tagcontent = buildPackage.GetResult();
                if (bContinue)
                {
                    bContinue = await Update.Invoke(slot, database, strTagList, tagcontent);
                    return bContinue;
                }
            }
            return false;
        }

        /// <summary>
        /// Awaits both callbacks; GetResult is read only after buildPackage has completed.
        /// </summary>
        internal async static System.Threading.Tasks.Task<bool> UpdateCAKey(string tag, int slot, int database, AsyncCallbackOperation<int, int, string, string> buildPackage, AsyncCallbackOperation<int, int, string, string, bool> Update)
        {
            var strTagList = tag;
            if (!string.IsNullOrWhiteSpace(strTagList))
            {
                bool bContinue = await buildPackage.Invoke(slot, database, strTagList);
                string tagcontent = buildPackage.GetResult();
                if (bContinue)
                {
                    bContinue = await Update.Invoke(slot, database, strTagList, tagcontent);
                    return bContinue;
                }
            }
            return false;
        }


        /// <summary>
        /// Passes the key object itself to both callbacks; a null key returns false without calling
        /// either.
        /// </summary>
        internal async static System.Threading.Tasks.Task<bool> UpdateCAKey(CAPK.CAPKItem tag, int slot, int database, AsyncCallbackOperation<int, int, CAPK.CAPKItem, string> buildPackage, AsyncCallbackOperation<int, int, CAPK.CAPKItem, string, bool> Update)
        {
            var strTagList = tag;
            if (strTagList != null)
            {
                bool bContinue = await buildPackage.Invoke(slot, database, strTagList);
                string tagcontent = buildPackage.GetResult();
                if (bContinue)
                {
                    bContinue = await Update.Invoke(slot, database, strTagList, tagcontent);
                    return bContinue;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends every key of a set in array order and returns false at the first key whose build
        /// or update fails.
        /// </summary>
        internal static bool UpdateCAKeys(CAPK.CAPKeys config, CallbackOperation<int, int, string, string> buildPackage, CallbackOperation<int, int, string, string, bool> Update)
        {
            if (config != null)
            {
                // Stays 0 when PaymentBrandGroupID is blank or not a whole number, e.g. "2" gives
                // 2 but "A1" gives 0, because the parse exception is swallowed.
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try
                    {
                        database = int.Parse(config.PaymentBrandGroupID);
                    }
                    catch { }
                }

                if (config.PKey != null)
                {
                    // The slot is the key's array index, so a key whose tag list is blank is
                    // skipped but its slot number is still used up.
                    for (int i = 0; i < config.PKey.Count(); i++)
                    {
                        var key = config.PKey[i];

                        var strTagList = key.ToTagList();
                        if (!string.IsNullOrWhiteSpace(strTagList))
                        {
                            bool bContinue = UpdateCAKey(strTagList, i, database, buildPackage, Update);
                            if (!bContinue) return false;
                        }
                    }
                }
            }
            // A null set or a null PKey array sends nothing and still counts as success.
            return true;
        }

        /// <summary>
        /// Same loop as the synchronous version, awaiting the async update overload for each key.
        /// </summary>
        internal async static System.Threading.Tasks.Task<bool> UpdateCAKeys(CAPK.CAPKeys config, CallbackOperation<int, int, string, string> buildPackage, AsyncCallbackOperation<int, int, string, string, bool> Update)
        {
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try
                    {
                        database = int.Parse(config.PaymentBrandGroupID);
                    }
                    catch { }
                }

                if (config.PKey != null)
                {
                    for (int slot = 0; slot < config.PKey.Count(); slot++)
                    {
                        var key = config.PKey[slot];

                        string SlotTag = key.ToTagList();
                        if (!string.IsNullOrWhiteSpace(SlotTag))
                        {
                            bool bContinue = await UpdateCAKey(SlotTag, slot, database, buildPackage, Update);
                            if (!bContinue) return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same loop with both callbacks awaited for each key.
        /// </summary>
        internal async static System.Threading.Tasks.Task<bool> UpdateCAKeys(CAPK.CAPKeys config, AsyncCallbackOperation<int, int, string, string> buildPackage, AsyncCallbackOperation<int, int, string, string, bool> Update)
        {
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try
                    {
                        database = int.Parse(config.PaymentBrandGroupID);
                    }
                    catch { }
                }

                if (config.PKey != null)
                {
                    for (int slot = 0; slot < config.PKey.Count(); slot++)
                    {
                        var key = config.PKey[slot];

                        string SlotTag = key.ToTagList();
                        if (!string.IsNullOrWhiteSpace(SlotTag))
                        {
                            bool bContinue = await UpdateCAKey(SlotTag, slot, database, buildPackage, Update);
                            if (!bContinue) return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Hands each key object straight to the callbacks with no blank-text check.
        /// </summary>
        internal async static System.Threading.Tasks.Task<bool> UpdateCAKeys(CAPK.CAPKeys config, AsyncCallbackOperation<int, int, CAPK.CAPKItem, string> buildPackage, AsyncCallbackOperation<int, int, CAPK.CAPKItem, string, bool> Update)
        {
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try
                    {
                        database = int.Parse(config.PaymentBrandGroupID);
                    }
                    catch { }
                }

                if (config.PKey != null)
                {
                    for (int slot = 0; slot < config.PKey.Count(); slot++)
                    {
                        // A null entry in PKey makes UpdateCAKey return false, which ends the loop
                        // with false.
                        bool bContinue = await UpdateCAKey(config.PKey[slot], slot, database, buildPackage, Update);
                        if (!bContinue) return false;
                    }
                }
            }
            return true;
        }
    }
}
