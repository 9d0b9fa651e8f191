internal partial class USImageGraphics : System.IDisposable {
    private System.Drawing.Graphics gOverlayGraphics;
    private System.Drawing.Graphics gScreenShotGraphics;
    private System.Drawing.Bitmap screenShotBmp;
    private System.Drawing.Image imgPushButton;
    private System.Drawing.Image imgCursor;
    private unsafe HDC__* m_hDC;
    private uint crColorTransparent;
    private uint crColorBlack;
    private uint crColorWhite;
    private uint crColorGray;
    private uint crColorRed;
    private uint crColorGreen;
    private uint crColorBlue;
    private uint crColorYellow;
    private uint crColorLightBlue;
    private System.Drawing.Pen TransparentPen;
    private System.Drawing.Pen WhitePen;
    private System.Drawing.Pen BlackPen;
    private System.Drawing.Pen YellowPen;
    private System.Drawing.Pen RedPen;
    private System.Drawing.Brush fontTransparentBrush;
    private System.Drawing.Brush fontWhiteBrush;
    private System.Drawing.Brush fontBlackBrush;
    private System.Drawing.Brush fontYellowBrush;
    private System.Drawing.Brush fontRedBrush;
    private System.Drawing.Font viewFont;
    private System.Drawing.Font messageFont;
    private System.Drawing.Font measurementsFont;
    private tagCALCULATIONTYPE CalculationType;
    private System.Drawing.Point ptAnnotationPoint;
    private tagMEASUREMENT MeasurementType;
    private string sAnnotation;
    private string sStatusMessage;
    private string sOldStatusMessage;
    private string m_sPatient_ID;
    private string m_sClinician;
    private string m_sFacility;
    private string m_sOwnerPet;
    private string sCalculationsPath;
    private System.Collections.Generic.List<float> fDistanceMeasurement;
    private System.Collections.Generic.List<string> sMeasurementResult;
    private bool bDrawLineAndArea;
    private bool bMeasurementsFinished;
    private bool bInAnnotation;
    private bool bEnteredAnnotation;
    private bool bMeasurements;
    private bool bImageReference;
    private bool bOldImageReference;
    private bool bVariablesInitialized;
    private bool bMeasurementDisplayed;
    private int iXOffset;
    private int iYOffset;
    private int iImgXOffset;
    private int iImgYOffset;
    private int yHorizontalLine;
    private int xRightOffset;
    private int xLeftOffset;
    private int iOffsetY;
    private int xDisplaySize;
    private int yDisplaySize;
    private int iImageWidth;
    private int iImageHeight;
    private int iImageZero;
    private int iLineIdx;
    private int iAreaIdx;
    private int iPointerIdx;
    private int iMeasurementIdx;
    private int iCalculationsMeasurementIdx;
    private int iTotalDataPtsIdx;
    private int iDataPtsPerEntityIdx;
    private int iCalcImageIdx;
    private int iAnnotationIdx;
    private int iAngleMeasurementPoints;
    private int iMeasurementsFontSize;
    private int iViewFontSize;
    private int yPATIENTDATAFIELD;
    private int iPatientDataFieldHeight;
    private float fmmPerPixel;
    private float fZoomScale;

    public USImageGraphics() {
        bVariablesInitialized = false;
    }

    /// <summary>
    /// Disposes every pen, brush and font the instance owns, then the screenshot copy and its
    /// Graphics; the null-conditional calls let this run even when some of them were never created.
    /// </summary>
    private void ReleaseResources() {
        TransparentPen?.Dispose();
        WhitePen?.Dispose();
        BlackPen?.Dispose();
        YellowPen?.Dispose();
        RedPen?.Dispose();
        fontTransparentBrush?.Dispose();
        fontWhiteBrush?.Dispose();
        fontBlackBrush?.Dispose();
        fontYellowBrush?.Dispose();
        fontRedBrush?.Dispose();
        viewFont?.Dispose();
        messageFont?.Dispose();
        measurementsFont?.Dispose();
        (fDistanceMeasurement as System.IDisposable)?.Dispose();
        (sMeasurementResult as System.IDisposable)?.Dispose();
        // gOverlayGraphics, imgPushButton and imgCursor are not disposed here, so whoever supplies
        // them keeps ownership of them.
        screenShotBmp?.Dispose();
        gScreenShotGraphics?.Dispose();
    }

    /// <summary>
    /// Returns the shared overlay surface itself, so anything the caller draws lands on the same
    /// layer that every Draw and Display method here writes to.
    /// </summary>
    public System.Drawing.Graphics GetOverlayGraphics() {
        return gOverlayGraphics;
    }

    /// <summary>
    /// The handle is stored exactly as given; nothing here validates it or takes ownership of it.
    /// </summary>
    public unsafe void SetHDC(HDC__* hDC) {
        m_hDC = hDC;
    }

    /// <summary>
    /// Maps a COLORREF to a named Color by checking the crColor fields in a fixed order, so if two
    /// fields hold the same value the earlier check wins; any unmatched value falls back to
    /// Transparent.
    /// </summary>
    public System.Drawing.Color COLORREFToColor(uint color) {
        if (color == crColorTransparent) return System.Drawing.Color.Transparent;
        if (color == crColorBlack) return System.Drawing.Color.Black;
        if (color == crColorWhite) return System.Drawing.Color.White;
        if (color == crColorGray) return System.Drawing.Color.Gray;
        if (color == crColorRed) return System.Drawing.Color.Red;
        if (color == crColorGreen) return System.Drawing.Color.Green;
        if (color == crColorBlue) return System.Drawing.Color.Blue;
        if (color == crColorYellow) return System.Drawing.Color.Yellow;
        if (color == crColorLightBlue) return System.Drawing.Color.LightBlue;
        return System.Drawing.Color.Transparent;
    }

    public void SetMetricToPixel(float coeff) { fmmPerPixel = coeff; }
    public void SetImageZero(int imgzero) { iImageZero = imgzero; }
    public void SetZoomScale(float scale) { fZoomScale = scale; }

    /// <summary>
    /// Draws a dashed vertical line at the horizontal centre of the display, from y = 25 down to
    /// iImageHeight; with set false the pen colour is Transparent instead of White.
    /// </summary>
    public void DrawCenterline([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool set) {
        System.Drawing.Point start, end;
        start = new System.Drawing.Point();
        end = new System.Drawing.Point();

        System.Drawing.Color penColor = System.Drawing.Color.White;
        if (!set) penColor = System.Drawing.Color.Transparent;

        // This pen is created per call and disposed at the end, unlike the shared pens that
        // ReleaseResources owns.
        var pen = new System.Drawing.Pen(penColor);
        pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;

        start.X = xDisplaySize / 2;
        start.Y = 25;
        end.X = xDisplaySize / 2;
        end.Y = iImageHeight;

        gOverlayGraphics.DrawLine(pen, start, end);
        pen?.Dispose();
    }

    /// <summary>
    /// Spans the full display width at yHorizontalLine, using the shared WhitePen, which must not
    /// be disposed here because the instance still owns it.
    /// </summary>
    public void HorizontalLine() {
        System.Drawing.Point start, end;
        start = new System.Drawing.Point();
        end = new System.Drawing.Point();

        start.X = 0; start.Y = yHorizontalLine;
        end.X = xDisplaySize; end.Y = yHorizontalLine;

        gOverlayGraphics.DrawLine(WhitePen, start, end);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public bool GetPushbutton() { return bImageReference; }

    public int GetHorizontalOffset() { return iImgXOffset; }

    public void ClearOverlayGraphics() {
        gOverlayGraphics.Clear(System.Drawing.Color.Transparent);
    }

    /// <summary>
    /// Draws only when Module1.GetZoom() reports zoom on; "{0,3:N1}" right-aligns to width 3 with
    /// one decimal, so 1.5 gives "Zoom: 1.5" at (40, 50).
    /// </summary>
    public void DisplayZoomScale(float zoomScale) {
        System.Drawing.Point position = new System.Drawing.Point();

        if (Module1.GetZoom()) {
            string zoomText;
            position.Y = 50;
            position.X = 40;
            zoomText = string.Format("Zoom: {0,3:N1}", zoomScale);
            System.Drawing.PointF drawPosition = (System.Drawing.PointF)position;
            gOverlayGraphics.DrawString(zoomText, measurementsFont, fontYellowBrush, drawPosition);
        }
    }

    /// <summary>
    /// Resets iMeasurementIdx to 0 and advances iCalculationsMeasurementIdx before drawing the
    /// "Volume" heading at (40, 75), the same y that DisplayCalculationsMeasurements starts its
    /// list at.
    /// </summary>
    public void DisplayVolume() {
        System.Drawing.PointF volumePosition;
        string volume = string.Format("Volume");
        iMeasurementIdx = 0;
        iCalculationsMeasurementIdx++;
        System.Drawing.Point position = new System.Drawing.Point();
        position.X = 40;
        position.Y = 75;
        volumePosition = (System.Drawing.PointF)position;
        gOverlayGraphics.DrawString(volume, measurementsFont, fontYellowBrush, volumePosition);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public bool GetDrawLineAndArea() { return bDrawLineAndArea; }

    /// <summary>
    /// Copies each point shifted by iImgXOffset/iImgYOffset into an array, leaving the caller's
    /// list unchanged, and draws a closed curve with tension 1 through them using the caller's pen.
    /// </summary>
    public void DrawMultipointBezier(System.Collections.Generic.List<System.Drawing.Point> points, System.Drawing.Pen pen) {
        int idx;
        System.Drawing.Point[] arrPoints = new System.Drawing.Point[points.Count];

        idx = 0;
        if (0 < points.Count) {
            do {
                arrPoints[idx].X = points[idx].X;
                arrPoints[idx].Y = points[idx].Y;
                arrPoints[idx].X += iImgXOffset;
                arrPoints[idx].Y += iImgYOffset;
                idx++;
            } while (idx < points.Count);
        }

        gOverlayGraphics.DrawClosedCurve(pen, arrPoints, 1f, System.Drawing.Drawing2D.FillMode.Alternate);
    }

    public void SetCalculationsFolderPath(string path) { sCalculationsPath = path; }

    /// <summary>
    /// Returns "" rather than null when no path has been set, so callers can concatenate without a
    /// null check.
    /// </summary>
    public string GetCalculationsFolderPath() {
        if (sCalculationsPath == null) return "";
        return sCalculationsPath;
    }

    public void SetStatusMessage(string message) { sStatusMessage = message; }

    public string GetStatusMessage() { return sStatusMessage; }

    /// <summary>
    /// Works out one fixed position: x is 60% of xDisplaySize rounded, y is yDisplaySize minus 1.7
    /// × iOffsetY truncated; e.g. 800 × 600 with iOffsetY 20 gives (480, 566).
    /// </summary>
    public void DisplayStatusMessage(string message) {
        System.Drawing.Point posNew = new System.Drawing.Point();

        int yPos = (int)(yDisplaySize - iOffsetY * 1.7);
        posNew.X = (int)(xDisplaySize * 0.6 + 0.5);
        posNew.Y = yPos;
        System.Drawing.PointF pointToDrawOld = (System.Drawing.PointF)posNew;
        // The previous message is redrawn in black at the same spot to cover it; this has to
        // happen before sOldStatusMessage is overwritten, or the old text would stay visible under
        // the new one.
        gOverlayGraphics.DrawString(sOldStatusMessage, messageFont, fontBlackBrush, pointToDrawOld);
        sOldStatusMessage = message;
        System.Drawing.PointF pointToDrawNew = (System.Drawing.PointF)posNew;
        gOverlayGraphics.DrawString(message, messageFont, fontYellowBrush, pointToDrawNew);
    }

    public void SetInAnnotation([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool @in) { bInAnnotation = @in; }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public bool GetInAnnotation() { return bInAnnotation; }

    /// <summary>
    /// iTotalDataPtsIdx is read as one past the last point, so a zero index yields -1.
    /// </summary>
    public int GetTotalPoints() { return iTotalDataPtsIdx - 1; }

    public tagCALCULATIONTYPE GetCalculationType() { return CalculationType; }

    /// <summary>
    /// Needs at least three distances in fDistanceMeasurement; the three intermediate steps
    /// multiply out to d0 × d1 × d2 × 0.523 / 1000.
    /// </summary>
    public float CalculateProstateVolume() {
        string volumeText;
        float volume;
        System.Drawing.PointF volumePosition;
        int yPos;
        double widthCM, heightCM;
        System.Drawing.Point screenPos = new System.Drawing.Point();

        heightCM = fDistanceMeasurement[0] * 0.523;
        widthCM = fDistanceMeasurement[1] * heightCM;
        volume = (float)((float)(fDistanceMeasurement[2] * widthCM) / 1000d);
        // Adding 5 and then integer-dividing by 10 rounds a positive volume to the nearest ten;
        // e.g. d = 40, 30, 35 gives 21.966, then (int)26.966 = 26, then 20, shown as "V:   20 ml".
        volumeText = string.Format("V: {0,4:d} ml", (int)(volume + 5d) / 10 * 10);
        sMeasurementResult.Add(volumeText);

        // Rows are 25 pixels apart starting three rows down, so iMeasurementIdx 0 places the text
        // at y = 75.
        yPos = (iMeasurementIdx + 3) * 25;
        screenPos.X = 40;
        screenPos.Y = yPos;
        volumePosition = (System.Drawing.PointF)screenPos;
        gOverlayGraphics.DrawString(volumeText, measurementsFont, fontYellowBrush, volumePosition);
        Module1.RefreshTheDisplay();
        // The unrounded volume is returned, so the caller gets 21.966 while the screen shows 20.
        return volume;
    }

    public int GetNoOfDistanceMeasurements() { return fDistanceMeasurement.Count; }

    /// <summary>
    /// Redraws every stored result text at x = 40, one row per entry, starting at y = 75 and
    /// stepping 25 pixels; an empty list draws nothing.
    /// </summary>
    public void DisplayCalculationsMeasurements() {
        int idx, yPos;
        System.Drawing.PointF volumePosition;
        string value;
        System.Drawing.Point screenPos = new System.Drawing.Point();
        idx = 0;
        if (0 < sMeasurementResult.Count) {
            yPos = 75;
            do {
                value = sMeasurementResult[idx];
                screenPos.X = 40;
                screenPos.Y = yPos;
                volumePosition = (System.Drawing.PointF)screenPos;
                gOverlayGraphics.DrawString(value, measurementsFont, fontYellowBrush, volumePosition);
                idx++;
                yPos += 25;
            } while (idx < sMeasurementResult.Count);
        }
    }

    public void SetEnteredAnnotation([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool set) { bEnteredAnnotation = set; }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public bool GetEnteredAnnotation() { return bEnteredAnnotation; }

    /// <summary>
    /// Drops the most recent distance, if any, and returns how many remain; on an empty list it
    /// does nothing and returns 0.
    /// </summary>
    public int DecreaseDistanceMeasurement() {
        int count = fDistanceMeasurement.Count;
        if (count > 0) fDistanceMeasurement.RemoveAt(count - 1);
        return fDistanceMeasurement.Count;
    }

    public void SetMeasurementType(tagMEASUREMENT meas) { MeasurementType = meas; }

    public tagMEASUREMENT GetMeasurementType() { return MeasurementType; }

    public void SetMeasurements([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool set) { bMeasurements = set; }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public bool GetMeasurements() { return bMeasurements; }

    /// <summary>
    /// Uses the same "V: {0,4:d} ml" format as the computed volume, so added values and computed
    /// ones appear alike when the result list is redrawn.
    /// </summary>
    public void AddIntegerMeasurement(int measurement) {
        string measurementText = string.Format("V: {0,4:d} ml", measurement);
        sMeasurementResult.Add(measurementText);
    }

    public void SetMeasurementsFontSize(int size) { iMeasurementsFontSize = size; }

    /// <summary>
    /// The region covers the whole source bitmap, so the clone is a full-size copy.
    /// </summary>
    public void PushImageBitmap(System.Drawing.Bitmap map) {
        System.Drawing.Rectangle region = new System.Drawing.Rectangle();
        region.X = 0;
        region.Y = 0;
        region.Width = map.Width;
        region.Height = map.Height;

        System.Drawing.Bitmap previousBmp = screenShotBmp;
        // Clone returns a new bitmap in 24-bit RGB, so any alpha channel is dropped and the caller
        // keeps ownership of map.
        screenShotBmp = map.Clone(region, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

        // The old Graphics is disposed before it is replaced, because it was drawing into the
        // previous copy, and then that copy.
        gScreenShotGraphics?.Dispose();
        previousBmp?.Dispose();
        // All later pixel reads and writes through GetImagePixel and SetPixel act on this new
        // copy.
        gScreenShotGraphics = System.Drawing.Graphics.FromImage(screenShotBmp);
    }

    public void SetCalculationType(tagCALCULATIONTYPE type) { CalculationType = type; }

    /// <summary>
    /// Needs at least four distances; their raw sum is returned, while the text shows the sum
    /// divided by 10 with two decimals; e.g. 50 + 40 + 30 + 20 returns 140 and shows "AFI: 14.00
    /// cm".
    /// </summary>
    public float CalculateAmnioticFluidIndex() {
        int idx;
        float value;
        string valueStr;
        System.Drawing.PointF volumePosition;
        int yPos;
        System.Drawing.Point screenPos = new System.Drawing.Point();

        value = 0f;
        for (idx = 0; idx < 4; ++idx) {
            value += fDistanceMeasurement[idx];
        }

        valueStr = string.Format("AFI: {0,4:N2} cm", value / 10d);
        sMeasurementResult.Add(valueStr);

        yPos = (iMeasurementIdx + 3) * 25;
        screenPos.X = 40;
        screenPos.Y = yPos;
        volumePosition = (System.Drawing.PointF)screenPos;
        gOverlayGraphics.DrawString(valueStr, measurementsFont, fontYellowBrush, volumePosition);
        Module1.RefreshTheDisplay();
        return value;
    }

    /// <summary>
    /// Pre-increment returns the new value; neither this nor DecrCalcIdx bounds the index, so it
    /// can go negative.
    /// </summary>
    public int IncrCalcIdx() {
        return ++iCalcImageIdx;
    }

    public int DecrCalcIdx() {
        return --iCalcImageIdx;
    }

    public int GetCalcIdx() { return iCalcImageIdx; }

    public int ResetCalcIdx() {
        iCalcImageIdx = 0;
        return 0;
    }

    public void SetMeasurementsFinished([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool set) { bMeasurementsFinished = set; }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public bool GetMeasurementsFinished() { return bMeasurementsFinished; }

    public void IncrementAngleMeasurementPoint() { ++iAngleMeasurementPoints; }

    public void SetAngleMeasurementPoints(int point) { iAngleMeasurementPoints = point; }

    public int GetAngleMeasurementPoints() { return iAngleMeasurementPoints; }

    /// <summary>
    /// Scales two base sizes by iPatientDataFieldHeight / yPATIENTDATAFIELD and writes them as the
    /// first two ints of the caller's struct: the first truncated from 35 × scale, the second
    /// rounded from 40 × scale; e.g. 60/120 gives 17 and 20.
    /// </summary>
    private unsafe tagDISPLAYCOMPONENTS* ScaleDisplayComponents(tagDISPLAYCOMPONENTS* components) {
        float scale = (float)((double)(float)iPatientDataFieldHeight / (double)(float)yPATIENTDATAFIELD);
        *(int*)components = (int)(scale * 35d);
        *((int*)components + 1) = (int)(scale * 40d + 0.5);
        return components;
    }

    /// <summary>
    /// Both pixel helpers work on the screenshot copy, so PushImageBitmap must have run first and
    /// x, y must lie inside that bitmap.
    /// </summary>
    private System.Drawing.Color GetImagePixel(int x, int y) {
        return screenShotBmp.GetPixel(x, y);
    }

    private void SetPixel(int x, int y, System.Drawing.Color color) {
        screenShotBmp.SetPixel(x, y, color);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    private bool ColorsEqual(System.Drawing.Color clr1, System.Drawing.Color clr2) {
        // Compares only the ARGB components, so a named Color and an ARGB-built Color with the
        // same channels count as equal here, unlike Color.Equals.
        if (clr1.A == clr2.A && clr1.R == clr2.R && clr1.G == clr2.G && clr1.B == clr2.B) return true;
        return false;
    }

    /// <summary>
    /// Converts a position back to screen pixels: x = zoom × ptx / fmmPerPixel + half the display
    /// width, rounded; since tan(atan(ptx/pty)) = ptx/pty, y reduces to (pty / fmmPerPixel −
    /// adjustY) × zoom, rounded.
    /// </summary>
    private unsafe void CalculateReversePoint(float ptx, float pty, int* x, int* y) {
        float xPixels, angle;
        // Adds the same 25-pixel top offset that DrawCenterline starts at and Get360ImageCenter
        // adds.
        int adjustY = iImageZero + 25;

        xPixels = (float)((double)ptx / (double)fmmPerPixel);
        *x = (int)((double)fZoomScale * (double)xPixels + (float)xDisplaySize * 0.5 + 0.5);
        angle = (float)System.Math.Atan((double)((float)((double)ptx / (double)pty)));
        *y = (int)(((double)(float)((double)xPixels / (double)(float)System.Math.Tan((double)angle)) - (double)(float)adjustY) * fZoomScale + 0.5);
    }

    /// <summary>
    /// Inverse of CalculateReversePoint: pty = fmmPerPixel × rawY, and ptx = pty /
    /// tan(atan(rawY/rawX)), which equals fmmPerPixel × rawX; tracing (420, 15) with the same
    /// settings gives rawX 20, rawY 40, pty 20, ptx 10.
    /// </summary>
    private unsafe void CalculatePoint(int x, int y, float* ptx, float* pty) {
        int adjustY = iImageZero + 25;
        float zoom = fZoomScale;
        float rawX, rawY, mmYpos, angle, tangent;
        // Only at zoom 1 is x made relative to the display centre; at other zooms x is divided by
        // the probe aspect ratio times zoom with no centre subtraction.
        if (zoom == 1f) {
            rawX = (float)((double)(float)(x - xDisplaySize / 2) / (double)zoom);
        }
        else {
            rawX = (float)((float)x / ((double)Module1.GetProbeImageAspectRatio() * (double)zoom));
        }

        rawY = (float)((double)(float)((double)(float)adjustY + (double)(float)y) / (double)zoom);
        angle = (float)System.Math.Atan((double)(rawY / rawX));
        mmYpos = (float)((double)fmmPerPixel * (double)rawY);
        *pty = mmYpos;
        tangent = (float)System.Math.Tan((double)angle);
        // A zero tangent makes the division impossible, so ptx falls back to the y distance.
        if (tangent == 0f) {
            *ptx = mmYpos;
        }
        else {
            *ptx = (float)((double)mmYpos / (double)tangent);
        }
    }

    /// <summary>
    /// Writes the centre into the caller's struct as two ints, x first: e.g. width 800 and image
    /// height 500 give (400, 275).
    /// </summary>
    private unsafe tagPOINT* Get360ImageCenter(tagPOINT* center) {
        *(int*)center = xDisplaySize / 2;
        *((int*)center + 1) = iImageHeight / 2 + 25;
        return center;
    }

    /// <summary>
    /// Places the 24 × 24 button at y = 20, or at 50 above yHorizontalLine when rotated 180 or
    /// down; horizontally it sits just outside 40% of the image width from the centre.
    /// </summary>
    private void Pushbutton([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool left, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool down) {
        int xPos;
        int yPos = 20;
        if (Module1.GetImageRotation() == 180 || down) yPos = yHorizontalLine - 50;
        xPos = xDisplaySize / 2;
        if (left) {
            // The extra 24 shifts the icon left by its own width so its right edge meets the
            // boundary; e.g. width 500 on an 800 display gives x = 176 on the left and 600 on the
            // right.
            xPos = (int)(xPos - ((double)iImageWidth * 0.8 * 0.5 + 24));
        }
        else {
            xPos = (int)((double)iImageWidth * 0.8 * 0.5 + (double)xPos);
        }
        gOverlayGraphics.DrawImage(imgPushButton, xPos, yPos, 24, 24);
    }

    /// <summary>
    /// Treats entries as rows of four doubles, a key followed by three values, with keys ascending;
    /// the three result ints stay 0 when the measured value is below the first key or above the
    /// last one.
    /// </summary>
    private unsafe tagPERIOD* CalculationsLUT(tagPERIOD* period, float measuredValue, CalibrationEntry* entries, int entryCount) {
        int* result = (int*)period;
        double* table = (double*)entries;
        result[0] = 0;
        result[1] = 0;
        result[2] = 0;
        if (measuredValue >= table[0]) {
            double* lastEntry = table + (entryCount - 1) * 4;
            if (measuredValue <= lastEntry[0]) {
                // An exact hit on the last key is handled first, because the interval scan below
                // only matches keys strictly below the next one.
                if (measuredValue == lastEntry[0]) {
                    result[0] = (int)lastEntry[1];
                    result[1] = (int)lastEntry[2];
                    result[2] = (int)lastEntry[3];
                    return period;
                }

                for (int idx = 0; idx < entryCount; idx++) {
                    double* currentEntry = table + idx * 4;
                    if (measuredValue >= currentEntry[0] && measuredValue < currentEntry[4]) {
                        double* nearestEntry = currentEntry + 4;
                        // Picks the nearer of the two bracketing rows, with ties going to the
                        // lower one: with keys 10 and 20, 15 takes row 10 and 16 takes row 20;
                        // values are truncated to int.
                        if (measuredValue - currentEntry[0] <= currentEntry[4] - measuredValue) nearestEntry = currentEntry;
                        result[0] = (int)nearestEntry[1];
                        result[1] = (int)nearestEntry[2];
                        result[2] = (int)nearestEntry[3];
                        return period;
                    }
                }
            }
        }

        return period;
    }

    /// <summary>
    /// Owned GDI+ resources are released only on the disposing path.
    /// </summary>
    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
        if (disposing) ReleaseResources();
    }

    /// <summary>
    /// Suppressing finalization tells the runtime the cleanup has already run.
    /// </summary>
    public void Dispose() {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
}

/// <summary>
/// A fixed 12-byte sequential block; CopyBlock and ReleaseBlock pass their pointers straight to
/// Module1's entity-data copy and free routines.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 12)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct NativeBlock {
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe void CopyBlock(NativeBlock* destination, NativeBlock* source) {
        Module1.CopyEntityDataArray(destination, source);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe void ReleaseBlock(NativeBlock* block) {
        Module1.FreeEntityDataArray(block);
    }
}
