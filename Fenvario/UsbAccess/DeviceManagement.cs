/*
 * Wraps the Win32 SetupAPI and user32 device-notification functions used to find USB devices and
 * watch them come and go. FindDeviceFromGuid lists every present device of one interface class and
 * adds each device path name to a caller-supplied collection. RegisterForDeviceNotifications asks
 * Windows to send WM_DEVICECHANGE messages for that class to a window, and gives back a handle
 * that StopReceivingDeviceNotifications later releases. DeviceNameMatch reads the LParam of such a
 * message and checks whether it names a given device path. No state is kept between calls, and
 * errors are shown in a message box: some methods rethrow them and others swallow them.
 */
using System;
using System.Collections.Specialized;                 
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace Fenvario.UsbAccess
{
    /// <summary>
    /// Controls access to USB devices.
    /// </summary>
    internal sealed class DeviceManagement
    {

        // ------------------------------------------------------------
        /// constants added for device management.
        internal const int DBT_DEVICEARRIVAL = 0x8000;
        /// <summary>
        /// DBT_DEVICEARRIVAL and DBT_DEVICEREMOVECOMPLETE are wParam codes of a WM_DEVICECHANGE
        /// message. DBT_DEVTYP_DEVICEINTERFACE is the broadcast header type that the filter and
        /// DeviceNameMatch use. The DEVICE_NOTIFY_ values are flags for RegisterDeviceNotification,
        /// and the DIGCF_ values are flags for SetupDiGetClassDevs.
        /// </summary>
        internal const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        internal const int DBT_DEVNODES_CHANGED = 0x0007;
        internal const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        internal const int DBT_DEVTYP_HANDLE = 6;
        internal const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4;
        internal const int DEVICE_NOTIFY_SERVICE_HANDLE = 1;
        internal const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        internal const int DIGCF_PRESENT = 2;
        internal const int DIGCF_DEVICEINTERFACE = 16;
        /// <summary>
        /// Message id a window receives once RegisterForDeviceNotifications has registered its
        /// handle; its LParam is what DeviceNameMatch reads.
        /// </summary>
        internal const int WM_DEVICECHANGE = 0x0219;

        // API declarations relating to device management.

        [ DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr RegisterDeviceNotification(
            IntPtr hRecipient,
            IntPtr NotificationFilter,
            Int32 Flags);

        [ DllImport("setupapi.dll", SetLastError = true) ]
        internal static extern Int32 SetupDiCreateDeviceInfoList (
            ref System.Guid ClassGuid,
            Int32 hwndParent);

        [ DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Int32 SetupDiDestroyDeviceInfoList (
            IntPtr DeviceInfoSet);

        [ DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces (
            IntPtr DeviceInfoSet,
            IntPtr DeviceInfoData,
            ref System.Guid InterfaceClassGuid,
            Int32 MemberIndex,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        /// <summary>
        /// Returns a handle to a device information set, which FindDeviceFromGuid releases with
        /// SetupDiDestroyDeviceInfoList.
        /// </summary>
        [ DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(
            ref System.Guid ClassGuid,
            IntPtr Enumerator,
            IntPtr hwndParent,
            Int32 Flags);

        /// <summary>
        /// Called twice per device: first with a null buffer to learn RequiredSize, then with a
        /// buffer of that size.
        /// </summary>
        [ DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(
            IntPtr DeviceInfoSet,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
            IntPtr DeviceInterfaceDetailData,
            Int32 DeviceInterfaceDetailDataSize,
            ref Int32 RequiredSize,
            IntPtr DeviceInfoData);

        [ DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnregisterDeviceNotification(
            IntPtr Handle);

        [DllImport("coredll.dll", SetLastError = true)]
        internal static extern Int32 GetLastError(
            );


        //-----------------------------------------
        
        // Use DeviceNameMatch to get a specific device name.

        /// <summary>
        /// Verify attached USB devices
        /// </summary>
        /// <param name="m">Device change message.</param>
        /// <param name="mydevicePathName">Device path name to compare with.</param>
        /// <returns>true if the message is for the given device.</returns>
        internal Boolean DeviceNameMatch(
            Message m, 
            String mydevicePathName)
        {
            // Any exception from marshalling is shown to the user and swallowed, so the method
            // returns false instead of throwing.
            try {

                // The dbch_devicetype parameter indicates whether the message is for a device or volume.

                int iDeviceNameLength ;
                Fenvario.UsbAccess.DeviceManagement.DEV_BROADCAST_DEVICEINTERFACE_1 oDeviceNameStructure = new Fenvario.UsbAccess.DeviceManagement.DEV_BROADCAST_DEVICEINTERFACE_1();
                Fenvario.UsbAccess.DeviceManagement.DEV_BROADCAST_HDR devBroadcastDeviceHeader = new Fenvario.UsbAccess.DeviceManagement.DEV_BROADCAST_HDR();

                // The fixed header is read first because only dbch_devicetype tells whether LParam
                // points at a device-interface broadcast; any other type falls through to false.
                Marshal.PtrToStructure(m.LParam, devBroadcastDeviceHeader);
                     
                if (devBroadcastDeviceHeader.dbch_devicetype == DeviceManagement.DBT_DEVTYP_DEVICEINTERFACE)
                {

                    // dbch_size is the byte count of the whole broadcast, and halving assumes
                    // two-byte characters: a size of 132 gives (132 - 32) / 2 = 50 name
                    // characters.
                    iDeviceNameLength = (devBroadcastDeviceHeader.dbch_size - 32)/2;
                    oDeviceNameStructure.dbcc_name = new char[iDeviceNameLength + 1];
                    // The same pointer is read a second time, now into the layout that includes
                    // the fixed-size name field; only the first iDeviceNameLength characters are
                    // then used.
                    Marshal.PtrToStructure(m.LParam, oDeviceNameStructure);

                    // oDeviceNameStructure.dbcc_name is now set to the device path name.
                    string DeviceName = new string(oDeviceNameStructure.dbcc_name, 0, iDeviceNameLength);

                    // Compare the detected device name with the name of the device of interest.
                    if (System.String.Compare(DeviceName, mydevicePathName, true) == 0)
                        return true;
                    else
                        return false;

                }

            }
            catch (Exception oException) {
                MessageBox.Show(oException.Message);
            }
            // Reached for broadcasts that are not device interfaces and after a caught exception.
            return false ;                
        }



        /// <summary>
        /// Collects the device path names of all present devices of the given interface class.
        /// </summary>
        /// <param name="myGuid">Device interface class.</param>
        /// <param name="strcolDevicePathName">Receives the device path names.</param>
        /// <returns>true if at least one device was found.</returns>
        internal bool FindDeviceFromGuid(
            System.Guid myGuid,
            ref System.Collections.Specialized.StringCollection strcolDevicePathName)
        {
            int bufferSize = 0;            // misc variables
            IntPtr databuffer =IntPtr.Zero;        // misc variables
            bool devFound = false;            // misc variables
            IntPtr deviceInfoSet = IntPtr.Zero;
            bool finished = false;
            int memberIndex = 0;
            SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();            // misc variables
            Boolean success;                // misc variables
            string sNewPath = "" ;

            try {
                // Only devices that are currently present and expose the interface class are
                // listed; the set is destroyed in the finally block.
                deviceInfoSet = SetupDiGetClassDevs(
                    ref myGuid,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);

                devFound = false;
                memberIndex = 0; // set index of the device for which information is retrieved
                // cbSize must match the structure size before enumeration or SetupAPI rejects the
                // call; the same instance is reused for every member.
                deviceInterfaceData.cbSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA));

                // fetch the device information data for each device in the device information set for the given Guid

                do
                {
                    // memberIndex counts up from 0, and the first false result ends the loop,
                    // which includes stepping past the last device; an empty set therefore ends on
                    // the first pass with devFound still false.
                    success = SetupDiEnumDeviceInterfaces(
                        deviceInfoSet,
                        IntPtr.Zero,
                        ref myGuid,
                        memberIndex,
                        ref deviceInterfaceData);


                    if (!success == true)
                        finished = true;
                    else
                    {
                        // With a null buffer and a size of zero, this call only reports the
                        // required byte count in bufferSize; its result is overwritten without
                        // being checked.
                        success = SetupDiGetDeviceInterfaceDetail(
                            deviceInfoSet,
                            ref deviceInterfaceData,
                            IntPtr.Zero,
                            0,
                            ref bufferSize,
                            IntPtr.Zero);

                        databuffer = Marshal.AllocHGlobal(bufferSize);

                        // The detail structure's first field, cbSize, must hold the size of its
                        // fixed part, not of the buffer: 4 plus one character on a 32-bit process
                        // (6 for Unicode) and 8 on a 64-bit process because of alignment.
                        Marshal.WriteInt32(databuffer, ((System.IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8));

                        success = SetupDiGetDeviceInterfaceDetail(
                            deviceInfoSet,
                            ref deviceInterfaceData,
                            databuffer,
                            bufferSize,
                            ref bufferSize,
                            IntPtr.Zero);

                        // The device path is a null-terminated string right after the 4-byte
                        // cbSize field, so it is read from offset 4 in the platform's default
                        // character set.
                        var devicePathPointer = new IntPtr(databuffer.ToInt64() + 4) ;
                        sNewPath = Marshal.PtrToStringAuto(devicePathPointer); 

                        // The buffer is freed and zeroed on every pass, so the finally block frees
                        // only a buffer left over when an exception cuts a pass short.
                        Marshal.FreeHGlobal(databuffer);
                        databuffer = IntPtr.Zero;

                        devFound = true;
                        memberIndex = memberIndex + 1;
                        // Paths are appended to the caller's collection without clearing it, so
                        // repeated calls add more entries.
                        strcolDevicePathName.Add(sNewPath);
                    }
                } while (!finished);

                return devFound;

            } // try
            catch (Exception oException) {
                MessageBox.Show(oException.Message);
                // Unlike DeviceNameMatch, this method shows the error and then rethrows it to the
                // caller.
                throw;
            }
            finally {
                if (databuffer != IntPtr.Zero)
                {
                // Clean up the unmanaged memory allocations.
                Marshal.FreeHGlobal(databuffer);
                }

                if (deviceInfoSet != IntPtr.Zero)
                {
                    SetupDiDestroyDeviceInfoList(deviceInfoSet);
                }
            }


        }

        /// <summary>
        /// routine to setup for receiving Windows messages for device notifications.
        /// </summary>
        /// <param name="formHandle">Window that receives the notifications.</param>
        /// <param name="classGuid">Device interface class.</param>
        /// <param name="deviceNotificationHandle">Receives the notification handle.</param>
        /// <returns>true if the registration succeeded.</returns>
        internal Boolean RegisterForDeviceNotifications(
            IntPtr formHandle,
            System.Guid classGuid,
            ref IntPtr deviceNotificationHandle)
        {
            // The filter's dbcc_classguid limits notifications to one interface class; dbcc_size,
            // taken from Marshal.SizeOf, covers the header, the GUID and the one-character name
            // field.
            DEV_BROADCAST_DEVICEINTERFACE DeviceBroadcastInterface = new DEV_BROADCAST_DEVICEINTERFACE();
            IntPtr DeviceNotificationFilter = IntPtr.Zero;
            int Size = 0;

            try {
                Size = Marshal.SizeOf(DeviceBroadcastInterface);
                DeviceBroadcastInterface.dbcc_size = Size;
                DeviceBroadcastInterface.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
                DeviceBroadcastInterface.dbcc_reserved = 0;
                DeviceBroadcastInterface.dbcc_classguid = classGuid;
                DeviceBroadcastInterface.dbcc_name = 0;
                DeviceNotificationFilter = Marshal.AllocHGlobal(Size);
                // Copied to unmanaged memory because RegisterDeviceNotification takes the filter
                // as a pointer.
                Marshal.StructureToPtr(DeviceBroadcastInterface, DeviceNotificationFilter, true);

                // DEVICE_NOTIFY_WINDOW_HANDLE marks formHandle as a window, so WM_DEVICECHANGE
                // messages arrive through that window's message loop.
                deviceNotificationHandle = RegisterDeviceNotification(
                    formHandle,
                    DeviceNotificationFilter,
                    DEVICE_NOTIFY_WINDOW_HANDLE);

                Marshal.PtrToStructure(
                    DeviceNotificationFilter,
                    DeviceBroadcastInterface);

                // A zero handle means registration failed; callers keep a nonzero handle to pass
                // later to StopReceivingDeviceNotifications.
                if (deviceNotificationHandle.ToInt64() != IntPtr.Zero.ToInt64())
                    return true;
                else
                    return false;

            } // try 
            catch (Exception oException) {
                MessageBox.Show(oException.Message);
                throw;
            }
            finally {

                // Free the memory allocated previously by AllocHGlobal.

                if (DeviceNotificationFilter != IntPtr.Zero) {
                    // Freed on every path, whether or not registration succeeded, once
                    // RegisterDeviceNotification has returned.
                    Marshal.FreeHGlobal (DeviceNotificationFilter);
                }

            }
        }



        /// <summary>
        /// clean up notifications and release memory.
        /// </summary>
        /// <param name="deviceNotificationHandle">Handle returned by the registration.</param>
        internal void StopReceivingDeviceNotifications(
            IntPtr deviceNotificationHandle)
        {
            // The result of UnregisterDeviceNotification is ignored and exceptions are swallowed,
            // so this method never reports failure.
            try {
                //Tell Windows that you no longer want to get device notifications.
                UnregisterDeviceNotification(deviceNotificationHandle);

            } // try
            catch (Exception oException) {
                MessageBox.Show(oException.Message);
            }
        }


        /// <summary>
        /// Device BD information
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_DEVICEINTERFACE
        {
            /// <summary>
            /// Layout of the registration filter: three ints, the class GUID, and a short that
            /// stands for the first name character.
            /// </summary>
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            internal Guid dbcc_classguid;
            internal short dbcc_name;
        }

        /// <summary>
        /// Device BD information
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        internal class DEV_BROADCAST_DEVICEINTERFACE_1
        {
            /// <summary>
            /// Layout used to read an incoming broadcast: the GUID as 16 raw bytes and the name as
            /// a fixed array of 255 characters in the Auto character set.
            /// </summary>
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType=UnmanagedType.U1)]
            internal byte[]  dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=255)]
            internal char[] dbcc_name;
        }

        /// <summary>
        /// Device BD information
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_HDR
        {
            /// <summary>
            /// Header at the start of every device broadcast; DeviceNameMatch reads it first to
            /// check the type.
            /// </summary>
            internal int dbch_size;
            internal int dbch_devicetype;
            internal int dbch_reserved;
        }


        internal struct SP_DEVICE_INTERFACE_DATA
        {
            /// <summary>
            /// Filled by SetupDiEnumDeviceInterfaces and passed back to
            /// SetupDiGetDeviceInterfaceDetail; Reserved is an IntPtr, so the structure size
            /// follows the process bitness.
            /// </summary>
            internal Int32 cbSize;
            internal System.Guid InterfaceClassGuid;
            internal Int32 Flags;
            internal IntPtr Reserved;
        }

        internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            internal Int32 cbSize;
            internal string DevicePath;
        }

        internal struct SP_DEVINFO_DATA
        {
            internal Int32 cbSize;
            internal Guid ClassGuid;
            internal Int32 DevInst;
            internal Int32 Reserved;
        }
    }
}
