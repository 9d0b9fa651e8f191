using System;
using System.Text;

namespace Fenvario.Controls
{
    /// <summary>
    /// The configuration of one probe model: name, scan geometry, depth, transmit frequencies
    /// with their receive band-pass groups, high voltage limit and motor settings. Depths are in
    /// mm, frequencies in Hz, angles in radians.
    /// </summary>
    internal class ProbesClass
    {
        internal string strName;
        internal float fltAngle;
        internal float fltPiezoRadius;
        internal int iMaxDepth;
        internal int[] aiTxFreq = new int[HWControls.MAX_FREQ];
        internal int[] aiRxBPF = new int[HWControls.MAX_FREQ];
        internal int iHighVoltage;
        internal int iRxHighFrequency;

        private readonly byte bytId;
        private readonly bool bHardware;

        // Depth limits (mm) of the frame rate segments, and the frame rate and motor PID
        // settings of each segment.
        private static readonly int[] aiSegmentDepth = { 40, 80 };
        private static readonly short[] ashFrameRate = { 20, 15, 12 };
        private static readonly byte[] abytMPidDelSpeed = { 200, 150, 120 };
        private static readonly byte[] abytMPidProGain = { 96, 80, 64 };
        private static readonly byte[] abytMPidDifGain = { 48, 40, 32 };
        private static readonly sbyte[] asbytMPidInt = { 16, 12, 10 };
        private const byte MPidDifCoef = 2;
        private const sbyte MPidDifDiv = -4;

        // EEPROM probe record: 'P', id, name (16 bytes), angle and radius (floats), max depth
        // (16 bits), the MAX_FREQ Tx frequencies (32 bits), their band-pass groups, high voltage
        // and the Rx high frequency flag.
        private const byte RecordMark = (byte)'P';
        private const int RecordNameLength = 16;
        private const ushort RecordLength = 64;

        /// <summary>
        /// A probe of the given id that drives the hardware.
        /// </summary>
        internal ProbesClass(byte bytProbeId) : this(bytProbeId, true)
        {
        }

        /// <summary>
        /// A probe of the given id; with bHW false it only describes the probe, and
        /// InitializeHardware writes nothing.
        /// </summary>
        internal ProbesClass(byte bytProbeId, bool bHW)
        {
            bytId = bytProbeId;
            bHardware = bHW;
            switch (bytProbeId)
            {
                case HWControls.ID_GP_3_5MHz: Set("GP 3.5MHz", 36, 20, 100, 3000000, 3500000, 5000000, 100); break;
                case HWControls.ID_VC_7_5MHz: Set("VC 7.5MHz", 30, 10, 60, 6000000, 7500000, 10000000, 80); break;
                case HWControls.ID_SP_7_5MHz: Set("SP 7.5MHz", 30, 10, 40, 6000000, 7500000, 10000000, 80); break;
                case HWControls.ID_EC_7_5MHz: Set("EC 7.5MHz", 90, 8, 60, 6000000, 7500000, 10000000, 80); break;
                case HWControls.ID_MV_12_MHz: Set("MV 12MHz", 30, 8, 40, 10000000, 12000000, 15000000, 70); break;
                case HWControls.ID_GV_5_MHz: Set("GV 5MHz", 40, 15, 80, 3500000, 5000000, 6000000, 90); break;
                case HWControls.ID_ER_12_MHz: Set("ER 12MHz", 360, 5, 40, 10000000, 12000000, 15000000, 70); break;
                case HWControls.ID_SV_7_5MHz: Set("SV 7.5MHz", 30, 10, 60, 6000000, 7500000, 10000000, 80); break;
                case HWControls.ID_GP_5_MHz: Set("GP 5MHz", 36, 20, 80, 3500000, 5000000, 6000000, 100); break;
                case HWControls.ID_A_PROBE: Set("A 10MHz", 0, 3, 60, 7500000, 10000000, 12000000, 60); break;
                case HWControls.ID_ER_7_5MHz: Set("ER 7.5MHz", 360, 5, 60, 6000000, 7500000, 10000000, 80); break;
                default: Set("Unknown probe", 0, 0, 0, 0, 0, 0, 0); break;
            }
        }

