/*
 * Wraps the Module1 prb* probe functions and keeps a few values from them. InitializeProbes finds
 * the probes, caches their count for GetNumberOfProbes and passes the count and found status on to
 * Module1. SelectProbe caches the index, depth and frequency only when the selection succeeds.
 * GetDepthResolution and GetProbeImageAspectRatio derive display values from the probe's depth and
 * scan geometry. Dispose(true) calls ReleaseResources and suppresses finalization.
 */
using System;

/// <summary>
/// USBProbeManager: finding, checking and selecting the probe, its TGC, and the
/// aspect ratio of its image, over the prb* functions.
/// </summary>
internal partial class USBProbeManager : System.IDisposable {
    private static string DefaultIniFile = "\\Settings\\seemore.ini";
    public int iProbeIndex;
    private static unsafe tagPROBESETTINGS* ProbeSettings;
    private static unsafe tagPREFERENCES* UserProbeSettings;
    private static unsafe tagPROBESETTINGS* ProbeDefaultSettings;
    private float m_fProbeFrequency;
    private float fOverallGainScaleFactor;
    private float fGainsScaleFactor;
    private int iCurrentNumOfProbes;
    private int m_iDepth;
    private int iImageSector;
    private byte ucVoltageLevel;
    private static byte byDynamicFilter;
    private bool m_bButtonAlreadyPressed;

    public USBProbeManager() { }

    private void ReleaseResources() { }

    public int GetNumberOfProbes() { return iCurrentNumOfProbes; }

    public int GetDepthResolution(int index) {
        int probeMaxDepthMod, depthResult;
        // With a probe attached, the maximum depth of the probe at index is used; otherwise the
        // current depth is used.
        if (Module1.prbGetNumberAttachedProbes() > 0)
            probeMaxDepthMod = Module1.prbGetProbeMaxDepth(index) % 10;
        else
            probeMaxDepthMod = Module1.prbGetDepth() % 10;

        // Only the last digit of the depth counts, and 0 becomes 10: a depth of 20 gives 10, and
        // 14 gives 4. For a non-negative depth the result lies in 1 to 10.
        if (probeMaxDepthMod == 0)
            depthResult = 10;
        else
            depthResult = probeMaxDepthMod;
        return depthResult;
    }

    public void SetProbeSector(int sector) { iImageSector = sector; }
    public int GetProbeSector() { return iImageSector; }

    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
        if (disposing) ReleaseResources();
    }

    public void Dispose() {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Finds the attached probes; returns their number.
    /// </summary>
    public int InitializeProbes()
    {
        // GetNumberOfProbes returns this cached count, which stays 0 until this method runs.
        iCurrentNumOfProbes = Module1.prbFindProbes();
        Module1.SetProbesNumber(iCurrentNumOfProbes);
        Module1.SetProbesInitialized(iCurrentNumOfProbes > 0);
        Module1.SetProbeFoundStatus(iCurrentNumOfProbes > 0 ? tagPROBESFOUNDSTATUS.PROBES_FOUND : tagPROBESFOUNDSTATUS.PROBES_NOT_FOUND);
        return iCurrentNumOfProbes;
    }

    public int CheckProbeAttached()
    {
        return Module1.prbGetNumberAttachedProbes();
    }

    public void SelectProbe(int index)
    {
        // When the selection fails, the index, depth and frequency keep their previous values.
        if (!Module1.prbSelectProbe(index))
            return;
        iProbeIndex = index;
        m_iDepth = Module1.prbGetDepth();
        m_fProbeFrequency = Module1.prbGetProbeCurrentFrequency();
    }

    public void SetGains(tagTGCGAINS gains)
    {
        Module1.prbSetGains(gains.iTGC1, gains.iTGC2, gains.iTGC3);
    }

    /// <summary>
    /// Width over height of the scanned region: the sector's chord at full depth over its height
    /// from the arc's top; 1 for a full circle; 4:3 for a probe without a sector (A-scan).
    /// </summary>
    public float GetProbeImageAspectRatio()
    {
        float angle = Module1.prbGetScanAngle();
        // The angle is in radians, so the full-circle test compares it with 2π.
        if (angle <= 0f)
            return 4f / 3f;
        if (angle >= 2 * (float)Math.PI)
            return 1f;
        double radius = Module1.prbGetScanRadius();
        double depth = Module1.prbGetDepth();
        // For angle π/2, radius 10 and depth 100, width = 220·sin(π/4) ≈ 155.56 and height = 110 −
        // 10·cos(π/4) ≈ 102.93, so the ratio is about 1.51.
        double width = 2 * (radius + depth) * Math.Sin(angle / 2);
        double height = depth + radius - radius * Math.Cos(angle / 2);
        return (float)(width / height);
    }
}
