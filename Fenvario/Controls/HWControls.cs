using System;
using System.Text;
using System.Windows.Forms;
using System.Globalization;

using System.Collections.Specialized;
using Fenvario.UsbAccess;
using Fenvario.Imaging;

namespace Fenvario.Controls
{
    /// <summary>
    /// Hardware controls class.
    /// </summary>
	public class HWControls
	{
		#region Constants

        //Windows messages constants
		private const		int  	WM_DEVICECHANGE       = 0x219;		//Windows message sent to the app each time is smth changed
		private const		int		DBT_DEVNODES_CHANGED = 0x0007;		
		private const		int 	DBT_DEVICEARRIVAL     = 0x8000;		//Windows message sent to the app each time a device is connected
		private const		int 	DBT_DEVICEREMOVECOMPLETE  =0x8004; 	//Windows message sent to the app each time a device is removed


        //Byte Mask Constants
		private const		byte  	Mask1 = 0x01;
		private const		byte  	Mask3 = 0x03;
		private const		byte	Mask7 = 0x07;
		private const		byte	Mask15 = 0x0F;
		private const		byte	Mask31 = 0x1F;
		private const		byte	Mask255 = 0xFF;

        //Digital Gain constants
        public const		int		DIG_GAIN_MIN = -127;
		public const		int		DIG_GAIN_INIT = 0;
		public const		int		DIG_GAIN_MAX = 127;

        //Transmitter constants
		public const		int		MAX_FREQ = 3;

        //A Probe Transmitter constants

        public const		int		MAX_APRF = 4;

        //A Probe Receiver constants
		private const		int		MAX_VECTORS_A = 1;
		private const		int		POSITION_A = 0;

        //Probe Identification numbers
		private const		int		ID_NO_PROBES = 0; 
		public const	    int		ID_GP_3_5MHz = 1; 
		public const		int		ID_VC_7_5MHz = 2;
		public const		int		ID_SP_7_5MHz = 3;
		public const		int 	ID_EC_7_5MHz = 4; 
		public const		int		ID_MV_12_MHz = 5;
		public const		int		ID_GV_5_MHz  = 6;
		public const		int		ID_ER_12_MHz = 7; 
		public const		int		ID_SV_7_5MHz = 8;
		public const		int		ID_GP_5_MHz = 9;
		public const		int  	ID_A_PROBE = 10;
		public const		int		ID_ER_7_5MHz = 11;
		#endregion

		#region Private attributes
		
		/// <summary>
		/// This field is static, so all instances and static members share the probe chosen by the
		/// last FindMyProbe. It stays null until then.
		/// </summary>
		private static ProbesClass	myProbe = null;

        //Local enabler on "HardButton" watcher
        private static Timer timerHWbutton = null;
        private static bool bHWbutIsEnabled = false;
        private static byte bytPrevHWbut = 1;

        //FPGA version from which the new frequency table is used
        private static float fltVersion15 = 1.5f;

        //Real transmitter frequencies (Hz) for the FPGA versions
        internal static int[] aiRealFrequencyOld = new int[] { 20000000, 15000000, 12000000, 10000000, 8570000, 7500000, 6670000, 6000000,
                                                               5450000, 5000000, 4620000, 4290000, 4000000, 3750000, 3530000, 3330000,
                                                               3160000, 3000000, 2860000, 2730000, 2610000, 2500000, 2400000, 2310000,
                                                               2220000, 2140000, 2070000, 2000000, 1940000, 1880000, 1820000, 1760000 };
        /// <summary>
        /// This table has the same 32-slot layout as the old one, shifted by two: new[i + 2] equals
        /// old[i], with 60 MHz and 30 MHz added at the top. The same register value gives a
        /// different frequency on the two FPGA generations, so requests must go through
        /// aiRealFrequency rather than a fixed index.
        /// </summary>
        internal static int[] aiRealFrequencyNew = new int[] { 60000000, 30000000, 20000000, 15000000, 12000000, 10000000, 8570000, 7500000,
                                                               6670000, 6000000, 5450000, 5000000, 4620000, 4290000, 4000000, 3750000,
                                                               3530000, 3330000, 3160000, 3000000, 2860000, 2730000, 2610000, 2500000,
                                                               2400000, 2310000, 2220000, 2140000, 2070000, 2000000, 1940000, 1880000 };
        #endregion

        #region SPI EEprom Addr 0 - 0x1000
        /// <summary>
        /// Each region is addressed as Offset + Addr, with Addr checked against Space by the read
        /// and write helpers. The length-prefixed identity strings keep their length byte at
        /// SizeAddr 0 and their characters from Addr 1. For example, the serial number's length
        /// byte sits at 255 and its text starts at 256.
        /// </summary>
        private const ushort EEBootOffset = 0x0;										// 0 - 0x800
        private const ushort EEBootSpace = 24;
        private const ushort EEProbeIdOffset = 128;									// 128 - 0x1000
        private const ushort EEProbeIdSpace = 2;
        private const ushort EEProbeSerialNumberOffset = 255;							// 255 - 0x1000
        private const ushort EEProbeSerialNumberSizeAddr = 0;
        private const ushort EEProbeSerialNumberAddr = EEProbeSerialNumberSizeAddr + 1;
        private const ushort EEProbeSerialNumberSpace = 16;
        private const ushort EEOEMIdOffset = 383;										// 383 - 0x0800
        private const ushort EEOEMIdSizeAddr = 0;
        private const ushort EEOEMIdAddr = EEOEMIdSizeAddr + 1;
        internal const ushort EEOEMIdSpace = 16;
        private const ushort EEFilterIdOffset = 512;									// 512 - 0x2000
        private const ushort EEFilterIdSizeAddr = 0;
        private const ushort EEFilterIdAddr = EEFilterIdSizeAddr + 1;
        internal const ushort EEFilterIdSpace = 64;
        private const ushort EE3DIdOffset = 640;										// 640
        private const ushort EE3DIdSizeAddr = 0;
        private const ushort EE3DIdAddr = EE3DIdSizeAddr + 1;
        internal const ushort EE3DIdSpace = 64;
        /// <summary>
        /// The probe region spans 4096 to 12287 and ends exactly where EEOEMOffset (0x3000 = 12288)
        /// begins. Enlarging EEProbeSpace would make it overlap the OEM window.
        /// </summary>
        private const ushort EEProbeOffset = 4 * 0x0400;								// 4096 - 0x4000
        internal const ushort EEProbeSpace = 0x0400 * 8;
        /// <summary>
        /// The OEM window covers 0x3000 to 0x3FFF.
        /// </summary>
        private const ushort EEOEMOffset = 3 * 0x1000;									// 0x3000
        public const ushort EEOEMSpace = 0x1000;										
        #endregion

        #region Common Constants
        /// <summary>
        /// These are the maximum text lengths, each below its region's Space minus the length byte.
        /// That is 9 of 15 for the serial number and OEM id, and 32 of 63 for the filter and 3D
        /// ids.
        /// </summary>
        internal const int MaxAlphaNumId = 9;
        internal const int MaxAlphaNumFilterId = 32;
        internal const int MaxAlphaNum3DId = 32;
        #endregion

        #region FPGA Addr

        /// <summary>
        /// In this class, addresses 0x0000 to 0x0003 are read as VersionAddr to VersionAddrPulsePol
        /// and written as sequencer controls.
        /// </summary>
        private const ushort	SeqAcqModeAddr 	 = 0x0000;
		private const byte		StartAcqBmode	 = 0x01;
		private const byte		StartAcqRFmode	 = 0x02;
		private const byte		StopAcqMode		 = 0x00;

		private const ushort	SeqRxDelayAddr 	 = 0x0001; 
        
		private const byte		DefaultDelay = 0x00;

		private const ushort	SeqMotorIndexDelayAddr = 0x0002;

		private const byte		DefaultMotorIndex = 0x00;

		private const ushort	SeqRfDecEnAddr 	 = 0x0003;

		private const byte		SeqRfDecEnable	 = 0x01;
		private const byte		SeqRfDecDisable	 = 0x00;

		private const ushort	SeqFullScanEnAddr = 0x0004;

		private const byte		SeqFullScanEnable	= 0x01;
		private const byte		SeqFullScanDisable	= 0x00;

		private const ushort	SeqPrfAddr 	 = 0x0005;

		private const byte		SeqPrf0	 = 0x00;
		private const byte		SeqPrf1	 = 0x01;
		private const byte		SeqPrf2	 = 0x02;
		private const byte		SeqPrf3	 = 0x03;

		/// <summary>
		/// These are the rates for register values 0 to 3, each about twice the previous one.
		/// </summary>
		private const float		PRF0 = (float)7.15;
		private const float		PRF1 = (float)14.31;
		private const float		PRF2 = (float)28.61;
		private const float		PRF3 = (float)57.22;


		private const ushort	VersionAddr	 = 0x0000;
		private const ushort	VersionAddr1	 = 0x0001;
		private const ushort	VersionAddr2	 = 0x0002;
		private const ushort	VersionAddrPulsePol	 = 0x0003;

		private const ushort	TxFrequencyAddr	 = 0x0100;

		/// <summary>
		/// This is the number of entries in each real frequency table and the number of values the
		/// five-bit frequency register can hold.
		/// </summary>
		private const int		MAX_ACTUALFREQ	 = 32;

		private const ushort	TxBurstLengthAddr	 = 0x0101;

