/*
 * Wraps one USB device opened through WinUSB. GetDeviceHandle opens the device path and
 * initializes WinUSB, and every later query and transfer goes through the interface handle it
 * stores in myDevInfo. QueryInterfaces fills the list of alternate-setting descriptors,
 * EnumeratePipe fills the pipe list for one of them, and QueryUsbPipeInformation reads the count
 * of that list back, so they are called in that order. Reads, writes and control transfers hand
 * their buffers directly to winusb.dll and report WinUSB's result, and CloseDeviceHandle frees the
 * interface and lets go of the device handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Fenvario.UsbAccess
{
    /// <summary>
    /// Access to one USB device through the WinUSB API: the device handle opened with
    /// FileIO.CreateFile, its WinUSB interface handle, its interfaces and pipes, and the
    /// control, bulk and interrupt transfers.
    /// </summary>
    internal sealed class WinUsbDevice
    {
        /// <summary>
        /// This is the information type that QueryDeviceSpeed asks for; WinUSB answers it with a
        /// one-byte speed value.
        /// </summary>
        internal const UInt32 DEVICE_SPEED = 1;

        /// <summary>
        /// The members are declared in the order of the USB transfer type codes, from control as 0
        /// to interrupt as 3. They are int-sized like the native enum they mirror inside
        /// WINUSB_PIPE_INFORMATION.
        /// </summary>
        internal enum USBD_PIPE_TYPE
        {
            UsbdPipeTypeControl,
            UsbdPipeTypeIsochronous,
            UsbdPipeTypeBulk,
            UsbdPipeTypeInterrupt,
        }

        /// <summary>
        /// Packed to nine bytes so the layout matches the standard USB interface descriptor byte
        /// for byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct USB_INTERFACE_DESCRIPTOR
        {
            internal Byte bLength;
            internal Byte bDescriptorType;
            internal Byte bInterfaceNumber;
            internal Byte bAlternateSetting;
            internal Byte bNumEndpoints;
            internal Byte bInterfaceClass;
            internal Byte bInterfaceSubClass;
            internal Byte bInterfaceProtocol;
            internal Byte iInterface;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct WINUSB_PIPE_INFORMATION
        {
            internal USBD_PIPE_TYPE PipeType;
            internal Byte PipeId;
            internal UInt16 MaximumPacketSize;
            internal Byte Interval;
        }

        /// <summary>
        /// Packed to the eight bytes of a USB setup packet, and passed to WinUsb_ControlTransfer by
        /// value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct WINUSB_SETUP_PACKET
        {
            internal Byte RequestType;
            internal Byte Request;
            internal UInt16 Value;
            internal UInt16 Index;
            internal UInt16 Length;
        }

        /// <summary>
        /// Holds everything the object knows about the open device; the transfer methods read only
        /// winUsbHandle from it.
        /// </summary>
        internal struct devInfo
        {
            internal SafeFileHandle deviceHandle;
            internal IntPtr winUsbHandle;
            internal Byte bulkInPipe;
            internal Byte bulkOutPipe;
            internal Byte interruptInPipe;
            internal Byte interruptOutPipe;
            internal UInt32 devicespeed;
            internal List<USB_INTERFACE_DESCRIPTOR> myUsbInterfaceDescriptors;
            internal List<WINUSB_PIPE_INFORMATION> myUsbPipeInformation;
        }

        /// <summary>
        /// The field is a struct, so the methods below change it in place. Code that copies
        /// myDevInfo into a local and edits the copy leaves this object unchanged.
        /// </summary>
        internal devInfo myDevInfo = new devInfo();

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern Boolean WinUsb_Initialize(SafeFileHandle DeviceHandle, ref IntPtr InterfaceHandle);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern Boolean WinUsb_Free(IntPtr InterfaceHandle);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern Boolean WinUsb_QueryDeviceInformation(IntPtr InterfaceHandle, UInt32 InformationType, ref UInt32 BufferLength, ref Byte Buffer);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern Boolean WinUsb_QueryInterfaceSettings(IntPtr InterfaceHandle, Byte AlternateInterfaceNumber, ref USB_INTERFACE_DESCRIPTOR UsbAltInterfaceDescriptor);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern Boolean WinUsb_QueryPipe(IntPtr InterfaceHandle, Byte AlternateInterfaceNumber, Byte PipeIndex, ref WINUSB_PIPE_INFORMATION PipeInformation);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern Boolean WinUsb_ControlTransfer(IntPtr InterfaceHandle, WINUSB_SETUP_PACKET SetupPacket, Byte[] Buffer, UInt32 BufferLength, ref UInt32 LengthTransferred, IntPtr Overlapped);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern Boolean WinUsb_ReadPipe(IntPtr InterfaceHandle, Byte PipeID, Byte[] Buffer, UInt32 BufferLength, ref UInt32 LengthTransferred, IntPtr Overlapped);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern Boolean WinUsb_WritePipe(IntPtr InterfaceHandle, Byte PipeID, Byte[] Buffer, UInt32 BufferLength, ref UInt32 LengthTransferred, IntPtr Overlapped);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern Boolean WinUsb_FlushPipe(IntPtr InterfaceHandle, Byte PipeID);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern Boolean WinUsb_AbortPipe(IntPtr InterfaceHandle, Byte PipeID);

        [DllImport("winusb.dll", SetLastError = true)]
        private static extern Boolean WinUsb_ResetPipe(IntPtr InterfaceHandle, Byte PipeID);

        /// <summary>
        /// Opens the device at the path and initializes WinUSB on it.
        /// </summary>
        internal Boolean GetDeviceHandle(String devicePathName)
        {
            if (devicePathName == null)
                return false;

            // The device is opened for shared read and write with FILE_FLAG_OVERLAPPED, which
            // WinUSB requires on the handle it is given.
            SafeFileHandle handle = FileIO.CreateFile(devicePathName,
                FileIO.GENERIC_WRITE | FileIO.GENERIC_READ,
                FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE,
                IntPtr.Zero, FileIO.OPEN_EXISTING,
                FileIO.FILE_ATTRIBUTE_NORMAL | FileIO.FILE_FLAG_OVERLAPPED, 0);
            // An invalid handle stores nothing and returns false.
            if (handle.IsInvalid)
                return false;

            // The handle is kept even if WinUsb_Initialize then fails, so CloseDeviceHandle is
            // still needed after a false result from that step.
            myDevInfo.deviceHandle = handle;
            return WinUsb_Initialize(handle, ref myDevInfo.winUsbHandle);
        }

        /// <summary>
        /// Releases the WinUSB interface and closes the device handle.
        /// </summary>
        internal void CloseDeviceHandle()
        {
            // The WinUSB interface is freed before the device handle is released, and both fields
            // are then cleared, so a second call does nothing.
            if (myDevInfo.winUsbHandle != IntPtr.Zero)
                WinUsb_Free(myDevInfo.winUsbHandle);
            myDevInfo.winUsbHandle = IntPtr.Zero;

            // SetHandleAsInvalid marks the SafeHandle invalid without closing the underlying
            // handle, so neither this call nor a later dispose closes it.
            if (myDevInfo.deviceHandle != null)
            {
                // The handle comes from the device stack, not from a file the runtime opened.
                myDevInfo.deviceHandle.SetHandleAsInvalid();
                myDevInfo.deviceHandle = null;
            }
        }

        internal Boolean QueryDeviceSpeed()
        {
            // The buffer is a single byte. On failure the stored speed becomes 0 instead of
            // keeping an earlier value.
            UInt32 length = 1;
            Byte speed = 0;
            Boolean success = WinUsb_QueryDeviceInformation(myDevInfo.winUsbHandle, DEVICE_SPEED, ref length, ref speed);
            myDevInfo.devicespeed = success ? speed : 0u;
            return success;
        }

        /// <summary>
        /// Stores the descriptors of the interface settings, up to iMaxInterfaces.
        /// </summary>
        internal Boolean QueryInterfaces(int iMaxInterfaces, ref int iInterfaces)
        {
            // A fresh list is made on every call, so the results of an earlier call are dropped.
            myDevInfo.myUsbInterfaceDescriptors = new List<USB_INTERFACE_DESCRIPTOR>();
            // iInterfaces is the loop counter itself, so the caller gets the number of settings
            // found. With iMaxInterfaces 4 and a device that has only setting 0, the query for
            // setting 1 fails, leaving iInterfaces at 1 and returning true. A limit of 0 or less
            // returns false with an empty list.
            for (iInterfaces = 0; iInterfaces < iMaxInterfaces; iInterfaces++)
            {
                USB_INTERFACE_DESCRIPTOR descriptor = new USB_INTERFACE_DESCRIPTOR();
                if (!WinUsb_QueryInterfaceSettings(myDevInfo.winUsbHandle, (Byte)iInterfaces, ref descriptor))
                    break;
                myDevInfo.myUsbInterfaceDescriptors.Add(descriptor);
            }
            return iInterfaces > 0;
        }

        /// <summary>
        /// Stores the pipes of one interface setting.
        /// </summary>
        internal Boolean EnumeratePipe(USB_INTERFACE_DESCRIPTOR descriptor)
        {
            myDevInfo.myUsbPipeInformation = new List<WINUSB_PIPE_INFORMATION>();
            // Pipe indexes run from 0 to bNumEndpoints - 1 within the descriptor's alternate
            // setting. A descriptor with no endpoints gives an empty list and returns true.
            for (Byte i = 0; i < descriptor.bNumEndpoints; i++)
            {
                WINUSB_PIPE_INFORMATION pipe = new WINUSB_PIPE_INFORMATION();
                if (!WinUsb_QueryPipe(myDevInfo.winUsbHandle, descriptor.bAlternateSetting, i, ref pipe))
                    return false;
                myDevInfo.myUsbPipeInformation.Add(pipe);
            }
            return true;
        }

        /// <summary>
        /// Gives the number of pipes that EnumeratePipe stored for the interface.
        /// </summary>
        internal Boolean QueryUsbPipeInformation(int iInterface, ref int iPipe)
        {
            // iInterface only has to be below the number of stored descriptors. The count returned
            // comes from the last EnumeratePipe call, whichever setting that call covered.
            if (myDevInfo.myUsbPipeInformation == null || iInterface >= myDevInfo.myUsbInterfaceDescriptors.Count)
                return false;
            iPipe = myDevInfo.myUsbPipeInformation.Count;
            return true;
        }

        internal Boolean UsbEndpointDirectionIn(Byte pipeId)
        {
            // Bit 7 of an endpoint address gives its direction, so 0x81 is IN and 0x02 is OUT.
            return (pipeId & 0x80) == 0x80;
        }

        internal Boolean DoControlTransfer(ref WINUSB_SETUP_PACKET setupPacket, ref Byte[] buffer, UInt16 bufferLength, ref UInt32 lengthTransferred, IntPtr overlapped)
        {
            // bufferLength is widened to 32 bits, and the buffer must hold at least that many
            // bytes.
            return WinUsb_ControlTransfer(myDevInfo.winUsbHandle, setupPacket, buffer, bufferLength, ref lengthTransferred, overlapped);
        }

        internal void ReadFromDevice(Byte pipeId, UInt32 bytesToRead, ref Byte[] buffer, ref UInt32 bytesRead, ref Boolean success)
        {
            // No OVERLAPPED structure is passed, so the call returns only when the transfer ends
            // or fails. bytesToRead must not exceed the buffer's length.
            success = WinUsb_ReadPipe(myDevInfo.winUsbHandle, pipeId, buffer, bytesToRead, ref bytesRead, IntPtr.Zero);
        }

        internal void WriteToDevice(Byte pipeId, UInt32 bytesToWrite, ref Byte[] buffer, ref UInt32 bytesWritten, ref Boolean success)
        {
            // This is ReadFromDevice in the other direction; bytesWritten reports how many bytes
            // went out.
            success = WinUsb_WritePipe(myDevInfo.winUsbHandle, pipeId, buffer, bytesToWrite, ref bytesWritten, IntPtr.Zero);
        }

        /// <summary>
        /// Flush, abort and reset each act on one pipe of the interface handle and return WinUSB's
        /// result unchanged.
        /// </summary>
        internal Boolean FlushPipe(Byte pipeId)
        {
            return WinUsb_FlushPipe(myDevInfo.winUsbHandle, pipeId);
        }

        internal Boolean AbortPipe(Byte pipeId)
        {
            return WinUsb_AbortPipe(myDevInfo.winUsbHandle, pipeId);
        }

        internal Boolean ResetPipe(Byte pipeId)
        {
            return WinUsb_ResetPipe(myDevInfo.winUsbHandle, pipeId);
        }
    }
}
