/*
 * Reads, writes, resets and compares EMV tag configuration on a V5Device. Tags are grouped by
 * database, slot and tag kind (reader, application or dynamic reader limit). Each operation builds
 * a hex command string, sends it with Device.SendExtendedCommand, then checks
 * Device.GetResultCode, which reports on the command just sent. Writes wrap the tags in an FA TLV,
 * prefix the device serial from GetDSN and append a CBC-MAC computed with the HSM object; a
 * separate commit command then stores the database. CompareTagsWithDevice reads reader tags first
 * to learn the slot counts, then reads every application and DRL slot and checks the result
 * against a target configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static TelsaLio.EMVTagXML;
using TelsaLio;
using static TelsaLio.utils;

namespace ApolloDTE.Models.V5
{
    class V5EMVTags : IEMVTagsAccess, IDisposable
    {
        /// <summary>
        /// Shared by every method; each method reads the device's result code right after awaiting
        /// its own command.
        /// </summary>
        private V5Device Device;
        public V5EMVTags(V5Device Device)
        {
            this.Device = Device;
        }

        #region IDisposable Support
        /// <summary>
        /// Holds no resources of its own, and the Device passed in is not disposed here.
        /// </summary>
        public void Dispose()
        {
            
        }
        #endregion

        #region Databases

        /// <summary>
        /// Get the number of Application Slots on device.
        /// </summary>
        public async Task<HashSet<int>> GetApplicationSlots(object HSM, int database)
        {
            TagCfg[] tags = {
                new TagCfg {Tag="DFDF21" }
            };
            TagCfg[] retrieved = await ReadReaderTag(HSM, database, 1, tags);
            // Falls back to 16 slots when the device returns no tags or the first returned tag is
            // not DFDF21.
            int AppSlots = 16;
            if (retrieved.Count() > 0 && retrieved[0].Tag == "DFDF21")
            {
                // The tag value is hex, so "0A" gives 10 slots and the result {1..10}; an empty or
                // non-hex value makes Parse throw.
                AppSlots = Int32.Parse(retrieved[0].TagValue, System.Globalization.NumberStyles.HexNumber);
            }

            HashSet<int> Result = new HashSet<int>();
            // Slot numbers are 1-based, matching the slot loops in CompareTagsWithDevice.
            for (int i = 0; i < AppSlots; i++) Result.Add(i + 1);
            return Result;
        }

        /// <summary>
        /// Get the number of Dynamic Readers Slots on device.
        /// </summary>
        public async Task<HashSet<int>> GetDRLSlots(object HSM, int database)
        {
            TagCfg[] tags = {
                new TagCfg {Tag="DFDF2A" }
            };
            TagCfg[] retrieved = await ReadReaderTag(HSM, database, 1, tags);
            // Falls back to 16 DRL slots when DFDF2A is not the first returned tag.
            int DRLSlots = 16;
            if (retrieved.Count() > 0 && retrieved[0].Tag == "DFDF2A")
            {
                // Parsed as hex in the same way as DFDF21, e.g. "04" gives the slots {1,2,3,4}.
                DRLSlots = Int32.Parse(retrieved[0].TagValue, System.Globalization.NumberStyles.HexNumber);
            }

            HashSet<int> Result = new HashSet<int>();
            for (int i = 0; i < DRLSlots; i++) Result.Add(i + 1);
            return Result;
        }

        /// <summary>
        /// Get the number of Reader Slots on the device.
        /// </summary>
        public Task<HashSet<int>> GetReaderSlots(object HSM, int database)
        {
            // Reader tags always use a single slot 1; no device query is made, which matches
            // UpdateTags forcing reader writes to slot 1.
            return Task.Run(() =>
            {
                HashSet<int> result = new HashSet<int>();
                result.Add(1);
                return result;
            });
        }

        /// <summary>
        /// Load EMV Tags to device.
        /// </summary>
        public async Task<bool> LoadTagsToDevice(object HSM, TAGconfig Tags)
        {
            // Produces the MAC token for one group: the tags are serialised into an FA block and
            // the MAC is computed over the device serial followed by that block.
            AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string> PrepareTags = new AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string>(
                async (TagTypeValue tagType, int slot, int database, TagCfg[] tags) =>
                {
                    string tagsData = string.Join("", tags.Select(x=>x.ToString()));
                    // FA82 opens a BER-TLV with a two-byte length in bytes, since every byte is
                    // two hex characters; 300 hex characters of tag data give "FA820096" followed
                    // by the data.
                    string FA = "FA82" + (tagsData.Length / 2).ToString("X4") + tagsData;
                    return await Device.CBCMAC((await Device.GetDSN()) + FA, HSM);
                });

            // Rebuilds the same serial-plus-FA layout and appends the token as the trailing MAC
            // field, then routes it to the writer for the tag kind.
            AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string, bool> UpdateTags = new AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string, bool>(
                async (TagTypeValue tagType, int slot, int database, TagCfg[] tags, string token) =>
                {
                    // Reader tags are always written to slot 1, whatever slot the group carries.
                    if (tagType == TagTypeValue.Reader) slot = 1;
                    string tagsData = string.Join("", tags.Select(x => x.ToString()));
                    string FA = "FA82" + (tagsData.Length / 2).ToString("X4") + tagsData;
                    string DSN = await Device.GetDSN();
                    if (tagType == TagTypeValue.Application)
                        await WriteApplicationTagData(database, slot, DSN + FA + token);
                    else if (tagType == TagTypeValue.Reader)
                        await WriteReaderTagData(database, slot, DSN + FA + token);
                    else if (tagType == TagTypeValue.DynamicReaderLimits)
                        await WriteDRLTagData(database, slot, DSN + FA + token);
                    else throw new InvalidOperationException(String.Format("Tag type ({0}) is not supported!", tagType));
                    // Reports only this write's result code; no commit happens per group.
                    return Device.GetResultCode() == 0;
                });
            bool success = await EMVTagXML.UpdateConfigByGroup(Tags, PrepareTags, UpdateTags);
            if (success)
            {
                // PaymentBrandGroupID is parsed as a decimal number and throws if it is not
                // numeric. The database is committed once, and only when UpdateConfigByGroup
                // returned true.
                Int32 db = Int32.Parse(Tags.PaymentBrandGroupID);
                success = await CommitConfigurationToDatabase(db);
            }
            return success;
        }

        /// <summary>
        /// Turns a read response into tags keyed by their 0-based position. The first 12 hex
        /// characters (6 bytes) of the response are skipped as a header and the rest is parsed as
        /// TLV.
        /// </summary>
        protected List<KeyValuePair<int,TagCfg>> GetListFromResult(string result)
        {
            List<KeyValuePair<int, TagCfg>> list = new List<KeyValuePair<int, TagCfg>>();

            // A response of 12 characters or fewer carries no tag data and throws with the raw
            // response text.
            if (result.Length > 12)
            {
                var tlvlist = TLV.parseTLVData(result.Substring(12));
                // Entries tagged FA are dropped, so the keys count only the remaining tags.
                var ftlist = tlvlist.Where(x => x.Tag != "FA").ToArray();
                for (int i = 0; i < ftlist.Length; i++)
                    list.Add(new KeyValuePair<int, TagCfg>(i, new TagCfg() { Tag = ftlist[i].Tag, TagLen = (ftlist[i].Value.Length / 2).ToString(), TagValue = ftlist[i].Value }));
                return list;
            }
            else
                throw new Exception("Failed with data " + result);
        }

        /// <summary>
        /// Call the method to read all application tags from device.
        /// </summary>
        public async Task<IEnumerable<KeyValuePair<int,TagCfg>>> ReadAllApplicationTags(object HSM, int database, int slot)
        {
            // Reads every application tag in a slot: command 0308, a fixed length of 3 bytes, then
            // slot, 0F and database. For example, slot 2 and database 1 give "03080003020F01".
            string Data = "03080003" + slot.ToString("X2") + "0F" + database.ToString("X2");
            var result = await Device.SendExtendedCommand(Data);
            if (Device.GetResultCode() == 0)
            {
                return GetListFromResult(result);
            }
            else
                throw new Exception("Failed with result code " + Device.GetResultCode());
        }

        /// <summary>
        /// Call the method to read all DRL tags from device.
        /// </summary>
        public async Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllDRLTags(object HSM, int database, int slot)
        {
            // Same read-all form as the application read, using command 0313 for DRL tags.
            string Data = "03130003" + slot.ToString("X2") + "0F" + database.ToString("X2");
            var result = await Device.SendExtendedCommand(Data);
            if (Device.GetResultCode() == 0)
            {
                return GetListFromResult(result);
            }
            else
                throw new Exception("Failed with result code " + Device.GetResultCode());
        }

        /// <summary>
        /// Call the method to read all reader tags from device.
        /// </summary>
        public async Task<IEnumerable<KeyValuePair<int,TagCfg>>> ReadAllReaderTags(object HSM, int database, int slot)
        {
            // Same read-all form, using command 0306 for reader tags.
            string Data = "03060003" + slot.ToString("X2") + "0F" + database.ToString("X2");
            var result = await Device.SendExtendedCommand(Data);
            if (Device.GetResultCode() == 0)
            {
                return GetListFromResult(result);
            }
            else
                throw new Exception("Failed with result code " + Device.GetResultCode());
        }

        /// <summary>
        /// Call the method to read the given application tags from device.
        /// </summary>
        public async Task<TagCfg[]> ReadApplicationTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            // The application read sends only the tag names inside the FA block, while the DRL and
            // reader reads send Tag, TagLen and TagValue together.
            string tagList = String.Join("", Tag.Select(x => x.Tag));
            TLV FA = new TLV("FA", tagList);
            string Content = FA.ToString();
            // The length counts the content bytes plus 3 for the slot, 00 and database bytes, so a
            // 5-byte FA block gives "0008".
            string dataLength = (Content.Length / 2 + 3).ToString("X4");
            string Command = "0308" + dataLength + slot.ToString("X2") + "00" + database.ToString("X2") + Content;
            var result = await Device.SendExtendedCommand(Command);
            if (Device.GetResultCode() == 0)
            {
                var list = GetListFromResult(result);
                // Tags are returned in the order of the response and the position keys are
                // discarded.
                return list.Select(x => x.Value).ToArray();
            }
            else
                throw new Exception("Failed with result code " + Device.GetResultCode());
        }

        /// <summary>
        /// Call the method to read the given DRL tags from device.
        /// </summary>
        public async Task<TagCfg[]> ReadDRLTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            // Builds the FA block from tag, length and value strings concatenated as they are
            // stored.
            string tagList = String.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));
            TLV FA = new TLV("FA", tagList);
            string Content = FA.ToString();
            string dataLength = (Content.Length / 2 + 3).ToString("X4");
            string Command = "0313" + dataLength + slot.ToString("X2") + "00" + database.ToString("X2") + Content;
            var result = await Device.SendExtendedCommand(Command);
            if (Device.GetResultCode() == 0)
            {
                var list = GetListFromResult(result);
                return list.Select(x => x.Value).ToArray();
            }
            else
                throw new Exception("Failed with result code " + Device.GetResultCode());
        }

        /// <summary>
        /// Call the method to read the given reader tags from device.
        /// </summary>
        public async Task<TagCfg[]> ReadReaderTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            // Reader reads use the same layout as DRL reads, with command 0306.
            string tagList = String.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));
            TLV FA = new TLV("FA", tagList);
            string Content = FA.ToString();
            string dataLength = (Content.Length / 2 + 3).ToString("X4");
            string Command = "0306" + dataLength + slot.ToString("X2") + "00" + database.ToString("X2") + Content;
            var result = await Device.SendExtendedCommand(Command);
            if (Device.GetResultCode() == 0)
            {
                var list = GetListFromResult(result);
                return list.Select(x => x.Value).ToArray();
            }
            else
                throw new Exception("Failed with result code " + Device.GetResultCode());
        }

        /// <summary>
        /// Resets a database by sending the serial followed by a MAC computed over the serial
        /// alone.
        /// </summary>
        public async Task<bool> ResetDatabase(object HSM, int database)
        {
            string DSN = await Device.GetDSN();
            string MAC = await Device.CBCMAC(DSN, HSM);
            // The length field is fixed at 0x18 = 24 bytes. After the four bytes 00, 01, FF and
            // database, that leaves 20 bytes for the serial plus the MAC.
            await Device.SendExtendedCommand("030500180001FF" + database.ToString("X2") + DSN + MAC);
            if (Device.GetResultCode() == 0)
            {
                // The reset is committed only when the device accepted it.
                return await CommitConfigurationToDatabase(database);
            }
            return false;
        }

 
        /// <summary>
        /// Call the method to write application tags to the device.
        /// </summary>
        async Task<string> WriteApplicationTagData(int database, int slot, string data)
        {
            // The body is 00, slot, 01, database and the signed data, and the length covers the
            // whole body in bytes. For example, slot 3, database 2 and 40 hex characters of data
            // give 48 characters, which is "0018".
            string ExtendedData = "00" + slot.ToString("X2") + "01" + database.ToString("X2") + data;
            return await Device.SendExtendedCommand("0307" + (ExtendedData.Length / 2).ToString("X4") + ExtendedData);
        }

        /// <summary>
        /// Writes one set of application tags in a single call. The MAC is computed over the serial
        /// plus the FA TLV in the TLV class's own encoding, and it must follow that exact data in
        /// the command.
        /// </summary>
        public async Task<bool> WriteApplicationTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            string tagList = String.Join("", Tag.Select(x=>x.Tag + x.TagLen + x.TagValue));
            TLV FA = new TLV("FA", tagList);
            string DSN = await Device.GetDSN();
            string DataToMac = DSN + FA;
            string MAC = await Device.CBCMAC(DataToMac, HSM);
            // The returned response is ignored; success is judged only by the result code, and a
            // commit follows on success.
            await WriteApplicationTagData(database, slot, DataToMac + MAC);
            if (Device.GetResultCode() == 0)
            {
                return await CommitConfigurationToDatabase(database);
            }
            return false;
        }

        /// <summary>
        /// Call the method to write DRL tags to the device.
        /// </summary>
        async Task<string> WriteDRLTagData(int database, int slot, string data)
        {
            // Same body layout as WriteApplicationTagData, using command 0312.
            string ExtendedData = "00" + slot.ToString("X2") + "01" + database.ToString("X2") + data;
            return await Device.SendExtendedCommand("0312" + (ExtendedData.Length / 2).ToString("X4") + ExtendedData);
        }

        /// <summary>
        /// Same sign-write-commit sequence as WriteApplicationTag, for DRL tags.
        /// </summary>
        public async Task<bool> WriteDRLTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            string tagList = String.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));
            TLV FA = new TLV("FA", tagList);
            string DSN = await Device.GetDSN();
            string DataToMac = DSN + FA;
            string MAC = await Device.CBCMAC(DataToMac, HSM);
            await WriteDRLTagData(database, slot, DataToMac + MAC);
            if (Device.GetResultCode() == 0)
            {
                return await CommitConfigurationToDatabase(database);
            }
            return false;
        }


        /// <summary>
        /// Call the method to write reader tags to the device.
        /// </summary>
        async Task<string> WriteReaderTagData(int database, int slot, string data)
        {
            // Same body layout, using command 0305, which ResetDatabase also uses.
            string ExtendedData = "00" + slot.ToString("X2") + "01" + database.ToString("X2") + data;
            return await Device.SendExtendedCommand("0305" + (ExtendedData.Length / 2).ToString("X4") + ExtendedData);
        }

        /// <summary>
        /// Same sign-write-commit sequence, for reader tags.
        /// </summary>
        public async Task<bool> WriteReaderTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            string tagList = String.Join("", Tag.Select(x=>x.Tag + x.TagLen + x.TagValue));
            TLV FA = new TLV("FA", tagList);
            string DSN = await Device.GetDSN();
            string DataToMac = DSN + FA;
            string MAC = await Device.CBCMAC(DataToMac, HSM);
            await WriteReaderTagData(database, slot, DataToMac + MAC);
            if (Device.GetResultCode() == 0)
            {
                return await CommitConfigurationToDatabase(database);
            }
            return false;
        }

        /// <summary>
        /// Commit configuration to database.
        /// </summary>
        protected async Task<Boolean> CommitConfigurationToDatabase(int db)
        {
            // The command is 030E, a one-byte length and the database byte, so database 1 sends
            // "030E000101". Writes and resets call this only after the device accepted them.
            await Device.SendExtendedCommand("030E0001" + db.ToString("X2"));
            return Device.GetResultCode() == 0;
        }
        #endregion Databases

        /// <summary>
        /// The prefix keeps tags from different slots apart, e.g. "3-" for application slot 3 or
        /// "DRL-2-" for DRL slot 2.
        /// </summary>
        private IEnumerable<KeyValuePair<string,string>> ToKeyValueVerifyList(IEnumerable<TagCfg> Tags, string Prefix = "")
        {
            return Tags.Select(x => new KeyValuePair<string, string>(Prefix + x.Tag, x.TagValue));
        }


        public async Task<Dictionary<string, string>> CompareTagsWithDevice(object HSM, TAGconfig Tags)
        {
            try
            {
                // The database number comes from PaymentBrandGroupID, parsed as decimal.
                int db = Int32.Parse(Tags.PaymentBrandGroupID);
                List<KeyValuePair<string, string>> targetList = Tags.ToTagList();
                List<KeyValuePair<string, string>> tagList = new List<KeyValuePair<string, string>>();

                // Reader tags come first because they carry the slot counts used below.
                IEnumerable<KeyValuePair<int, TagCfg>> sourceList = await ReadAllReaderTags(HSM,db, 1);
                tagList.AddRange(ToKeyValueVerifyList(sourceList.Select(x=>x.Value), ""));
                
                // # of Application
                int NumApps = 16;
                // The tag is matched case-insensitively and its value is read as hex; when DFDF21
                // is absent, 16 application slots are read.
                if (sourceList.Any(x => x.Value.Tag.ToUpper() == "DFDF21"))
                {
                    TagCfg DFDF21 = sourceList.First(x => x.Value.Tag.ToUpper() == "DFDF21").Value;
                    NumApps = Int32.Parse(DFDF21.TagValue, System.Globalization.NumberStyles.HexNumber);
                }

                // # of DRLs
                int NumDRLs = 0;
                // When DFDF2A is absent, the count stays 0 and no DRL slot is read.
                if (sourceList.Any(x => x.Value.Tag.ToUpper() == "DFDF2A"))
                {
                    TagCfg DFDF2A = sourceList.First(x => x.Value.Tag.ToUpper() == "DFDF2A").Value;
                    NumDRLs = Int32.Parse(DFDF2A.TagValue, System.Globalization.NumberStyles.HexNumber);
                }

                // Each slot is a separate device command, and any failed read throws and aborts
                // the whole comparison.
                for (int slot = 1; slot <= NumApps; slot++)
                {
                    IEnumerable<KeyValuePair<int,TagCfg>> appTags = await ReadAllApplicationTags(HSM, db, slot);
                    // Keys take the form "slot-tag", and DRL keys take the form "DRL-slot-tag". An
                    // entry can only match when targetList uses the same key.
                    IEnumerable<KeyValuePair<string,string>> appNodes = ToKeyValueVerifyList(appTags.Select(x=>x.Value), String.Format("{0}-", slot));
                    tagList.AddRange(appNodes);
                }
                for (int slot = 1; slot <= NumDRLs; slot++)
                {
                    IEnumerable<KeyValuePair<int, TagCfg>> appTags = await ReadAllDRLTags(HSM, db, slot);
                    IEnumerable<KeyValuePair<string, string>> appNodes = ToKeyValueVerifyList(appTags.Select(x => x.Value), String.Format("DRL-{0}-", slot));
                    tagList.AddRange(appNodes);
                }

                // Now, compare the list to target
                IEnumerable<KeyValuePair<string, string>> matched;
                IEnumerable<KeyValuePair<string, string>> unmatched;
                // Two entries are equal only when both key and value compare equal; otherwise
                // ordering is by key, then by value.
                CompareList(tagList, targetList, out matched, out unmatched, 
                    (x, y) => x.Key.CompareTo(y.Key) != 0 ? x.Key.CompareTo(y.Key) : x.Value.CompareTo(y.Value));

                // ToDictionary throws on duplicate keys, and that exception is then rewrapped by
                // the catch below.
                return unmatched.ToDictionary(x => x.Key, x => x.Value);
            }
            catch (Exception ex)
            {
                // Only the message text is carried over, appended directly after the method name;
                // the original exception is not attached.
                throw new InvalidOperationException("CompareTagsWithDevice" + ex.Message);
            }
        }

        /// <summary>
        /// A fixed map from database number to brand name, returned by GetDatabases unless a
        /// subclass overrides it.
        /// </summary>
        protected Dictionary<int, string> _defaultDatabase = new Dictionary<int, string>()
        {
            {0, "Contact" },
            {1, "PayPass" },
            {2, "PayWave" },
            {3, "ExpressPay" },
            {4, "D-PAS" },
        };
        public virtual Task<Dictionary<int, string>> GetDatabases(object HSM)
        {
            // Returns this same dictionary instance on every call, so changes a caller makes to it
            // are seen by later callers.
            return Task.Run(() => _defaultDatabase);

        }
    }

}