		private const byte		DefaultTxBurstLength	 = 0x00;

		private const ushort	TxDsModEnAddr	 = 0x0200;

		private const byte		StartHighVoltage = 0x01;
		private const byte		StopHighVoltage	 = 0x00;

		private const ushort	TxDsModDataAddr	 = 0x0201;

		private const byte		DefaultHighVoltValue	 = 0x00;

		private const ushort	RxFreqHighAddr	 = 0x0300;

		private const byte		RxHighFreq	 = 0x01;
		private const byte		RxLowFreq	 = 0x00;

		private const ushort	RxBpfCoefGrpAddr	 = 0x0400;

		private const byte		RxBpfCoefGrp1	 = 0x00;
		private const byte		RxBpfCoefGrp2	 = 0x01;
		private const byte		RxBpfCoefGrp3	 = 0x02;
		private const byte		RxBpfCoefGrp4	 = 0x03;

		private const ushort	RxTgcd0StartAddr = 0x500;
		private const ushort	RxTgcd1StartAddr = 0x501;
		private const ushort	RxTgcdInc1Addr	 = 0x508;
		private const ushort	RxTgcdInc2Addr	 = 0x509;
		private const ushort	RxTgcdInc3Addr	 = 0x50A;
		private const ushort	RxTgcdInc4Addr	 = 0x50B;
		private const ushort	RxTgcdInc5Addr	 = 0x50C;
		private const ushort	RxTgcdInc6Addr	 = 0x50D;
		private const ushort	RxTgcdInc7Addr	 = 0x50E;
		private const ushort	RxTgcdInc8Addr	 = 0x50F;

        internal const byte TgcStart = 0;
        internal const byte TgcSlope1 = 1; 
        internal const byte TgcSlope2 = 2 ; 
        internal const byte TgcSlope3 = 3 ; 
        internal const byte TgcSlope4 = 4 ; 
        internal const byte TgcSlope5 = 5 ; 
        internal const byte TgcSlope6 = 6 ; 
        internal const byte TgcSlope7 = 7 ; 
        internal const byte TgcSlope8 = 8 ;

        /// <summary>
        /// This table is indexed by TgcStart to TgcSlope8 (0 to 8). Register 0x500 is not in it;
        /// SetRxTgcGain writes that one.
        /// </summary>
        private static ushort[] RxTgcIncAddr = new ushort[]{RxTgcd1StartAddr, RxTgcdInc1Addr, RxTgcdInc2Addr,
                                              RxTgcdInc3Addr, RxTgcdInc4Addr, RxTgcdInc5Addr, RxTgcdInc6Addr,
                                              RxTgcdInc7Addr, RxTgcdInc8Addr};

		private const ushort	RxSamplerIncAddr	 = 0x600;

		private const ushort	RxTgcaStartAddr	 = 0x700;
		private const ushort	RxTgcaEndAddr	 = 0x701;
		private const ushort	RxTgcaIncAddr	 = 0x702;

		private const ushort	MPidEnAddr	 = 0x800;

		private const byte		MPidStart	 = 0x01;
		private const byte		MPidStop	 = 0x00;

		private const ushort	MPidDelSpeedAddr	 = 0x801;
		private const ushort	MPidProGainAddr	 = 0x802;
		private const ushort	MPidDifCoefAddr	 = 0x803;
		private const ushort	MPidDifGainAddr	 = 0x804;
		private const ushort	MPidDifDivInitAddr	 = 0x805;
		private const ushort	MPidIntInitAddr	 = 0x806;
		private const ushort	MPidDataInitAddr	 = 0x807;

		private const ushort	TxLog0CstAddr	= 0x900;
		private const ushort	TxLog1CstAddr	= 0x901;
        #endregion
        #region Public attributes
        #endregion
		//OnHardButton event and TickArgs defintion
		public delegate void HWButtonHandler(HWControls HWctrls, System.EventArgs e);
		public event HWButtonHandler HWButtonTick;
		System.EventArgs eventHWButton;

		#region Conructors
        /// <summary>
        ///  HWControls Constructor
        /// </summary>
		public  HWControls()
		{
		}
		#endregion
		#region Initialization

        /// <summary>
        /// Initializes the Probe Configuration attributes
        /// from the probe data.
        /// </summary>
        internal void InitProbe()
        {
            // The id comes from the device selected by FindMyProbe, so this must run after that
            // selection.
            byte bytProbeId = GetProbeID();

            myProbe = new ProbesClass(bytProbeId);
            // ReadEEtoProbe receives the probe by reference. On failure the probe is rebuilt from
            // the id alone, and neither the hardware nor the TGC registers are configured.
            if (ProbesClass.ReadEEtoProbe(ref myProbe) == false)
            {
                myProbe = new ProbesClass(bytProbeId);
            }
            else
            {
                // The hardware is configured at the probe's maximum depth, and the TGC slope
                // registers are zeroed afterwards.
                myProbe.InitializeHardware(myProbe.iMaxDepth, 1);
                InitializeTgcGains();
            }
        }

        /// <summary>
        /// Gets the probe which has been found
        /// </summary>
        internal static ProbesClass MyProbe
        {
            get { return myProbe; }
        }

        public void FindAllProbes(ref StringCollection mycolProbesName)
        {
            UsbAccessApi.FindAllProbes( ref mycolProbesName);
        }

        public void FindMyProbe(int ProbeIndex)
        {
			// Selection must come before InitProbe, which reads the id and configuration from the
			// selected device.
			UsbAccessApi.FindMyProbe(ProbeIndex);
            InitProbe();
 
        }
        private bool RegisterForDeviceNotifications(IntPtr Handle)
        {
            return UsbAccessApi.RegisterForDeviceNotifications(Handle);
        }
        private void StopReceivingDeviceNotifications(IntPtr Handle)
        {
            UsbAccessApi.StopReceivingDeviceNotifications(Handle);

        }
        /// <summary>
        /// Verify if our Probes are connected with USB
        /// </summary>
        /// <returns></returns>
        private static bool ProbesConnected()
		{
			return UsbAccessApi.GetProbeDevices();
		}
	    #endregion

		#region Scan depth

        /// <summary>
        /// Check if the asked depth is valid
        /// </summary>
        /// <param name="iDepth">	Asked depth </param>
        /// <returns>	If not valid, return a correct new one	</returns>
        public int ValidDepth(int iDepth)
        {
            // Without a probe the depth is returned unchanged. Otherwise a zero, negative or
            // too-large depth becomes the maximum. With a maximum of 20, both 25 and 0 give 20,
            // while 12 stays 12.
            if (myProbe != null)
            {
                if ((iDepth > myProbe.iMaxDepth)
                    || (iDepth <= 0))
                {
                    iDepth = myProbe.iMaxDepth;
                }
            }

            return iDepth;
        }

		public int[] GetFrequency()
		{
			if (myProbe == null)
			{
				// This fallback list is used while no probe is found and has exactly MAX_FREQ
				// entries.
				return new int[MAX_FREQ] { 7500000, 6000000, 5000000 };
			}
			else
			{
				return myProbe.aiTxFreq;
			}
		}
        /// <summary>
        /// Based on the iDepth, gives a valid framerate.
        /// </summary>
        /// <param name="iDepth">depth (cm)</param>
        /// <returns></returns>
         public static short GetProbeFrameRate(int iDepth) 
        {
            if (myProbe != null)
                return myProbe.CalculateFrameRate(iDepth);
            else
                return 15;
        }
        /// <summary>
        /// Probe Scan Radius
        /// </summary>
        /// <returns></returns>
        public static float GetScanRadius()
        {
            // NaN marks that no probe is found. Test it with float.IsNaN, because NaN compares
            // unequal to everything, itself included.
            if (myProbe != null)
                return myProbe.fltPiezoRadius;
            else
                return float.NaN;
        }
        /// <summary>
        /// Probe Scan Angle
        /// </summary>
        /// <returns></returns>
        public static float GetScanAngle()
        {
            if (myProbe != null)
                return myProbe.fltAngle;
            else
                return float.NaN;
        }

		#endregion

		#region EEPROM reading and writing

        /// <summary>
        /// Read the SPI EEprom
        /// </summary>
        /// <param name="abytDataStage">  Data to read</param>
        /// <param name="Addr">  EEprom address</param>
        /// <param name="Length">  Number of byte to Read</param>
        /// <param name="Space">  Space to read</param>
        /// <param name="Offset">  Offset to add to Addr</param>
        /// <returns>
        /// true => Correct reading
        /// else false
        /// </returns>
        private static bool DoReadEEprom(ref byte[] abytDataStage, ushort Addr, ushort Length, ushort Space, ushort Offset)
        {
            // Every EEPROM access in this class uses request 215. The device address is Offset +
            // Addr, so Addr is relative to the start of the region.

            // This clamps the transfer so that Addr + Length never runs past Space. For the serial
            // number region (Space 16), Addr 1 with Length 20 reads 15 bytes. Addr must not exceed
            // Space; otherwise the subtraction wraps to a large ushort and only the buffer clamp
            // below limits it.
            if ((Addr + Length) > Space)
                Length = (ushort)(Space - Addr);

            // The length is then clamped to the caller's buffer, so a short buffer is never asked
            // for more bytes than it holds.
            if (Length > abytDataStage.Length)
                Length = (ushort)(abytDataStage.Length);

            //Do the API read command
            return ControlsClass.DoControlReadTransfer(215, ref abytDataStage, (ushort)(Offset + Addr), 0, Length);
        }

