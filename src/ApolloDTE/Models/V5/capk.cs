/*
 * Manages the CA public keys held in a V5Device's databases. Reads need no HSM: each slot is
 * fetched with an extended command and its TLV reply is parsed into a CAPKItem. Loads, removals
 * and clears build extended commands that carry the device serial number, and an IHSM supplies a
 * MAC keyed from the device's KSN. Each successful write is followed by a commit command for the
 * affected database. Comparing keys reads every slot and reports, keyed by RID and index, the
 * entries utils.CompareList does not match.
 */
using TelsaLio;
using static TelsaLio.CAPK;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ApolloDTE.Models.V5
{
    class V5CAPK :  ICAPKAccess, IDisposable
    {
        V5Device Device;
        V5DeviceInfo DeviceInfo;         
        /// <summary>
        /// Database numbers offered by GetDatabases, 0 through 4, sent as the two-hex-digit
        /// database byte in every command.
        /// </summary>
        protected Dictionary<int, string> _defaultDatabase = new Dictionary<int, string>()
        { 
            { 0,"Contact"},
            { 1,"PayPass"},
            { 2,"PayWave"},
            { 3,"ExpressPay"},
            { 4,"D-PAS"}
        };
        public V5CAPK(V5Device Device)
        {
            this.Device = Device;
            DeviceInfo = new V5DeviceInfo(Device);
        }

        private CAPKItem GetCAKeyItem(string key)
        {
            try
            {
                // The reply must carry all five tags DFDF79 to DFDF7D with non-blank values. An
                // empty slot or a parse failure gives null, which ReadAllKeys treats as "no key in
                // this slot".
                List<TLV> TagList = TLV.parseTLVData(key);
                CAPKItem Key = new CAPKItem()
                {
                    RID = TLV.getTagValue(TagList, "DFDF79"),
                    RIDKeyIndex = TLV.getTagValue(TagList, "DFDF7A"),
                    Modulus = TLV.getTagValue(TagList, "DFDF7B"),
                    Exponent = TLV.getTagValue(TagList, "DFDF7C"),
                    CheckSum = TLV.getTagValue(TagList, "DFDF7D")
                };
                if (string.IsNullOrWhiteSpace(Key.RID) ||
                    string.IsNullOrWhiteSpace(Key.RIDKeyIndex) ||
                    string.IsNullOrWhiteSpace(Key.Modulus) ||
                    string.IsNullOrWhiteSpace(Key.Exponent) ||
                    string.IsNullOrWhiteSpace(Key.CheckSum))
                {
                    return null;
                }
                return Key;
            }
            catch (Exception e)
            {
                Debug.Error("V5CAPK GetCAKeyItem : " + e.Message);
                return null;
            }
        }
        public void Dispose()
        {
        }

        /// <summary>
        /// Separate cache from V5Device's copy; it is filled once through this object's own
        /// V5DeviceInfo.
        /// </summary>
        string _UIKeyInfo = "";
        /// <summary>
        /// Get Unique iKey form Device
        /// </summary>
        /// <returns></returns>
        protected async Task<string> GetUIKeyInfo()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_UIKeyInfo))
                {
                    var Result = await DeviceInfo.GetInfo("UIKey");
                    _UIKeyInfo = Result.Value as string;
                }
            }
            catch
            {
                _UIKeyInfo = "";
                throw;
            }
            return _UIKeyInfo;
        }

        /// <summary>
        /// Get Device Serial Number
        /// </summary>
        /// <returns></returns>
        protected async Task<string> GetDSN()
        {
            string UIK = await GetUIKeyInfo();
            // First 32 hex characters of the unique-key response.
            return UIK.Substring(0, 32);
        }

        /// <summary>
        /// Get Unique Key Key Serial Number
        /// </summary>
        /// <returns></returns>
        protected async Task<string> GetUIKKSN()
        {
            string UIK = await GetUIKeyInfo();
            // The 20 hex characters after the serial number; the first 7 choose the HSM key name.
            return UIK.Substring(32, 20);
        }
        /// <summary>
        /// Get Initial KSN from Unique KSN 
        /// </summary>
        /// <param name="KSN"></param>
        /// <returns></returns>
        protected string KSN2InitialKSN(string KSN)
        {
            // Same derivation as V5Device: byte 9 is set to 01, byte 8 to 00, and byte 7 keeps
            // only its top three bits.
            byte[] bKSN = utils.HexStringToByteArray(KSN);
            bKSN[9] = 0x01;
            bKSN[8] = 0x00;
            bKSN[7] = (byte)(bKSN[7] & 0xe0);
            return utils.ByteArrayToHexString(bKSN);
        }

        public Task<bool> ClearAllKeys(object HSM,int database)
        {
            return Task.Run(async ()=> {
                // Returns false without contacting the device when no IHSM is supplied.
                if (!(HSM is IHSM))
                    return false;

                string dsn = await GetDSN();
                string KSN = await GetUIKKSN();
                string KSID = KSN.Substring(0, 7);
                string InitialKSN = KSN2InitialKSN(KSN);

                var hsm = HSM as IHSM;
                // The MAC covers only the serial number.
                string mac = await hsm.CBCMAC(null, "Test/BDK" + KSID, "1", InitialKSN, dsn);
                // The length field is fixed at 0018 (24 bytes), which matches the content only for
                // a 4-byte MAC: 3 fixed bytes + 1 database byte + 16 serial bytes + 4 MAC bytes.
                string Command = "03090018000100" + database.ToString("X2") + dsn + mac;
                // A failure to send or a timeout throws out of the task instead of returning
                // false.
                await Device.SendExtendedCommand(Command);
                bool success = (Device.GetResultCode() == 0);
                if (success)
                {
                    success = await CommitConfigurationToDatabase(database);
                }
                return success;
            });
        }
        public Task<bool> LoadKeyToDevice(object HSM,int database, int slot, CAPKItem key)
        {
            return Task.Run(async () => {
                Debug.Function($"V5 CAPK LoadKeyToDevice - ({database}, {slot})");
                if (!(HSM is IHSM))
                    return false;

                string dsn = await GetDSN();
                string KSN = await GetUIKKSN();
                string KSID = KSN.Substring(0, 7);
                string InitialKSN = KSN2InitialKSN(KSN);

                var hsm = HSM as IHSM;
                string tags = key.ToTagList();
                // The tags are wrapped in an FA container with a two-byte length in bytes; 300 hex
                // characters of tags give FA820096 followed by the tags.
                string FA = "FA82" + (tags.Length / 2).ToString("X4") + tags;
                // The MAC covers the serial number followed by the FA container, the same bytes
                // placed after the slot and database fields.
                string mac = await hsm.CBCMAC(null, "Test/BDK" + KSID, "1", InitialKSN, dsn + FA);
                // For slot 3 and database 1, the content starts 00 03 01 01, followed by the
                // serial number, the FA container and the MAC; the outer length is counted over
                // all of it.
                string Content = "00" + slot.ToString("X2") + "01" + database.ToString("X2") + dsn + FA + mac;
                string Command = "0309" + (Content.Length / 2).ToString("X4") + Content;
                await Device.SendExtendedCommand(Command);
                bool success = (Device.GetResultCode() == 0);
                if (success)
                {
                    success = await CommitConfigurationToDatabase(database);
                }
                return success;
            });
        }
        public Task<IEnumerable<KeyValuePair<int, CAPKItem>>> ReadAllKeys(object HSM, int database)
        {
            return Task.Run(async () => {
                List<KeyValuePair<int, CAPKItem>> Result = new List<KeyValuePair<int, CAPKItem>>();
                // Slots 1 through 51 are read one by one. A slot that parses to nothing is
                // skipped, but an exception from any read fails the whole call.
                for(int i=1;i<=51;i++)
                {
                    var Key = await ReadKeyFromDevice(HSM, database, i, null);
                    if (Key != null)
                        Result.Add(new KeyValuePair<int, CAPKItem>(i,Key));
                }
                return Result.AsEnumerable<KeyValuePair<int, CAPKItem>>();
            });
        }

        public async Task<CAPKItem> ReadKeyFromDevice(object HSM,int database, int slot, CAPKItem key)
        {
            Debug.Trace($"V5CAPK ReadKey({database},{slot})");
            //HSM token not needed to read keys from Device
            string Command = "030A0003" + slot.ToString("X2") + "0F" + database.ToString("X2");
            var Resp = await Device.SendExtendedCommand(Command);
            // Only a reply starting with 0000 is parsed, and its first 12 hex characters are
            // skipped before the TLV data.
            if (Resp.StartsWith("0000"))
            {
                return GetCAKeyItem(Resp.Substring(12));
            }
            return null;
        }

        public Task<bool> RemoveKeyFromDevice(object HSM,int database, int slot, CAPKItem key)
        {
            return Task.Run(async () => {
                if (!(HSM is IHSM))
                    return false;

                string dsn = await GetDSN();
                string KSN = await GetUIKKSN();
                string KSID = KSN.Substring(0, 7);
                string InitialKSN = KSN2InitialKSN(KSN);

                var hsm = HSM as IHSM;
                // Each key tag is sent with length 01 and value 00, which overwrites the slot with
                // empty fields.
                string tags = "DFDF790100DFDF7A0100DFDF7B0100DFDF7C0100DFDF7D0100";
                TLV FA = new TLV("FA", tags, -1);
                // The TLV is concatenated through its string conversion, both for the MAC input
                // and in the content below.
                string mac = await hsm.CBCMAC(null, "Test/BDK" + KSID, "1", InitialKSN, dsn + FA);
                string Content = $"00{slot.ToString("X2")}01{database.ToString("X2")}{dsn}{FA}{mac}";
                string Command = "0309" + (Content.Length / 2).ToString("X4") + Content;
                await Device.SendExtendedCommand(Command);
                bool success = (Device.GetResultCode() == 0);
                if (success)
                {
                    success = await CommitConfigurationToDatabase(database);
                }
                return success;
            });
        }

        public async Task<bool> LoadkeysToDevice(object HSM, CAPKeys Keys)
        {
            // The build step always returns an empty token, so no per-key data is prepared before
            // loading.
            var build = new AsyncCallbackOperation<int, int, CAPKItem, string>(
                (database, slot, key) => Task.Run(() => ""),
                null,null);

            // UpdateCAKeys calls this once per key; slot is incremented so that its index maps to
            // the 1-based slots that ReadAllKeys scans.
            var update = new AsyncCallbackOperation<int, int, CAPKItem,string, bool>(
               async (slot, database, key,token) =>
               {
                   return await LoadKeyToDevice(HSM,database, slot+1, key);
               }, null, null);

            bool success = await CAPK.UpdateCAKeys(Keys, build, update);
            if (success)
            {
                // int.Parse throws on a non-numeric PaymentBrandGroupID; each LoadKeyToDevice has
                // already committed, and this commits once more.
                int db = int.Parse(Keys.PaymentBrandGroupID);
                success = await CommitConfigurationToDatabase(db);
            }
            return success;
        }
        /// <summary>
        /// Commit the Configuration to Database 
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        protected async Task<bool> CommitConfigurationToDatabase(int db)
        {
            // Commits the given database; success is judged only by the library's result code.
            string Command = "030E0001" + db.ToString("X2");
            await Device.SendExtendedCommand(Command);
            return (Device.GetResultCode() == 0);
        }
        public async Task<Dictionary<string, string>> CompareKeysWithDevice(object HSM,CAPKeys Keys)
        {
            // Null keys and a non-numeric PaymentBrandGroupID are both reported as
            // InvalidCastException.
            if (Keys == null)
                throw new InvalidCastException("Keys is not valid");

            int database = -1;
            if (!int.TryParse(Keys.PaymentBrandGroupID, out database))
                throw new InvalidCastException("Database is not valid");
            var KeysFromDevice = await ReadAllKeys(HSM,database);
            IEnumerable<CAPKItem> matched;
            IEnumerable<CAPKItem> unmatched;
            utils.CompareList(KeysFromDevice.Select(x=>x.Value), Keys.PKey, out matched, out unmatched);
            // Entries are keyed "RID-RIDKeyIndex" with their tag list as value; two unmatched
            // entries with the same RID and index make ToDictionary throw ArgumentException.
            return unmatched.ToDictionary(x => x.RID + "-" + x.RIDKeyIndex, x => x.ToTagList());
        }

        public virtual Task<Dictionary<int, string>> GetDatabases(object HSM)
        {
            // Returns the same dictionary instance each time, so changes by a caller persist.
            return Task.Run(() => _defaultDatabase);
        }
    }
}
