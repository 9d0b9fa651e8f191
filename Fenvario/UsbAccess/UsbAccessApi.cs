/*
 * Finds WinUSB probes and drives whichever one is open, keeping a single device object, its handle
 * and its pipe IDs in static state. FindAllProbes enumerates paths for one interface GUID and
 * keeps those containing the vendor, product and GUID strings. It opens each match to read a probe
 * ID, which becomes its display name. FindMyProbe then opens one kept path by index and records
 * its interrupt and bulk pipe IDs and packet sizes. The control, bulk, interrupt, flush, abort and
 * reset methods all act on that open handle and those pipe IDs, so they depend on FindAllProbes
 * and then FindMyProbe having run first.
 */
using System;
using System.Collections.Specialized;
using System.Management;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Globalization;

namespace Fenvario.UsbAccess
{
    internal class UsbAccessApi
    {
        #region variables

        /// <summary>
        /// The same text serves twice: it is parsed into the interface GUID, and FindAllProbes
        /// requires it as a case-insensitive substring of each accepted device path.
        /// </summary>
        private const string IIM_WINUSB_CYPRESS_GUID_STRING = "{D2EAF326-68E5-433f-8CB6-DC7B6C1BFEA5}";
        /// <summary>
        /// Passed to FindDeviceFromGuid for enumeration and to RegisterForDeviceNotifications for
        /// arrival and removal messages.
        /// </summary>
        private static Guid winUsbIIMGuid = new Guid(IIM_WINUSB_CYPRESS_GUID_STRING);    // interface GUID
        /// <summary>
        /// Single shared helper used for both path enumeration and notification registration.
        /// </summary>
        private static DeviceManagement myDeviceManagement = new DeviceManagement();
        /// <summary>
        /// The one device object that every transfer method uses; FindAllProbes swaps it for a
        /// fresh object per candidate and restores the previously open one afterwards.
        /// </summary>
        private static WinUsbDevice myWinUsbDevice = new WinUsbDevice();
        /// <summary>
        /// Matched case-insensitively against device paths in FindAllProbes, and passed to
        /// ProbeDeviceConnected by GetProbeDevices.
        /// </summary>
        private const string IIM_VID = "VID_1921";
        private const string IIM_PID1 = "PID_0090";
        /// <summary>
        /// These are bit fields of the USB setup packet's request type byte: bit 7 is direction,
        /// bits 5-6 are type and bits 0-4 are recipient. Because the fields do not overlap, adding
        /// them gives the same byte as OR-ing them.
        /// </summary>
        internal const byte DIR_HOST_TO_DEVICE = 0x00;
        internal const byte DIR_DEVICE_TO_HOST = 0x80;
        internal const byte TYPE_STANDARD = 0x00;
        internal const byte TYPE_CLASS = 0x20;
        internal const byte TYPE_VENDOR = 0x40;
        internal const byte RECIPIENT_DEVICE = 0x00;
        internal const byte RECIPIENT_INTERFACE = 0x01;
        internal const byte RECIPIENT_ENDPOINT = 0x02;
        internal const byte RECIPIENT_OTHER = 0x03;
        /// <summary>
        /// Holds the FindDeviceFromGuid result from the last FindAllProbes call; FindMyProbe does
        /// nothing while it is false.
        /// </summary>
        private static bool bDeviceEnumerated = false;
        /// <summary>
        /// Every path returned for the GUID, including ones that fail the vendor, product and GUID
        /// test.
        /// </summary>
        private static StringCollection mycolDevicePathName;
        /// <summary>
        /// Only the accepted probe paths, appended in step with the names added to the caller's
        /// collection, so FindMyProbe's index lines up with a name's position when that collection
        /// starts empty.
        /// </summary>
        private static StringCollection mycolProbesPathName;
        /// <summary>
        /// Path of the handle FindMyProbe opened; null when none is open or reopening failed.
        /// FindMyProbe compares against it to skip a reopen, FindAllProbes reopens it, and
        /// ProbeDeviceConnected searches it for the serial fragment.
        /// </summary>
        private static string myCurrentDevicePathName;

        /// <summary>
        /// Filled through the ref argument of RegisterForDeviceNotifications.
        /// </summary>
        private static IntPtr deviceNotificationHandle;

        /// <summary>
        /// Maximum packet sizes taken from the pipe information in FindMyProbe. Each stays 0 until
        /// a pipe of that kind and direction is found, and it is overwritten only when such a pipe
        /// exists, so an earlier probe's value remains otherwise.
        /// </summary>
        internal static UInt32 BulkInSize =0;
        internal static UInt32 BulkOutSize=0;
        internal static UInt32 IntInSize = 0;
        internal static UInt32 IntOutSize = 0;