        /// <summary>
        /// Write to the SPI EEprom
        /// </summary>
        /// <param name="abytDataStage">  Data to send</param>
        /// <param name="Addr">  EEprom address</param>
        /// <param name="Space">  Space to read</param>
        /// <param name="Length">  Number of byte to write</param>
        /// <param name="Offset">  Offset to add to Addr</param>
        /// <returns>
        /// true => Correct writting
        /// else false
        /// </returns>
        private static bool DoWriteEEprom(ref byte[] abytDataStage,  ushort Addr, ushort Length, ushort Space, ushort Offset)
        {
            // This uses the same two clamps as DoReadEEprom, first to the region end and then to
            // the buffer. An oversized Length therefore never reaches past the region's Space.
            if ((Addr + Length) > Space)
                Length = (ushort)(Space - Addr);
            if (Length > abytDataStage.Length)
                Length = (ushort)(abytDataStage.Length);
            
            //Do the API write command
            return ControlsClass.DoControlWriteTransfer(215, abytDataStage,(ushort)(Offset + Addr), 0, Length);
        }

        /// <summary>
        /// Read the EE Boot part
        /// </summary>
        /// <param name="abytDataStage"> Data to read</param>
        /// <param name="Addr"> EE Address</param>
        /// <param name="Length">Number of byte to read</param>
        /// <returns>
        /// true => Correct reading
        /// else false
        /// </returns>
        internal static bool DoReadEEBoot(ref byte[] abytDataStage, ushort Addr, ushort Length)
        {
            return HWControls.DoReadEEprom(ref abytDataStage, Addr, Length, EEBootSpace, EEBootOffset);
        }
        /// <summary>
        /// Write the EE Boot part
        /// </summary>
        /// <param name="abytDataStage"> Data to write</param>
        /// <param name="Addr"> EE Address</param>
        /// <param name="Length">Number of byte to write</param>
        /// <returns>
        /// true => Correct writting
        /// else false
        /// </returns>
        internal static bool DoWriteEEBoot(ref byte[] abytDataStage,  ushort Addr, ushort Length)
        {
            return HWControls.DoWriteEEprom(ref abytDataStage, Addr, Length, EEBootSpace, EEBootOffset);
        }

        /// <summary>
        /// Get the ProbeID from the SPI EEprom
        /// </summary>
        /// <returns> ProbeID</returns>
        public static byte GetProbeID()
        {
            byte[] abytDataStage = new byte[2];

            // Both bytes of the two-byte id region are read, but only byte 0 is the probe id.
            DoReadEEProbeId(ref abytDataStage, 0, 2);

            return (abytDataStage[0]);
        }
        /// <summary>
        /// Verify if the given ProbeID is valid
        /// </summary>
        /// <param name="bytID"></param>
        /// <returns></returns>
        internal static bool ValidProbeID(byte bytID)
        {
            // Exactly the ids 1 to 11 are accepted. ID_NO_PROBES (0) and any value above 11 are
            // rejected.
            if ((bytID == ID_GP_3_5MHz)
                || (bytID == ID_VC_7_5MHz)
                || (bytID == ID_SP_7_5MHz)
                || (bytID == ID_EC_7_5MHz)
                || (bytID == ID_MV_12_MHz)
                || (bytID == ID_GV_5_MHz)
                || (bytID == ID_ER_7_5MHz)
                || (bytID == ID_SV_7_5MHz)
                || (bytID == ID_GP_5_MHz)
                || (bytID == ID_ER_12_MHz)
                || (bytID == ID_A_PROBE))
            {
                return (true);
            }
            else
                return (false);
        }

        /// <summary>
        /// Read the ProbeID part of the SPI EEprom
        /// </summary>
        /// <param name="abytDataStage"> Data to read</param>
        /// <param name="Addr"> EE Address</param>
        /// <param name="Length">Number of byte to read</param>
        /// <returns>
        /// true => Correct reading
        /// else false
        /// </returns>
        internal static bool DoReadEEProbeId(ref byte[] abytDataStage, ushort Addr, ushort Length)
        {
            return HWControls.DoReadEEprom(ref abytDataStage, Addr, Length, EEProbeIdSpace, EEProbeIdOffset);
        }

        /// <summary>
        /// Write the ProbeID part of the SPI EEprom
        /// </summary>
        /// <param name="abytDataStage"> Data to write</param>
        /// <param name="Addr"> EE Address</param>
        /// <param name="Length">Number of byte to write</param>
        /// <returns>
        /// true => Correct writting
        /// else false
        /// </returns>
        internal static bool DoWriteEEProbeId(ref byte[] abytDataStage,  ushort Addr, ushort Length)
        {
            return DoWriteEEprom(ref abytDataStage, Addr, Length, EEProbeIdSpace, EEProbeIdOffset);
        }
        /// <summary>
        /// Read the Probe Serial Number part of the SPI EEprom
        /// </summary>
        /// <param name="abytDataStage"> Data to read</param>
        /// <param name="Addr"> EE Address</param>
        /// <param name="Length">Number of byte to read</param>
        /// <returns>
        /// true => Correct reading
        /// else false
        /// </returns>
        internal static bool DoReadProbeSerialNumber(ref byte[] abytDataStage, ushort Addr, ushort Length)
        {
            return HWControls.DoReadEEprom(ref abytDataStage, Addr, Length, HWControls.EEProbeSerialNumberSpace, HWControls.EEProbeSerialNumberOffset);
        }

        /// <summary>
        /// Write the Probe Serial Number part of the SPI EEprom
        /// </summary>
        /// <param name="abytDataStage"> Data to write</param>
        /// <param name="Addr"> EE Address</param>
        /// <param name="Length">Number of byte to write</param>
        /// <returns>
        /// true => Correct writting
        /// else false
        /// </returns>
        internal static bool DoWriteProbeSerialNumber(ref byte[] abytDataStage,  ushort Addr, ushort Length)
        {
            return DoWriteEEprom(ref abytDataStage, Addr, Length, HWControls.EEProbeSerialNumberSpace, HWControls.EEProbeSerialNumberOffset);   //len = 16 bytes

        }

        /// <summary>
        /// Get The Probe Serial Number from the SPI EEprom.
        /// The Probe Serial Number is the number that describes
        /// the Serial Number of the Probe.
        /// </summary>
        /// <returns> SerialNumberProbe</returns>
        public static string GetProbeSerialNumber()
        {
            // The serial number is stored as one length byte followed by its ASCII characters.
            UInt16 strLen = HWControls.MaxAlphaNumId;
            //need to know the serial number length
            byte[] abytDataLength = new byte[1];
            abytDataLength[0] = (byte)strLen;

            DoReadProbeSerialNumber(ref abytDataLength, EEProbeSerialNumberSizeAddr, 1);

            // The stored length byte is capped at MaxAlphaNumId. A value such as 0xFF therefore
            // yields at most 9 characters.
            if (abytDataLength[0] > HWControls.MaxAlphaNumId)
            {
                strLen = HWControls.MaxAlphaNumId;
            }
            else
            {
                strLen = abytDataLength[0];
            }

            // A stored length of 0 returns an empty string without a second read.
            if (strLen != 0)
            {
                byte[] abytDataStr = new byte[strLen];

                // Characters start at EEProbeSerialNumberAddr (1), right after the length byte.
                // Only strLen bytes are read and decoded.
                DoReadProbeSerialNumber(ref abytDataStr, EEProbeSerialNumberAddr, strLen);
                return Encoding.ASCII.GetString(abytDataStr);
            }

            return string.Empty;
        }
        /// <summary>
        /// Set The Probe Serial Number to the SPI EEprom.
        /// The Probe Serial Number is the number that describes
        /// the Serial Number of the Probe.
        /// </summary>
        /// <param name="str"> SerialNumberProbe</param>
        /// <returns>
        /// true => Correct writting
        /// else false
        /// </returns>
        internal static bool SetProbeSerialNumber(string str)
        {
            // str must not be null, because its Length is read before anything is written.
            UInt16 strLen;
            bool bResult, bResultTemp;
            bResult = bResultTemp = false;

            //take only the 9 first chars
            if (str.Length > HWControls.MaxAlphaNumId)
            {
                // Longer strings are cut to MaxAlphaNumId characters, and the stored length byte
                // holds the cut length.
                strLen = HWControls.MaxAlphaNumId;
            }
            else
            {
                strLen = (UInt16)str.Length;
            }

            //need to know the serial number length
            byte[] abytDataLength = new byte[1];
            abytDataLength[0] = (byte)strLen;

            // The length byte is written first and the characters second. The second write runs
            // even if the first fails, and the result is true only if both succeed.
            bResult = DoWriteProbeSerialNumber(ref abytDataLength, EEProbeSerialNumberSizeAddr, 1);

            // GetBytes encodes the whole string, but only the first strLen bytes are sent, because
            // strLen is the Length passed to the write.
            byte[] abytDataStr = Encoding.ASCII.GetBytes(str);

            bResultTemp = DoWriteProbeSerialNumber(ref abytDataStr, EEProbeSerialNumberAddr, strLen);

            return (bResult && bResultTemp);
        }

