using System;

/// <summary>
/// USBProbeManager, second part: finding, checking and selecting the probe, its TGC, and the
/// aspect ratio of its image, over the prb* functions.
/// </summary>
internal partial class USBProbeManager
{
    /// <summary>
    /// Finds the attached probes; returns their number.
    /// </summary>
    public int InitializeProbes()
    {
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
        if (angle <= 0f)
            return 4f / 3f;
        if (angle >= 2 * (float)Math.PI)
            return 1f;
        double radius = Module1.prbGetScanRadius();
        double depth = Module1.prbGetDepth();
        double width = 2 * (radius + depth) * Math.Sin(angle / 2);
        double height = depth + radius - radius * Math.Cos(angle / 2);
        return (float)(width / height);
    }
}
