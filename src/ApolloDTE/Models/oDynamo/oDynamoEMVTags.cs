/*
 * Reads, writes, compares and resets EMV tags on the oDynamo device by wrapping TLV payloads in
 * hex command strings sent through the shared oDynamoDevice. Reads build a C4 TLV from slot and
 * database, send it behind a prefix chosen for reader or application tags, and unpack the FA TLV
 * from the reply in GetEMVObjects. Writes fetch the device serial with GetDSN, append a MAC from
 * CBCMAC with the HSM object, send the block with SendBigBlockString, and then commit the
 * database. The slot and comparison methods accept only database 0, and every DRL member throws.
 * Success is judged by Device.ResultCode after each awaited command, so it has to be read before
 * the next command goes out.
 */
using TelsaLio;
using static TelsaLio.EMVTagXML;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ApolloDTE.Models.oDynamo
{
    class oDynamoEMVTags : IEMVTagsAccess
    {
        /// <summary>
        /// Every operation in this class goes through this device: SendCommand, SendBigBlockString,
        /// GetDSN, CBCMAC and the ResultCode left by the last command.
        /// </summary>
        private oDynamoDevice Device;
        public oDynamoEMVTags(oDynamoDevice Device)
        {
            this.Device = Device;
        }
        /// <summary>
        /// Id-to-name map returned by GetDatabases; id 0 is the only entry, matching the database 0
        /// checks in the slot and comparison methods.
        /// </summary>
        protected Dictionary<int, string> _defaultDatabase = new Dictionary<int, string>()
        {
            {0,"Contact" }
        };

        /// <summary>
        /// Turns a raw reply into TagCfg entries: parse the top-level TLVs, unwrap C4 if present,
        /// take the FA value and parse that again as the list of tags.
        /// </summary>
        protected TagCfg[] GetEMVObjects(string Response)
        {
            List<TLV> Objects = TLV.parseTLVData(Response);

            var C4 = TLV.getTagValue(Objects, "C4");
            String resp = "";
            if (!String.IsNullOrWhiteSpace(C4))
            {
                // The first four hex characters (two bytes) of the C4 value are skipped before
                // re-parsing; without a C4 tag, FA is looked up among the top-level TLVs.
                Objects = TLV.parseTLVData(C4.Substring(4));
            }
            resp = TLV.getTagValue(Objects, "FA");
            List<TLV> objs = TLV.parseTLVData(resp);
            // TagLen counts bytes, not hex characters: a value of "0840" gives TagLen "2".
            return objs.Select(x => new TagCfg()
            {
                Tag = x.Tag,
                TagLen = (x.Value.Length / 2).ToString(),
                TagValue = x.Value
            }).ToArray();
        }
        /// <summary>
        /// Keys are the prefix plus the tag with the value kept as is, so reader tags (empty
        /// prefix) and application tags ("slot-" prefix) can share one list.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> ToKeyValueVerifyList(IEnumerable<TagCfg> Tags, string Prefix = "")
        {
            return Tags.Select(x => new KeyValuePair<string, string>(Prefix + x.Tag, x.TagValue));
        }

        public async Task<Dictionary<string, string>> CompareTagsWithDevice(object HSM, TAGconfig Tags)
        {
            try
            {
                // PaymentBrandGroupID is parsed as a decimal number; a non-numeric value or any id
                // other than 0 ends up in the catch below.
                int Database = int.Parse(Tags.PaymentBrandGroupID);
                if (Database != 0)
                    throw new Exception(String.Format("Database {0} is not supported!", Database));

                var targetList = Tags.ToTagList();
                List<KeyValuePair<string, string>> tagList = new List<KeyValuePair<string, string>>();
                // Reader tags are read from slot 1 and enter the list without a prefix.
                var sourceList = await ReadAllReaderTags(HSM, Database, 1);
                tagList.AddRange(ToKeyValueVerifyList(sourceList.Select(x => x.Value)));

                //read all application tags
                int NumApps = 16;
                // DFDF21 holds the application count in hex, e.g. "10" gives 16 and "08" gives 8;
                // without that tag 16 slots are read.
                if (sourceList.Any(x => x.Value.Tag.ToUpper() == "DFDF21"))
                {
                    var DFDF21 = sourceList.First(x => x.Value.Tag.ToUpper() == "DFDF21").Value;
                    NumApps = int.Parse(DFDF21.TagValue, System.Globalization.NumberStyles.HexNumber);
                }
                // Application tags get a "slot-" key prefix, e.g. "3-9F1A", so the same tag in
                // different slots stays distinct; the target list from ToTagList needs the same
                // key form to match.
                for (int slot = 1; slot <= NumApps; slot++)
                {
                    var appTags = await ReadAllApplicationTags(HSM, Database, slot);
                    var appNodes = ToKeyValueVerifyList(appTags.Select(x => x.Value), String.Format("{0}-", slot));
                    tagList.AddRange(appNodes);
                }

                // The comparer orders by key and then by value, so two entries are equal only when
                // both tag key and value agree.
                TelsaLio.utils.CompareList(
                    tagList,
                    targetList,
                    out var matched,
                    out var unmatched,
                    (x, y) => x.Key.CompareTo(y.Key) != 0 ? x.Key.CompareTo(y.Key) : x.Value.CompareTo(y.Value)
                );

                // ToDictionary throws on a repeated key; that exception, like any above, is
                // rethrown as InvalidOperationException with the method name in front of its
                // message.
                return unmatched.ToDictionary(x => x.Key, x => x.Value);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("CompareTagsWithDevice" + ex.Message);
            }
        }


        /// <summary>
        /// Database 0 always has application slots 1 to 16; any other database throws before a task
        /// is returned.
        /// </summary>
        public Task<HashSet<int> > GetApplicationSlots(object HSM, int database)
        {
            HashSet<int> ContactSlots = new HashSet<int>();
            for (int i = 1; i <= 16; i++)
                ContactSlots.Add(i);

            if (database == 0)
                return Task.Run(() => ContactSlots);
            else
                throw new InvalidOperationException(String.Format("Database {0} is not supported!", database));
        }

        public Task<Dictionary<int, string>> GetDatabases(object HSM)
        {
            // The task returns the field itself, so a caller that edits the dictionary changes
            // what later calls see.
            return Task.Run(() => _defaultDatabase);
        }

        public Task<HashSet<int>> GetDRLSlots(object HSM, int database)
        {
            throw new InvalidOperationException("No DRL for oDynamo");
        }

        /// <summary>
        /// Reader tags live in one slot, 1, which is also the slot forced by the read, write and
        /// reset paths.
        /// </summary>
        public Task<HashSet<int>> GetReaderSlots(object HSM, int database)
        {
            HashSet<int> ContactSlots = new HashSet<int>();
            ContactSlots.Add(1);
            if (database == 0)
                return Task.Run(() => ContactSlots);
            else
                throw new InvalidOperationException(String.Format("Database {0} is not supported!", database));
        }

        /// <summary>
        /// The C4 value is the database as two uppercase hex digits, e.g. 10 gives "0A"; the commit
        /// counts as done when ResultCode is zero after the send.
        /// </summary>
        protected async Task<bool> CommitConfigurationToDatabase(int db)
        {
            TLV C4 = new TLV("C4", db.ToString("X2"));
            await Device.SendCommand("C00101C10107C2010E" + C4.ToString());
            return Device.ResultCode == 0;
        }
        public async Task<bool> LoadTagsToDevice(object HSM, TAGconfig Tags)
        {
            // Builds the signed payload for one group: "00", slot, "01", database (each two hex
            // digits), serial and FA TLV, then the MAC; slot 3 and database 0 start it with
            // "00030100".
            AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string> getToken = new AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string>(
                async (TagTypeValue tagType, int slot, int database, TagCfg[] tags) =>
                {
                    // Reader tags are forced to slot 1 here and in the update callback, so the
                    // signed slot and the written slot agree.
                    if (tagType == TagTypeValue.Reader)
                        slot = 1;
                    string tagsData = string.Join("", tags.Select(x => x.ToString()));
                    TLV FA = new TLV("FA", tagsData);
                    String DSN = await Device.GetDSN();
                    string DataToMac = "00" + slot.ToString("X2") + "01" + database.ToString("X2") + DSN + FA;
                    string MAC = await Device.CBCMAC(DataToMac, HSM);
                    return DataToMac + MAC;
                }
                );
            // Sends the signed payload with the write method that matches the tag type; DRL and
            // any other type throw.
            AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string,bool> update = new AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string,bool>(
                async (TagTypeValue tagType, int slot, int database, TagCfg[] tags, string token) =>
                {
                    if (tagType == TagTypeValue.Reader)
                        slot = 1;
                    if (tagType == TagTypeValue.Application)
                        await WriteApplicationTagData(database, slot, token);
                    else if (tagType == TagTypeValue.Reader)
                        await WriteReaderTagData(database, slot, token);
                    else if (tagType == TagTypeValue.DynamicReaderLimits)
                    {
                        throw new InvalidOperationException(String.Format("Tag type ({0}) is not supported!", tagType));
                    }
                    else
                        throw new InvalidOperationException(String.Format("Tag type ({0}) is not supported!", tagType));
                    // After a successful write, ResultCode comes from the commit that
                    // Write*TagData ran, not from the write itself.
                    return Device.ResultCode == 0;
                }
                );

            // Each group was already committed during its update; a successful run is committed
            // once more for the database in PaymentBrandGroupID.
            bool success = await EMVTagXML.UpdateConfigByGroup(Tags, getToken, update);
            if (success)
            {
                int db = int.Parse(Tags.PaymentBrandGroupID);
                success = await CommitConfigurationToDatabase(db);
            }
            return success;
        }

        public async Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllApplicationTags(object HSM, int database, int slot)
        {
            // The C4 value is slot, "0F" and database, e.g. slot 2 and database 0 give "020F00".
            TLV C4 = new TLV("C4", slot.ToString("X2") + "0F" + database.ToString("X2"));
            var response = await Device.SendCommand("C00101C10107C20108" + C4.ToString());
            var tags = GetEMVObjects(response);
            int i = 0;
            // ToList runs the counter once, so each index is the tag's position in the reply,
            // starting at 0; re-enumerating a lazy query would keep counting.
            var tagPair = tags.Select(x => new KeyValuePair<int, TagCfg>(i++, x)).ToList();
            return tagPair;
        }

        public Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllDRLTags(object HSM, int database, int slot)
        {
            throw new InvalidOperationException("No DRL for oDynamo");
        }

        public async Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllReaderTags(object HSM, int database, int slot)
        {
            TLV C4 = new TLV("C4", slot.ToString("X2") + "0F" + database.ToString("X2"));
            // The command differs from the application read only in the last byte of the prefix.
            var response = await Device.SendCommand("C00101C10107C20106" + C4.ToString());
            var tags = GetEMVObjects(response);
            int i = 0;
            var tagPair = tags.Select(x => new KeyValuePair<int, TagCfg>(i++, x)).ToList();
            return tagPair;
        }

        /// <summary>
        /// Asks for the listed tags by sending them inside FA, with "00" in place of "0F" in the C4
        /// value, and returns the tags parsed from the reply without indices.
        /// </summary>
        public async Task<TagCfg[]> ReadApplicationTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            // Each tag is sent as tag, TagLen and value, with TagLen inserted as the string stored
            // in the TagCfg.
            string tagList = string.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));
            TLV FA = new TLV("FA", tagList);
            String Content = FA.ToString();
            TLV C4 = new TLV("C4", slot.ToString("X2") + "00" + database.ToString("X2") + Content);

            var response = await Device.SendCommand("C00101C10107C20108" + C4.ToString());
            var tags = GetEMVObjects(response);
            return tags;
        }

        public Task<TagCfg[]> ReadDRLTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            throw new InvalidOperationException("No DRL for oDynamo");
        }

        public async Task<TagCfg[]> ReadReaderTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            string tagList = string.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));
            TLV FA = new TLV("FA", tagList);
            String Content = FA.ToString();
            TLV C4 = new TLV("C4", slot.ToString("X2") + "00" + database.ToString("X2") + Content);

            var response = await Device.SendCommand("C00101C10107C20106" + C4.ToString());
            var tags = GetEMVObjects(response);
            return tags;
        }

        public async Task<bool> ResetDatabase(object HSM, int database)
        {
            String DSN = await Device.GetDSN();
            // The reset payload is "0001FF", database and serial, signed like a tag write and sent
            // through the reader write path at slot 1.
            string DataToMac = "0001FF" + database.ToString("X2") + DSN;
            string MAC = await Device.CBCMAC(DataToMac, HSM);
            await WriteReaderTagData(database, 1, DataToMac + MAC);
            return Device.ResultCode == 0;
        }

        /// <summary>
        /// Sends the signed block and commits only when the send left ResultCode at zero; a failed
        /// send returns false without committing.
        /// </summary>
        protected async Task<bool> WriteApplicationTagData(int database, int slot, string data)
        {
            TLV C4 = new TLV("C4", data);
            await Device.SendBigBlockString("C00101C10107C20107" + C4.ToString(), 48);
            bool success = Device.ResultCode == 0;
            if (success)
                success = await CommitConfigurationToDatabase(database);
            return success;
        }

        public async Task<bool> WriteApplicationTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            string tagList = string.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));
            TLV FA = new TLV("FA", tagList);

            String DSN = await Device.GetDSN();
            // Same payload layout as the getToken callback in LoadTagsToDevice.
            string DataToMac = "00" + slot.ToString("X2") + "01" + database.ToString("X2") + DSN + FA;
            string MAC = await Device.CBCMAC(DataToMac, HSM);
            return await WriteApplicationTagData(database, slot, DataToMac + MAC);
        }

        public Task<bool> WriteDRLTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            throw new InvalidOperationException("No DRL for oDynamo");
        }

        /// <summary>
        /// Reader counterpart of WriteApplicationTagData, differing only in the last byte of the
        /// command prefix.
        /// </summary>
        protected async Task<bool> WriteReaderTagData(int database, int slot, string data)
        {
            TLV C4 = new TLV("C4", data);
            await Device.SendBigBlockString("C00101C10107C20105" + C4.ToString(), 48);
            bool success = Device.ResultCode == 0;
            if (success)
                success = await CommitConfigurationToDatabase(database);
            return success;
        }

        public async Task<bool> WriteReaderTag(object HSM, int database, int slot, TagCfg[] Tag)
        {
            string tagList = string.Join("", Tag.Select(x => x.Tag + x.TagLen + x.TagValue));
            TLV FA = new TLV("FA", tagList);


            String DSN = await Device.GetDSN();
            string DataToMac = "00" + slot.ToString("X2") + "01" + database.ToString("X2") + DSN + FA;
            string MAC = await Device.CBCMAC(DataToMac, HSM);
            return await WriteReaderTagData(database, slot, DataToMac + MAC);

        }
    }
}
