/*
 * Wraps the native MTSCRA.DLL card reader library so managed code can open a reader, send
 * commands, read swiped card data and run EMV transactions. The nested mtuscra_dll class only
 * declares the P/Invoke entry points, and MTSCRA is the public face built on top of it. Most
 * getters copy an ANSI string pointer returned by the native side into a managed string, and the
 * transaction calls also convert byte arrays to hex text and back. Native callbacks reach
 * application code through delegate fields that the MTSCRA constructor builds and OpenDevice
 * registers, and each field re-raises a public event. OpenDevice must therefore run before any
 * card, data or transaction event can fire, and the MTSCRA instance must stay alive while the
 * device is open, because its fields are what keep the registered delegates from being garbage
 * collected.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;

namespace MTSCRANET
{
    public class MTSCRAWrapper
    {
        /// <summary>
        /// Backed by uint so each value is 32 bits wide, the same size the native library writes
        /// through MTUSCRAGetDeviceState's out parameter and passes to the device state callback.
        /// The numeric values must match the native codes, so renumbering them would misreport the
        /// connection state.
        /// </summary>
        public enum DeviceState : uint
        {
            MTSCRA_STATE_DISCONNECTED = 0,
            MTSCRA_STATE_CONNECTED = 1,
            MTSCRA_STATE_ERROR = 2,
        }

        /// <summary>
        /// Also uint backed, because it is marshalled by value into the card data callback and
        /// written through MTUSCRAGetCardDataState's out parameter. The values must match the
        /// native codes, so they cannot be reordered or renumbered.
        /// </summary>
        public enum CardDataState : uint
        {
            MTSCRA_DATA_NOTREADY = 0,
            MTSCRA_DATA_READY = 1,
            MTSCRA_DATA_ERROR = 2
        }

        /// <summary>
        /// Filled by MTUSCRAGetCardData, which receives it by ref. The order of the fields, the
        /// string buffer sizes and the uint widths together set the byte layout the native side
        /// writes into. Adding, moving or resizing any field shifts every later offset and corrupts
        /// the values read back. The strings are inline fixed-size buffers, not pointers, so the
        /// whole record is copied in one block.
        /// </summary>
        public struct MTMSRDATA
        {
            /// <summary>
            /// Base buffer size for every inline string. The two combined card data fields use
            /// three times this, which is 768, and every other string field uses 256.
            /// </summary>
            const int DEF_MSR_DATA_LEN = 256;
            /// <summary>
            /// ByValTStr with SizeConst 768 reserves 768 characters inline. The marshaller keeps
            /// room for a terminating null, so at most 767 characters come back, and longer native
            /// content is cut short.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN * 3)]
            public string m_szCardData;             //Card Track Data. With delimiters if sending command TransArm.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN * 3)]
            public string m_szCardDataMasked;       //Masked Card Track Data. With delimiters if sending command TransArm.
            /// <summary>
            /// Each per-track buffer is 256 characters inline, so a track string read back holds at
            /// most 255 characters after the null terminator is accounted for.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szTrack1Data;           //Track 1 Data. If data is encrypted, this is raw data in hex string without delimiters
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szTrack2Data;           //Track 2 Data. If data is encrypted, this is raw data in hex string without delimiters
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szTrack3Data;           //Track 3 Data. If data is encrypted, this is raw data in hex string without delimiters
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szTrack1DataMasked;     //Masked Track 1 Data.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szTrack2DataMasked;     //Masked Track 2 Data.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szTrack3DataMasked;     //Masked Track 3 Data.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szMagnePrintData;       //Card Magneprint data in hex string.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szCardEncodeType;		//Card encode type flag, as returned by the device. See [SDKANDSAMPLECODE-56].
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szMagnePrintStatus;		//Magneprint status
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szDUKPTSessionID;       //DUKPT Session ID for encryption.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szDeviceSerialNumber;   //Device serial number.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szDUKPTKSN;             //DUKPT KSN for encryption.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szFirstName;			//Card holder first name
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szLastName;				//Card holder last name
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szPAN;					//BIN
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szMonth;				//Expiration month
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DEF_MSR_DATA_LEN)]
            public string m_szYear;					//Expiration year
            /// <summary>
            /// The uint fields follow all the string buffers, so their offsets depend on the total
            /// size of the strings above them. Changing DEF_MSR_DATA_LEN moves all of them.
            /// </summary>
            public uint m_dwReaderID;               //ID the device. See device definition in [SDKANDSAMPLECODE-56]
            /// <summary>
            /// Only a plain number as the native side supplies it. Nothing here checks it against
            /// the actual length of m_szMagnePrintData.
            /// </summary>
            public uint m_dwMagnePrintLength;		//Magneprint data length in hex string
            public uint m_dwMagnePrintStatus;		//Magneprint status. 
            public uint m_dwTrack1Length;
            public uint m_dwTrack2Length;
            public uint m_dwTrack3Length;
            public uint m_dwTrack1LengthMasked;     //Equal to Track1 unmasked length.
            public uint m_dwTrack2LengthMasked;
            public uint m_dwTrack3LengthMasked;		//Equal to Track2 unmasked length.
            public uint m_dwCardEncodeType;         //see [SDKANDSAMPLECODE-56] for card type definition.
            /// <summary>
            /// The three decode status fields are copied straight from the device with no
            /// interpretation. ToString prints them side by side as TK1DcdStatus, TK2DcdStatus and
            /// TK3DcdStatus.
            /// </summary>
            public uint m_dwTrack1DcdStatus;        //Track decode status.
            public uint m_dwTrack2DcdStatus;        //Track decode status.
            public uint m_dwTrack3DcdStatus;        //Track decode status.
            public uint m_dwCardSwipeStatus;        //Card data status. Use GetCardDataState to get realtime card data status.
            public uint m_dwBatteryLevel;		//Battery level. For BulleT/Tablet firmware version 1.05 (Buillet)/2.05 (tablet) onlye.

            /// <summary>
            /// Builds a multi-line text dump of every field, one "Label:value" per line, each ended
            /// by CRLF. The output includes the unmasked track data, the cardholder names, PAN,
            /// expiry and KSN, so any log or screen it is written to receives all of them.
            /// </summary>
            public override string ToString()
            {
                // The reader ID line uses the same argument twice, once in decimal and once as
                // uppercase hex. For example, m_dwReaderID 26 prints "ReaderID:26,0x1A". String
                // fields still null, such as those in a struct the native call never filled, print
                // as empty text after the label.
                return
                "CardData:\r\n" +
                string.Format("CardSwipeStatus:{0}\r\n", m_dwCardSwipeStatus) +
                string.Format("CardData:{0}\r\n", m_szCardData) +
                string.Format("CardDataMasked:{0}\r\n", m_szCardDataMasked) +
                string.Format("TK1DcdStatus={0},TK2DcdStatus={1},TK3DcdStatus={2}\r\n", m_dwTrack1DcdStatus, m_dwTrack2DcdStatus, m_dwTrack3DcdStatus) +
                string.Format("ReaderID:{0},0x{0:X}\r\n", m_dwReaderID) +
                string.Format("DeviceSerial:{0}\r\n", m_szDeviceSerialNumber) +
                string.Format("EncodeType={0},{1}\r\n", m_szCardEncodeType, m_dwCardEncodeType) +
                string.Format("DUKPTKSN:{0}\r\n", m_szDUKPTKSN) +
                string.Format("FirstName:{0}\r\n", m_szFirstName) +
                string.Format("LastName:{0}\r\n", m_szLastName) +
                string.Format("Year:{0}\r\n", m_szYear) +
                string.Format("Month:{0}\r\n", m_szMonth) +
                string.Format("PAN:{0}\r\n", m_szPAN) +
                string.Format("DUKPTSessionID:{0}\r\n", m_szDUKPTSessionID) +
                string.Format("Track1Len={0},Track2Len={1},Track3Len={2}\r\n", m_dwTrack1Length, m_dwTrack2Length, m_dwTrack3Length) +
                string.Format("MaskedTrack1Len={0},MaskedTrack2Len={1},MaskedTrack3Len={2}\r\n", m_dwTrack1LengthMasked, m_dwTrack2LengthMasked, m_dwTrack3LengthMasked) +
                string.Format("Track1:{0}\r\n", m_szTrack1Data) +
                string.Format("Track2:{0}\r\n", m_szTrack2Data) +
                string.Format("Track3:{0}\r\n", m_szTrack3Data) +
                string.Format("Masked Track1:{0}\r\n", m_szTrack1DataMasked) +
                string.Format("Masked Track2:{0}\r\n", m_szTrack2DataMasked) +
                string.Format("Masked Track3:{0}\r\n", m_szTrack3DataMasked) +
                string.Format("MagnePrint:{0}\r\n", m_szMagnePrintData) +
                string.Format("MagnePrintLength:{0}\r\n", m_dwMagnePrintLength) +
                string.Format("MPrintStatus={0},{1}\r\n", m_szMagnePrintStatus, m_dwMagnePrintStatus) +
                string.Format("Battery Level={0}\r\n", m_dwBatteryLevel);
            }
        }


        /// <summary>
        /// Declares every import from MTSCRA.DLL with no logic of its own. Functions marked with a
        /// SysUInt return hand back a pointer-sized address of an ANSI string held by the native
        /// library. The MTSCRA wrappers copy it with Marshal.PtrToStringAnsi and never release it,
        /// so ownership of that memory stays with the native side. Without an explicit CharSet,
        /// string parameters are marshalled as ANSI by default.
        /// </summary>
        internal class mtuscra_dll
        {
            //
            // Delegates
            //
            //**********************The type of callback function invoked when MSR card data status changes.****************************
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void CallBackCardDataStateChanged(CardDataState cardDataState);

            //**********************The type of callback function invoked when device connectoin status changes.****************************
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void CallBackDeviceStateChanged(DeviceState deviceState);

            //**************For MSR devices, mostly used on desktop platforms only. Tablet/handheld devices use different callback to 
            //process some response regarding magnesafe v2.0 KSN encryption.
            [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
            public delegate void CallBackOnDeviceResponse([MarshalAs(UnmanagedType.LPStr)] string HexResponse);

            //
            //MSR Dll interfaces
            //

            //**************************Return device list after connection between device and the library has been made.
            //                          if returns "start_increment_tty", then device is HID interface and application
            //                          should start to call CloseDevice and then call OpenDevice. This procedure will repeat
            //                          untill the device is opened.
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr MTUSCRAGetDeviceList();

            /// <summary>
            /// Returns a pointer to the SDK version text. It is read through GetSDKVersion in
            /// MTSCRA, which returns null if the pointer is zero.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetSDKVersion();

            //**************************Find and open device.
            [DllImport("MTSCRA.DLL", EntryPoint = "MTUSCRAOpenDevice", CallingConvention = CallingConvention.StdCall)]
            public static extern uint MTUSCRAOpenDevice(string pathScheme);

            //**************************Close connection to the device.
            [DllImport("MTSCRA.DLL", EntryPoint = "MTUSCRACloseDevice", CallingConvention = CallingConvention.StdCall)]
            public static extern uint MTUSCRACloseDevice();

            //**************************Returns true if device is connected.
            [DllImport("MTSCRA.DLL", EntryPoint = "MTUSCRAIsDeviceConnected", CallingConvention = CallingConvention.StdCall)]
            public static extern bool MTUSCRAIsDeviceConnected();

            /// <summary>
            /// lpResult is a caller-allocated buffer, and lpdwResultLen tells the native side its
            /// capacity. The MTSCRA wrapper passes 2048 for both, so the native side must not write
            /// more than that. lpdwCmdLen is the managed character count of lpCmd, which equals its
            /// ANSI byte count only when every character is single-byte.
            /// </summary>
            [DllImport("MTSCRA.DLL", EntryPoint = "MTUSCRASendCommand", CallingConvention = CallingConvention.StdCall)]
            public static extern uint MTUSCRASendCommand(string lpCmd, int lpdwCmdLen, [MarshalAs(UnmanagedType.LPStr)] StringBuilder lpResult, int lpdwResultLen);

            /// <summary>
            /// Same signature and buffer contract as MTUSCRASendCommand, bound to a different
            /// native entry point.
            /// </summary>
            [DllImport("MTSCRA.DLL", EntryPoint = "MTUSCRASendCommandWithLength", CallingConvention = CallingConvention.StdCall)]
            public static extern uint MTUSCRASendCommandWithLength(string lpCmd, int lpdwCmdLen, [MarshalAs(UnmanagedType.LPStr)] StringBuilder lpResult, int lpdwResultLen);

            //**************************Send HID commands that are defined by .NET SDK software for TelsaLio Universal
            //MSR devices. Other commands must use SDK interfaces. Applications can make their own call sequences from the
            //SDK interfaces for their own convenience, but not recommended.
            [DllImport("MTSCRA.DLL", EntryPoint = "SendCommand", CharSet = CharSet.Ansi)]
            public static extern IntPtr SendCommand([MarshalAs(UnmanagedType.LPStr)] string lpCmd);

            //**************************Return card data. ONly for MSR devices.
            [DllImport("MTSCRA.DLL", EntryPoint = "MTUSCRAGetCardData", CallingConvention = CallingConvention.StdCall)]
            public static extern uint MTUSCRAGetCardData(ref MTMSRDATA lpMTMSRDATA);

            //**************************Return card data as a string. ONly for MSR devices.
            //                          Application must process the string to get information needed.
            [DllImport("MTSCRA.DLL", EntryPoint = "MTUSCRAGetCardDataStr", CallingConvention = CallingConvention.StdCall)]
            public static extern uint MTUSCRAGetCardDataStr([MarshalAs(UnmanagedType.LPStr)] ref string lpStrData, string lpStrFieldDelimiter);

            //**************************Clear card data buffer in SDK kernel.
            [DllImport("MTSCRA.DLL", EntryPoint = "MTUSCRAClearBuffer", CallingConvention = CallingConvention.StdCall)]
            public static extern void MTUSCRAClearBuffer();

            //**************************Returns the realtime device connection status.
            [DllImport("MTSCRA.DLL", EntryPoint = "MTUSCRAGetDeviceState", CallingConvention = CallingConvention.StdCall)]
            public static extern void MTUSCRAGetDeviceState(out DeviceState lpdwDeviceState);

            //**************************Returns the realtime MSR card data status.
            [DllImport("MTSCRA.DLL", EntryPoint = "MTUSCRAGetCardDataState", CallingConvention = CallingConvention.StdCall)]
            public static extern void MTUSCRAGetCardDataState(out CardDataState lpdwCardDataState);

            //**************************Returns the product ID provided by USB kernel. After device is opened, an application
            // can get device information by calling this function. If it returns "531", then this device is a Dynamag.
            [DllImport("MTSCRA.DLL", EntryPoint = "MTUSCRAGetPID", CallingConvention = CallingConvention.StdCall)]
            public static extern void MTUSCRAGetPID(out uint lpdwPID);

            //0.4.0.37: new arch
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetProductID();

            //0.4.0.61: Get returned data of any Tag-Length-Payload response. This function should not be 
            //called after a transaction response. It should be called
            // after data changed notification/event occurs.
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetTLVPayload();

            //**************************Notification callback for MSR card data status changes. Application interface if SDK is 
            //not designed for Micirosoft UWP (Universal Windows Platform)
            //Application register a function of the parameter and expected return type in the MTSCRA_SDK_Interface_Hook_for_UWP-XXX.pdf
            [DllImport("MTSCRA.DLL", EntryPoint = "MTUSCRACardDataStateChangedNotify", CallingConvention = CallingConvention.StdCall)]
            public static extern void MTUSCRACardDataStateChangedNotify([MarshalAs(UnmanagedType.FunctionPtr)] CallBackCardDataStateChanged lpFuncNotify);

            //**************************Notification callback for device connection status changes. Application interface if SDK is 
            //not designed for Micirosoft UWP (Universal Windows Platform)
            //Application register a function of the parameter and expected return type in the MTSCRA_SDK_Interface_Hook_for_UWP-XXX.pdf
            [DllImport("MTSCRA.DLL", EntryPoint = "MTUSCRADeviceStateChangedNotify", CallingConvention = CallingConvention.StdCall)]
            public static extern void MTUSCRADeviceStateChangedNotify([MarshalAs(UnmanagedType.FunctionPtr)] CallBackDeviceStateChanged lpFuncNotify);

            /// <summary>
            /// Registers the callback that receives device responses as one ANSI string. Native
            /// code keeps the function pointer, so the delegate passed in must stay referenced by
            /// managed code for as long as the device can call it.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            public static extern void OnDeviceResponse([MarshalAs(UnmanagedType.FunctionPtr)] CallBackOnDeviceResponse lpFuncNotify);

            /// <summary>
            /// Shares the CallBackOnDeviceResponse signature with the response registration, so
            /// data arrives as one ANSI string. MTSCRA registers it only after a successful open.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            public static extern void OnDataReceived([MarshalAs(UnmanagedType.FunctionPtr)] CallBackOnDeviceResponse lpFuncNotify);

            /// <summary>
            /// Takes the command as hex text and returns a numeric status. It is called directly by
            /// MTSCRA.SendData with no conversion.
            /// </summary>
            [DllImport("MTSCRA.DLL", CharSet = CharSet.Ansi)]
            public static extern uint SendData(string HexCommand);

            /// <summary>
            /// The three money and currency parameters are hex text produced from byte arrays by
            /// MTSCRA.StartTransaction. The byte parameters pass through unchanged. The return
            /// value points to a hex string that the wrapper decodes back to bytes.
            /// </summary>
            [DllImport("MTSCRA.DLL", CharSet = CharSet.Ansi)]
            public static extern IntPtr StartTransaction(byte timeLimit, byte cardType, byte option, string amount,
                                                    byte transactionType, string cashBack,
                                                    string currencyCode, byte mode);

            /// <summary>
            /// Returns a pointer to hex text in the same form as StartTransaction, and MTSCRA
            /// decodes it into bytes the same way.
            /// </summary>
            [DllImport("MTSCRA.DLL", CharSet = CharSet.Ansi)]
            public static extern IntPtr CancelTransaction();

            /// <summary>
            /// Both arguments are single bytes passed through unchanged, and the reply is hex text
            /// like the other transaction calls.
            /// </summary>
            [DllImport("MTSCRA.DLL", CharSet = CharSet.Ansi)]
            public static extern IntPtr SetUserSelectionResult(byte status, byte selection);

            /// <summary>
            /// Receives the acquirer response as hex text, which MTSCRA.SetAcquirerResponse builds
            /// from a byte array.
            /// </summary>
            [DllImport("MTSCRA.DLL", CharSet = CharSet.Ansi)]
            public static extern IntPtr SetAcquirerResponse(string response);

            /// <summary>
            /// Returns a plain int with no pointer involved, so the wrapper returns it directly.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            public static extern int GetResultCode();
            
            /// <summary>
            /// A bool return with no MarshalAs attribute is read as a 4-byte Win32 BOOL.
            /// IsDeviceEMV below is marshalled as a single byte instead. Each attribute has to
            /// match what its native function really returns, or the high bytes can read as garbage
            /// truth values.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            public static extern bool IsDeviceConnected();

            /// <summary>
            /// Each of the five EMV notification registrations takes the shared string callback
            /// type. MTSCRA registers all of them only after a successful OpenDevice.
            /// </summary>
            [DllImport("MTSCRA.DLL", CharSet = CharSet.Ansi)]
            public static extern void OnTransactionStatus([MarshalAs(UnmanagedType.FunctionPtr)] CallBackOnDeviceResponse lpFuncNotify);

            [DllImport("MTSCRA.DLL", CharSet = CharSet.Ansi)]
            public static extern void OnDisplayMessageRequest([MarshalAs(UnmanagedType.FunctionPtr)] CallBackOnDeviceResponse lpFuncNotify);

            [DllImport("MTSCRA.DLL", CharSet = CharSet.Ansi)]
            public static extern void OnUserSelectionRequest([MarshalAs(UnmanagedType.FunctionPtr)] CallBackOnDeviceResponse lpFuncNotify);

            [DllImport("MTSCRA.DLL", CharSet = CharSet.Ansi)]
            public static extern void OnARQCReceived([MarshalAs(UnmanagedType.FunctionPtr)] CallBackOnDeviceResponse lpFuncNotify);

            [DllImport("MTSCRA.DLL", CharSet = CharSet.Ansi)]
            public static extern void OnTransactionResult([MarshalAs(UnmanagedType.FunctionPtr)] CallBackOnDeviceResponse lpFuncNotify);

            /// <summary>
            /// Returns the level as a plain int. The managed wrapper surrounds this call with
            /// timing debug output.
            /// </summary>
            [DllImport("MTSCRA.DLL", CharSet = CharSet.Ansi)]
            public static extern int  GetBatteryLevel();

            /// <summary>
            /// Takes the extended command as ANSI text and returns an int status. Replies arrive
            /// asynchronously through the callback registered with OnDeviceExtendedResponse.
            /// </summary>
            [DllImport("MTSCRA.DLL", CharSet = CharSet.Ansi)]
            public static extern int SendExtendedCommand(string ExtendedCommand);

            /// <summary>
            /// Registers the callback that feeds MTSCRA's onDeviceExtendedResponse event.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            public static extern void OnDeviceExtendedResponse([MarshalAs(UnmanagedType.FunctionPtr)] CallBackOnDeviceResponse lpFuncNotify);

            //KDC-key scheme and sym-key scheme related information
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetEncryptionStatus();

            //KDC-key. It is encrypted Magneprint if dev fw supports it.
            [DllImport("MTSCRA.DLL")]
            public static extern int GetMagnePrintLength();

            //Individual tracks data
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetExpDateMonth();

            //Individual tracks data
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetExpDateYear();

            //sym-key scheme raw data of the card
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetExpDate();

            //sym-key scheme raw data of the card
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetMaskedTracks();

            //sym-key scheme raw data of the card
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetTrack1Masked();

            //2.-- sym-key scheme raw data of the card
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetTrack2Masked();

            //3.-- sym-key scheme raw data of the card
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetTrack3Masked();

            //4.-- sym-key scheme raw data of the card
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetTrack1();

            //1.-- sym-key scheme raw data of the card
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetTrack2();

            //2.-- sym-key scheme raw data of the card
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetTrack3();

            /// <summary>
            /// Returns a pointer to MagnePrint text. Its numeric length comes separately from
            /// GetMagnePrintLength.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetMagnePrint();

            /// <summary>
            /// The status comes back as text here, unlike the uint m_dwMagnePrintStatus in
            /// MTMSRDATA.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetMagnePrintStatus();

            //KDC-key scheme and sym-key scheme information
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetDeviceSerial();

            /// <summary>
            /// Pointer to session ID text. The MTSCRA wrapper copies it without checking its
            /// format.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetSessionID();
            /// <summary>
            /// Pointer to KSN text, copied unchanged by MTSCRA.GetKSN.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetKSN();

            //KDC-key scheme and sym-key scheme common interfaces
            //0 = RS1704, IPAD
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetDeviceName();

            /// <summary>
            /// The capability queries return text pointers, so callers receive strings rather than
            /// booleans and must compare the text themselves.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetCapMagneSafe20Encryption();

            /// <summary>
            /// Same text-pointer form as the other capability queries.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetCapMagStripeEncryption();

            /// <summary>
            /// Track capability as text, copied unchanged.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetCapTracks();

            /// <summary>
            /// The native library exposes this next to GetExpDate and the separate month and year
            /// getters. Each is its own entry point and reads whatever that function returns.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetCardExpDate();

            /// <summary>
            /// Text pointer for the last-four value, copied unchanged.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetCardLast4();

            /// <summary>
            /// Text pointer for the IIN value, copied unchanged.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetCardIIN();

            /// <summary>
            /// The card name and the first, middle and last names each have their own entry point
            /// returning a text pointer.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetCardName();

            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetFirstName();

            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetLastName();

            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetMiddleName();

            /// <summary>
            /// Text pointer. The length comes from a separate int-returning call rather than being
            /// derived from the string.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetPAN();

            /// <summary>
            /// Two separate length queries exist, GetPANLength and GetCardPANLength. Each returns
            /// an int from its own native entry point, and neither is computed from the GetPAN
            /// string.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            public static extern int GetPANLength();

            /// <summary>
            /// Second PAN length entry point, passed straight through by MTSCRA.GetCardPANLength.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            public static extern int GetCardPANLength();

            /// <summary>
            /// Service code as a text pointer.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetCardServiceCode();

            /// <summary>
            /// Firmware text pointer, copied unchanged.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetFirmware();

            /// <summary>
            /// Part number text pointer, copied unchanged.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetDevicePartNumber();

            /// <summary>
            /// The combined decode status and the three per-track statuses are each separate
            /// text-returning entry points.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetTrackDecodeStatus();

            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetTrack1DecodeStatus();

            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetTrack2DecodeStatus();

            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetTrack3DecodeStatus();

            /// <summary>
            /// Encode type as text. MTMSRDATA carries both a text form and a uint form of the same
            /// value.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.SysUInt)]
            public static extern IntPtr GetEncodeType();

            /// <summary>
            /// Marshalled as I1, so only one byte of the native return value is read as the
            /// boolean.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool IsDeviceEMV();

            /// <summary>
            /// Sends one byte per call. The LED values the wrapper accepts are described at
            /// MTSCRA.SetLEDState.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            public static extern void SetLEDState(Byte state);

            /// <summary>
            /// Plain int return, passed straight through by MTSCRA.GetSwipeCount.
            /// </summary>
            [DllImport("MTSCRA.DLL")]
            public static extern int GetSwipeCount();
        }

        /// <summary>
        /// Public API over the native imports. One instance owns the set of callback delegates for
        /// the open device and exposes them as events. Most methods are one native call plus a copy
        /// from the returned string pointer. The transaction methods add hex conversion in both
        /// directions.
        /// </summary>
        public class MTSCRA
        {
            /// <summary>
            /// The five EMV callback bridges are held in fields, not locals. The garbage collector
            /// can only reclaim a delegate that nothing references, and native code keeps just a
            /// raw function pointer. Holding them here keeps them valid for as long as this object
            /// lives.
            /// </summary>
            private mtuscra_dll.CallBackOnDeviceResponse onTransactionStatusInstance;
            private mtuscra_dll.CallBackOnDeviceResponse onDisplayMessageRequestInstance;
            private mtuscra_dll.CallBackOnDeviceResponse onUserSelectionRequestInstance;
            private mtuscra_dll.CallBackOnDeviceResponse onARQCReceivedInstance;
            private mtuscra_dll.CallBackOnDeviceResponse onTransactionResultInstance;

            private enum TransactionStatusIndicator : byte
            {
                NoTransaction = 0x00,
                WaitForCardInsertion = 0x01,
                WaitForLanguageSelection = 0x02,
                WaitForApplicationSelection = 0x03,
                WaitForDecision = 0x04,
                Completed = 0x05
            }

            private enum TransactionResultIndicator : byte
            {
                NoResult = 0x00,
                Approved = 0x01,
                Declined = 0x02,
                TimeOut = 0x03,
                CardRemoved = 0x04
            }

            /// <summary>
            /// Builds every bridge delegate once. Each lambda checks its public event for
            /// subscribers at the moment the native side calls it, so subscribing before or after
            /// OpenDevice both work as long as the bridges have been registered. A callback that
            /// arrives with no subscriber is dropped silently.
            /// </summary>
            public MTSCRA() {
                // Forwards the native card data state to onCardDataStateChanged. The null check
                // avoids a NullReferenceException when nobody has subscribed.
                cardChangeInstance = (state) => {
                    if (onCardDataStateChanged != null)
                    {
                        onCardDataStateChanged(state);
                    }
                };

                // This bridge is the one OpenDevice registers before opening, so connection
                // changes raised during the open itself can reach onDeviceConnectionStateChanged.
                deviceChangeInstance = (state) => {
                    if (onDeviceConnectionStateChanged != null)
                    {
                        onDeviceConnectionStateChanged(state);
                    }
                };

                // Feeds onDataReceived from the native data callback. It shares its delegate type
                // with the response and extended response bridges but is a separate instance
                // registered separately.
                deviceCardDataReceivedInstance = (response) => {
                    if (onDataReceived != null)
                    {
                        onDataReceived(response);
                    }
                };

                // Feeds onDeviceResponse from the native response callback.
                deviceResponseInstance = (response) => {
                    if (onDeviceResponse != null)
                    {
                        onDeviceResponse(response);
                    }
                };

                // Feeds onDeviceExtendedResponse, which carries replies to SendExtendedCommand.
                deviceExtendedResponseInstance = (response) => {
                    if (onDeviceExtendedResponse != null)
                    {
                        onDeviceExtendedResponse(response);
                    }
                };

                // The five EMV bridges follow the same check-then-forward pattern, each mapping
                // one native registration to one event of the same name.
                onTransactionStatusInstance = (data) =>
                {
                    if (onTransactionStatus != null) onTransactionStatus(data);
                };

                onDisplayMessageRequestInstance = (data) =>
                {
                    if (onDisplayMessageRequest != null) onDisplayMessageRequest(data);
                };

                onUserSelectionRequestInstance = (data) =>
                {
                    if (onUserSelectionRequest != null) onUserSelectionRequest(data);
                };

                onARQCReceivedInstance = (data) =>
                {
                    if (onARQCReceived != null) onARQCReceived(data);
                };

                onTransactionResultInstance = (data) =>
                {
                    if (onTransactionResult != null) onTransactionResult(data);
                };
            }

            /// <summary>
            /// Public event signatures. The EMV events reuse OnDeviceExtendedResponse, so each of
            /// them receives the native payload as one string.
            /// </summary>
            public delegate void OnCardDataStateChanged(CardDataState cardDataSatate);
            public delegate void OnDeviceStateChanged(DeviceState cardDataSatate);
            public delegate void OnDataReceived(string data);
            public delegate void OnDeviceResponse(string response);
            public delegate void OnDeviceExtendedResponse(string extendedResponse);

            /// <summary>
            /// Bridge delegates for the connection, card data and response callbacks. Like the EMV
            /// fields above, they keep the delegates reachable while native code holds their
            /// function pointers.
            /// </summary>
            private mtuscra_dll.CallBackCardDataStateChanged cardChangeInstance;
            private mtuscra_dll.CallBackDeviceStateChanged deviceChangeInstance;
            private mtuscra_dll.CallBackOnDeviceResponse deviceCardDataReceivedInstance;
            private mtuscra_dll.CallBackOnDeviceResponse deviceResponseInstance;
            private mtuscra_dll.CallBackOnDeviceResponse deviceExtendedResponseInstance;

            /// <summary>
            /// Fired from the native card data callback once OpenDevice has succeeded.
            /// </summary>
            public event OnCardDataStateChanged onCardDataStateChanged;
            /// <summary>
            /// The only event whose bridge is registered even when OpenDevice fails, because that
            /// registration happens before the open attempt.
            /// </summary>
            public event OnDeviceStateChanged onDeviceConnectionStateChanged;
            public event OnDataReceived onDataReceived;
            public event OnDeviceResponse onDeviceResponse;
            public event OnDeviceExtendedResponse onDeviceExtendedResponse;
            /// <summary>
            /// The payload arrives as a raw string. This class does no parsing of transaction
            /// status, display message, selection, ARQC or result data before raising these events.
            /// </summary>
            public event OnDeviceExtendedResponse onTransactionStatus;
            public event OnDeviceExtendedResponse onDisplayMessageRequest;
            public event OnDeviceExtendedResponse onUserSelectionRequest;
            public event OnDeviceExtendedResponse onARQCReceived;
            public event OnDeviceExtendedResponse onTransactionResult;

            /// <summary>
            /// Splits the native comma-separated list into entries with no trimming. For example,
            /// "devA,devB" gives ["devA","devB"], and "devA, devB" keeps the leading space in "
            /// devB". A null pointer becomes null through PtrToStringAnsi, and both null and blank
            /// text return an empty array rather than an array holding one empty entry.
            /// </summary>
            public string[] GetDeviceList()
            {
                IntPtr rawlist = MTSCRAWrapper.mtuscra_dll.MTUSCRAGetDeviceList();
                string rawstr = Marshal.PtrToStringAnsi(rawlist);

                if (string.IsNullOrWhiteSpace(rawstr))
                    return new string[] { };

                return rawstr.Split(',');
            }

            /// <summary>
            /// Same native call as GetDeviceList but returns the raw text unsplit. That text can be
            /// null or empty, and the caller must handle both.
            /// </summary>
            public string GetDeviceListString()
            {
                IntPtr rawlist = MTSCRAWrapper.mtuscra_dll.MTUSCRAGetDeviceList();
                string rawstr = Marshal.PtrToStringAnsi(rawlist);
                return rawstr;
            }

            /// <summary>
            /// Copies the native version string, and returns null if the native side returns a zero
            /// pointer.
            /// </summary>
            public string GetSDKVersion()
            {
                IntPtr raw = MTSCRAWrapper.mtuscra_dll.GetSDKVersion();

                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            //Parameters: Device name. if default of empty string is used, SDK internal would use a default name to open the device
            public uint OpenDevice(string device = "")
            {
                mtuscra_dll.MTUSCRADeviceStateChangedNotify(deviceChangeInstance);
                uint rc = MTSCRAWrapper.mtuscra_dll.MTUSCRAOpenDevice(device);

                // Registration waits until the open has succeeded. On failure, none of these
                // notifications are set up, and their events stay silent.
                if (rc == 0)
                {
                    mtuscra_dll.MTUSCRACardDataStateChangedNotify(cardChangeInstance);
                    MTSCRAWrapper.mtuscra_dll.OnTransactionStatus(onTransactionStatusInstance);
                    MTSCRAWrapper.mtuscra_dll.OnDisplayMessageRequest(onDisplayMessageRequestInstance);
                    MTSCRAWrapper.mtuscra_dll.OnUserSelectionRequest(onUserSelectionRequestInstance);
                    MTSCRAWrapper.mtuscra_dll.OnARQCReceived(onARQCReceivedInstance);
                    MTSCRAWrapper.mtuscra_dll.OnTransactionResult(onTransactionResultInstance);
                    mtuscra_dll.OnDataReceived(deviceCardDataReceivedInstance);
                    mtuscra_dll.OnDeviceResponse(deviceResponseInstance);
                    mtuscra_dll.OnDeviceExtendedResponse(deviceExtendedResponseInstance);
                }
                return rc;
            }

            /// <summary>
            /// Closes through the native call and returns its code. The bridge delegates stay in
            /// their fields and stay registered with the native library, so events can still fire
            /// if the native side raises them.
            /// </summary>
            public uint CloseDevice()
            {
                return MTSCRAWrapper.mtuscra_dll.MTUSCRACloseDevice();
            }

            /// <summary>
            /// Sends command text and copies the synchronous reply out of a 2048-character buffer.
            /// command.Length is read before the native call, so a null command throws
            /// NullReferenceException in managed code. The native return code is returned as-is.
            /// </summary>
            public uint SendCommand(string command, out string output)
            {
                // The capacity here must match the length passed to the native call two lines
                // below. Changing one without the other lets the native side write past the buffer
                // or stop short of it.
                StringBuilder raw = new StringBuilder(2048);
                uint r = MTSCRAWrapper.mtuscra_dll.MTUSCRASendCommand(command, command.Length, raw, 2048);
                output = raw.ToString();
                return r;
            }

            /// <summary>
            /// Uses the native SendCommand entry, which returns a pointer to its reply, instead of
            /// filling a caller buffer. That makes it independent of the 2048-character limit
            /// above.
            /// </summary>
            public string SendCommand(string Command)
            {
                IntPtr raw = MTSCRAWrapper.mtuscra_dll.SendCommand(Command);
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            //Same as above. This function is for UWP only.
            public uint SendCommandWithLength(string command, out string output)
            {
                StringBuilder raw = new StringBuilder(2048);
                uint r = MTSCRAWrapper.mtuscra_dll.MTUSCRASendCommandWithLength(command, command.Length, raw, 2048);
                output = raw.ToString();
                return r;
            }

            //Same as above. This function is for UWP only.
            public string SendCommandWithLength(string Command)
            {
                IntPtr raw = MTSCRAWrapper.mtuscra_dll.SendCommand(Command.Substring(0,2) + Command.Substring(4));
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Passes the command to the native side and returns its int status. Any reply arrives
            /// later through onDeviceExtendedResponse rather than as a return value.
            /// </summary>
            public int SendExtendedCommand(string ExtendedCommand)
            {
                int r = mtuscra_dll.SendExtendedCommand(ExtendedCommand);
                return r;
            }

            //**************** Returns the card data in MTMSRDATA structure. Works for only MSR class devices, such as DynaMAG, Bullet, etc.            
            public MTMSRDATA GetCardData()
            {
                MTMSRDATA msrdata = new MTMSRDATA();
                MTSCRAWrapper.mtuscra_dll.MTUSCRAGetCardData(ref msrdata);
                return msrdata;
            }

            /// <summary>
            /// Returns null when the native side returns a zero pointer, and otherwise a copy of
            /// the payload text.
            /// </summary>
            public string GetTLVPayload()
            {
                IntPtr raw = MTSCRAWrapper.mtuscra_dll.GetTLVPayload();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Clears only the native card data buffer. A struct already returned by GetCardData
            /// keeps its copied values.
            /// </summary>
            public void ClearCardData()
            {
                MTSCRAWrapper.mtuscra_dll.MTUSCRAClearBuffer();
            }

            /// <summary>
            /// Copies the native product ID text into a managed string.
            /// </summary>
            public string GetProductID()
            {
                IntPtr raw = mtuscra_dll.GetProductID();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            //KDC-key scheme and sym-key scheme information
            public string GetDeviceSerial()
            {
                IntPtr raw = mtuscra_dll.GetDeviceSerial();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Returns the native encryption status text unchanged. Any parsing is left to the
            /// caller.
            /// </summary>
            public string GetEncryptionStatus()
            {
                IntPtr raw = mtuscra_dll.GetEncryptionStatus();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Passes the native int through unchanged, with no link to the length of the
            /// GetMagnePrint string.
            /// </summary>
            public int GetMagnePrintLength()
            {
                return mtuscra_dll.GetMagnePrintLength();
            }

            //Individual tracks data
            public string GetExpDateMonth()
            {
                IntPtr raw = mtuscra_dll.GetExpDateMonth();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;

            }
            //Individual tracks data
            public string GetExpDateYear()
            {
                IntPtr raw = mtuscra_dll.GetExpDateYear();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            //sym-key scheme raw data of the card
            public string GetExpDate()
            {
                IntPtr raw = mtuscra_dll.GetExpDate();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            //sym-key scheme raw data of the card
            public string GetMaskedTracks()
            {
                IntPtr raw = mtuscra_dll.GetMaskedTracks();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            //sym-key scheme raw data of the card
            public string GetTrack1Masked()
            {
                IntPtr raw = mtuscra_dll.GetTrack1Masked();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            //2.-- sym-key scheme raw data of the card
            public string GetTrack2Masked()
            {
                IntPtr raw = mtuscra_dll.GetTrack2Masked();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            //3.-- sym-key scheme raw data of the card
            public string GetTrack3Masked()
            {
                IntPtr raw = mtuscra_dll.GetTrack3Masked();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            //4.-- sym-key scheme raw data of the card
            public string GetTrack1()
            {
                IntPtr raw = mtuscra_dll.GetTrack1();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            //1.-- sym-key scheme raw data of the card
            public string GetTrack2()
            {
                IntPtr raw = mtuscra_dll.GetTrack2();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            //2.-- sym-key scheme raw data of the card
            public string GetTrack3()
            {
                IntPtr raw = mtuscra_dll.GetTrack3();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// MagnePrint text is copied unchanged. Its length comes separately from
            /// GetMagnePrintLength.
            /// </summary>
            public string GetMagnePrint()
            {
                IntPtr raw = mtuscra_dll.GetMagnePrint();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Returns the status as text, unlike the numeric status field in MTMSRDATA.
            /// </summary>
            public string GetMagnePrintStatus()
            {
                IntPtr raw = mtuscra_dll.GetMagnePrintStatus();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            //KDC-key scheme and sym-key scheme information
            public string GetSessionID()
            {
                IntPtr raw = mtuscra_dll.GetSessionID();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// KSN text, copied unchanged. The same value also appears as m_szDUKPTKSN in
            /// MTMSRDATA.
            /// </summary>
            public string GetKSN()
            {
                IntPtr raw = mtuscra_dll.GetKSN();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            //KDC-key scheme and sym-key scheme common interfaces
            //0 = RS1704, IPAD
            public string GetDeviceName()
            {
                IntPtr raw = mtuscra_dll.GetDeviceName();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Capability answers come back as text. Callers compare strings rather than receiving
            /// a bool.
            /// </summary>
            public string GetCapMagneSafe20Encryption()
            {
                IntPtr raw = mtuscra_dll.GetCapMagneSafe20Encryption();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;

            }

            /// <summary>
            /// Same text form as the other capability getters.
            /// </summary>
            public string GetCapMagStripeEncryption()
            {
                IntPtr raw = mtuscra_dll.GetCapMagStripeEncryption();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Track capability text, copied unchanged.
            /// </summary>
            public string GetCapTracks()
            {
                IntPtr raw = mtuscra_dll.GetCapTracks();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// A separate native entry from GetExpDate and from the split month and year getters.
            /// </summary>
            public string GetCardExpDate()
            {
                IntPtr raw = mtuscra_dll.GetCardExpDate();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Copies the last-four text as the native side supplies it.
            /// </summary>
            public string GetCardLast4()
            {
                IntPtr raw = mtuscra_dll.GetCardLast4();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Copies the IIN text unchanged.
            /// </summary>
            public string GetCardIIN()
            {
                IntPtr raw = mtuscra_dll.GetCardIIN();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Card name comes from its own entry point, separate from the first, middle and last
            /// name getters below.
            /// </summary>
            public string GetCardName()
            {
                IntPtr raw = mtuscra_dll.GetCardName();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            public string GetFirstName()
            {
                IntPtr raw = mtuscra_dll.GetFirstName();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            public string GetLastName()
            {
                IntPtr raw = mtuscra_dll.GetLastName();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Middle name has no matching field in MTMSRDATA and is available only through this
            /// getter.
            /// </summary>
            public string GetMiddleName()
            {
                IntPtr raw = mtuscra_dll.GetMiddleName();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Returns the PAN text as stored natively. Its length comes from either of the two int
            /// getters that follow, not from this string.
            /// </summary>
            public string GetPAN()
            {
                IntPtr raw = mtuscra_dll.GetPAN();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Returns the native int directly, with no check against GetPAN's string length.
            /// </summary>
            public int GetPANLength()
            {
                return mtuscra_dll.GetPANLength();
            }

            /// <summary>
            /// Separate native entry from GetPANLength, and also returned directly.
            /// </summary>
            public int GetCardPANLength()
            {
                return mtuscra_dll.GetCardPANLength();
            }

            /// <summary>
            /// Service code text, copied unchanged.
            /// </summary>
            public string GetCardServiceCode()
            {
                IntPtr raw = mtuscra_dll.GetCardServiceCode();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Firmware text, copied unchanged.
            /// </summary>
            public string GetFirmware()
            {
                IntPtr raw = mtuscra_dll.GetFirmware();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Part number text, copied unchanged.
            /// </summary>
            public string GetDevicePartNumber()
            {
                IntPtr raw = mtuscra_dll.GetDevicePartNumber();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Combined decode status text. The three per-track getters below read each track's
            /// status separately.
            /// </summary>
            public string GetTrackDecodeStatus()
            {
                IntPtr raw = mtuscra_dll.GetTrackDecodeStatus();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            public string GetTrack1DecodeStatus()
            {
                IntPtr raw = mtuscra_dll.GetTrack1DecodeStatus();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            public string GetTrack2DecodeStatus()
            {
                IntPtr raw = mtuscra_dll.GetTrack2DecodeStatus();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            public string GetTrack3DecodeStatus()
            {
                IntPtr raw = mtuscra_dll.GetTrack3DecodeStatus();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            /// <summary>
            /// Encode type text. MTMSRDATA carries the same information as both text and a uint.
            /// </summary>
            public string GetEncodeType()
            {
                IntPtr raw = mtuscra_dll.GetEncodeType();
                string rawstr = Marshal.PtrToStringAnsi(raw);
                return rawstr;
            }

            //Send human-readable HEX string to the device. e.g. 02 38 11 02 34 80 03 48
            public uint SendData(string input)
            {
                string v = input;
                return MTSCRAWrapper.mtuscra_dll.SendData(v);
            }

            /// <summary>
            /// Converts amount, cashBack and currencyCode to hex text with the shared helper,
            /// starts the transaction natively, then decodes the returned hex reply into bytes.
            /// Later progress arrives through the EMV events registered in OpenDevice, not through
            /// this return value.
            /// </summary>
            public byte[] StartTransaction(byte timeLimit, byte cardType, byte option, byte[] amount,
                                                    byte transactionType, byte[] cashBack,
                                                    byte[] currencyCode,byte mode)
            {
                string amt = TelsaLio.utils.ByteArrayToHexString(amount);
                string cb = TelsaLio.utils.ByteArrayToHexString(cashBack);
                string cc = TelsaLio.utils.ByteArrayToHexString(currencyCode);
                // Byte arguments go straight through, and only the three array arguments were
                // converted to text.
                IntPtr ptr = mtuscra_dll.StartTransaction(timeLimit,cardType,option,amt,transactionType,cb,cc,mode);
                string rawReturn = Marshal.PtrToStringAnsi(ptr);
                return TelsaLio.utils.HexStringToByteArray(rawReturn);
            }

            /// <summary>
            /// Decodes the native hex reply with the same helper that StartTransaction uses.
            /// </summary>
            public byte[] CancelTransaction()
            {
                IntPtr ptr = mtuscra_dll.CancelTransaction();
                string rawReturn = Marshal.PtrToStringAnsi(ptr);
                return TelsaLio.utils.HexStringToByteArray(rawReturn);
            }

            /// <summary>
            /// Answers a selection request raised through onUserSelectionRequest. The two bytes
            /// pass through unchanged, and the reply is decoded from hex.
            /// </summary>
            public byte[] SetUserSelectionResult(byte status, byte selection)
            {
                IntPtr ptr = mtuscra_dll.SetUserSelectionResult(status,selection);
                string rawReturn = Marshal.PtrToStringAnsi(ptr);
                return TelsaLio.utils.HexStringToByteArray(rawReturn);
            }

            /// <summary>
            /// Converts the acquirer response bytes to hex text for the native call and decodes its
            /// hex reply back into bytes.
            /// </summary>
            public byte[] SetAcquirerResponse(byte[] response)
            {
                IntPtr ptr = mtuscra_dll.SetAcquirerResponse(TelsaLio.utils.ByteArrayToHexString(response));
                string rawReturn = Marshal.PtrToStringAnsi(ptr);
                return TelsaLio.utils.HexStringToByteArray(rawReturn);
            }

            /// <summary>
            /// Returns the native int unchanged, with no mapping to an enum.
            /// </summary>
            public int GetResultCode()
            {
                return mtuscra_dll.GetResultCode();
            }

            //Returns true if device is connected.
            public bool IsDeviceConnected()
            {
                return mtuscra_dll.IsDeviceConnected();
            }

            //Returns true if device has EMV capability
            public bool IsDeviceEMV()
            {
                return mtuscra_dll.IsDeviceEMV();
            }

            //Set the LED blue/green state. 0 - off; 1 - blue; 2 - green
            public void SetLEDState(Byte state)
            {
                mtuscra_dll.SetLEDState(state);
            }

            //Get EMV batterylevel information
            public int GetBatteryLevel()
            {
                Debug.WriteLine(string.Concat(DateTime.Now,"+"));
                int battlevel = MTSCRAWrapper.mtuscra_dll.GetBatteryLevel();
                Debug.WriteLine(string.Concat(DateTime.Now, "-"));
                return battlevel;
            }

            //ONLY FOR HID device mode. UWP cannot use this one!
            //Get swipe count information
            public int GetSwipeCount()
            {
                int battlevel = MTSCRAWrapper.mtuscra_dll.GetSwipeCount();
                return battlevel;
            }
        }
    }  
}