        private void Set(string name, int iAngleDegrees, float fltRadius, int iDepth, int iLowFreq, int iCentreFreq, int iHighFreq, int iVoltage)
        {
            strName = name;
            // A full circle is stored as exactly 2 * (float)PI, which is how the scan converter
            // recognizes a 360 degree probe.
            fltAngle = (iAngleDegrees == 360) ? 2 * (float)Math.PI : (float)(iAngleDegrees * Math.PI / 180.0);
            fltPiezoRadius = fltRadius;
            iMaxDepth = iDepth;
            aiTxFreq = new int[HWControls.MAX_FREQ] { iLowFreq, iCentreFreq, iHighFreq };
            for (int i = 0; i < HWControls.MAX_FREQ; i++)
                aiRxBPF[i] = BandPassGroup(aiTxFreq[i]);
            iHighVoltage = iVoltage;
            iRxHighFrequency = (iCentreFreq >= 10000000) ? 1 : 0;
        }

        /// <summary>
        /// Receive band-pass group (0..3) for a transmit frequency.
        /// </summary>
        private static int BandPassGroup(int iFrequency)
        {
            if (iFrequency < 4000000) return 0;
            if (iFrequency < 6000000) return 1;
            if (iFrequency < 9000000) return 2;
            return 3;
        }

        /// <summary>
        /// Frame rate segment of a depth (mm): 0 up to 40 mm, 1 up to 80 mm, 2 beyond.
        /// </summary>
        internal int GetCurrentFrameRateSegment(int iDepth)
        {
            int iSegment = 0;
            while (iSegment < aiSegmentDepth.Length && iDepth > aiSegmentDepth[iSegment])
                iSegment++;
            return iSegment;
        }

        internal short CalculateFrameRate(int iDepth)
        {
            return ashFrameRate[GetCurrentFrameRateSegment(iDepth)];
        }

        /// <summary>
        /// Writes the motor PID registers for a frame rate segment.
        /// </summary>
        internal bool InitializeMpid(int iSegment)
        {
            if (!bHardware)
                return false;
            iSegment = Math.Max(0, Math.Min(iSegment, ashFrameRate.Length - 1));
            bool bResult = HWControls.SetMPidDelSpeed(abytMPidDelSpeed[iSegment]);
            bResult &= HWControls.SetMPidProGain(abytMPidProGain[iSegment]);
            bResult &= HWControls.SetMPidDifCoef(MPidDifCoef);
            bResult &= HWControls.SetMPidDifGain(abytMPidDifGain[iSegment]);
            bResult &= HWControls.SetMPidDifDiv(MPidDifDiv);
            bResult &= HWControls.SetMPidInt(asbytMPidInt[iSegment]);
            return bResult;
        }

        /// <summary>
        /// Sets the transmitter and receiver for the frequency of index bytFreqIndex, the high
        /// voltage limit and the motor for the depth (mm).
        /// </summary>
        internal bool InitializeHardware(int iDepth, byte bytFreqIndex)
        {
            if (!bHardware || bytFreqIndex >= HWControls.MAX_FREQ)
                return false;
            bool bResult = HWControls.SetTxFrequency(aiTxFreq[bytFreqIndex]);
            bResult &= HWControls.SetRxBpfCoef((byte)aiRxBPF[bytFreqIndex]);
            bResult &= HWControls.SetRxFrequency((byte)iRxHighFrequency);
            bResult &= HWControls.SetHighVoltage((byte)(iHighVoltage * 255 / 100));
            bResult &= InitializeMpid(GetCurrentFrameRateSegment(iDepth));
            return bResult;
        }

        /// <summary>
        /// Reads the probe record from the EEPROM's probe region into myProbe. False when the
        /// region holds no record for this probe id.
        /// </summary>
        internal static bool ReadEEtoProbe(ref ProbesClass myProbe)
        {
            byte[] abytRecord = new byte[RecordLength];
            if (myProbe == null || !HWControls.DoReadEEProbe(ref abytRecord, 0, RecordLength))
                return false;
            if (abytRecord[0] != RecordMark || abytRecord[1] != myProbe.bytId)
                return false;

            int iNameLength = Array.IndexOf(abytRecord, (byte)0, 2, RecordNameLength) - 2;
            if (iNameLength < 0)
                iNameLength = RecordNameLength;
            myProbe.strName = Encoding.ASCII.GetString(abytRecord, 2, iNameLength);
            myProbe.fltAngle = BitConverter.ToSingle(abytRecord, 18);
            myProbe.fltPiezoRadius = BitConverter.ToSingle(abytRecord, 22);
            myProbe.iMaxDepth = BitConverter.ToUInt16(abytRecord, 26);
            for (int i = 0; i < HWControls.MAX_FREQ; i++)
            {
                myProbe.aiTxFreq[i] = BitConverter.ToInt32(abytRecord, 28 + 4 * i);
                myProbe.aiRxBPF[i] = abytRecord[40 + i];
            }
            myProbe.iHighVoltage = abytRecord[43];
            myProbe.iRxHighFrequency = abytRecord[44];
            return true;
        }
    }
}
