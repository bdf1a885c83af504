/*
 * Answers device-information queries by ID for a V5Device. Each ID maps either to a function that
 * sends a plain or extended command when asked, or to a stored capability flag. The constructor
 * fills the function table with fixed IDs and one entry per kernel version or checksum item.
 * Nothing is cached: every GetInfo call sends its command again.
 */
using TelsaLio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ApolloDTE.Models.V5
{
    class V5DeviceInfo : IDeviceInfo, IDisposable
    {
        V5Device Device;
        public async Task<IData> GetInfo(string ID)
        {
            // Command-backed IDs are looked up first; an ID present in both tables is answered by
            // the command.
            if (GetInfoFunctionList.ContainsKey(ID))
            {
                string result = await GetInfoFunctionList[ID]();
                return new StringData(result);
            }
            else if (Capabilities.ContainsKey(ID))
            {
                // Capability flags are returned as "True" or "False".
                string result = Capabilities[ID].ToString();
                return new StringData(result);
            }
            else
            {
                throw new InvalidOperationException("Device doesn't have this information ID - " + ID);
            }
        }

        public Task<IEnumerable<string>> GetInfoID()
        {
            // Lists the command-backed IDs followed by the capability IDs.
            return Task.Run(() => GetInfoFunctionList.Keys.Select(x => x).Concat(Capabilities.Keys));
        }
        #region Private IDInfo functions
        private async Task<string> GetSerialNumber()
        {
            string dsnResp = await Device.SendCommand("0003");
             // Command 0003 returns hex, which is decoded into ASCII text here.
             return utils.HexToASCIIString(dsnResp);
        }
        private async Task<string> GetDSN()
        {
            string dsnResp = await Device.SendCommand("0003");
            // Same command as GetSerialNumber, but the hex is kept raw and right-padded with '0'
            // to 32 characters; for example "4A3B" becomes "4A3B" followed by 28 zeros, and longer
            // replies are unchanged.
            return dsnResp.PadRight(32, '0');
        }
        public async Task<string> GetFirmwareVersion()
        {
            string fwHex = await Device.SendCommand("0000");
            return utils.HexToASCIIString(fwHex); 
        }

        public Func<Task<string>> GetExtendedResponse(string Command)
        {
            // Returns a closure, so the command is sent only when the entry is invoked, and again
            // on each call.
            return (()=> Device.SendExtendedCommand(Command));
        }
        public Func<Task<string>> GetResponse(string Command)
        {
            return (() => Device.SendCommand(Command));
        }
        #endregion
        /// <summary>
        /// Private Internal Information Getter Functions Dictionaries
        /// </summary>
        private Dictionary<string, Func<Task<string>>> GetInfoFunctionList = new Dictionary<string, Func<Task<string>>>();
        /// <summary>
        /// Capabilties Stored the Capbility of Device 
        /// </summary>
        protected Dictionary<string, bool> Capabilities = new Dictionary<string, bool>();
        /// <summary>
        /// The Kernel Version & Checksum List
        /// </summary>
        private SortedDictionary<string, string> KernelInfos = new SortedDictionary<string, string>() {

            {"030B000101","Version - Contact L2 Kernel" },
            {"030B000111","Checksum - Contact L2 Kernel" },
            {"030B000112","Checksum - Contact L2 ICS Configuration" },
            {"030B000102","Version - PayWave Kernel" },
            {"030B000121","Checksum - PayWave Kernel" },
            {"030B000122","Checksum - PayWave Configuration" },
            {"030B000103","Version - PayPass Kernel" },
            {"030B000131","Checksum - PayPass Kernel" },
            {"030B000132","Checksum - PayPass Configuration" },
            {"030B000104","Version - ExpressPay Kernel" },
            {"030B000141","Checksum - ExpressPay Kernel" },
            {"030B000142","Checksum - ExpressPay Configuration" },
            {"030B000105","Version - D-PAS Kernel" },
            {"030B000151","Checksum - D-PAS Kernel" },
            {"030B000152","Checksum - D-PAS Configuration" },
        };


        public V5DeviceInfo(IDevice Device)
        {
            // The as-cast leaves Device null for any IDevice that is not a V5Device, and every
            // registered getter would then throw NullReferenceException when invoked.
            this.Device = Device as V5Device;
            GetInfoFunctionList["SerialNumber"] = GetSerialNumber;
            GetInfoFunctionList["FirmwareVersion"] = GetFirmwareVersion;
            GetInfoFunctionList["DSN"] = GetDSN;
            // UIKey is the ID that V5Device and V5CAPK read to obtain the serial number and KSN.
            GetInfoFunctionList["UIKey"] = GetResponse("21");
            GetInfoFunctionList["DUKPTKey"] = GetResponse("22");
            GetInfoFunctionList["DUKPTKSN"] = GetResponse("09");
            GetInfoFunctionList["MSREncryption"] = GetResponse("0054");
            GetInfoFunctionList["SecurityLevel"] = GetResponse("15");
            //The kernel info
            foreach (KeyValuePair<string, string> Item in KernelInfos)
            {
                // The description text becomes the info ID; for example, "Version - PayWave
                // Kernel" sends extended command 030B000102.
                GetInfoFunctionList[Item.Value] = GetExtendedResponse(Item.Key);
            }

        }

        public void Dispose()
        {
        }
    }
}
