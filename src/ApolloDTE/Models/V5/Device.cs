/*
 * Wraps one MTSCRA reader behind the IDevice interface. It turns the library's callbacks into
 * DataArrived events, each tagged by kind, and its connect and disconnect changes into
 * ConnectionStateChanged. Plain and extended commands run on thread-pool tasks that one lock
 * serializes. An extended command waits on a TaskCompletionSource that the extended-response
 * callback completes. The constructor builds the device-info, CAPK and EMV-tag helpers around this
 * instance, and GetFunctionModel hands them out by interface. The key helpers split the cached
 * unique-key response into a serial number and a KSN, which are used when asking an IHSM for a
 * MAC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TelsaLio;
using System.Text.RegularExpressions;
using static MTSCRANET.MTSCRAWrapper;

namespace ApolloDTE.Models.V5
{
    class V5Device : IDevice
    {
        /// <summary>
        /// The single library handle for this device; every command, result-code read and callback
        /// goes through it.
        /// </summary>
        MTSCRA scra = new MTSCRA();
        public event EventHandler<IData> DataArrived;
        public event EventHandler<bool> ConnectionStateChanged;

        /// <summary>
        /// Queries the library on every read rather than caching, so Reset can use it to confirm
        /// the device really closed.
        /// </summary>
        public bool Opened { get => scra.IsDeviceConnected();}

        public string DeviceURI { get; set; }

        protected string GetSecurityLevel()
        {
            // Goes straight to the library without taking lockobject and blocks the caller until
            // the reply arrives.
            return SendCommandSync("15");
        }
        public string SecurityLevel { get => GetSecurityLevel(); }
        /// <summary>
        /// Upper-cased so callers can compare product IDs without regard to case.
        /// </summary>
        public string ProductID { get => scra.GetProductID().ToUpper();  }
        public V5Device()
        {
            // Handlers are attached before the helpers are created, so callbacks are already
            // routed when any helper sends a command.
            scra.onDeviceConnectionStateChanged += new MTSCRA.OnDeviceStateChanged(Scra_onDeviceConnectionStateChanged);
            scra.onCardDataStateChanged += new MTSCRA.OnCardDataStateChanged(Scra_onCardDataStateChanged);
            scra.onDeviceExtendedResponse += new MTSCRA.OnDeviceExtendedResponse(Scra_onDeviceExtendedResponse);
            scra.onARQCReceived += new MTSCRA.OnDeviceExtendedResponse(Scra_onARQCReceived);
            scra.onTransactionResult += new MTSCRA.OnDeviceExtendedResponse(Scra_onTransactionResult);
            scra.onDisplayMessageRequest += new MTSCRA.OnDeviceExtendedResponse(Scra_onDisplayMessageRequest);
                scra.onUserSelectionRequest += new MTSCRA.OnDeviceExtendedResponse(Scra_onUserSelectionRequest);
            // Each helper keeps a reference to this device and sends its commands back through
            // SendCommand or SendExtendedCommand.
            _DeviceInfo = new V5DeviceInfo(this);
            _CAPKAccess = new V5CAPK(this);
            _EMVTagsAccess = new V5EMVTags(this);
        }

        private void Scra_onUserSelectionRequest(string extendedResponse)
        {
            Debug.Trace("Scra_onUserSelectionRequest : " + extendedResponse);
            // The raw hex reply is forwarded unparsed; the second HexData argument is the label
            // subscribers use to tell the callback kinds apart.
            DataArrived?.Invoke(this, new HexData(extendedResponse, "Select"));
        }

        private void Scra_onDisplayMessageRequest(string extendedResponse)
        {
            Debug.Trace("Scra_onDisplayMessageRequest : " + extendedResponse);
            DataArrived?.Invoke(this, new HexData(extendedResponse, "Display"));
        }

        private void Scra_onTransactionResult(string extendedResponse)
        {
            Debug.Trace("Scra_onTransactionResult : " + extendedResponse);
            DataArrived?.Invoke(this, new HexData(extendedResponse, "Batch"));
        }

        private void Scra_onARQCReceived(string extendedResponse)
        {
            Debug.Trace("Scra_onARQCReceived : " + extendedResponse);
            DataArrived?.Invoke(this, new HexData(extendedResponse,"ARQC"));
        }

        private void Scra_onDeviceExtendedResponse(string extendedResponse)
        {
            Debug.Trace("Scra_onDeviceExtendedResponse : " + extendedResponse);
            // Completes whichever TaskCompletionSource SendExtendedCommand installed last;
            // TrySetResult ignores a second response for the same command, although the EXTENDED
            // event below still fires for it.
            ExtendedResponsed.TrySetResult(extendedResponse);
            DataArrived?.Invoke(this, new HexData(extendedResponse, "EXTENDED"));
        }

        private void Scra_onCardDataStateChanged(CardDataState cardDataState)
        {
            if (cardDataState == CardDataState.MTSCRA_DATA_READY)
            {
            }
        }

        /// <summary>
        /// Replaced under lockobject at the start of each extended command, so a reply completes
        /// only the command currently waiting.
        /// </summary>
        protected TaskCompletionSource<string> ExtendedResponsed = new TaskCompletionSource<string>();


        private void Scra_onDeviceConnectionStateChanged(DeviceState state)
        {
            if (state == DeviceState.MTSCRA_STATE_CONNECTED)
            {
                // While Reset is closing and reopening the device, both notifications are
                // suppressed so subscribers do not see the intermediate disconnect and reconnect;
                // Reset raises false itself if it fails.
                if(!willReopen)
                    ConnectionStateChanged?.Invoke(this, true);                
            }
            else
            {
                if(!willReopen)
                    ConnectionStateChanged?.Invoke(this, false);
            }
        }


        public Task<bool> Open(string DeviceName)
        {
            // Null or blank names become an empty string, so the library never receives null.
            if (string.IsNullOrWhiteSpace(DeviceName))
                DeviceName = "";

            // Stored so Reset can reopen the same device later.
            DeviceURI = DeviceName;
            // The library reports success as 0, so any other return code yields false rather than
            // an exception.
            return Task.Run(()=> scra.OpenDevice(DeviceURI) == 0);
        }

        public Task<bool> Close()
        {
            // Closing happens synchronously on the caller's thread; the returned task is only a
            // completed true.
            scra.CloseDevice();
            return Task.Run(() => true);            
        }

        public Task<IEnumerable<string>> GetDeviceConnectionType()
        {
            return Task.Run(() => {
                
                // Yields the display names "USB", "Bluetooth LE EMV" and "Serial", which are the
                // values GetDeviceList accepts.
                return ConnectionTypes.Keys.AsEnumerable();
            });
        }

        /// <summary>
        /// Maps each connection name to a start-anchored pattern matched case-insensitively against
        /// device names; for example "hid1" falls under USB because of ^(USB|HID).
        /// </summary>
        private Dictionary<string, string> ConnectionTypes = new Dictionary<string, string>() {

            { "USB","^(USB|HID)" },
            {"Bluetooth LE EMV","^BLEEMV" },
            {"Serial","^Serial" }
        };
        public Task<IEnumerable<string>> GetDeviceList(string ConnectionType="")
        {

            // An empty type falls back to USB.
            if (string.IsNullOrWhiteSpace(ConnectionType))
                ConnectionType = "USB";
            
            return Task.Run(() => {
                List<string> DeviceList = new List<string>();
                try
                {
                    // An unknown type throws KeyNotFoundException here, which the empty catch
                    // turns into an empty list; a failing library call also gives an empty list.
                    Regex Re = new Regex(ConnectionTypes[ConnectionType], RegexOptions.IgnoreCase);

                    string[] list = scra.GetDeviceList();
                    DeviceList.AddRange(list.Where(x => Re.IsMatch(x)));
                }
                catch { }
                return DeviceList.AsEnumerable<string>();
            });
            
        }

        public object GetFunctionModel(Type FunctionType)
        {
            // The tests run in order and the first match wins. IsAssignableFrom is true for the
            // interface itself and for anything it derives from, so typeof(object) returns
            // _DeviceInfo. Any other type returns null.
            if (FunctionType.IsAssignableFrom(typeof(IDeviceInfo)))
                return _DeviceInfo;
            else if (FunctionType.IsAssignableFrom(typeof(ICAPKAccess)))
                return _CAPKAccess;
            else if (FunctionType.IsAssignableFrom(typeof(IEMVTagsAccess)))
                return _EMVTagsAccess;
            else
                return null;
        }
        /// <summary>
        /// True only while Reset runs; it mutes the connection-state handler.
        /// </summary>
        bool willReopen = false;
        /// <summary>
        /// Reset the Device
        /// </summary>
        /// <param name="Reopen">whether reopen device after reset </param>
        /// <returns>If success</returns>
        public async Task<bool> Reset(bool Reopen =true)
        {
            try
            {
                // Set before the command is sent so that any state change the reset triggers is
                // already muted.
                willReopen = Reopen;
                await SendCommand("0200");
                // The result code is read after the command task has finished, outside lockobject.
                bool success = (GetResultCode() == 0);
                if (success)
                {
                    await Close();
                    // A fixed 5-second pause lets the device drop the connection before Opened is
                    // checked; if it still reports connected, the reset counts as failed and no
                    // reopen is tried.
                    await Task.Delay(5000);
                    success = !Opened;
                    // The bools are combined with non-short-circuit &, which gives the same truth
                    // value as &&. With Reopen false, a successful close alone returns true.
                    if (success&Reopen)
                        success = await Open(DeviceURI);

                    // Subscribers learn of a failure here because the handler was muted. A
                    // non-zero result code from the command skips this block and returns false
                    // with no event.
                    if (!success)
                        ConnectionStateChanged?.Invoke(this, false);
                }
                return success;
            }
            catch { }
            finally
            {
                // Always cleared, even on exceptions, so later connection changes are reported
                // again.
                willReopen = false;
            }
            return false;
        }
        /// <summary>
        /// Private lock object to protect the command race condition 
        /// </summary>
        private object lockobject = new object();
        /// <summary>
        /// Send Command Task with simple return String
        /// </summary>
        /// <param name="Command"></param>
        /// <returns></returns>
        public Task<string> SendCommand(string Command)
        {
            return Task.Run(() => {
                // Serializes this command with SendExtendedCommand, so two tasks never talk to the
                // library at once.
                lock(lockobject)
                {
                    Debug.Function("V5Device - SendCommand(" + Command + ")");
                    var Resp = scra.SendCommand(Command);
                    Debug.Function("V5Device - SendCommand(" + Command + ") --> " + Resp);
                    return Resp;
                }
            });
        }
        /// <summary>
        /// Synchronized for some internal device commands
        /// </summary>
        /// <param name="Command"></param>
        /// <returns></returns>
        public string SendCommandSync(string Command)
        {
            // Unlike SendCommand, this neither locks nor leaves the caller's thread.
            return scra.SendCommand(Command);
        }
        public int GetResultCode()
        {
            return scra.GetResultCode();
        }

        /// <summary>
        /// Send Extended Command with return Extended Command Response
        /// </summary>
        /// <param name="ExtendedCommand"></param>
        /// <returns></returns>
        public Task<string> SendExtendedCommand(string ExtendedCommand)
        {
            return Task.Run(() => {
                lock (lockobject)
                {
                    // A fresh source is installed before sending, so a stale completed result from
                    // an earlier command cannot be returned.
                    ExtendedResponsed = new TaskCompletionSource<string>();

                    Debug.Function("V5Device - SendExtendedCommand(" + ExtendedCommand + ")");
                    var Result = scra.SendExtendedCommand(ExtendedCommand);
                    Debug.Function($"V5Device - SendExtendedCommand({ExtendedCommand}) --> Result Code - {Result}");
                    if (Result != 0)
                        throw new Exception("Failed on extended command " + ExtendedCommand);
                    // Waits at most 5 seconds while still holding the lock, so other commands
                    // queue behind a slow reply. Wait does not throw on timeout; the IsCompleted
                    // check below decides.
                    ExtendedResponsed.Task.Wait(5 * 1000);
                    // A non-zero result code wins over a reply that has arrived and is reported as
                    // an exception on the returned task.
                    Result = scra.GetResultCode();
                    if (Result != 0)
                        throw new Exception($"ResultCode Error ({Result}) on extended command {ExtendedCommand}");
                    if (ExtendedResponsed.Task.IsCompleted)
                        return ExtendedResponsed.Task.Result;
                    else
                        throw new TimeoutException("Timeout on extended command " + ExtendedCommand);
                }
            });
        }
        /// <summary>
        /// Send a IData type command
        /// </summary>
        /// <param name="Command"></param>
        /// <returns></returns>
        public async Task<IData> SendCommand(IData Command)
        {
            // Accepts only HexData whose Type is HEX or COMMAND; everything else, including other
            // HexData types, reaches the final throw.
            if(Command is HexData)
            {
                if(Command.Type=="HEX" || Command.Type=="COMMAND")
                {
                    var resp = await SendCommand(Command.Value as string);
                    int ResultCode = GetResultCode();
                    // The message carries the code in hex, so a result code of 26 is reported as
                    // "1A".
                    if (ResultCode != 0)
                        throw new InvalidOperationException(ResultCode.ToString("X"));
                    return new HexData(resp);
                }
            }
            throw new InvalidOperationException("Invalid Data to Send!");
        }

        public Task<IData> SendSecureCommand(IData Command, object HSM = null)
        {
            // Always throws for this device type.
            throw new NotSupportedException();
        }
        protected V5DeviceInfo _DeviceInfo;
        protected V5CAPK _CAPKAccess;
        protected V5EMVTags _EMVTagsAccess;
        
        /// <summary>
        /// Cache of the unique-key response; an empty or null value makes the next GetUIKeyInfo
        /// call ask the device again.
        /// </summary>
        string _UIKeyInfo = "";
        /// <summary>
        /// Internal Function: Get Unique iKey of Device
        /// </summary>
        /// <returns></returns>
        protected async Task<string> GetUIKeyInfo()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_UIKeyInfo))
                {
                    // A new V5DeviceInfo is built here; its UIKey entry sends command "21" through
                    // SendCommand.
                    var DeviceInfo = new V5DeviceInfo(this);            
                    var Result = await DeviceInfo.GetInfo("UIKey");
                    _UIKeyInfo = Result.Value as string;
                }
            }
            catch
            {
                // On failure the cache is cleared and the exception rethrown, so a later call
                // retries.
                _UIKeyInfo = "";
                throw;
            }
            return _UIKeyInfo;
        }

        /// <summary>
        /// Internal Function: Get Device Serial Number
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetDSN()
        {
            string UIK = await GetUIKeyInfo();
            // The serial number is the first 32 hex characters of the unique-key response, so a
            // shorter response throws ArgumentOutOfRangeException.
            return UIK.Substring(0,32);            
        }

        /// <summary>
        /// Internal Function: Get KSN part from UIK
        /// </summary>
        /// <returns></returns>
        protected async Task<string> GetUIKKSN()
        {
            string UIK = await GetUIKeyInfo();
            // The KSN is the 20 hex characters (10 bytes) that follow the serial number, so the
            // response must be at least 52 characters long.
            return UIK.Substring(32, 20);
        }
        /// <summary>
        /// Internal Function: Convert KSN to initial KSN
        /// </summary>
        /// <param name="KSN">Unique KSN</param>
        /// <returns>Initial KSN</returns>
        protected string KSN2InitialKSN(string KSN)
        {
            // KSN must be 20 hex characters, because index 9 is written. Byte 9 becomes 01, byte 8
            // becomes 00, and byte 7 keeps only its top three bits. For example, bytes 7 to 9 of
            // 3F 12 34 become 20 00 01.
            byte[] bKSN = utils.HexStringToByteArray(KSN);
            bKSN[9] = 0x01;
            bKSN[8] = 0x00;
            bKSN[7] = (byte)(bKSN[7] & 0xe0);
            return utils.ByteArrayToHexString(bKSN);
        }

        /// <summary>
        /// For Compatibility with a specific HSM
        /// </summary>
        /// <param name="Data">Encrypted Data</param>
        /// <param name="HSM">Specific HSM</param>
        /// <returns>MAC calculated by HSM</returns>
        public async Task<string> CBCMAC(string Data,object HSM)
        {
            if(HSM is IHSM)
            {
                IHSM Hsm = HSM as IHSM;
                string dsn = await GetDSN();
                string KSN = await GetUIKKSN();
                // The first 7 hex characters of the KSN are appended to the key-name prefix to
                // choose the HSM key.
                string KSID = KSN.Substring(0, 7);
                string InitialKSN = KSN2InitialKSN(KSN);
                string mac = await Hsm.CBCMAC(null,"Test/BDK" + KSID, "1", InitialKSN, Data);
                return mac;
            }
            // Any HSM object that is not an IHSM is rejected with this exception.
            throw new InvalidProgramException("Unsupport HSM!");
            
        }

    }
}
