using System;
using System.Collections.Specialized;
using Fenvario.Controls;

/// <summary>
/// USBProbe: finding and selecting the probe through HWControls, and the members
/// that the program's prb* functions call besides those in USBProbe.cs.
/// </summary>
partial class USBProbe
{
    private int iAPrfIndex;

    public USBProbe()
    {
        this.hwControls = new HWControls();
        this.strcolProbesName = new StringCollection();
        this.scTGCValue = new sbyte[9];
        this.scTGCGain = new sbyte[9];
        this.sProbeLibraryVersion = typeof(HWControls).Assembly.GetName().Version.ToString();
    }

    /// <summary>
    /// Finds the attached probes and returns how many there are.
    /// </summary>
    public int FindProbes()
    {
        this.strcolProbesName = new StringCollection();
        this.hwControls.FindAllProbes(ref this.strcolProbesName);
        this.iNumberAttachedProbes = this.strcolProbesName.Count;
        this.iNoAllProbes = this.strcolProbesName.Count;
        return this.iNumberAttachedProbes;
    }

    /// <summary>
    /// Selects a found probe: its configuration is read and its hardware initialized, and its
    /// serial number, 3D id, centre frequency (MHz) and maximum depth (mm) are kept.
    /// </summary>
    public bool SelectProbe(int index)
    {
        if (index < 0 || index >= this.iNumberAttachedProbes)
            return false;
        this.iProbeIndex = index;
        this.hwControls.FindMyProbe(index);
        this.strSerialNum = HWControls.GetProbeSerialNumber();
        this.str3D_ID = HWControls.Get3DId();
        this.m_fProbeFrequency = this.hwControls.GetFrequency()[1] / 1000000.0f;
        this.m_iDepth = this.hwControls.ValidDepth(0);
        return true;
    }

    public string GetProbeSerialNumber()
    {
        return this.strSerialNum;
    }

    /// <summary>
    /// The probe's maximum depth in cm, the unit of SetGains' depth bands; 0 with no probe.
    /// </summary>
    public int GetProbeMaxDepth(int index)
    {
        if (this.iNumberAttachedProbes == 0)
            return 0;
        return this.hwControls.ValidDepth(0) / 10;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public bool SetHighVoltage(byte level)
    {
        this.ucVoltageLevel = level;
        return this.iNumberAttachedProbes > 0 && HWControls.SendHighVoltage(level);
    }
}
