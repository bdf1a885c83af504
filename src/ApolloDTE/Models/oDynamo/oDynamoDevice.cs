/*
 * Wraps an MTDevice as an IDevice: it opens and closes a device chosen from the list MTDevice
 * reports, sends hex TLV command strings, and matches incoming replies to waiting callers. Each
 * reply is parsed into TLV tags and keyed by the values of C0, C1 and C2. The reply first goes to
 * the handlers registered in the constructor, then completes any task in identifiedTasks with the
 * same key, then is reassembled if it is a big-block chunk, and last is raised through DataArrived
 * as raw hex. SendCommand registers a waiter before sending, so callers can await the reply text,
 * while connection events complete the task that Open or Reset is awaiting.
 */
using TelsaLio;
using MTCMS;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ApolloDTE.Models.oDynamo
{
    class oDynamoDevice : IDevice
    {


        /// <summary>
        /// Callback for an unsolicited message; it gets the parsed C3 value and the C4 value, or E0
        /// when C4 is blank or whitespace.
        /// </summary>
        protected delegate void IncommingMessageHandler(int C3, string C4orE0);
        private MTDevice Device = new MTDevice();
        /// <summary>
        /// Handlers keyed by message id; several handlers may share an id, and every one of them
        /// runs for a matching message.
        /// </summary>
        protected List<KeyValuePair<string, IncommingMessageHandler>> IncommingMessageHandlerList = new List<KeyValuePair<string, IncommingMessageHandler>> ();
        /// <summary>
        /// Replaced on each GetDeviceList call and completed with the device names by
        /// Device_OnDeviceList.
        /// </summary>
        private TaskCompletionSource<string[]> deviceArrivedTask = new TaskCompletionSource<string[]>();
        /// <summary>
        /// Last list reported by MTDevice; Open looks device names up here, so GetDeviceList has to
        /// run before Open.
        /// </summary>
        private List<MTDeviceInformation> deviceList = new List<MTDeviceInformation>();
        /// <summary>
        /// Completed with true on Connected and false on Disconnected; Open replaces it before
        /// opening and then awaits it.
        /// </summary>
        private TaskCompletionSource<bool> deviceConnectionStateChangedTask = new TaskCompletionSource<bool>();
        /// <summary>
        /// The reverse of the connection task, completed with true on Disconnected; Reset replaces
        /// it before closing and waits on it before reopening.
        /// </summary>
        private TaskCompletionSource<bool> deviceDisconnectionStateChangedTask = new TaskCompletionSource<bool>();
        

        protected void RegisterIncommingMessageHandler(string messageId, IncommingMessageHandler handler)
        {
            IncommingMessageHandlerList.Add(new KeyValuePair<string, IncommingMessageHandler>(messageId, handler));
        }

        public event EventHandler<IData> DataArrived;


        /// <summary>
        /// Adds a waiter for the next message with this id, and the returned task completes with
        /// the full received data string. Duplicate ids are allowed, and one reply completes all of
        /// them.
        /// </summary>
        public Task<string> registerIncommingMessage(string msgId)
        {
            var tcs = new TaskCompletionSource<string>();
            lock (identifiedTasks) identifiedTasks.Add(new KeyValuePair<string, TaskCompletionSource<string>>(msgId, tcs));
            System.Diagnostics.Debug.WriteLine("Register task " + tcs.Task.Id + " for " + msgId);
            return tcs.Task;
        }
        /// <summary>
        /// Drops every waiter holding this task; the task itself is left incomplete.
        /// </summary>
        public void cancelIncommingMessageTask(Task<string> task)
        {
            lock (identifiedTasks) identifiedTasks.RemoveAll(x => x.Value.Task == task);
        }
        private void SendBackData(IData Data)
        {
            DataArrived?.Invoke(this, Data);
        }
        /// <summary>
        /// C3 of the most recently received message, parsed as hex; it is set to 0 when C3 does not
        /// parse as hex.
        /// </summary>
        private int m_ResultCode = 0;
        internal int ResultCode => m_ResultCode;
        /// <summary>
        /// Total byte count announced by the block-0 chunk of a big-block transfer, with the
        /// running count of data bytes received since that chunk.
        /// </summary>
        private ulong bigBlockDataSize = 0;
        private ulong receivedBlockDataLength = 0;
        /// <summary>
        /// Chunk payloads as hex, keyed by block id so they can be joined in id order.
        /// </summary>
        private Dictionary<UInt16, string> bigBlockBuffer = new Dictionary<ushort, string>();
        /// <summary>
        /// Runs for every data string MTDevice delivers, and again for each reassembled big block.
        /// The try around handler dispatch and waiter completion discards any exception, so the
        /// big-block step and the DataArrived event still run.
        /// </summary>
        private void Device_OnDeviceDataString(object sender, string dataString)
        {
            Debug.Trace("oDynamo Receive Data: " + dataString);
            
            var tlvs = TLV.parseTLVData(dataString);
            // The message id is the concatenated values of C0, C1 and C2, and both handlers and
            // waiters are matched on this string.
            string msgId = TLV.getTagValue(tlvs, "C0") + TLV.getTagValue(tlvs, "C1") + TLV.getTagValue(tlvs, "C2");
            try
            {
                Int32.TryParse(TLV.getTagValue(tlvs, "C3"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out m_ResultCode);
                if (m_ResultCode != 0)
                {
                    System.Diagnostics.Debug.WriteLine("Error in C3!");
                }

                string C4 = TLV.getTagValue(tlvs, "C4");
                string E0 = TLV.getTagValue(tlvs, "E0");
                // Unsolicited handlers run before any waiter is completed.
                IncommingMessageHandlerList.Where(x => x.Key == msgId).ToList().ForEach(x => x.Value(m_ResultCode, string.IsNullOrWhiteSpace(C4) ? E0 : C4));

                List<KeyValuePair<string, TaskCompletionSource<string>>> tcsList;
                lock (identifiedTasks)
                {
                    tcsList = identifiedTasks.Where(x => x.Key == msgId).ToList();
                    // When no waiter has the exact id, the same C1 and C2 are tried with a leading
                    // 02 swapped for 03, or 03 swapped for 02. For example, reply 030110 with only
                    // a waiter for 020110 completes that waiter, which lets a reply starting with
                    // 03 finish a SendCommand call.
                    if (tcsList.Count == 0 && msgId.StartsWith("03") && identifiedTasks.Any (x => x.Key == "02" + msgId.Substring (2)))
                    {
                        System.Diagnostics.Debug.WriteLine ("Reponse replaced for " + msgId);
                        msgId = "02" + msgId.Substring(2);
                        tcsList = identifiedTasks.Where(x => x.Key == msgId).ToList();
                    }
                    else if (tcsList.Count == 0 && msgId.StartsWith("02") && identifiedTasks.Any(x => x.Key == "03" + msgId.Substring(2)))
                    {
                        System.Diagnostics.Debug.WriteLine("Reponse replaced for " + msgId);
                        msgId = "03" + msgId.Substring(2);
                        tcsList = identifiedTasks.Where(x => x.Key == msgId).ToList();
                    }
                    // Waiters are removed under the lock and completed outside it, so each gets
                    // SetResult once from here, and any continuations SetResult runs inline do not
                    // run while the lock is held.
                    identifiedTasks.RemoveAll(x => x.Key == msgId);
                }
                System.Diagnostics.Debug.WriteLine("Remove for " + msgId);
                tcsList.ForEach(x => {
                    System.Diagnostics.Debug.WriteLine("Set Result for " + x.Value.Task.Id);
                    x.Value.SetResult(dataString);
                });
            }
            catch
            {

            }

            try
            {
                // Big-block chunk: C4 holds a little-endian block id in its first 4 hex chars.
                // Block 0 gives the total size from char 8 on and resets the buffer, while other
                // blocks carry a 16-bit length in chars 4 to 8 and their data from char 8.
                if (msgId == "030110")
                {
                    string UpdateData = TLV.getTagValue(tlvs, "C4");
                    UInt16 blockId = utils.GetLittleEndianU16(UpdateData.Substring(0, 4));
                    if (blockId == 0)
                    {
                        bigBlockDataSize = utils.GetLittleEndianU32(UpdateData.Substring(8));
                        receivedBlockDataLength = 0;
                        System.Diagnostics.Debug.WriteLine("Bigblock data come in : length = " + bigBlockDataSize.ToString("X8"));
                        bigBlockBuffer.Clear();
                    }
                    else
                    {
                        UInt16 dataLength = utils.GetLittleEndianU16(UpdateData.Substring(4, 4));
                        receivedBlockDataLength += dataLength;
                        bigBlockBuffer.Add(blockId, UpdateData.Substring(8));
                        // The data is complete only when the byte count equals the total exactly;
                        // a total of 50 with chunks of 48 and 2 bytes reaches 48, then 50, and
                        // then the data is joined. A repeated block id makes Dictionary.Add throw,
                        // and the catch below discards that exception.
                        if (receivedBlockDataLength == bigBlockDataSize)
                        {
                            string fullBlock = String.Join("", bigBlockBuffer.OrderBy(x => x.Key).Select(x => x.Value));
                            // The joined data is fed back through this method on the thread pool
                            // as a new message, so it reaches handlers, waiters and DataArrived.
                            _ = Task.Run(() => { Device_OnDeviceDataString(this, fullBlock); });
                        }
                    }
                }
            }
            catch
            {

            }
            // Every received string, including reassembled big blocks, is raised as raw HEX data.
            SendBackData(new HexData(dataString, "HEX"));
        }
        protected List<KeyValuePair<string, TaskCompletionSource<string>>> identifiedTasks = new List<KeyValuePair<string, TaskCompletionSource<string>>>();

        /// <summary>
        /// Serializes the register-then-send step in SendCommand.
        /// </summary>
        private object lockobject = new object();


        /// <summary>
        /// Because this is async void, a caller cannot observe an exception thrown here, so a
        /// failure of the connect-time command is caught and logged. ConnectionStateChanged(true)
        /// is raised only after that command has replied or failed.
        /// </summary>
        private async void Device_OnDeviceConnectionStateChanged(object sender, MTConnectionState state)
        {
            if (state == MTConnectionState.Connected)
            {
                // TrySetResult leaves an already completed task unchanged, so repeated state
                // events do not throw.
                if (deviceConnectionStateChangedTask != null) deviceConnectionStateChangedTask.TrySetResult(true);
                if (deviceDisconnectionStateChangedTask != null) deviceDisconnectionStateChangedTask.TrySetResult(false);
                try
                {
                    await SendCommand("C00101C10101C20150C4020100");
                }
                catch (Exception e)
                {
                    Debug.Error("oDynamo connected - " + e.Message);
                }
                ConnectionStateChanged?.Invoke(this, true);
            }
            if (state == MTConnectionState.Disconnected)
            {
                if (deviceConnectionStateChangedTask != null) deviceConnectionStateChangedTask.TrySetResult(false);
                if (deviceDisconnectionStateChangedTask != null) deviceDisconnectionStateChangedTask.TrySetResult(true);
                ConnectionStateChanged?.Invoke(this, false);
            }
        }



        private void Device_OnDeviceList(object sender, MTConnectionType connectionType, List<MTDeviceInformation> deviceList)
        {
            this.deviceList = deviceList;
            deviceArrivedTask.TrySetResult(deviceList.Select(x => x.Name).ToArray());
        }

        /// <summary>
        /// Closes on the thread pool and reports true whenever closeDevice returns; any
        /// Disconnected event is reported separately through the connection-state handler.
        /// </summary>
        public Task<bool> Close()
        {
            return Task.Run(() =>
            {
                Device.closeDevice();
                return true;
            });
        }

        public Task<IEnumerable<string>> GetDeviceConnectionType()
        {
            return Task.Run(() =>
            {
                return new string[] {"USB", "Serial", "IP" } as IEnumerable<string>;
            });
        }

        private string _EMVKey = "";
        /// <summary>
        /// A blank type maps to USB, other names are matched case-insensitively, and any other name
        /// throws. A fresh task is created before the request so the list event completes this
        /// call; there is no timeout here.
        /// </summary>
        public async Task<IEnumerable<string>> GetDeviceList(string ConnectionType = "")
        {
            MTConnectionType Type = MTConnectionType.USB;
            if (string.IsNullOrWhiteSpace(ConnectionType)) Type = MTConnectionType.USB;
            else if (string.Compare("USB", ConnectionType, true) == 0) Type = MTConnectionType.USB;
            else if (string.Compare("Serial", ConnectionType, true) == 0) Type = MTConnectionType.Serial;
            else if (string.Compare("IP", ConnectionType, true) == 0) Type = MTConnectionType.IP;
            else throw new InvalidOperationException ("Invalid Connection Type");

            deviceArrivedTask = new TaskCompletionSource<string[]>();
            Device.setConnectionType(Type);
            Device.requestDeviceList(Type);
            return await deviceArrivedTask.Task;
        }

        protected string hexDSN = "";
        public string DeviceURI { get; set; }
        /// <summary>
        /// Returns false on any exception, including a name missing from the list of the last
        /// GetDeviceList. The cached DSN and EMV key are cleared, and the task is replaced before
        /// openDevice so that only a state event after this call completes it.
        /// </summary>
        public async Task<bool> Open(string DeviceName)
        {
            try
            {
                MTDeviceInformation dev = deviceList.First(x => x.Name == DeviceName);
                Device.setDeviceID(dev.Id);
                Device.setAddress(dev.Address);
                DeviceURI = DeviceName;
                deviceConnectionStateChangedTask = new TaskCompletionSource<bool>();
                hexDSN = "";
                _EMVKey = "";
                Device.openDevice();
                bool result = await deviceConnectionStateChangedTask.Task;
                return result;
            } catch {}

            return false;
        }

        /// <summary>
        /// Subscribes to MTDevice events and registers the unsolicited handlers: 030411 is raised
        /// as HEX data and 020412 as TLV data, both of type MSR.
        /// </summary>
        public oDynamoDevice()
        {
            Device.OnDeviceList += new MTDevice.DeviceListHandler(Device_OnDeviceList);
            Device.OnDeviceConnectionStateChanged += new MTDevice.DeviceConnectionStateHandler(Device_OnDeviceConnectionStateChanged);
            Device.OnDeviceDataString += new MTDevice.DeviceDataStringHandler(Device_OnDeviceDataString);
            RegisterIncommingMessageHandler("030411", Msg030411);
            RegisterIncommingMessageHandler("020412", Msg020412);
        }


        private void Msg030411(int C3, string C4orE0)
        {
            SendBackData(new HexData(C4orE0, "MSR"));
        }
        private void Msg020412(int C3, string C4orE0)
        {
            SendBackData(new TLVData(C4orE0, "MSR"));
        }

        /// <summary>
        /// The waiter id is 02 plus the command's C1 and C2, whatever C0 the command uses; the
        /// 02/03 substitution in the receive handler lets a reply starting with 03 complete it as
        /// well.
        /// </summary>
        public Task<string> SendCommand(string Command)
        {
            List<TLV> sending = TLV.parseTLVData(Command);
            var msgId = "02" + TLV.getTagValue(sending, "C1") + TLV.getTagValue(sending, "C2");
            // Registering before sending ensures the waiter exists before any reply arrives. A
            // non-zero return from sendDataString removes the waiter and throws.
            lock (lockobject)
            {
                var task = registerIncommingMessage(msgId);
                try
                {
                    int ret = Device.sendDataString(Command);
                    if (ret != 0)
                    {
                        cancelIncommingMessageTask(task);
                        throw new InvalidOperationException("SendCommand - " + Command + " failed with 0x" + ret.ToString("X"));
                    }
                    return task;
                }
                catch (Exception e)
                {
                    cancelIncommingMessageTask(task);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Reads the live connection state from MTDevice instead of a cached flag.
        /// </summary>
        public bool Opened { get => Device.isDeviceConnected(); }
        

        /// <summary>
        /// Fetches the EMV key info through oDynamoDeviceInfo once per open and caches it; on
        /// failure the cache is cleared and the exception is rethrown.
        /// </summary>
        protected async Task<string> GetUIKeyInfo()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_EMVKey))
                {
                    oDynamoDeviceInfo DeviceInfo = new oDynamoDeviceInfo(this);
                    IData Result = await DeviceInfo.GetInfo("EMV Key");
                    _EMVKey = Result.Value;
                }
            }
            catch
            {
                _EMVKey = "";
                throw;
            }
            return _EMVKey;
        }

        /// <summary>
        /// Caches the C4 value of the reply as hex until Open clears it.
        /// </summary>
        public async Task<string> GetDSN()
        {
            if (string.IsNullOrWhiteSpace(hexDSN))
            {
                string dsnResp = await SendCommand("C00101C10100C20128");
                var tlvs = TLV.parseTLVData(dsnResp);
                hexDSN = TLV.getTagValue(tlvs, "C4");
            }
            return hexDSN;
        }

        /// <summary>
        /// Only IHSM objects are accepted. The HSM computes the MAC with a key name made of "Test/"
        /// plus the key info, and the last 8 hex chars (4 bytes) of its result are returned.
        /// </summary>
        public async Task<string> CBCMAC(string DataToMac, object HSM)
        {
            if (HSM is IHSM)
            {
                IHSM Hsm = HSM as IHSM;
                string dsn = await GetDSN();
                string KSID = await GetUIKeyInfo();
                string mac = await Hsm.IPAD_CBCMAC(null, new string[] { "Test/" + KSID, DataToMac });
                return mac.Substring(mac.Length - 8, 8);
            }
            throw new InvalidProgramException ("Unsupport HSM!");
        }

        /// <summary>
        /// Splits a hex command into big-block chunk commands. The first carries block 0 and the
        /// total byte length, and each later one carries its block id, its byte length and up to
        /// blockDataSize bytes of data, with the numbers passed through HexStringSwapOrder. For
        /// example, 50 bytes with blockDataSize 48 gives a header, block 1 with 48 bytes and block
        /// 2 with 2 bytes, while an empty command gives only the header.
        /// </summary>
        public static string[] BuildBigBlockCommands(string command, int blockDataSize)
        {
            List<string> cmds = new List<string>();
            string bigblock = "C00101C10101C20110";

            string pheader = "00000400" + utils.HexStringSwapOrder((command.Length / 2).ToString("X8"));
            cmds.Add(bigblock + new TLV("C4", pheader, -1));
            int blockId = 1;
            string toSendData = command;
            while (toSendData.Length > 0)
            {
                string toSend = "";
                // blockDataSize counts bytes, so it is doubled before being compared with hex
                // characters.
                if (toSendData.Length > blockDataSize * 2)
                {
                    toSend = toSendData.Substring(0, blockDataSize * 2);
                    toSendData = toSendData.Substring(blockDataSize * 2);
                }
                else
                {
                    toSend = toSendData;
                    toSendData = "";
                }
                string Body = utils.HexStringSwapOrder(blockId.ToString("X4")) + utils.HexStringSwapOrder((toSend.Length / 2).ToString("X4")) + toSend;
                cmds.Add(bigblock + new TLV("C4", Body, -1));
                blockId++;
            }
            return cmds.ToArray();
        }
        /// <summary>
        /// Registers for the final reply before sending any chunk; its id comes from the wrapped
        /// command's C1 and C2. Each chunk's own reply must have C3 equal to 00, or the transfer
        /// stops with an exception and the final waiter is removed.
        /// </summary>
        public async Task<string> SendBigBlockString(string bigBlockString, int blockSize = 48)
        {
            List<TLV> sending = TLV.parseTLVData(bigBlockString);
            var msgId = "02" + TLV.getTagValue(sending, "C1") + TLV.getTagValue(sending, "C2");

            System.Diagnostics.Debug.WriteLine("Big Block Data:\n" + bigBlockString);
            var cmds = BuildBigBlockCommands(bigBlockString, blockSize);
            if (cmds.Length == 0) throw new InvalidOperationException ("Invalid parameter");
            var task = registerIncommingMessage(msgId);
            try
            { 
                foreach (string cmd in cmds)
                {
                    System.Diagnostics.Debug.WriteLine(DateTime.Now + "SendCommand - " + cmd);
                    string response = await SendCommand(cmd);
                    System.Diagnostics.Debug.WriteLine(DateTime.Now + "Response - " + response);
                    var tlvs = TLV.parseTLVData(response);
                    string resultCode = TLV.getTagValue(tlvs, "C3");
                    if (resultCode != "00")
                    {
                        throw new InvalidOperationException("Command response - " + response);
                    }
                }

                return await task;
            }
            catch (Exception e)
            {
                cancelIncommingMessageTask(task);
                throw e;
            }
        }

        /// <summary>
        /// Only HexData of type HEX or COMMAND is sent: its value goes through the string overload,
        /// and the reply comes back as HEX data.
        /// </summary>
        public async Task<IData> SendCommand(IData Command)
        {
            if (Command is HexData)
            {
                if (Command.Type == "HEX" || Command.Type == "COMMAND")
                {
                    string resp = await SendCommand(Command.Value);
                    return new HexData(resp, "HEX");
                }
            }
            throw new InvalidOperationException("Invalid Data to Send!");
        }

        public Task<IData> SendSecureCommand(IData Command, object HSM = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The disconnection task is replaced before closing so the Disconnected event from this
        /// close completes it; reopening waits for that event and then opens the same DeviceURI.
        /// </summary>
        public async Task<bool> Reset(bool Reopen = true)
        {
            deviceDisconnectionStateChangedTask = new TaskCompletionSource<bool>();
            bool success = await Close();
            if (success & Reopen) success = await deviceDisconnectionStateChangedTask.Task && await Open(DeviceURI);
            return success;
        }

        /// <summary>
        /// IsAssignableFrom is checked on the requested type, so asking for IDeviceInfo,
        /// IEMVTagsAccess or a type they derive from returns a model, and anything else gives null.
        /// </summary>
        public object GetFunctionModel(System.Type FunctionType)
        {
            if (FunctionType.IsAssignableFrom(typeof(IDeviceInfo)))             return new oDynamoDeviceInfo(this);
            else if (FunctionType.IsAssignableFrom(typeof(IEMVTagsAccess)))     return new oDynamoEMVTags(this);
            else                                                                return null;
        }

        public event EventHandler<bool> ConnectionStateChanged;
    }
}
