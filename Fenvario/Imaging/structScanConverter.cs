namespace Fenvario.Imaging
{
    /// <summary>
    /// The geometry of the last scan converter table: the image window, the sector's swing and
    /// half angle, its apex offsets, the mm per pixel and the row of the transducer face.
    /// </summary>
    internal struct structScanConverter
    {
        internal bool bLeftRight;
        internal bool bUpDown;
        internal int iXStart;
        internal int iXEnd;
        internal int iYStart;
        internal int iYEnd;
        internal int iSwing;
        internal float fltMmPerPixel;
        internal int iZeroOfYScale;
        internal float fltHalfOfAngle;
        internal float fltXOffset;
        internal float fltY0;

        internal structScanConverter(int iInit)
        {
            bLeftRight = bUpDown = false;
            iXStart = iXEnd = iYStart = iYEnd = iSwing = iZeroOfYScale = iInit;
            fltMmPerPixel = fltHalfOfAngle = fltXOffset = fltY0 = iInit;
        }
    }
}