        /// <summary>
        /// Read the OEMId part of the SPI EEprom
        /// </summary>
        /// <param name="abytDataStage"> Data to read</param>
        /// <param name="Addr"> EE Address</param>
        /// <param name="Length">Number of byte to read</param>
        /// <returns>
        /// true => Correct reading
        /// else false
        /// </returns>
        internal static bool DoReadEEOEMId(ref byte[] abytDataStage, ushort Addr, ushort Length)
        {
            return HWControls.DoReadEEprom(ref abytDataStage, Addr, Length, HWControls.EEOEMIdSpace, HWControls.EEOEMIdOffset);
        }
        
        /// <summary>
        /// Write the OEMId part of the SPI EEprom
        /// </summary>
        /// <param name="abytDataStage"> Data to write</param>
        /// <param name="Addr"> EE Address</param>
        /// <param name="Length">Number of byte to write</param>
        /// <returns>
        /// true => Correct writting
        /// else false
        /// </returns>
        internal static bool DoWriteEEOEMId(ref byte[] abytDataStage, ushort Addr, ushort Length)
        {
            return DoWriteEEprom(ref abytDataStage, Addr, Length, HWControls.EEOEMIdSpace, HWControls.EEOEMIdOffset);
        }


        /// <summary>
        /// Get the OEM from the SPI EEprom
        /// </summary>
        /// <returns> OEMId</returns>
        public static string GetOEMId()
        {
            UInt16 strLen = HWControls.MaxAlphaNumId;
            
            //need to know the OEM id length
            byte[] abytDataLength = new byte[1];
            abytDataLength[0] = (byte)strLen;

			DoReadEEOEMId(ref abytDataLength, EEOEMIdSizeAddr, 1);

            // This uses the same length-prefixed layout as the serial number. The length byte is
            // capped at MaxAlphaNumId (9), and 0 returns an empty string.
            if (abytDataLength[0] > HWControls.MaxAlphaNumId)
            {
                strLen = HWControls.MaxAlphaNumId;
            }
            else
            {
                strLen = abytDataLength[0];
            }

			if (strLen != 0)
			{
                byte[] abytDataStr = new byte[strLen];
                
                DoReadEEOEMId(ref abytDataStr, EEOEMIdAddr, strLen);
                return Encoding.ASCII.GetString(abytDataStr);
			}

			return string.Empty;
        }
        /// <summary>
        /// Write the OEMId to the SPI EEprom
        /// </summary>
        /// <param name="str"> OEMId</param>
        /// <returns>
        /// true => Correct writting
        /// else false
        /// </returns>
        internal static bool SetOEMId(string str)
        {
            UInt16 strLen;
            bool bResult, bResultTemp;
            bResult = bResultTemp = false;

            //take only the 9 first chars
            if (str.Length > HWControls.MaxAlphaNumId)
            {
                strLen = HWControls.MaxAlphaNumId;
            }
            else
            {
                strLen = (UInt16)str.Length;
            }

            //need to know the OEM id length
            byte[] abytDataLength = new byte[1];
            abytDataLength[0] = (byte)strLen;

			// The length byte is written first, then at most 9 characters. The result is true only
			// if both writes succeed.
			bResult = DoWriteEEOEMId(ref abytDataLength, EEOEMIdSizeAddr, 1);

			byte[] abytDataStr = Encoding.ASCII.GetBytes(str);

			bResultTemp = DoWriteEEOEMId(ref abytDataStr, EEOEMIdAddr, strLen);

			return (bResult && bResultTemp);
        }


        
        /// <summary>
        /// Read the FilterId part of the SPI EEprom
        /// </summary>
        /// <param name="abytDataStage"> Data to read</param>
        /// <param name="Addr"> EE Address</param>
        /// <param name="Length">Number of byte to read</param>
        /// <returns>
        /// true => Correct reading
        /// else false
        /// </returns>
        internal static bool DoReadEEFilterId(ref byte[] abytDataStage, ushort Addr, ushort Length)
        {
            return HWControls.DoReadEEprom(ref abytDataStage, Addr, Length, HWControls.EEFilterIdSpace, HWControls.EEFilterIdOffset);
        }

        /// <summary>
        /// Write the FilterId part of the SPI EEprom
        /// </summary>
        /// <param name="abytDataStage"> Data to write</param>
        /// <param name="Addr"> EE Address</param>
        /// <param name="Length">Number of byte to write</param>
        /// <returns>
        /// true => Correct writting
        /// else false
        /// </returns>
        internal static bool DoWriteEEFilterId(ref byte[] abytDataStage,  ushort Addr, ushort Length)
        {
            return DoWriteEEprom(ref abytDataStage, Addr, Length, HWControls.EEFilterIdSpace, HWControls.EEFilterIdOffset);
        }

        /// <summary>
        /// Get the FilterId from the SPI EEprom
        /// </summary>
        /// <returns> FilterId</returns>
        public static string GetFilterId()
        {
            UInt16 strLen = HWControls.MaxAlphaNumFilterId;

            //need to know the filter id length
            byte[] abytDataLength = new byte[1];
            abytDataLength[0] = (byte)strLen;

            DoReadEEFilterId(ref abytDataLength, EEFilterIdSizeAddr, 1);

            // The length is capped at MaxAlphaNumFilterId (32), though the region has room for 63
            // characters after the length byte.
            if (abytDataLength[0] > HWControls.MaxAlphaNumFilterId)
            {
                strLen = HWControls.MaxAlphaNumFilterId;
            }
            else
            {
                strLen = abytDataLength[0];
            }

            if (strLen != 0)
            {
                byte[] abytDataStr = new byte[strLen];

                DoReadEEFilterId(ref abytDataStr, EEFilterIdAddr, strLen);
                return Encoding.ASCII.GetString(abytDataStr);
            }

            return string.Empty;
        }
        /// <summary>
        /// Write the FilterId to the SPI EEprom
        /// </summary>
        /// <param name="str"> FilterId</param>
        /// <returns>
        /// true => Correct writting
        /// else false
        /// </returns>
        internal static bool SetFilterId(string str)
        {
            UInt16 strLen;
            bool bResult, bResultTemp;
            bResult = bResultTemp = false;

            //take only the 32 first chars
            if (str.Length > HWControls.MaxAlphaNumFilterId)
            {
                strLen = HWControls.MaxAlphaNumFilterId;
            }
            else
            {
                strLen = (UInt16)str.Length;
            }

            //need to know the filter id length
            byte[] abytDataLength = new byte[1];
            abytDataLength[0] = (byte)strLen;

            // The order is the same as in SetProbeSerialNumber, with the text cut to 32
            // characters.
            bResult = DoWriteEEFilterId(ref abytDataLength, EEFilterIdSizeAddr, 1);

            byte[] abytDataStr = Encoding.ASCII.GetBytes(str);

            bResultTemp = DoWriteEEFilterId(ref abytDataStr, EEFilterIdAddr, strLen);

            return (bResult && bResultTemp);
        }


        /// <summary>
        /// Read the 3DId part of the SPI EEprom
        /// </summary>
        /// <param name="abytDataStage"> Data to read</param>
        /// <param name="Addr"> EE Address</param>
        /// <param name="Length">Number of byte to read</param>
        /// <returns>
        /// true => Correct reading
        /// else false
        /// </returns>
        internal static bool DoReadEE3DId(ref byte[] abytDataStage, ushort Addr, ushort Length)
        {
            return HWControls.DoReadEEprom(ref abytDataStage, Addr, Length, HWControls.EE3DIdSpace, HWControls.EE3DIdOffset);
        }

        /// <summary>
        /// Write the 3DId part of the SPI EEprom
        /// </summary>
        /// <param name="abytDataStage"> Data to write</param>
        /// <param name="Addr"> EE Address</param>
        /// <param name="Length">Number of byte to write</param>
        /// <returns>
        /// true => Correct writting
        /// else false
        /// </returns>
        internal static bool DoWriteEE3DId(ref byte[] abytDataStage, ushort Addr, ushort Length)
        {
            return DoWriteEEprom(ref abytDataStage, Addr, Length, HWControls.EE3DIdSpace, HWControls.EE3DIdOffset);
        }

        /// <summary>
        /// Get the 3DId from the SPI EEprom
        /// </summary>
        /// <returns> 3DId</returns>
        public static string Get3DId()
        {
            UInt16 strLen = HWControls.MaxAlphaNum3DId;

            //need to know the 3D id length
            byte[] abytDataLength = new byte[1];
            abytDataLength[0] = (byte)strLen;

            DoReadEE3DId(ref abytDataLength, EE3DIdSizeAddr, 1);

            // The length is capped at MaxAlphaNum3DId (32); 0 returns an empty string.
            if (abytDataLength[0] > HWControls.MaxAlphaNum3DId)
            {
                strLen = HWControls.MaxAlphaNum3DId;
            }
            else
            {
                strLen = abytDataLength[0];
            }

            if (strLen != 0)
            {
                byte[] abytDataStr = new byte[strLen];

                DoReadEE3DId(ref abytDataStr, EE3DIdAddr, strLen);
                return Encoding.ASCII.GetString(abytDataStr);
            }

            return string.Empty;
        }
        /// <summary>
        /// Write the 3DId to the SPI EEprom
        /// </summary>
        /// <param name="str"> 3DId</param>
        /// <returns>
        /// true => Correct writting
        /// else false
        /// </returns>
        internal static bool Set3DId(string str)
        {
            UInt16 strLen;
            bool bResult, bResultTemp;
            bResult = bResultTemp = false;

            //take only the 32 first chars
            if (str.Length > HWControls.MaxAlphaNum3DId)
            {
                strLen = HWControls.MaxAlphaNum3DId;
            }
            else
            {
                strLen = (UInt16)str.Length;
            }


            //need to know the 3D id length
            byte[] abytDataLength = new byte[1];
            abytDataLength[0] = (byte)strLen;

            // The length byte is written before the characters, with the text cut to 32
            // characters. Both writes always run.
            bResult = DoWriteEE3DId(ref abytDataLength, EE3DIdSizeAddr, 1);

            byte[] abytDataStr = Encoding.ASCII.GetBytes(str);

            bResultTemp = DoWriteEE3DId(ref abytDataStr, EE3DIdAddr, strLen);

            return (bResult && bResultTemp);
        }

