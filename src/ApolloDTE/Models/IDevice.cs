/*
 * Abstracts a device connection: listing connection types and devices, opening, closing or
 * resetting it, and sending plain or secure commands. Incoming data and connection changes are
 * raised as events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ApolloDTE.Models
{
    interface IDevice
    {
        Task<IEnumerable<string>> GetDeviceConnectionType();
        Task<IEnumerable<string>> GetDeviceList(string ConnectionType = "");
        Task<bool> Open(string DeviceName);
        Task<bool> Close();
        bool Opened { get; }
        Task<bool> Reset(bool Reopen = true);

        Task<IData> SendCommand(IData Command);
        Task<IData> SendSecureCommand(IData Command, object HSM = null);

        event EventHandler<IData> DataArrived;
        event EventHandler<bool> ConnectionStateChanged;

        /// <summary>
        /// Callers pass an interface type and cast the result; the EMV tags tab treats null as the
        /// device lacking that function.
        /// </summary>
        object GetFunctionModel(Type FunctionType);
    }
}