        #endregion variables

    #region PublicVariables

        internal UsbAccessApi(){}

        /// <summary>
        /// Recreates the shared device object if it has been set to null, so callers always receive
        /// an instance.
        /// </summary>
        internal static WinUsbDevice MyWinUsbDevice
        {
            get 
            {
                if (myWinUsbDevice == null)
                {
                    myWinUsbDevice = new WinUsbDevice();
                }
                return myWinUsbDevice;
            }
        }

        private static List<string> ProbeDevices = new List<string>();

        /// <summary>
        /// Compares the running OS version with 5.1. For example, version 6.1 returns true and 5.0
        /// returns false; any exception is shown to the user and then rethrown.
        /// </summary>
        internal bool IsWindowsXpOrLater()
        {
            try
            {
            OperatingSystem os = Environment.OSVersion;                                 // Get OS information
            Version xpVersion = new Version(5, 1);                                      // Create object for Windows XP

                if (os.Version >= xpVersion)                                            // Determine if OS is Windows XP or greater
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Finds and stores all the IIM Probes found in the USB/Hub/Probe chain
        /// </summary>
        /// <param name="mycolProbesName">Stores the names of all the Probes found</param>
        internal static void FindAllProbes(ref StringCollection mycolProbesName)
        {
            // This default object is only a placeholder and is replaced when a device is already
            // open.
            WinUsbDevice myPreviousWinUsbDevice = new WinUsbDevice();

// if we already have a device selected then remember it, because its path will be
// lost during querystring - close the current device handle if it is already open and then reopen
            Boolean bReopenPreviousDevice = false;
            if (myWinUsbDevice.myDevInfo.deviceHandle != null)
            {
                // This keeps a reference to the open object rather than a copy. The object is
                // restored in the finally block after the loop has assigned new objects to
                // myWinUsbDevice.
                myPreviousWinUsbDevice = myWinUsbDevice;
                myWinUsbDevice.CloseDeviceHandle();
                bReopenPreviousDevice = true;
            }

// initialize the collection of paths
            mycolDevicePathName = new StringCollection();
            mycolProbesPathName = new StringCollection();
            try 
            {
                // Fills mycolDevicePathName with every interface path for the GUID; a false result
                // blocks later FindMyProbe calls.
                bDeviceEnumerated = myDeviceManagement.FindDeviceFromGuid(winUsbIIMGuid, ref mycolDevicePathName);
                for (int i = 0; i < mycolDevicePathName.Count; ++i)
                {
                    // A fresh object per path leaves the remembered previous device's pipe fields
                    // untouched.
                    myWinUsbDevice = new WinUsbDevice();
                    string strName = "Fenvario USB2";
                    String strPath = mycolDevicePathName[i];

// this confirm that this is an IIM device
                    if ((strPath.IndexOf(IIM_VID, StringComparison.OrdinalIgnoreCase) != -1) &&
                        (strPath.IndexOf(IIM_PID1, StringComparison.OrdinalIgnoreCase) != -1) &&
                        (strPath.IndexOf(IIM_WINUSB_CYPRESS_GUID_STRING, StringComparison.OrdinalIgnoreCase) != -1))
                    {
// this opens the device, in order to request information
                        myWinUsbDevice.GetDeviceHandle(strPath);
                        // Called while the candidate is the open handle in myWinUsbDevice;
                        // ProbesClass turns the returned ID into the name shown to the caller.
                        byte bProbeID = Controls.HWControls.GetProbeID();
                            Controls.ProbesClass dummyProbe = new Controls.ProbesClass(bProbeID,false);
                            strName = dummyProbe.strName;
                            mycolProbesName.Add(strName);
                            mycolProbesPathName.Add(strPath);   // save paths for opening as required
                    }

                    // Each candidate is closed before the next is examined, so at most one handle
                    // is open during enumeration.
                    if(myWinUsbDevice.myDevInfo.deviceHandle != null)
                    {
                        myWinUsbDevice.CloseDeviceHandle();
                        myWinUsbDevice.myDevInfo.winUsbHandle = IntPtr.Zero;
                    }
                }
            }
            catch (Exception ex)
            {
                // Enumeration errors are shown but not rethrown, the candidate being examined is
                // closed, and the finally block still tries to reopen the previous device.
                if (myWinUsbDevice.myDevInfo.deviceHandle != null)
                    myWinUsbDevice.CloseDeviceHandle();
                MessageBox.Show(ex.Message);
            }
            finally
            {
//  retained for what is required if a previous device is reopened after this operation
                if(bReopenPreviousDevice)
                {
                    // Reopens by myCurrentDevicePathName. On failure, the handle fields and the
                    // current path are cleared, so a later FindMyProbe with any path no longer
                    // matches and performs a full open.
                    myWinUsbDevice = myPreviousWinUsbDevice;
                    if(myWinUsbDevice.GetDeviceHandle(myCurrentDevicePathName)==false)
                    {
                        myWinUsbDevice.myDevInfo.deviceHandle = null;
                        myWinUsbDevice.myDevInfo.winUsbHandle = IntPtr.Zero;
                        myCurrentDevicePathName = null;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the probe at ProbeIndex in mycolProbesPathName and records its pipes. An index
        /// outside the collection throws from the StringCollection indexer before any check runs.
        /// </summary>
        internal static void FindMyProbe(int ProbeIndex)
		{
            String strPathName = mycolProbesPathName == null ? null : mycolProbesPathName[ProbeIndex];
            bool success;
            

            int iInterfaces = 0;
            int iPipe = 0;

	        if (bDeviceEnumerated==false)
                return;

			if(mycolDevicePathName == null)
            {
                return;
            }

			if (mycolProbesPathName == null)
            {
                return;
            }
	        // When the path is already open the stored pipe IDs are kept and nothing is
	        // re-queried.
	        if (myCurrentDevicePathName == strPathName) 
                return;

	        if (myWinUsbDevice.myDevInfo.deviceHandle != null)
            {
                myWinUsbDevice.CloseDeviceHandle();
            }

	        // After a failed open the handle is closed and the current path cleared, so the next
	        // call retries.
	        success = myWinUsbDevice.GetDeviceHandle(strPathName);
	        if (success==true)
            {
                myCurrentDevicePathName = strPathName;
            }
	        else
	        {
		        myWinUsbDevice.CloseDeviceHandle();
		        myCurrentDevicePathName = null;
		        return;
	        }
	
	        if (success==true)
	        {
                if(success==true)
                {
			        // Store device speed.
		            myWinUsbDevice.QueryDeviceSpeed();
		            UInt32 deviceSpeed = myWinUsbDevice.myDevInfo.devicespeed;

		            // Find the device's interfaces and endpoints.
		            // Store the pipes for the first alternate setting of each interface.
		            myWinUsbDevice.QueryInterfaces(10, ref iInterfaces);

		            if (iInterfaces == 0)
		            {
		                return;
		            }

                    List<WinUsbDevice.USB_INTERFACE_DESCRIPTOR> ourInterfaces = myWinUsbDevice.myDevInfo.myUsbInterfaceDescriptors;
                    for (int i = 0; i < iInterfaces; ++i)
                    {
                        success = myWinUsbDevice.EnumeratePipe(ourInterfaces[i]);
                    }

                    int iInterface = 0;  // EnumeratePipe enumerates on USB Interfaces. There is only one interface in this application

                    // Only interface 0's pipe information is read; iPipe receives its pipe count.
                    success = myWinUsbDevice.QueryUsbPipeInformation(iInterface, ref iPipe);
                    if (!success)
                    {
                        return;
                    }

		            if (iPipe == 0)
		            {
                        return;
		            }

                    List<WinUsbDevice.WINUSB_PIPE_INFORMATION> ourUsbPipeInformation = myWinUsbDevice.myDevInfo.myUsbPipeInformation;
		            // Interrupt and bulk pipes are sorted by direction, and every other pipe type
		            // is ignored. Pipe IDs are USB endpoint addresses, where bit 7 marks IN, so
		            // 0x81 is in and 0x02 is out. If two pipes share a kind and direction, the
		            // later one wins.
		            for (int i = 0; i < iPipe; ++i)
		            {
			            if (ourUsbPipeInformation[i].PipeType == WinUsbDevice.USBD_PIPE_TYPE.UsbdPipeTypeInterrupt)
			            {
                            if(myWinUsbDevice.UsbEndpointDirectionIn(ourUsbPipeInformation[i].PipeId))
                            {
                                myWinUsbDevice.myDevInfo.interruptInPipe = ourUsbPipeInformation[i].PipeId;
                                IntInSize = ourUsbPipeInformation[i].MaximumPacketSize;
                            }
                            else
                            {
                                myWinUsbDevice.myDevInfo.interruptOutPipe = ourUsbPipeInformation[i].PipeId;
                                IntOutSize = ourUsbPipeInformation[i].MaximumPacketSize;
                            }
			            }
                        else if (ourUsbPipeInformation[i].PipeType == WinUsbDevice.USBD_PIPE_TYPE.UsbdPipeTypeBulk)
			            {
                            if(myWinUsbDevice.UsbEndpointDirectionIn(ourUsbPipeInformation[i].PipeId))
                            {
                                myWinUsbDevice.myDevInfo.bulkInPipe = ourUsbPipeInformation[i].PipeId;
                                BulkInSize = ourUsbPipeInformation[i].MaximumPacketSize;
                            }
                            else
                            {
                                myWinUsbDevice.myDevInfo.bulkOutPipe = ourUsbPipeInformation[i].PipeId;
                                BulkOutSize = ourUsbPipeInformation[i].MaximumPacketSize;
                            }
			            }
		            }
                }
	        }
        }

        /// <summary>
        /// Asks for device-change messages for the probe GUID to be sent to the given window; the
        /// registration handle is kept in deviceNotificationHandle.
        /// </summary>
        internal static Boolean RegisterForDeviceNotifications(IntPtr formHandle)
        {
            return myDeviceManagement.RegisterForDeviceNotifications(formHandle, winUsbIIMGuid, ref deviceNotificationHandle);
        }

        /// <summary>
        /// Uses the handle passed in rather than the stored deviceNotificationHandle.
        /// </summary>
        internal static void StopReceivingDeviceNotifications(IntPtr Handle)
        {
            myDeviceManagement.StopReceivingDeviceNotifications(Handle);
        }

        /// <summary>
        /// Queries WMI controller-to-device associations and returns true only when a device with
        /// both IDs is also the probe currently opened by FindMyProbe.
        /// </summary>
        internal static bool ProbeDeviceConnected(string pid, string vid)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_USBControllerDevice"))
            {
                using (ManagementObjectCollection manObjCollection = searcher.Get())
                {
                    foreach (ManagementBaseObject manObj in manObjCollection)
                    {
                        // The object's whole string form is searched, so the two IDs may match
                        // anywhere in it.
                        string dependent = Convert.ToString(manObj, CultureInfo.InvariantCulture.NumberFormat);
                        if (dependent.Contains(pid) && dependent.Contains(vid))
                        {
                            string strDependent = (string)manObj.GetPropertyValue("Dependent");
                            // The position comes from the IIM_PID1 constant, not the pid argument.
                            // From there, 10 characters are dropped (the 8-character PID text plus
                            // two more), and then the final character is removed. For a Dependent
                            // ending in PID_0090, two backslashes, XYZ and a closing quote, the
                            // fragment is XYZ.
                            int iIndex = strDependent.IndexOf(IIM_PID1);
                            String strFragment = strDependent.Remove(0, iIndex + 10);
                            int iLength = strFragment.Length;
                            strFragment = strFragment.Remove(iLength - 1, 1);
                            // With no probe opened by FindMyProbe there is no current path to
                            // match. The fragment is tried as-is and in lower case because the
                            // device path may hold it in either case.
                            if (myCurrentDevicePathName != null && (myCurrentDevicePathName.Contains(strFragment) || myCurrentDevicePathName.Contains(strFragment.ToLower())))
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks whether the fixed vendor and product pair is attached and is the open probe.
        /// </summary>
        internal static bool GetProbeDevices()
        {
            return ProbeDeviceConnected(IIM_PID1, IIM_VID);
        }

        /// <summary>
        /// Reads Length bytes into dataStage with a device-to-host, vendor-type, endpoint-recipient
        /// request. Index and Value are zero, the transferred count is not returned, and exceptions
        /// are shown and then rethrown.
        /// </summary>
        internal static bool DoControlReadTransfer(byte bRequest, ref byte[] dataStage, UInt16 Length) 
        {
	// local declarations
            UInt32 lengthTransferred = 0;
            WinUsbDevice.WINUSB_SETUP_PACKET setupPacket;
            bool success = false;

	// set up packet
	        try 
            {
                setupPacket.RequestType = DIR_DEVICE_TO_HOST + TYPE_VENDOR + RECIPIENT_ENDPOINT; // 194
		        setupPacket.Request = bRequest;
		        setupPacket.Index = 0x00;			// contains interface or endpoint number required
                setupPacket.Length = Length;	// size of control data
		        setupPacket.Value = 0x0000;		// in control the value passed 

		        success = myWinUsbDevice.DoControlTransfer(ref setupPacket, ref dataStage, Length, ref lengthTransferred, IntPtr.Zero);

                return success;
	        }
	        catch (Exception ex) 
            {
                MessageBox.Show(ex.Message);
                throw;
	        }
        }

        /// <summary>
        /// Sends dataStage as a host-to-device, standard-type, device-recipient request, so
        /// bRequest is read as a standard request code. Because dataStage is not a ref parameter
        /// here, reassigning it inside DoControlTransfer does not reach the caller.
        /// </summary>
        internal static bool DoControlWriteTransfer(byte bRequest, byte[] dataStage, UInt16 Length) 
        {
	// local declarations
            UInt32 lengthTransferred = 0;
            UInt16 Index = Convert.ToUInt16(0);
            WinUsbDevice.WINUSB_SETUP_PACKET setupPacket;
            bool success = false;
            UInt16 Value = Convert.ToUInt16(0);

	// set up packet
	        try 
            {
                setupPacket.RequestType = DIR_HOST_TO_DEVICE + TYPE_STANDARD + RECIPIENT_DEVICE; //  = 0
		        setupPacket.Request = bRequest;
		        setupPacket.Index = Index;			// contains interface or endpoint number required
		        setupPacket.Length = Length;	// size of control data
		        setupPacket.Value = Value;		// in control the value passed 

		        success = myWinUsbDevice.DoControlTransfer(ref setupPacket, ref dataStage,Length,ref lengthTransferred,IntPtr.Zero);

                return success;
	        }
	        catch (Exception ex) 
            {
                MessageBox.Show(ex.Message);
                throw;
	        }
        }

        /// <summary>
        /// Writes to the bulk OUT pipe chosen by FindMyProbe. Exceptions are shown but not
        /// rethrown, so success keeps whatever value it last held.
        /// </summary>
        internal static void SendBulk(ref byte[] dataToSend, UInt32 bytesToSend, ref bool success)
        {
            UInt32 lengthTransferred = 0;

            try
            {
                myWinUsbDevice.WriteToDevice(myWinUsbDevice.myDevInfo.bulkOutPipe, bytesToSend, ref dataToSend, ref lengthTransferred, ref success);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Reads from the bulk IN pipe chosen by FindMyProbe. Exceptions are shown but not
        /// rethrown, so the caller must rely on success.
        /// </summary>
        internal static void ReceiveBulk(ref byte[] dataToRead, UInt32 bytesToRead, ref bool success)
        {
            UInt32 lengthTransferred = 0;

            try
            {
                myWinUsbDevice.ReadFromDevice(myWinUsbDevice.myDevInfo.bulkInPipe, bytesToRead, ref dataToRead, ref lengthTransferred, ref success);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as SendBulk, using the interrupt OUT pipe.
        /// </summary>
        internal static void SendInterrupt(ref byte[] dataToSend, UInt32 bytesToSend, ref bool success)
        {
            UInt32 lengthTransferred = 0;

            try
            {
                myWinUsbDevice.WriteToDevice(myWinUsbDevice.myDevInfo.interruptOutPipe, bytesToSend, ref dataToSend, ref lengthTransferred, ref success);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as ReceiveBulk, using the interrupt IN pipe.
        /// </summary>
        internal static void ReceiveInterrupt(ref byte[] dataToRead, UInt32 bytesToRead, ref bool success)
        {
            UInt32 lengthTransferred = 0;

            try
            {
                myWinUsbDevice.ReadFromDevice(myWinUsbDevice.myDevInfo.interruptInPipe, bytesToRead, ref dataToRead, ref lengthTransferred, ref success);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Flushes the interrupt IN pipe and then the bulk IN pipe. The result of the first call is
        /// overwritten, so the return value reflects only the bulk pipe.
        /// </summary>
        internal static bool FlushUsbData()
        {
            bool success = false;

            try
            {
                success = myWinUsbDevice.FlushPipe(myWinUsbDevice.myDevInfo.interruptInPipe);
                success = myWinUsbDevice.FlushPipe(myWinUsbDevice.myDevInfo.bulkInPipe);
                return success;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Aborts pending transfers on the interrupt IN pipe and then the bulk IN pipe; only the
        /// bulk result is returned.
        /// </summary>
        internal static bool AbortUsbData()
        {
            bool success = false;

            try
            {
                success = myWinUsbDevice.AbortPipe(myWinUsbDevice.myDevInfo.interruptInPipe);
                success = myWinUsbDevice.AbortPipe(myWinUsbDevice.myDevInfo.bulkInPipe);
                return success;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Resets the interrupt IN pipe and then the bulk IN pipe; only the bulk result is
        /// returned, and exceptions are shown and then rethrown.
        /// </summary>
        internal static bool ResetUsbData()
        {
            bool success = false;

            try
            {
                success = myWinUsbDevice.ResetPipe(myWinUsbDevice.myDevInfo.interruptInPipe);
                success = myWinUsbDevice.ResetPipe(myWinUsbDevice.myDevInfo.bulkInPipe);
                return success;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                throw;
            }
        }

        #endregion
}
}
