/*
 * Answers device information queries for an oDynamoDevice by mapping each info ID to an async
 * function. Each function sends a fixed command through the device's SendCommand and decodes the
 * C4 value of the reply. GetInfo looks up the ID and wraps the result as String data, while
 * GetInfoID lists the available IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ApolloDTE.Models.oDynamo
{
    class oDynamoDeviceInfo : IDeviceInfo
    {
        private Dictionary<string, Func<Task<string>>> GetInfoFunctionList = new Dictionary<string, Func<Task<string>>>();
        private oDynamoDevice Device;
        public oDynamoDeviceInfo(IDevice Device)
        {
            this.Device = Device as oDynamoDevice;
            GetInfoFunctionList["SerialNumber"] = GetSerialNumber;                
            GetInfoFunctionList["FirmwareVersion"] = GetFirmwareVersion;
            // The two key IDs differ only in the key number passed to GetKeyInfo, 0 or 2.
            GetInfoFunctionList["EMV Key"] = async () => { return await GetKeyInfo(0); };
            GetInfoFunctionList["MSR Key"] = async () => { return await GetKeyInfo(2); };
        }

        public async Task<IData> GetInfo(string ID) 
        {
            if (GetInfoFunctionList.ContainsKey(ID))
            {
                string result = await GetInfoFunctionList[ID].Invoke();
                return new StringData(result, "String");
            }
            // An unknown ID throws instead of returning empty data.
            throw new InvalidOperationException("Device doesn't have this information ID - " + ID);
        }

        public Task<IEnumerable<string>> GetInfoID()
        {
            return Task.Run(() => GetInfoFunctionList.Keys.Select (x => x));
        }

        private async Task<string> GetSerialNumber()
        {
            string dsnResp = await Device.SendCommand("C00101C10100C20128");
            // The serial number comes from the hex value of C4, converted to ASCII text.
            var tlvs = TelsaLio.TLV.parseTLVData(dsnResp);
            string dsnHex = TelsaLio.TLV.getTagValue(tlvs, "C4");
            return TelsaLio.utils.HexToASCIIString(dsnHex);
        }

        public async Task<string> GetFirmwareVersion()
        {
            string fw = await Device.SendCommand("C00101C10100C20116");
            var tlvs = TelsaLio.TLV.parseTLVData(fw);
            string fwHex = TelsaLio.TLV.getTagValue(tlvs, "C4");
            return TelsaLio.utils.HexToASCIIString (fwHex);
        }


        /// <summary>
        /// Skips the first byte of C4 and then reads a status byte. 00 returns an empty string, 01
        /// returns the text from char 4 on as ASCII with trailing NUL characters trimmed, 02 throws
        /// because the key is exhausted, and any other value throws with the hex included.
        /// </summary>
        public async Task<string> GetKeyInfo(int KeyID)
        {
            string info = await Device.SendCommand("C00101C10102C2010EC401" + KeyID.ToString("X2"));
            var tlvs = TelsaLio.TLV.parseTLVData(info);
            string infoHex = TelsaLio.TLV.getTagValue(tlvs, "C4").Substring(2);
            if (infoHex.StartsWith("00"))
            {
                return "";
            }
            else if (infoHex.StartsWith("01"))
            {
                return TelsaLio.utils.HexToASCIIString(infoHex.Substring(4)).TrimEnd((char)0x00);
            }
            else if (infoHex.StartsWith("02"))
            {
                throw new Exception("This key is exhausted!");
            }
            throw new Exception("Unknown response data " + infoHex);
        }
    }
}