        /// <summary>
        /// Read the Probe part of the SPI EEprom
        /// </summary>
        /// <param name="abytDataStage"> Data to read</param>
        /// <param name="Addr"> EE Address</param>
        /// <param name="Length">Number of byte to read</param>
        /// <returns>
        /// true => Correct reading
        /// else false
        /// </returns>
        internal static bool DoReadEEProbe(ref byte[] abytDataStage, ushort Addr, ushort Length)
        {
            return HWControls.DoReadEEprom(ref abytDataStage, Addr, Length, HWControls.EEProbeSpace, HWControls.EEProbeOffset);
        }

        /// <summary>
        /// Write the Probe part of the SPI EEprom
        /// </summary>
        /// <param name="abytDataStage"> Data to write</param>
        /// <param name="Addr"> EE Address</param>
        /// <param name="Length">Number of byte to write</param>
        /// <returns>
        /// true => Correct writting
        /// else false
        /// </returns>
        internal static bool DoWriteEEProbe(ref byte[] abytDataStage, ushort Addr, ushort Length)
        {
            return DoWriteEEprom(ref abytDataStage, Addr, Length, HWControls.EEProbeSpace, HWControls.EEProbeOffset);
        }

        
		/// <summary>
		/// read the contain of the given OEM addr.
		/// </summary>
		/// <param Name="abytDataStage">buffer</param>
		/// <param Name="Addr">OEMSpace window offset</param>
		/// <param Name="Length">numbers of bytes</param>
		/// <returns>
		/// true => Correct reading
		/// else false
		/// </returns>
		public static bool DoReadOEMEEPROM(ref byte[] abytDataStage, ushort Addr, ushort Length)
		{
            return HWControls.DoReadEEprom(ref abytDataStage, Addr, Length, HWControls.EEOEMSpace, HWControls.EEOEMOffset);
        }
        
		/// <summary>
		/// Write a value to the OEM addr.
		/// </summary>
		/// <param Name="abytDataStage">buffer</param>
		/// <param Name="Addr">OEMSpace window offset</param>
		/// <param Name="Length">numbers of bytes</param>
		/// <returns> 
		/// true => Correct writing
		/// else false
		/// </returns>
		public static bool DoWriteOEMEEPROM(ref byte[] abytDataStage,  ushort Addr, ushort Length)
		{
            return DoWriteEEprom(ref abytDataStage, Addr, Length, HWControls.EEOEMSpace, HWControls.EEOEMOffset);
        }


		#endregion

		#region FPGA

        /// <summary>
        /// Read from the FPGA with the read_transfer[216]
        /// </summary>
        /// <param name="abytDataStage"> Data to Read </param>
        /// <param name="Addr"> FPGA address </param>
        /// <param name="Length"> Number of Byte to Read </param>
        /// <returns>
		/// true => Correct reading
		/// else false
		/// </returns>
		private static bool DoReadFromFPGA(ref byte[] abytDataStage, ushort Addr, ushort Length)
		{
			// Unlike the EEPROM helpers, this passes Length through unclamped, so it must not
			// exceed the buffer. Every FPGA register access in this class uses request 216.

            //Do the API read command
            return ControlsClass.DoControlReadTransfer(216, ref abytDataStage, Addr, 0, Length);
		}

        /// <summary>
        /// Write to FPGA with the write_transfer[216]
        /// </summary>
        /// <param name="abytDataStage"> Data to Write </param>
        /// <param name="Addr"> FPGA address </param>
        /// <param name="Length"> Number of Byte to Write </param>
        /// <returns>
		/// true => Correct writting
		/// else false
		/// </returns>
		private static bool DoWriteToFPGA(ref byte[] abytDataStage, ushort Addr, ushort Length)
		{
            //Do the API write command
            return ControlsClass.DoControlWriteTransfer(216, abytDataStage, Addr, 0, Length);
		}


        /// <summary>
        /// Get the FPGA version with the read_transfer[216]
        /// </summary>
        /// <returns> FPGA version </returns>
        public static string ReadFPGAVersion()
        {
            float fltVersion;
            string strVersion = HWControls.ReadOldFPGAVersion();

            // The string is parsed with the invariant culture because it is built with a '.'
            // separator. Under a culture whose decimal separator is ',' it would otherwise be
            // misread.
            fltVersion = System.Convert.ToSingle(strVersion,System.Globalization.CultureInfo.InvariantCulture.NumberFormat);

            // Above 1.5 the single version byte is not the whole version, so the three-register
            // format is read instead.
            if (fltVersion > HWControls.fltVersion15)
                strVersion = HWControls.ReadComplexFPGAVersion();

            return strVersion;
        }

        /// <summary>
        /// Read the FPGA version. If the FPGA is prior to the 01.50, 
        /// the format is X.Y
        /// </summary>
        /// <returns>these informations are inside the first Byte (8 bits)
        /// X is the version on the high four bits
        /// Y is the revision on the low four bits
        /// </returns>
        private static string ReadOldFPGAVersion()
        {
            byte[] abytDataStage = new byte[1];

            DoReadFromFPGA(ref abytDataStage, VersionAddr, (ushort)(abytDataStage.Length));

           	// The high nibble holds the version and the low nibble the revision, each printed in
           	// decimal. For example, 0x15 gives 1.5.
           	byte bytLow = (byte)(abytDataStage[0] & Mask15);
           	byte bytHigh = (byte)((abytDataStage[0] & 0xF0)>>4);

            return bytHigh.ToString() + "." + bytLow.ToString();
        }

        /// <summary>
        /// Read the FPGA version. If the FPGA is later than the 01.50, 
        /// the format is: D.AA.BC.P 
        /// begin text
        /// D    -    High nibble of the pulse polarity register
        /// AA   -    Digital board revision
        /// BC   -    Major and minor number
        /// P    -    Pulse   (P Positive)(N Negative)
        /// end text
        /// AA = V1ADD1 
        /// BC = V1ADD2 
        /// D, P = V1ADD3 
        /// </summary>
        /// <returns> complex FPGA version </returns>
        private static string ReadComplexFPGAVersion()
        {
            byte[] abytVersion1Add1 = new byte[1];
            DoReadFromFPGA(ref abytVersion1Add1, VersionAddr1, (ushort)abytVersion1Add1.Length);

            byte[] abytVersion1Add2 = new byte[1];
            DoReadFromFPGA(ref abytVersion1Add2, VersionAddr2, (ushort)abytVersion1Add2.Length);

            byte[] abytPulsePol = new byte[1];
            DoReadFromFPGA(ref abytPulsePol, VersionAddrPulsePol, (ushort)abytPulsePol.Length);

            byte bytLow2 = (byte)(abytVersion1Add2[0] & Mask15);
            byte bytHigh2 = (byte)((abytVersion1Add2[0] & 0xF0) >> 4);
            byte bytLow1 = (byte)(abytVersion1Add1[0] & Mask15);
            byte bytHigh1 = (byte)((abytVersion1Add1[0] & 0xF0) >> 4);
            byte bytPulseLow = (byte)(abytPulsePol[0] & Mask15);
            byte bytPulseHigh = (byte)((abytPulsePol[0] & 0xF0) >> 4);

            // Any nonzero low nibble of the pulse polarity register reports negative polarity.
            string strPolarity = "P";
            if (bytPulseLow > 0) strPolarity = "N";

            // Each nibble is printed in decimal without padding. Registers reading 0x12, 0x34 and
            // 0x51 give 5.12.34.N.
            string strPulseFPGAVersion = bytPulseHigh.ToString() + "."
                + bytHigh1.ToString() + bytLow1.ToString() + "."
                + bytHigh2.ToString() + bytLow2.ToString()
                + "." + strPolarity;

            return strPulseFPGAVersion;
        }

		#endregion

		#region Sequencer Commands  
		#region Aquisition mode

        /// <summary>
        /// Start the Bmode
        /// </summary>
        /// <returns> true => Correct Start</returns>
        public static bool StartBmode()
		{
			return (StartAcquisition(StartAcqBmode));
		}

        /// <summary>
        /// Start the RF mode with TVG
        /// </summary>
        /// <returns> true => Correct Start</returns>
        public static bool StartRFmode()
		{
			return (StartAcquisition(StartAcqRFmode));
		}
        /// <summary>
        /// Start the A-RF mode with TVG
        /// </summary>
        /// <returns> true => Correct Start</returns>
        public static bool StartA_RFmode()
		{
			// This writes the same mode value as StartRFmode, so the register does not tell the
			// two RF modes apart.
			return (StartAcquisition(StartAcqRFmode));
		}

