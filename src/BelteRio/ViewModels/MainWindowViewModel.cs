/*
 * Backs the main window with a device connection and its tabs. Open tries a V5Device first and
 * falls back to an oDynamoDevice, opening only the first device each one lists. When a device
 * reports it is connected, the handler reads the firmware version and serial number and, for a
 * V5Device, sends a command that sets its clock. After a successful open, LoadTabs builds the tabs
 * on that device; a disconnect report calls Close. None of the setters raise events, so each step
 * ends with Change(""), whose empty name tells bindings to refresh every property.
 */
using ApolloDTE;
using ApolloDTE.Models;
using ApolloDTE.Models.oDynamo;
using ApolloDTE.Models.V5;
using ApolloDTE.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace BelteRio
{
    class MainWindowViewModel : INotifyPropertyChanged
    {
        public String SerialNumber { get; set; }
        public String FirmwareVersion { get; set; }
        public List<ITabViewModel> MainTabs { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        public ITabViewModel SelectedTab { get; set; }
        
        protected void Change(String Property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Property));
        }
        public ApolloDTE.Models.BaseCommand OpenCommand { get; set; }
        public ApolloDTE.Models.BaseCommand CloseCommand { get; set; }

        /// <summary>
        /// The open device, or null when nothing is open; Open, Close and LoadTabs all read or
        /// reset it.
        /// </summary>
        protected IDevice Device = null;

        public MainWindowViewModel()
        {
            Global.Init();
            OpenCommand = new BaseCommand(Open);
            CloseCommand = new BaseCommand(Close);
        }

        /// <summary>
        /// Packs month, day, hour, minute, second, a zero byte that is never set, then years since
        /// 2008, and renders the seven bytes as 14 uppercase hex digits without dashes; month 12,
        /// hour 23 and year 2024 become 0C, 17 and 10.
        /// </summary>
        protected String GetDateTimeString(DateTime dateTime)
        {
            Byte[] date = new byte[7];
            date[0] = (Byte)dateTime.Month;
            date[1] = (Byte)dateTime.Day;
            date[2] = (Byte)dateTime.Hour;
            date[3] = (Byte)dateTime.Minute;
            date[4] = (Byte)dateTime.Second;
            date[6] = (Byte)(dateTime.Year - 2008);
            return BitConverter.ToString(date).Replace("-", "");
        }
        protected async void Open()
        {
            // A device that is still open is kept; a closed one is dropped before probing again.
            if (Device != null && Device.Opened) return;
            Device = null;
            V5Device v5Device = new V5Device();
            // The handler is attached before opening, so any state change from then on reaches it,
            // including one raised while opening.
            v5Device.ConnectionStateChanged += Device_ConnectionStateChanged;
            IEnumerable<String> v5devs = await v5Device.GetDeviceList();
            Boolean success = false;
            // An empty list leaves success false, which sends control to the oDynamoDevice
            // fallback.
            if (v5devs.Count() > 0)
                success = await v5Device.Open(v5devs.First());

            if (success)
            {
                Device = v5Device;
            }
            else
            {
                oDynamoDevice oDevice = new oDynamoDevice();
                oDevice.ConnectionStateChanged += Device_ConnectionStateChanged;
                IEnumerable<String> devs = await oDevice.GetDeviceList();
                if (devs.Count() > 0)
                    success = await oDevice.Open(devs.First());
                else
                    success = false;
                if (success)
                    Device = oDevice;
            }
            // On success from either device, tabs are built on Device. If both fail, a message box
            // is shown and Device stays null.
            if (success)
            {
                LoadTabs();
            }
            else
            {
                MessageBox.Show("Open device failed!");
            }
        }

        /// <summary>
        /// e is true on connect and false on disconnect. The handler works from sender rather than
        /// Device, which Open assigns only after its awaited Open call returns.
        /// </summary>
        private async void Device_ConnectionStateChanged(object sender, bool e)
        {
            if (e)
            {
                IDevice dev = sender as IDevice;
                IDeviceInfo DeviceInfo = (IDeviceInfo)dev.GetFunctionModel(typeof(IDeviceInfo));
                IData FirmwareVersionData = await DeviceInfo.GetInfo("FirmwareVersion");
                FirmwareVersion = FirmwareVersionData.Value;
                IData SerialNumberData = await DeviceInfo.GetInfo("SerialNumber");
                SerialNumber = SerialNumberData.Value;
                try
                {
                    if (dev is V5Device v5Device)
                    {
                        // The command is 030C001C00, then 32 zero digits, the 14-digit time, and
                        // eight zero digits. An exception from sending it is swallowed, so the
                        // refresh below still runs.
                        String SetDateTimeCmd = "030C001C00" + new String('0', 32) + GetDateTimeString(DateTime.Now) + "00000000";
                        await v5Device.SendExtendedCommand(SetDateTimeCmd);
                    }
                }
                catch
                {

                }
                Change("");
            } else
            {
                // A disconnect goes through Close, which also clears the tabs and the displayed
                // values.
                Close();
            }
        }

        /// <summary>
        /// With no device, it only clears the fields. Because it is async void, callers cannot wait
        /// for it, and Device becomes null only after the awaited close finishes.
        /// </summary>
        protected async void Close()
        {
            if (Device != null)
            {
                await Device.Close();
                Device = null;
            }
            FirmwareVersion = "";
            SerialNumber = "";
            MainTabs = null;
            SelectedTab = null;
            Change("");
        }

        /// <summary>
        /// Replaces MainTabs with two new tab view models built on Device and selects the first. It
        /// then hands Device to each of them again through AttachDevice before a single refresh.
        /// </summary>
        protected void LoadTabs()
        {
            MainTabs = new List<ITabViewModel>();
            MainTabs.Add(new ApolloEMVTagsTabViewModel(Device));
            MainTabs.Add(new ApolloCAPKTabViewModel(Device));
            SelectedTab = MainTabs.First();

            foreach (ITabViewModel vm in MainTabs)
                vm.AttachDevice(Device);

            Change("");
        }
    }
}
