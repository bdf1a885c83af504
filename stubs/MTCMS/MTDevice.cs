// Stand-in for the MTCMS SDK (the reader maker's library, which can't be had here): a simulated oDynamo reader.
// It answers the requests that oDynamoDevice sends and keeps the reader and application tags written to it
// (database 0, application slots 1..16; no DRL, no CA keys). Answers come later through OnDeviceDataString.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TelsaLio;

namespace MTCMS
{
    public enum MTConnectionType { USB, Serial, IP }

    public enum MTConnectionState { Disconnected, Connected }

    public class MTDeviceInformation
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Address { get; set; }
    }

    public class MTDevice
    {
        public delegate void DeviceListHandler(object sender, MTConnectionType connectionType, List<MTDeviceInformation> deviceList);
        public delegate void DeviceConnectionStateHandler(object sender, MTConnectionState state);
        public delegate void DeviceDataStringHandler(object sender, string dataString);

        public event DeviceListHandler OnDeviceList;
        public event DeviceConnectionStateHandler OnDeviceConnectionStateChanged;
        public event DeviceDataStringHandler OnDeviceDataString;

        private const string SerialHex = "42323132333435363738";      // "B212345678"
        private const string FirmwareHex = "31303030303030303031";    // "1000000001"
        private const string KeyNameHex = "4F44594E414D4F454D56";     // "ODYNAMOEMV"

        private bool connected = false;
        private Task pending = Task.CompletedTask;
        private object sync = new object();
        private Dictionary<string, List<TLV>> store = new Dictionary<string, List<TLV>>();
        private string bigBlock = "";
        private uint bigBlockSize = 0;

        /// <summary>
        /// Run the action after the ones before it, on another thread
        /// </summary>
        private void Later(Action action)
        {
            lock (sync)
            {
                pending = pending.ContinueWith(_ => action(), TaskScheduler.Default);
            }
        }

        public void setConnectionType(MTConnectionType type) { }
        public void setDeviceID(string id) { }
        public void setAddress(string address) { }

        public void requestDeviceList(MTConnectionType type)
        {
            var list = new List<MTDeviceInformation>() { new MTDeviceInformation() { Name = "oDynamo " + utils.HexToASCIIString(SerialHex), Id = "1", Address = "USB1" } };
            Later(() => OnDeviceList?.Invoke(this, type, list));
        }

        public void openDevice()
        {
            connected = true;
            Later(() => OnDeviceConnectionStateChanged?.Invoke(this, MTConnectionState.Connected));
        }

        public void closeDevice()
        {
            connected = false;
            Later(() => OnDeviceConnectionStateChanged?.Invoke(this, MTConnectionState.Disconnected));
        }

        public bool isDeviceConnected()
        {
            return connected;
        }

        public int sendDataString(string data)
        {
            if (!connected)
                return 1;
            foreach (string answer in Handle(data))
                Later(() => OnDeviceDataString?.Invoke(this, answer));
            return 0;
        }

        private static string Answer(string group, string command, string status, string data = null)
        {
            return "C00102" + new TLV("C1", group) + new TLV("C2", command) + new TLV("C3", status) + (data == null ? "" : (string)new TLV("C4", data));
        }

        private List<string> Handle(string request)
        {
            List<TLV> tlvs = TLV.parseTLVData(request);
            string group = TLV.getTagValue(tlvs, "C1");
            string command = TLV.getTagValue(tlvs, "C2");
            string data = TLV.getTagValue(tlvs, "C4");
            List<string> answers = new List<string>();
            switch (group + command)
            {
                case "0028": answers.Add(Answer(group, command, "00", SerialHex)); break;
                case "0016": answers.Add(Answer(group, command, "00", FirmwareHex)); break;
                case "020E": answers.Add(Answer(group, command, "00", data + "0100" + KeyNameHex)); break;
                case "0150":
                case "070E": answers.Add(Answer(group, command, "00")); break;
                case "0706": answers.Add(ReadTags(group, command, "Reader", data)); break;
                case "0708": answers.Add(ReadTags(group, command, "Application", data)); break;
                case "0705": answers.Add(WriteTags(group, command, "Reader", data)); break;
                case "0707": answers.Add(WriteTags(group, command, "Application", data)); break;
                case "0110":
                    answers.Add(Answer(group, command, "00"));
                    if (utils.GetLittleEndianU16(data) == 0)
                    {
                        bigBlockSize = utils.GetLittleEndianU32(data.Substring(8));
                        bigBlock = "";
                    }
                    else
                    {
                        bigBlock += data.Substring(8);
                        if (bigBlock.Length / 2 == bigBlockSize)
                            answers.AddRange(Handle(bigBlock));
                    }
                    break;
                default: answers.Add(Answer(group, command, "01")); break;
            }
            return answers;
        }

        /// <param name="data">slot, mode (0F all, 00 the tags listed), database, FA with the tags</param>
        private string ReadTags(string group, string command, string kind, string data)
        {
            string slot = data.Substring(0, 2);
            if (data.Substring(4, 2) != "00")
                return Answer(group, command, "01");
            List<TLV> stored = store.ContainsKey(kind + slot) ? store[kind + slot] : new List<TLV>();
            if (data.Substring(2, 2) != "0F")
            {
                int length = Convert.ToInt32(data.Substring(8, 2), 16);
                List<string> ids = TagIds(data.Substring(length > 0x80 ? 10 + (length & 0x7F) * 2 : 10));
                stored = ids.SelectMany(id => stored.Where(x => x.Tag == id)).ToList();
            }
            return Answer(group, command, "00", slot + "00" + new TLV("FA", string.Concat(stored.Select(x => x.ToString()))));
        }

        private static List<string> TagIds(string data)
        {
            List<string> ids = new List<string>();
            for (int i = 0; i < data.Length;)
            {
                int start = i;
                byte next = Convert.ToByte(data.Substring(i, 2), 16);
                i += 2;
                if ((next & 0x1F) == 0x1F)
                {
                    do
                    {
                        next = Convert.ToByte(data.Substring(i, 2), 16);
                        i += 2;
                    } while ((next & 0x80) != 0);
                }
                ids.Add(data.Substring(start, i - start));
            }
            return ids;
        }

        /// <param name="data">00, slot, operation (01 write, FF clear the database), database, DSN, [FA with the tags], MAC</param>
        private string WriteTags(string group, string command, string kind, string data)
        {
            string slot = data.Substring(2, 2);
            string operation = data.Substring(4, 2);
            if (data.Substring(6, 2) != "00")
                return Answer(group, command, "01");
            if (operation == "FF")
            {
                store.Clear();
            }
            else
            {
                string tags = data.Substring(8 + SerialHex.Length, data.Length - 8 - SerialHex.Length - 8);
                List<TLV> written = TLV.parseTLVData(tags).Where(x => x.Tag != "FA").ToList();
                if (!store.ContainsKey(kind + slot))
                    store[kind + slot] = new List<TLV>();
                store[kind + slot].RemoveAll(x => written.Any(w => w.Tag == x.Tag));
                store[kind + slot].AddRange(written);
            }
            return Answer(group, command, "00");
        }
    }
}