        /// <summary>
        /// Start the Acquisition
        /// </summary>
        /// <param name="Mode"> Any Mode</param>
        /// <returns> true => Correct Start</returns>
        private static bool StartAcquisition(byte Mode)
        {
			// Only the low two bits reach the register: 1 selects B mode, 2 selects RF mode and 0
			// stops acquisition.
			byte[] abytDataStage = new byte[1] {(byte)(Mode & Mask3)};

            return ControlsClass.DoControlWriteTransfer(216, abytDataStage, SeqAcqModeAddr, 0, 1);
		}
        /// <summary>
        /// Stop the Acquisition
        /// </summary>
        /// <returns> true => Correct Stop</returns>
        public static bool StopAcquisition()
		{
			byte[] abytDataStage = new byte[1] {StopAcqMode};

            return ControlsClass.DoControlWriteTransfer(216, abytDataStage, SeqAcqModeAddr, 0, 1);

        }
		#endregion

		#region Rx Delay
        /// <summary>
        /// Adjust the Rx Delay
        /// </summary>
        /// <param name="bytRxDelay"> 
        /// Time Delay 
        /// max = 98 µs
        /// step = 0.4 µs
        /// </param>
        /// <returns> true => Correct Ajust</returns>
        internal static bool AdjustRxDelay(byte bytRxDelay)
		{
			byte[] abytDataStage = new byte[1] {(byte)(bytRxDelay & Mask255)};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, SeqRxDelayAddr, 0, 1);
		}

		#endregion

