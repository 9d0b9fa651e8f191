/*
 * Fronts a USB probe for the rest of the program. Most getters and every start or stop method
 * first check iNumberAttachedProbes, then forward to static HWControls calls when a probe is
 * attached, and otherwise return a fixed value such as 0, 12 or false. Depth, the acquisition PRF
 * index and the serial number are kept in fields, so their getters answer without touching
 * hardware. Gain handling takes two steps: a range call stores a scale factor and offset that map
 * the caller's range onto a signed byte span, and only after it does the matching set call convert
 * values and send them to HWControls. Disposal follows the usual IDisposable pattern.
 */
using System;
using System.Collections.Specialized;
using Fenvario.Controls;
using System.Runtime.InteropServices;
using System.Threading;

partial class USBProbe : IDisposable
{
    private StringCollection strcolProbesName = null;
    private HWControls hwControls;

    // selected probe
    public int iProbeIndex;
    private float m_fProbeFrequency;

    private int m_iDepth;
    private byte byTgcStep;
    /// <summary>
    /// Nine TGC points, indices 0 to 8, written by SetGains. Index 0 holds the converted byte
    /// value, while the others hold the caller's raw values.
    /// </summary>
    private sbyte[] scTGCValue;
    private sbyte[] scTGCGain;
    /// <summary>
    /// Set by SetOverallGainRange and read by SetOverallGain. Both stay 0 until the range call, so
    /// until then every overall gain converts to 0.
    /// </summary>
    private float fOverallGainScaleFactor;
    private int iOverallGainScaleOffset;
    private float fGainsScaleFactor;
    private int iGainsScaleOffset;
    // active probe serial number
    private string strSerialNum;
    // Number of attached probes
    private int iNumberAttachedProbes;
    private int iNoAllProbes;
    // Active probe operating voltage.
    private byte ucVoltageLevel;
    // Active probe operating level.
    private sbyte scMainGainValue;
    /// <summary>
    /// Static, so one value is shared by every USBProbe instance.
    /// </summary>
    private static byte byDynamicFilter;

    // Versioning information
    private string sProbeLibraryVersion;

    private string str3D_ID;
    private bool m_bButtonAlreadyPressed;

    private void ReleaseManagedResources()
    {
    }

    public int GetNumberAttachedProbes()
    {
        return this.iNumberAttachedProbes;
    }

    /// <summary>
    /// Fixed at 20 (0x14) whatever index is passed.
    /// </summary>
    public int GetProbeMinDepth(int index)
    {
        return 0x14;
    }

    public void SetDepth(int depth)
    {
        this.m_iDepth = depth;
    }

    public int GetDepth()
    {
        return this.m_iDepth;
    }

    /// <summary>
    /// Sends the index to hardware first, then records it so GetAPRF can look up the matching PRF
    /// value.
    /// </summary>
    public void SetAPRF(int index)
    {
        HWControls.SetAPrf((byte)index);
        this.iAPrfIndex = index;
    }

    /// <summary>
    /// The value is HWControls.GetAPrf() indexed by the last index passed to SetAPRF.
    /// </summary>
    public unsafe float* GetAPRF()
    {
        float* pfPrf;
        // Each call allocates a new 4-byte block holding the PRF that SetAPRF selected.
        pfPrf = (float *)NativeModule.Allocate(4u);
        *pfPrf = HWControls.GetAPrf()[this.iAPrfIndex];
        return pfPrf;
    }

    public int GetNumberOfProbeFrequencies(int index)
    {
        int iFrequencies;
        // Any attached probe reports three frequencies; index is not consulted.
        if (this.iNumberAttachedProbes > 0)
        {
            iFrequencies = 3;
        }
        else
        {
            iFrequencies = 0;
        }
        return iFrequencies;
    }

    /// <summary>
    /// Returns the cached frequency, or 0 when no probe is attached.
    /// </summary>
    public float GetProbeCurrentFrequency()
    {
        float fFrequency;
        if (this.iNumberAttachedProbes > 0)
        {
            fFrequency = this.m_fProbeFrequency;
        }
        else
        {
            fFrequency = 0.0f;
        }
        return fFrequency;
    }

    /// <summary>
    /// The high voltage limits are fixed at 20 to 70 for every probe.
    /// </summary>
    public int GetHighVoltageMin()
    {
        return 0x14;
    }

    public int GetHighVoltageMax()
    {
        return 70;
    }

