using System;
using Fenvario.UsbAccess;

namespace Fenvario.Controls
{
    /// <summary>
    /// Vendor control transfers to the probe (EEPROM, FPGA and button requests) and the reset of
    /// the USB pipes, over the device that UsbAccessApi has opened.
    /// </summary>
    internal static class ControlsClass
    {
        /// <summary>
        /// Reads wLength bytes of the request's space at address wValue.
        /// </summary>
        internal static bool DoControlReadTransfer(byte bRequest, ref byte[] dataStage, ushort wValue, ushort wIndex, ushort wLength)
        {
            WinUsbDevice.WINUSB_SETUP_PACKET setupPacket;
            setupPacket.RequestType = UsbAccessApi.DIR_DEVICE_TO_HOST + UsbAccessApi.TYPE_VENDOR + UsbAccessApi.RECIPIENT_DEVICE;
            setupPacket.Request = bRequest;
            setupPacket.Value = wValue;
            setupPacket.Index = wIndex;
            setupPacket.Length = wLength;
            return DoControlTransfer(ref setupPacket, ref dataStage);
        }

        /// <summary>
        /// Writes wLength bytes to the request's space at address wValue.
        /// </summary>
        internal static bool DoControlWriteTransfer(byte bRequest, byte[] dataStage, ushort wValue, ushort wIndex, ushort wLength)
        {
            WinUsbDevice.WINUSB_SETUP_PACKET setupPacket;
            setupPacket.RequestType = UsbAccessApi.DIR_HOST_TO_DEVICE + UsbAccessApi.TYPE_VENDOR + UsbAccessApi.RECIPIENT_DEVICE;
            setupPacket.Request = bRequest;
            setupPacket.Value = wValue;
            setupPacket.Index = wIndex;
            setupPacket.Length = wLength;
            return DoControlTransfer(ref setupPacket, ref dataStage);
        }

        private static bool DoControlTransfer(ref WinUsbDevice.WINUSB_SETUP_PACKET setupPacket, ref byte[] dataStage)
        {
            uint lengthTransferred = 0;
            return UsbAccessApi.MyWinUsbDevice.DoControlTransfer(ref setupPacket, ref dataStage, setupPacket.Length, ref lengthTransferred, IntPtr.Zero);
        }

        /// <summary>
        /// Drops what is pending on the probe's pipes: abort, flush, then reset.
        /// </summary>
        internal static bool DoUsbAndFifoReset()
        {
            UsbAccessApi.AbortUsbData();
            UsbAccessApi.FlushUsbData();
            return UsbAccessApi.ResetUsbData();
        }
    }
}