        /// <summary>
        /// Adjusts the number of index pulses to wait before 
        /// query to CPU (0->255)
        /// </summary>
        /// <param name="bytMotorDelay">index pulses number</param>
        /// <returns></returns>
		internal static bool AdjustMotorIndexDelay(byte bytMotorDelay)
		{
			byte[] abytDataStage = new byte[1] {(byte)(bytMotorDelay & Mask255)};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, SeqMotorIndexDelayAddr, 0, 1);
		}

		#region Enable RF-Rx Embedded Filter
        /// <summary>
        /// Enable RF decimator
        /// </summary>
        /// <returns>bool </returns>
        public static bool EnableRFDecimator()
        {
            byte[] abytDataStage = new byte[1] { SeqRfDecEnable };
            return ControlsClass.DoControlWriteTransfer(216, abytDataStage, SeqRfDecEnAddr, 0, 1);
        }

        /// <summary>
        /// Disable RF decimator
        /// </summary>
        /// <returns></returns>
        public static bool DisableRFDecimator()
        {
            byte[] abytDataStage = new byte[1] { SeqRfDecDisable };
            return ControlsClass.DoControlWriteTransfer(216, abytDataStage, SeqRfDecEnAddr, 0, 1);
        }
        #endregion
        #region Full Scan
        /// <summary>
        /// Enable full scan of 360 degrees for 2D Scans
        /// </summary>
        /// <returns> true => Correct Stop</returns>
        internal static bool EnableFullScan()
        {
            byte[] abytDataStage = new byte[1] { SeqFullScanEnable };

            bool bResult = ControlsClass.DoControlWriteTransfer(216, abytDataStage, SeqFullScanEnAddr, 0, 1);
            // Scan2DClass.b360Acq changes only after a successful write, so it follows what the
            // register holds.
            if (bResult)
                Scan2DClass.b360Acq = true;
            return bResult;

        }

        /// <summary>
        /// Disable full scan.
        /// Normal scan
        /// </summary>
        /// <returns>true => Correct Stop</returns>
        internal static bool DisableFullScan()
        {
            byte[] abytDataStage = new byte[1] { SeqFullScanDisable };

            bool bResult = ControlsClass.DoControlWriteTransfer(216, abytDataStage, SeqFullScanEnAddr, 0, 1);
            if (bResult)
                Scan2DClass.b360Acq = false;
            return bResult;

        }
        #endregion
        #endregion

        #region Transmitter
        #region Frequency

        /// <summary>
        /// gets the real frequency
        /// depending on the FPGA version
        /// </summary>
        internal static int[] aiRealFrequency
        {
            get
            {
                // Every access to this property reads the FPGA version over USB. SetTxFrequency
                // therefore issues one version read for each table element it compares.
                string strVersion = HWControls.ReadOldFPGAVersion();

                float fltVersion = System.Convert.ToSingle(strVersion, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);

                // Versions below 1.5 use the old table, and 1.5 and later use the new one.
                // ReadFPGAVersion switches to the long format only above 1.5, so version 1.5 gets
                // the new table but still reports the X.Y string.
                if (fltVersion < HWControls.fltVersion15)
                    return aiRealFrequencyOld;
                else
                    return aiRealFrequencyNew;
            }
        }

        /// <summary>
        /// Set the transmitter frequency (Tx)
        /// </summary>
        /// <param name="iFrequency">in Hertz</param>
        /// <returns> 
        /// true => Correct Setting
        /// </returns>
		internal static bool SetTxFrequency(int iFrequency)
		{
			byte bytLimit = 0;
            // Anything above the first entry maps to slot 0, and anything at or below the last
            // entry maps to slot 31. A request exactly equal to the first entry matches no slot in
            // the loop and keeps the initial 0.
            if (iFrequency > aiRealFrequency[0])
			{
				bytLimit = 0;
			}
            else if (iFrequency <= aiRealFrequency[MAX_ACTUALFREQ - 1])
			{
				bytLimit = MAX_ACTUALFREQ - 1;
			}
			else
			{
				
				{
					for (byte bytIndex = 1; bytIndex < MAX_ACTUALFREQ; bytIndex++)
					{
                        // Each slot i covers frequencies from aiRealFrequency[i] up to, but not
                        // including, aiRealFrequency[i - 1]. A request therefore rounds down to
                        // the nearest tabled frequency. With the new table, 7,000,000 Hz lies
                        // between 6,670,000 (index 8) and 7,500,000 (index 7), so it selects 8.
                        // Exactly 7,500,000 selects 7.
                        if ((iFrequency >= aiRealFrequency[bytIndex]) && (iFrequency < aiRealFrequency[bytIndex - 1]))
						{
							bytLimit = bytIndex;
							break;
						}
					}
				}
			}

			// The index never exceeds MAX_ACTUALFREQ - 1 = 31, which is exactly the range the
			// five-bit mask allows.
			byte[] abytDataStage = new byte[1] {(byte)(bytLimit & Mask31)};
            
			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, TxFrequencyAddr, 0, 1);
		}

        /// <summary>
        /// Set the frequency for the frequency index bytIndex.
        /// </summary>
        /// <param name="bytIndex">The frequency index</param>
        /// <param name="iFreq">The new frequency</param>
        /// <returns></returns>
        public static bool SetFrequency(byte bytIndex, int iFreq)
        {
            bool bResult = false;
			// The transmit frequency is set first, and the band-pass group is written only if that
			// succeeds. iFreq and bytIndex are independent, so the caller must pass a matching
			// pair. A probe must have been found.
			bResult = SetTxFrequency(iFreq);
			if (bResult == true)
			{
				// bytIndex must be within the probe's aiRxBPF table. SetRxBpfCoef keeps only the
				// low two bits of the group.
				bResult = SetRxBpfCoef((byte)myProbe.aiRxBPF[bytIndex]);
			}
            return bResult;
        }
		#endregion

		#region Burst Length

        /// <summary>
        /// Adjust the pulse length
        /// </summary>
        /// <param name="bytLength">
        /// Pulse length 
        /// max = 30
        /// step = 1
        /// </param>
        /// <returns> 
        /// true => Correct Setting
        /// </returns>
        internal static bool SetBurstLength(byte bytLength)
        {
            // Only the low five bits are kept. Values 0 to 31 reach the register unchanged, while
            // 33 becomes 1.
            byte[] abytDataStage = new byte[1] {(byte)(bytLength & Mask31)};

            return ControlsClass.DoControlWriteTransfer(216, abytDataStage, TxBurstLengthAddr, 0, 1);
        }
		#endregion

		#region A Probe Attributs (PRF & HighVoltage)

        /// <summary>
        /// Get the PRF available
        /// </summary>
        /// <returns>List of available PRF</returns>
        public static float[] GetAPrf()
		{
			return new float[MAX_APRF] { PRF0, PRF1, PRF2, PRF3 };
		}

        /// <summary>
        /// Adjust the PRF. 
        /// Only available for The "A" Scope
        /// </summary>
        /// <param name="bytPrf"> 
        /// PRF 
        /// max = 3
        /// bit0 = 7.15 Hz
        /// bit1 = 14.31 Hz
        /// bit2 = 28.61 Hz
        /// bit3 = 57.22 Hz
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        public static bool SetAPrf(byte bytPrf)
        {
            // The byte is sent whole. Its values correspond to SeqPrf0 to SeqPrf3, in the order
            // GetAPrf returns them, and nothing here limits the argument to 3.
            byte[] abytDataStage = new byte[1] {(byte)(bytPrf & Mask255)};

            return ControlsClass.DoControlWriteTransfer(216, abytDataStage, SeqPrfAddr, 0, 1);
        }
        /// <summary>
        /// Start the High Voltage
        /// Only available for The "A" Scope
        /// </summary>
        /// <returns> true => Correct Start</returns>
        public static bool EnableHighVoltage()
		{
			byte[] abytDataStage = new byte[1] {StartHighVoltage};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, TxDsModEnAddr, 0, 1);
		}
        /// <summary>
        /// Stop the High Voltage
        /// Only available for The "A" Scope
        /// </summary>
        /// <returns> true => Correct Stop</returns>
        public static bool DisableHighVoltage()
		{
			byte[] abytDataStage = new byte[1] {StopHighVoltage};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, TxDsModEnAddr, 0, 1);
		}
         /// <summary>
        /// Adjust the High Voltage. 
        /// </summary>
        /// <param name="bytHighVolt"> 
        /// High Voltage 
        /// max = 50
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetHighVoltage(byte bytHighVolt)
        {
            byte[] abytDataStage = new byte[1] {(byte)(bytHighVolt & Mask255)};
            
            return ControlsClass.DoControlWriteTransfer(216, abytDataStage, TxDsModDataAddr, 0, 1);
        }

        /// <summary>
        /// Adjust the High Voltage
        /// </summary>
        /// <param name="bytHighVolt"> 
        /// High Voltage 
        /// from 0 to 100
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        public static bool SendHighVoltage(byte bytHighVolt)
        {
            // A probe must have been found, because myProbe is dereferenced without a null check.
            // The request is first capped at the probe's own high voltage limit.
            if (bytHighVolt > myProbe.iHighVoltage)
            {
                bytHighVolt = (byte)myProbe.iHighVoltage;
            }
            // This rescales a 0..100 value to the 0..255 register using integer division. 50 gives
            // 12750 / 100 = 127, and 100 gives 255. Only inputs up to 100 stay within a byte: 120
            // gives 306, which the cast wraps to 50.
            return SetHighVoltage((byte)(bytHighVolt * 255 / 100));
        }
        #endregion
        #region Volume
        /// <summary> 
        ///  Set the dynamic range.
        /// </summary>
        /// <param name="bytDyn0"> 
        /// reduction = +2.5 dB per step 
        /// from 0 (0 dB) to 32 (-80 dB)
        /// </param>
        /// <param name="bytDyn1"> 
        /// extension = 8 n*dB/16 per step 
        /// from 0 (0 dB) to 31 (0 dB)
        /// </param>
        /// <returns>
        /// true => Correct Writting
        /// </returns>
        private static bool SetDynamic(byte bytDyn0, byte bytDyn1)
        {
            byte[] abytDataStage = new byte[1];
            bool bResult1,bResult2;

            // The second register is written even if the first write fails. The result is true
            // only when both writes succeed.
            abytDataStage[0] = (byte)(bytDyn0 & Mask255);
            bResult1 = ControlsClass.DoControlWriteTransfer(216, abytDataStage, TxLog0CstAddr, 0, 1);

            abytDataStage[0] = (byte)(bytDyn1 & Mask255);
            bResult2 = ControlsClass.DoControlWriteTransfer(216, abytDataStage, TxLog1CstAddr, 0, 1);
            
            return bResult1 & bResult2;
        }

        /// <summary>
        /// Sense the volume sent by the client.
        /// </summary>
        /// <param name="fltAtt"> 
        /// the time attenuation of Tx signal (-20/-60/−100 dB) 
        /// </param>
        /// <param name="bytDynamic">
        /// the dynamic information from
        /// 50 Db to 70 Db.
        /// </param>
        /// <returns> 
        /// true => Correct Sending
        /// </returns>
        internal static bool SendDynamic(float fltAtt, byte bytDynamic)
        {
            byte bytDyn0;
            byte bytDyn1;
            int iTemp;
            double ReducFactor;
            double ExtendedFactor;

            // The display palette is updated before the registers are written, whether or not the
            // writes succeed.
            Fenvario.Imaging.ImageProcessing.SetPalette(fltAtt, bytDynamic, true);

            // 32767 is the full scale of a signed 16-bit sample. Dividing it by the amplitude
            // ratio of bytDynamic dB gives the level at the bottom of the displayed range. For 60
            // dB: 32767 / 1000 = 32.767.
            ReducFactor = 32767 / Math.Pow(10, bytDynamic / (double)20);
            
            // For 60 dB, 2560 / 60 = 42.67, which rounds to 43. bytDynamic must be at least 11. At
            // 10 or below the result reaches 256 and no longer fits the byte, and 0 divides by
            // zero.
            bytDyn0 = (byte)(Math.Round(2560 / (double)bytDynamic));

            ExtendedFactor = Math.Log10(ReducFactor + 1);
            // For 60 dB: 1280 * log10(33.767) / 60 = 1280 * 1.528 / 60 = 32.6, which rounds to 33.
            iTemp = (int)Math.Round(1280 * ExtendedFactor / bytDynamic);
            
            bytDyn1 = (byte)iTemp;
            
            return SetDynamic(bytDyn0,bytDyn1);
        }

        /// <summary>
        /// Sense the volume sent by the client.
        /// </summary>
        /// <param name="bytDynamic">
        /// the dynamic information from (30-140)
        /// </param>
        /// <returns> 
        /// true => Correct Sending
        /// </returns>
        public static bool SendDynamic(byte bytDynamic)
        {
            byte bytDyn0;
            byte bytDyn1;
            int iTemp;
            double reducFactor;
            double extendedFactor;
            
            // This uses the same mapping as the overload above, without the palette update. 60 dB
            // gives 43 and 33.
            reducFactor = 32767 / Math.Pow(10, bytDynamic / (double)20);
            
            bytDyn0 = (byte)(Math.Round(2560 / (double)bytDynamic));

            extendedFactor = Math.Log10(reducFactor + 1);
            iTemp = (int)Math.Round(1280 * extendedFactor / bytDynamic);
            
            bytDyn1 = (byte)iTemp;
            
            return SetDynamic(bytDyn0,bytDyn1);
        }
		#endregion
		#endregion

		#region Receiver
		#region Frequency

        /// <summary>
        /// Select the low or high frequency filter (Rx)
        /// </summary>
        /// <param name="bytRxFreq"> 
        /// Frequency filter 
        /// bit0 = 0 => Low Frequency 
        /// bit0 = 1 => High Frequency 
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetRxFrequency(byte bytRxFreq)
		{
			// Only bit 0 is sent, so any odd value selects the high-frequency filter.
			byte[] abytDataStage = new byte[1] {(byte)(bytRxFreq & Mask1)};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, RxFreqHighAddr, 0, 1);
		}

        /// <summary>
        /// Adjust the receive filter (Rx Pass band)
        /// </summary>
        /// <param name="bytGroup"> 
        /// Filter ID (-rx 10 MHz +10 MHz)
        /// max = 3
        /// 0 = (-rx 0.1 full scan +0.1)
        /// 1 = (-rx 1.1 full scan +1.1)
        /// 2 = (-rx 3.3 full scan +3.3)
        /// 3 = (-rx 5.5 full scan +5.5) 
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetRxBpfCoef(byte bytGroup)
		{
			// The two-bit mask allows groups 0 to 3; 4 wraps to group 0.
			byte[] abytDataStage = new byte[1] {(byte)(bytGroup & Mask3)};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, RxBpfCoefGrpAddr, 0, 1);
		}

		#endregion
		#region Amplitude

        /// <summary>
        /// Adjust the gain (-127/+127)
        /// If positif, it will enhance small signals but not wipe out the maximum.
        /// </summary>
        /// <param name="bytGain">
        /// Gain (-127/+127)
        /// max = 127
        /// min = -127
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetRxTgcGain(sbyte bytGain)
		{
			// The sbyte is sent in two's complement: -1 becomes 0xFF and -127 becomes 0x81.
			byte[] abytDataStage = new byte[1] {(byte)(bytGain & Mask255)};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, RxTgcd0StartAddr, 0, 1);
		}

        /// <summary>
        /// Adjust the gain slop
        /// </summary>
        /// <param name="sbytSlope">
        /// Gain Slope (max = 127)
        /// (-127/+127)
        /// </param>
        /// <param name="bytNum"> 
        /// Number of tangential slope
        /// max = 8
        /// 0 = start slope
        /// 1 = 1st slope
        /// 2 = 2nd slope
        /// 3 = 3rd slope
        /// 4 = 4th slope
        /// 5 = 5th slope
        /// 6 = 6th slope
        /// 7 = 7th slope
        /// 8 = 8th slope
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetRxTgcInc(sbyte sbytSlope, byte bytNum)
        {
            byte[] abytDataStage = new byte[1] { (byte)(sbytSlope & Mask255) };

            bool bResult = false;
            // bytNum 0 selects RxTgcd1StartAddr (0x501), and 1 to 8 select 0x508 to 0x50F. An
            // index of 9 or more writes nothing and returns false.
            if (bytNum >= RxTgcIncAddr.Length)
            {
                bResult = false;
            }
            else
            {
                bResult = ControlsClass.DoControlWriteTransfer(216, abytDataStage, RxTgcIncAddr[bytNum], 0, 1);
            }

            return bResult;
        }

        /// <summary>
        /// Adjust the Signal Sampling Time
        /// </summary>
        /// <param name="bytStep">
        /// Interval 
        /// unite = 1.25 ns ~ 210 ns
        /// 0 = 1 pulse/0.8 MHz ~ 210 ns
        /// n = 0xFF & (n + 1) pulse/(0.8/(n+1)) MHz ~ 209.75-(210*(n+1))/255 ns
        /// 255 = 256 pulse/3.2 kHz ~ 209 us
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetRxIntStep(byte bytStep)
		{
			byte[] abytDataStage = new byte[1] {(byte)(bytStep & Mask255)};
			
			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, RxSamplerIncAddr, 0, 1);
		}

        /// <summary>
        /// Initialize the TGC gain settings to 0 
        /// (no TGC correction) for full scan and normal modes.
        /// </summary>
        private void InitializeTgcGains()
        {
            // Initialize Tgc to 0 for both full scan and normal modes
            SetRxTgcInc(0, 0);
            // Together with the call above, these calls clear all nine slope registers. The start
            // gain at 0x500 is left as it was, and the write results are ignored.
            SetRxTgcInc(0, 1);
            SetRxTgcInc(0, 2);
            SetRxTgcInc(0, 3);
            SetRxTgcInc(0, 4);
            SetRxTgcInc(0, 5);
            SetRxTgcInc(0, 6);
            SetRxTgcInc(0, 7);
            SetRxTgcInc(0, 8);
        }

        /// <summary>
        /// Select only the "A" scope (Rx)
        /// </summary>
        /// <param name="bytStart"> 
        /// Start Sampling
        /// max = 16
        /// unite = 8 * Pulse Width / 255
        /// 0 => start sample at 0 ns
        /// 16 => start sample at 501 ns 
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetTgcaStart(byte bytStart)
		{
			byte[] abytDataStage = new byte[1] {(byte)(bytStart & Mask255)};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, RxTgcaStartAddr, 0, 1);
		}

        /// <summary>
        /// The "A" scope depth (Rx)
        /// </summary>
        /// <param name="bytEnd"> 
        /// End Sampling
        /// max = 128
        /// unite = 8 * Pulse Width / 255
        /// 0 => stop sample at 1.01 µs
        /// 128 => stop sample at 4.11µs 
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetTgcaEnd(byte bytEnd)
		{
			byte[] abytDataStage = new byte[1] {(byte)(bytEnd & Mask255)};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, RxTgcaEndAddr, 0, 1);
		}

        /// <summary>
        /// Time Sampling (Rx)
        /// </summary>
        /// <param name="bytInc"> 
        /// interval
        /// max = 255
        /// unite = 8 * Pulse Width / 255 ~ 0.503µs
        /// 0 => each 0.503µs 
        /// 255 => each 128.44µs
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetTgcaInc(byte bytInc)
		{
			byte[] abytDataStage = new byte[1] {(byte)(bytInc & Mask255)};
			
			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, RxTgcaIncAddr, 0, 1);
		}

		#endregion

		#endregion

		#region Motor Encoder

        /// <summary>
        /// Start the motor rotation (normal full scan)
        /// </summary>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
		public static bool StartMotor()
		{
			byte[] abytDataStage = new byte[1] {MPidStart};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, MPidEnAddr, 0, 1); //MPidEn
		}

        /// <summary>
        /// Stop the motor rotation (normal full scan)
        /// </summary>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        public static bool StopMotor()
		{
			byte[] abytDataStage = new byte[1] {MPidStop};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, MPidEnAddr, 0, 1);
			
		}

        /// <summary>
        /// Select the motor caracteristics
        /// </summary>
        /// <param name="bytSpeed"> 
        /// alignement window
        /// max = 255
        /// 255 => NO_ERROR
        /// other => firmWare error
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetMPidDelSpeed(byte bytSpeed)
		{
			byte[] abytDataStage = new byte[1] {bytSpeed};

            return ControlsClass.DoControlWriteTransfer(216, abytDataStage, MPidDelSpeedAddr, 0, 1);
		}

        /// <summary>
        /// Adjust the motor proportional gain
        /// </summary>
        /// <param name="bytGain"> 
        /// Gain
        /// max = 255
        /// 255 => NO_ERROR
        /// other => firmWare error
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetMPidProGain(byte bytGain)
		{
			byte[] abytDataStage = new byte[1] {bytGain};

            return ControlsClass.DoControlWriteTransfer(216, abytDataStage, MPidProGainAddr, 0, 1);
		}

        /// <summary>
        /// the diferential time calculus
        /// </summary>
        /// <param name="bytCoef"> 
        /// time coefficient
        /// max = 3
        /// other > 3 => Not available
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetMPidDifCoef(byte bytCoef)
		{
			// The two-bit mask wraps values rather than rejecting them: 4 becomes 0 and 5 becomes
			// 1.
			byte[] abytDataStage = new byte[1] {(byte)(bytCoef & Mask3)};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, MPidDifCoefAddr, 0, 1);
		}

        /// <summary>
        /// Adjust the motor diferential gain
        /// </summary>
        /// <param name="bytGain"> 
        /// Gain
        /// max = 255
        /// 255 => NO_ERROR
        /// other => firmWare error
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetMPidDifGain(byte bytGain)
		{
			byte[] abytDataStage = new byte[1] {bytGain};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, MPidDifGainAddr, 0, 1);
		}

        /// <summary>
        /// Diferential divider
        /// </summary>
        /// <param name="sbytDiv">
        /// div (-128/+127)
        /// max = 127
        /// 255 => NO_ERROR
        /// other => firmWare error
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetMPidDifDiv(sbyte sbytDiv)
		{
			// The sbyte is sent in two's complement, so -1 is written as 0xFF.
			byte[] abytDataStage = new byte[1] {(byte)sbytDiv};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, MPidDifDivInitAddr, 0, 1);
		}

        /// <summary>
        /// Adjust the freeRun (integr speed)
        /// </summary>
        /// <param name="sbytInt"> 
        /// int (-128/+127)
        /// max = 127
        /// 255 => NO_ERROR
        /// other => firmWare error
        /// </param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetMPidInt(sbyte sbytInt)
		{
			byte[] abytDataStage = new byte[1] {(byte)sbytInt};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, MPidIntInitAddr, 0, 1);
		}

        /// <summary>
        /// Data information in FPGA
        /// Not supported by API. The motor is not end-user projected.
        /// </summary>
        /// <param name="bytData"></param>
        /// <returns>
        /// true => Correct Setting
        /// </returns>
        internal static bool SetMPidData(byte bytData)
		{
			byte[] abytDataStage = new byte[1] {bytData};

			return ControlsClass.DoControlWriteTransfer(216, abytDataStage, MPidDataInitAddr, 0, 1);
		}

		#endregion

		#region Hardware Button

        /// <summary>
        /// Start the watcher on Hardware Buttons
        /// </summary>
        public void EnableHardButton()
        {
            // The flag and the timer are static. Only the first instance to enable the watcher
            // creates a timer, and HWButtonTick is raised on that instance.
            if (bHWbutIsEnabled == false)
            {
                timerHWbutton = new Timer();
                timerHWbutton.Tick += new EventHandler(WatchHardButton);
                // A Windows Forms timer ticks on the thread running the message loop. The button
                // is therefore polled every 100 ms only while that loop runs, and handlers run on
                // that thread.
                timerHWbutton.Interval = 100;
                timerHWbutton.Enabled = true;
                timerHWbutton.Start();

                bHWbutIsEnabled = true;
            }
        }
        /// <summary>
        /// Stop the watcher on Hardware Buttons
        /// </summary>
        public void DisableHardButton()
        {
            // The flag is cleared first, so a later EnableHardButton creates a fresh timer. The
            // field still references the disposed one.
            bHWbutIsEnabled = false;
            if (timerHWbutton != null)
            {
                // Delegates compare by target and method, so this removal only succeeds on the
                // instance that enabled the watcher. The timer is stopped and disposed either way.
                timerHWbutton.Tick -= new EventHandler(WatchHardButton);
                timerHWbutton.Stop();
                timerHWbutton.Dispose();
            }
        }
        /// <summary>
         /// Read the Hardware button with the Read_transfer[218]
        /// </summary>
        /// <param name="abytDataStage"> Data to Read </param>
        /// <returns> 
        /// true => correct reading
        /// else false
        /// </returns>
        internal static bool DoReadHardwareButton(ref byte[] abytDataStage)
		{
			// Request 218 reads one byte, and only bit 0 is the button. Masking guarantees the 0
			// or 1 values that the watcher's edge test compares.
			bool bResult = false;
			//Do the API read command
            bResult = ControlsClass.DoControlReadTransfer(218, ref abytDataStage, (ushort)0, (ushort)0, (ushort)1);
            
            //Return the Button information from the byte containing it
			abytDataStage[0] &= Mask1;

			return (bResult);
		}

        /// <summary>
        /// Read the Hardware button state
        /// </summary>
        public static byte ReadHardButton()
		{
			byte[] abytDataStage = new byte[1];
			DoReadHardwareButton(ref abytDataStage);
			return abytDataStage[0];
		}
        #endregion

		#region Watcher
        /// <summary>
        /// Watch the hardware button to generate an event initiated by the device.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WatchHardButton(System.Object sender, System.EventArgs e)
        {
			byte[] abytDataStage = new byte[1];
			DoReadHardwareButton(ref abytDataStage);
			byte bytHardBut = abytDataStage[0];
            // This fires once per rising edge, when a 0 is followed by a 1, and not while the
            // button stays at 1. bytPrevHWbut starts at 1, so a button already reading 1 when
            // polling begins raises nothing until it has read 0.
            if ((bytPrevHWbut == (byte)0) && (bytHardBut == (byte)1))
			{
				// eventHWButton is never assigned in this class, so handlers receive null as e.
				if (HWButtonTick != null)
				{
					//fire theOnHardButton event.
					HWButtonTick(this, eventHWButton);
				}
			}
			// The previous state is static and survives DisableHardButton. The first poll after
			// re-enabling compares against the last reading taken before stopping.
			bytPrevHWbut = bytHardBut;
		}
		#endregion
    }
}