    /// <summary>
    /// Scan radius and angle come straight from hardware, or are 0 without a probe.
    /// </summary>
    public float GetScanRadius()
    {
        float fRadius;
        if (this.iNumberAttachedProbes > 0)
        {
            fRadius = HWControls.GetScanRadius();
        }
        else
        {
            fRadius = 0.0f;
        }
        return fRadius;
    }

    public float GetScanAngle()
    {
        float fAngle;
        if (this.iNumberAttachedProbes > 0)
        {
            fAngle = HWControls.GetScanAngle();
        }
        else
        {
            fAngle = 0.0f;
        }
        return fAngle;
    }

    public byte GetHighVoltage()
    {
        return ucVoltageLevel;
    }

    /// <summary>
    /// Without a probe a fixed 12 is returned instead of asking hardware.
    /// </summary>
    public short GetProbeFrameRate(int depth)
    {
        short shFrameRate;
        if (this.iNumberAttachedProbes > 0)
        {
            shFrameRate = HWControls.GetProbeFrameRate(depth);
        }
        else
        {
            shFrameRate = 12;
        }
        return shFrameRate;
    }

    public byte GetDynamicFilter()
    {
        return USBProbe.byDynamicFilter;
    }

    public int GetMinGain()
    {
        return HWControls.DIG_GAIN_MIN;
    }

    public int GetMaxGain()
    {
        return HWControls.DIG_GAIN_MAX;
    }

    /// <summary>
    /// Maps [min, max] onto a span of 254 centred on zero: factor = 254 / (max - min) and offset =
    /// factor * min + 127, so min maps to -127 and max to +127. With min 0 and max 100 the factor
    /// is 2.54 and the offset 127. Equal min and max divide by zero in double arithmetic and give
    /// an infinite factor.
    /// </summary>
    public void SetOverallGainRange(int min, int max)
    {
        int range;
        byte gainSpan = 0xFE;
        range = max - min;
        this.fOverallGainScaleFactor = (float)((double)gainSpan / range);
        this.iOverallGainScaleOffset = (int)((double)this.fOverallGainScaleFactor * min - -127.0);
    }

    public void SetOverallGain(int gain)
    {
        // Converts with factor * gain - offset + 0.5. With the 0..100 range, gain 100 gives 127.5,
        // cast to 127, and gain 50 gives 0.5, cast to 0. The sbyte cast truncates toward zero.
        sbyte n = (sbyte)((double)this.fOverallGainScaleFactor * gain - (double)this.iOverallGainScaleOffset + 0.5);
        HWControls.SetRxTgcGain(n);
    }

    /// <summary>
    /// Same mapping as SetOverallGainRange, but stored separately for the TGC points in SetGains,
    /// so the two ranges can differ.
    /// </summary>
    public void SetGainsRange(int min, int max)
    {
        int range;
        byte gainSpan = 0xFE;
        range = max - min;
        this.fGainsScaleFactor = (float)((double)gainSpan / range);
        this.iGainsScaleOffset = (int)((double)this.fGainsScaleFactor * min - -127.0);
    }

    public void SetGains(int iTGC1, int iTGC2, int iTGC3)
    {
        int i;
        int s1 = 0;
        int s2 = 1;
        int s3 = 2;
        // The maximum depth minus 2 picks the last TGC index that receives iTGC1, iTGC2 and iTGC3
        // (s1, s2, s3). Odd values and any value outside 0..8 keep the defaults 0, 1, 2. Points
        // past s3 are not rewritten and keep what was stored before.
        switch (this.GetProbeMaxDepth(this.iProbeIndex) - 2)
        {
            case 0:
                s1 = 0;
                s2 = 1;
                s3 = 2;
                break;
            case 1:
                break;
            case 2:
                s1 = 1;
                s2 = 2;
                s3 = 4;
                break;
            case 3:
                break;
            case 4:
                s1 = 1;
                s2 = 3;
                s3 = 5;
                break;
            case 5:
                break;
            case 6:
                s1 = 2;
                s2 = 4;
                s3 = 6;
                break;
            case 7:
                break;
            case 8:
                s1 = 2;
                s2 = 5;
                s3 = 8;
                break;
        }
        this.scTGCValue[0] = (sbyte)iTGC1;
        // Point 0 is converted in place and sent as an absolute value at HWControls.TgcStart; it
        // also seeds laststep for the increments.
        this.scTGCValue[0] = (sbyte)(((double)this.fGainsScaleFactor * this.scTGCValue[0]) - this.iGainsScaleOffset + 0.5);
        int laststep = this.scTGCValue[0];
        HWControls.SetRxTgcInc(this.scTGCValue[0], HWControls.TgcStart);
        // Points 1 to 8 are sent as increments: half the difference from the previous converted
        // point, rounded by adding 0.5. With range 0..100, iTGC1 = 50 converts to 0 and iTGC2 =
        // 100 converts to 127, so point 1 gets (127 - 0) / 2 + 0.5 = 64.
        for (i = 1; i < 9; i++)
        {
            if (i <= s1)
            {
                this.scTGCValue[i] = (sbyte)iTGC1;
            }
            if ((i > s1) && (i <= s2))
            {
                this.scTGCValue[i] = (sbyte)iTGC2;
            }
            if ((i > s2) && (i <= s3))
            {
                this.scTGCValue[i] = (sbyte)iTGC3;
            }
            int stepvalue = (sbyte)(((double)this.fGainsScaleFactor * this.scTGCValue[i]) - (double)this.iGainsScaleOffset + 0.5);
            // A negative difference survives the byte cast and the later sbyte cast. For example,
            // a difference of -10 gives -4.5, truncated to -4, stored as byte 252, and sent as -4
            // again.
            byte tgcStep = (byte)((int)((double)(stepvalue - laststep) / 2.0 + 0.5));
            laststep = stepvalue;
            HWControls.SetRxTgcInc((sbyte)tgcStep, (byte)i);
        }
    }

    /// <summary>
    /// Marshals the result as a one-byte boolean for native callers.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool StartBModeScan()
    {
        // Waits 2 ms on every call, even when no probe is attached. The result is false with no
        // probe or when HWControls reports failure.
        Thread.Sleep(2);
        bool bStarted;
        if (this.iNumberAttachedProbes > 0)
        {
            if (!HWControls.StartBmode())
            {
                bStarted = false;
            }
            else
            {
                bStarted = true;
            }
        }
        else
        {
            bStarted = false;
        }
        return bStarted;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool StartAModeScan()
    {
        // Same 2 ms wait and checks as StartBModeScan, but calls StartA_RFmode.
        Thread.Sleep(2);
        bool bStarted;
        if (this.iNumberAttachedProbes > 0)
        {
            if (!HWControls.StartA_RFmode())
            {
                bStarted = false;
            }
            else
            {
                bStarted = true;
            }
        }
        else
        {
            bStarted = false;
        }
        return bStarted;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool StartRFModeScan()
    {
        // Same 2 ms wait and checks as StartBModeScan, but calls StartRFmode.
        Thread.Sleep(2);
        bool bStarted;
        if (this.iNumberAttachedProbes > 0)
        {
            if (!HWControls.StartRFmode())
            {
                bStarted = false;
            }
            else
            {
                bStarted = true;
            }
        }
        else
        {
            bStarted = false;
        }
        return bStarted;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool StopScan()
    {
        bool bStopped;
        // Unlike the start methods, stopping does not wait first.
        if (this.iNumberAttachedProbes > 0)
        {
            if (!HWControls.StopAcquisition())
            {
                bStopped = false;
            }
            else
            {
                bStopped = true;
            }
        }
        else
        {
            bStopped = false;
        }
        return bStopped;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool StartProbe()
    {
        bool bStarted;
        if (this.iNumberAttachedProbes > 0)
        {
            // High voltage is enabled first, and the motor is started only if that succeeds;
            // either failure returns false.
            if (!HWControls.EnableHighVoltage())
            {
                bStarted = false;
            }
            else if (!HWControls.StartMotor())
            {
                bStarted = false;
            }
            else
            {
                bStarted = true;
            }
        }
        else
        {
            bStarted = false;
        }
        return bStarted;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool StopProbe()
    {
        bool bStopped;
        if (this.iNumberAttachedProbes > 0)
        {
            // Mirrors StartProbe: high voltage is disabled first, and the motor is stopped only if
            // that succeeds.
            if (!HWControls.DisableHighVoltage())
            {
                bStopped = false;
            }
            else if (!HWControls.StopMotor())
            {
                bStopped = false;
            }
            else
            {
                bStopped = true;
            }
        }
        else
        {
            bStopped = false;
        }
        return bStopped;
    }

    public unsafe void SetProbeSerialNumber(sbyte* serialnum)
    {
        // Reads bytes from native memory up to the first null byte into a new managed string.
        this.strSerialNum = new string(serialnum);
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // disposing is true only when called from Dispose(), so managed cleanup runs only then.
        if (disposing)
        {
            this.ReleaseManagedResources();
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        // Tells the runtime not to finalize this object after explicit disposal.
        GC.SuppressFinalize(this);
    }
}
