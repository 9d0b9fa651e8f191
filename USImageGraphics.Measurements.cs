using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

internal partial class USImageGraphics {
    /// <summary>
    /// One drawn measurement. Its points are kept in mm (CalculatePoint) and drawn through
    /// CalculateReversePoint, so a redraw puts them back on the image. Kind: 0 distance, 1 circle
    /// on the diameter Mm[0]-Mm[1], 2 angle (Mm[0] is the centre), 3 area (Mm is the outline),
    /// 4 annotation text, 5 pointer arrow. Text is drawn next to At.
    /// </summary>
    private sealed class Entity {
        public int Kind;
        public PointF[] Mm;
        public PointF At;
        public string Text;
    }

    private List<Entity> entities = new List<Entity>();
    private List<Point> dataPoints = new List<Point>();
    private string sAnnotationsText = "";
    private unsafe char* pAnnotations;

    /// <summary>
    /// The OB tables: measured value (mm), gestational age (weeks, days) and its spread (± days,
    /// about two standard deviations), one row about every two weeks. Head and abdominal
    /// circumference and femur (thigh) length follow the published regressions of gestational age
    /// on each; humerus (arm) and tibia (leg) the published mean lengths by week.
    /// </summary>
    private static readonly Dictionary<tagCALCULATIONTYPE, CalibrationEntry[]> obTables = new Dictionary<tagCALCULATIONTYPE, CalibrationEntry[]> {
        { tagCALCULATIONTYPE.CALCULATIONS_HC, Table(80, 13, 3, 8, 100, 14, 5, 8, 120, 16, 0, 8, 140, 17, 2, 8, 160, 18, 6, 12, 180, 20, 3, 12, 200, 22, 1, 12,
            220, 24, 0, 15, 240, 26, 0, 15, 260, 28, 2, 15, 280, 30, 5, 21, 300, 33, 2, 21, 320, 36, 0, 22, 340, 39, 1, 22) },
        { tagCALCULATIONTYPE.CALCULATIONS_AC, Table(50, 12, 0, 8, 75, 14, 0, 8, 100, 16, 0, 8, 125, 18, 1, 12, 150, 20, 2, 12, 175, 22, 3, 12, 200, 24, 4, 15,
            225, 26, 6, 15, 250, 29, 2, 15, 275, 31, 4, 21, 300, 34, 0, 21, 325, 36, 3, 22, 350, 38, 6, 22) },
        { tagCALCULATIONTYPE.CALCULATIONS_THIGH_LENGTH, Table(10, 13, 0, 8, 15, 14, 3, 8, 20, 16, 0, 8, 25, 17, 4, 8, 30, 19, 2, 12, 35, 21, 0, 12, 40, 22, 6, 12,
            45, 24, 6, 15, 50, 26, 6, 15, 55, 29, 0, 15, 60, 31, 2, 21, 65, 33, 4, 21, 70, 35, 6, 21, 75, 38, 3, 22, 80, 40, 6, 22) },
        { tagCALCULATIONTYPE.CALCULATIONS_ARM_LENGTH, Table(10, 12, 2, 8, 15, 14, 0, 8, 20, 15, 5, 8, 25, 17, 2, 8, 30, 19, 0, 12, 35, 21, 0, 12, 40, 23, 2, 12,
            45, 25, 4, 15, 50, 28, 0, 15, 55, 31, 0, 21, 60, 34, 0, 21, 65, 38, 0, 22) },
        { tagCALCULATIONTYPE.CALCULATIONS_LEG_LENGTH, Table(10, 13, 0, 8, 15, 14, 5, 8, 20, 16, 2, 8, 25, 18, 0, 12, 30, 20, 0, 12, 35, 22, 0, 12, 40, 24, 0, 15,
            45, 26, 4, 15, 50, 29, 0, 15, 55, 32, 0, 21, 60, 36, 0, 22, 65, 40, 0, 22) },
    };

    /// <summary>
    /// Keeps the overlay Graphics and the sizes. The first call also creates the colours, pens,
    /// brushes, images and measurement lists. The band below yHorizontalLine (two iOffsetY high)
    /// holds the patient data and the status message.
    /// </summary>
    public void InitializeDisplayOverlay(Graphics graphics, tagDISPLAYSIZE viewSize, tagDISPLAYSIZE imageSize, int imgXOffset, int imgYOffset) {
        gOverlayGraphics = graphics;
        xDisplaySize = viewSize.cx;
        yDisplaySize = viewSize.cy;
        iImageWidth = imageSize.cx;
        iImageHeight = imageSize.cy;
        iImgXOffset = imgXOffset;
        iImgYOffset = imgYOffset;
        iOffsetY = Math.Max(20, yDisplaySize / 20);
        yHorizontalLine = yDisplaySize - 2 * iOffsetY;
        yPATIENTDATAFIELD = 60;
        iPatientDataFieldHeight = 2 * iOffsetY;
        xLeftOffset = 40;
        xRightOffset = 110;
        if (fZoomScale == 0f) fZoomScale = 1f;

        if (!bVariablesInitialized) {
            // COLORREF values are 0x00BBGGRR; Transparent uses a high byte no real colour has.
            crColorTransparent = 0xFF000000u;
            crColorBlack = 0x000000u;
            crColorWhite = 0xFFFFFFu;
            crColorGray = 0x808080u;
            crColorRed = 0x0000FFu;
            crColorGreen = 0x008000u;
            crColorBlue = 0xFF0000u;
            crColorYellow = 0x00FFFFu;
            crColorLightBlue = 0xE6D8ADu;
            TransparentPen = new Pen(Color.Transparent);
            WhitePen = new Pen(Color.White);
            BlackPen = new Pen(Color.Black);
            YellowPen = new Pen(Color.Yellow);
            RedPen = new Pen(Color.Red);
            fontTransparentBrush = new SolidBrush(Color.Transparent);
            fontWhiteBrush = new SolidBrush(Color.White);
            fontBlackBrush = new SolidBrush(Color.Black);
            fontYellowBrush = new SolidBrush(Color.Yellow);
            fontRedBrush = new SolidBrush(Color.Red);

            Bitmap button = new Bitmap(24, 24);
            using (Graphics g = Graphics.FromImage(button)) {
                g.FillEllipse(Brushes.Gray, 2, 2, 20, 20);
                g.DrawEllipse(Pens.White, 2, 2, 20, 20);
            }
            imgPushButton = button;
            Bitmap cursor = new Bitmap(15, 15);
            using (Graphics g = Graphics.FromImage(cursor)) {
                g.DrawLine(Pens.Yellow, 7, 0, 7, 14);
                g.DrawLine(Pens.Yellow, 0, 7, 14, 7);
            }
            imgCursor = cursor;
            fDistanceMeasurement = new List<float>();
            sMeasurementResult = new List<string>();
            bVariablesInitialized = true;
            InitializeMeasurements();
        }
        SetFonts();
    }

    public void InitializeMeasurements() {
        ClearCalculationsMeasurements();
        RemoveAllEntities();
        iCalcImageIdx = 0;
        iAngleMeasurementPoints = 0;
        bMeasurementsFinished = false;
        bMeasurements = false;
        bDrawLineAndArea = false;
        bInAnnotation = false;
        bEnteredAnnotation = false;
        sAnnotation = "";
    }

    /// <summary>
    /// The view font follows the display height (12 points at 600 pixels, never under 8); the
    /// measurements font is the size set by SetMeasurementsFontSize, or two points larger.
    /// </summary>
    public void SetFonts() {
        iViewFontSize = Math.Max(8, yDisplaySize / 50);
        viewFont?.Dispose();
        messageFont?.Dispose();
        measurementsFont?.Dispose();
        viewFont = new Font("Arial", iViewFontSize);
        messageFont = new Font("Arial", iViewFontSize, FontStyle.Bold);
        measurementsFont = new Font("Arial", iMeasurementsFontSize > 0 ? iMeasurementsFontSize : iViewFontSize + 2);
    }

    /// <summary>depth is in mm; it is written in cm at the top right.</summary>
    public void DisplayProbeDepth(int depth) {
        gOverlayGraphics.DrawString(string.Format("D: {0:N1} cm", depth / 10d), viewFont, fontWhiteBrush, xDisplaySize - xRightOffset, 25);
    }

    public void DisplayProbeFrequency(float freq) {
        gOverlayGraphics.DrawString(string.Format("F: {0:N1} MHz", freq), viewFont, fontWhiteBrush, xDisplaySize - xRightOffset, 45);
    }

    /// <summary>
    /// Writes the patient data on one line in the band below the horizontal line, and the
    /// annotation being typed next to the annotation point.
    /// </summary>
    public unsafe void DisplayAnnotation() {
        tagDISPLAYCOMPONENTS components;
        int* position = (int*)ScaleDisplayComponents(&components);
        string patient = string.Join("  ", new[] { m_sPatient_ID, m_sClinician, m_sFacility, m_sOwnerPet }).Trim();
        gOverlayGraphics.DrawString(patient, viewFont, fontWhiteBrush, position[0], yHorizontalLine + (iPatientDataFieldHeight - position[1]) / 2);
        gOverlayGraphics.DrawString(sAnnotation, measurementsFont, fontYellowBrush, ptAnnotationPoint.X + 5, ptAnnotationPoint.Y + 5);
        Module1.RefreshTheDisplay();
    }

    /// <summary>
    /// A dotted guide from the probe face at the display centre, 20 degrees off the centreline, to
    /// the image bottom. Like DrawCenterline, false draws it in Transparent.
    /// </summary>
    public void DrawBiopsyGuide([MarshalAs(UnmanagedType.U1)] bool set) {
        using (Pen pen = new Pen(set ? Color.Yellow : Color.Transparent)) {
            pen.DashStyle = DashStyle.Dot;
            int x = xDisplaySize / 2;
            gOverlayGraphics.DrawLine(pen, x, 25, x + (int)((iImageHeight - 25) * Math.Tan(20 * Math.PI / 180)), iImageHeight);
        }
    }

    /// <summary>The image-reference button, on the left or right of the image.</summary>
    public void SetPushbutton([MarshalAs(UnmanagedType.U1)] bool left, [MarshalAs(UnmanagedType.U1)] bool down) {
        bOldImageReference = bImageReference;
        bImageReference = left;
        Pushbutton(left, down);
    }

    public unsafe void DrawCrossHairs() {
        tagPOINT center;
        Get360ImageCenter(&center);
        using (Pen pen = new Pen(Color.Yellow)) {
            pen.DashStyle = DashStyle.Dash;
            gOverlayGraphics.DrawLine(pen, center.x - iImageWidth / 2, center.y, center.x + iImageWidth / 2, center.y);
            gOverlayGraphics.DrawLine(pen, center.x, 25, center.x, 25 + iImageHeight);
        }
    }

    /// <summary>The distance in mm between two display points.</summary>
    public float CalculateDistance(tagPOINT first, tagPOINT second) {
        PointF a = Mm(Pt(first)), b = Mm(Pt(second));
        return (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
    }

    /// <summary>Draws a line, stores its length (mm) for the calculations and labels it in cm.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool DrawDistanceEntity(tagPOINT first, tagPOINT second) {
        float distance = CalculateDistance(first, second);
        fDistanceMeasurement.Add(distance);
        iLineIdx++;
        AddEntity(0, new[] { Pt(first), Pt(second) }, Pt(second), string.Format("{0}: {1:N2} cm", iLineIdx, distance / 10d));
        return true;
    }

    /// <summary>A circle on the diameter first-second, labelled with its circumference and area.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool DrawCircleEntity(tagPOINT first, tagPOINT second) {
        double d = CalculateDistance(first, second);
        iAreaIdx++;
        AddEntity(1, new[] { Pt(first), Pt(second) }, Pt(second), string.Format("C: {0:N2} cm  A: {1:N2} cm²", Math.PI * d / 10, Math.PI * d * d / 400));
        return true;
    }

    /// <summary>The angle at the image centre between the rays to first and to second.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool DrawAngleFromCenterEntity(tagPOINT first, tagPOINT second) {
        tagPOINT center;
        Get360ImageCenter(&center);
        double angle = Math.Abs(Math.Atan2(first.y - center.y, first.x - center.x) - Math.Atan2(second.y - center.y, second.x - center.x)) * 180 / Math.PI;
        if (angle > 180) angle = 360 - angle;
        AddEntity(2, new[] { Pt(center), Pt(first), Pt(second) }, Pt(second), string.Format("{0:N1}°", angle));
        return true;
    }

    /// <summary>
    /// One segment of a freehand outline. draw tells whether the outline goes on (false for its
    /// closing segment).
    /// </summary>
    public void DrawFreehandAreaLine(tagPOINT first, tagPOINT second, [MarshalAs(UnmanagedType.U1)] bool draw) {
        bDrawLineAndArea = draw;
        gOverlayGraphics.DrawLine(YellowPen, Pt(first), Pt(second));
        Module1.RefreshTheDisplay();
    }

    /// <summary>Collects a point of the outline that the next Annotate... call closes.</summary>
    public void StoreDataPoint(tagPOINT point) {
        dataPoints.Add(Pt(point));
        iTotalDataPtsIdx++;
        iDataPtsPerEntityIdx++;
    }

    /// <summary>
    /// Closes the stored outline as an area entity labelled at point with its area, worked out
    /// from the outline in mm, and the circumference fCircumf (mm) that the caller measured.
    /// </summary>
    public void AnnotateAerialCircumference(tagPOINT point, float fCircumf) {
        double area = 0;
        for (int i = 0; i < dataPoints.Count; i++) {
            PointF p = Mm(dataPoints[i]), q = Mm(dataPoints[(i + 1) % dataPoints.Count]);
            area += p.X * q.Y - q.X * p.Y;
        }
        AddArea(point, Math.Abs(area) / 2, fCircumf);
    }

    /// <summary>Closes the stored outline, labelled at point with the area (mm²) and circumference (mm) of data.</summary>
    public void AnnotateAerialAreaAndCircumference(tagPOINT point, tagAERIALDATA data) {
        AddArea(point, data.fArea, data.fCircumference);
    }

    public void CrossPoint(tagPOINT point, uint color) {
        using (Pen pen = new Pen(COLORREFToColor(color))) DrawCross(Pt(point), pen);
        Module1.RefreshTheDisplay();
    }

    /// <summary>
    /// Draws the cursor image centred on point. Nothing keeps what lies under it, so off draws the
    /// display again with its measurements.
    /// </summary>
    public void Cursor(tagPOINT point, [MarshalAs(UnmanagedType.U1)] bool on) {
        if (on) {
            gOverlayGraphics.DrawImage(imgCursor, point.x - 7, point.y - 7, 15, 15);
            Module1.RefreshTheDisplay();
            return;
        }
        Module1.RedrawDisplay();
        RedrawAllEntities();
    }

    /// <summary>An arrow pointing at point; the annotation typed next is written there.</summary>
    public void Pointer(tagPOINT point) {
        ptAnnotationPoint = Pt(point);
        iPointerIdx++;
        AddEntity(5, new[] { ptAnnotationPoint }, ptAnnotationPoint, null);
    }

    public int GetNoOfMeasurementEntities() { return entities.Count; }

    public int GetNoOfAerialMeasurements() { return iAreaIdx; }

    /// <summary>
    /// Removes the newest entity and clears the overlay, which the caller draws again. Returns how
    /// many were removed, 0 or 1. Its distance stays in the calculations (DecreaseDistanceMeasurement).
    /// </summary>
    public int RemoveEntities() {
        if (entities.Count == 0) return 0;
        Entity e = entities[entities.Count - 1];
        entities.RemoveAt(entities.Count - 1);
        if (e.Kind == 0) iLineIdx--;
        if (e.Kind == 1 || e.Kind == 3) iAreaIdx--;
        if (e.Kind == 4) iAnnotationIdx--;
        if (e.Kind == 5) iPointerIdx--;
        ClearOverlayGraphics();
        return 1;
    }

    /// <summary>
    /// Removes every entity and stored point; when there were any, the overlay is cleared for the
    /// caller to draw again. Returns how many entities were removed.
    /// </summary>
    public int RemoveAllEntities() {
        int count = entities.Count;
        entities.Clear();
        dataPoints.Clear();
        iLineIdx = iAreaIdx = iPointerIdx = iAnnotationIdx = iTotalDataPtsIdx = iDataPtsPerEntityIdx = 0;
        if (count > 0) ClearOverlayGraphics();
        return count;
    }

    /// <summary>Draws every entity again. Returns how many were drawn.</summary>
    public int RedrawEntities() {
        foreach (Entity e in entities) DrawEntity(e);
        Module1.RefreshTheDisplay();
        return entities.Count;
    }

    public void RedrawAllEntities() {
        RedrawEntities();
        DisplayCalculationsMeasurements();
        Module1.RefreshTheDisplay();
    }

    /// <summary>
    /// The volume (ml) of the first three distances, under the "Volume" heading (see
    /// CalculateProstateVolume). Fewer than three distances give 0.
    /// </summary>
    public float CalculateUrologyVolumes(tagCALCULATIONTYPE type) {
        CalculationType = type;
        if (fDistanceMeasurement.Count < 3) return 0f;
        // The heading takes row 0, the volume row 1; the next result goes below.
        DisplayVolume();
        iMeasurementIdx++;
        float volume = CalculateProstateVolume();
        iMeasurementIdx++;
        return volume;
    }

    /// <summary>
    /// The OB measurement of type from the newest distances, with the gestational age that its
    /// table gives: head and abdominal circumference are the ellipse on the two newest distances
    /// (its diameters), the lengths are the newest distance.
    /// </summary>
    public unsafe void CalculateOB(tagCALCULATIONTYPE type) {
        int n = fDistanceMeasurement.Count;
        if (n == 0) return;
        CalculationType = type;
        double value = fDistanceMeasurement[n - 1];
        if (n >= 2 && (type == tagCALCULATIONTYPE.CALCULATIONS_HC || type == tagCALCULATIONTYPE.CALCULATIONS_AC))
            value = Math.PI * (fDistanceMeasurement[n - 2] + value) / 2;
        string text = string.Format("{0}: {1:N2} cm", type.ToString().Replace("CALCULATIONS_", ""), value / 10);
        CalibrationEntry[] table;
        tagPERIOD period = new tagPERIOD();
        if (obTables.TryGetValue(type, out table))
            fixed (CalibrationEntry* rows = table) CalculationsLUT(&period, (float)value, rows, table.Length);
        if (period.iWeeks > 0) text += string.Format("  GA: {0}w{1}d ±{2}d", period.iWeeks, period.iDays, period.iRangeDays);
        sMeasurementResult.Add(text);
        gOverlayGraphics.DrawString(text, measurementsFont, fontYellowBrush, 40, (iMeasurementIdx++ + 3) * 25);
        Module1.RefreshTheDisplay();
    }

    public void ClearCalculationsMeasurements() {
        fDistanceMeasurement.Clear();
        sMeasurementResult.Clear();
        iMeasurementIdx = 0;
        iCalculationsMeasurementIdx = 0;
        bMeasurementDisplayed = false;
    }

    /// <summary>Turns the text being typed into an annotation entity at the annotation point.</summary>
    public void EnterAnnotation() {
        if (!string.IsNullOrEmpty(sAnnotation)) {
            iAnnotationIdx++;
            AddEntity(4, new[] { ptAnnotationPoint }, ptAnnotationPoint, sAnnotation);
        }
        sAnnotation = "";
        bEnteredAnnotation = true;
        bInAnnotation = false;
    }

    public void BackspacingAnnotation() {
        if (!string.IsNullOrEmpty(sAnnotation)) sAnnotation = sAnnotation.Substring(0, sAnnotation.Length - 1);
    }

    /// <summary>Writes the texts of all annotations, one a line, for GetAnnotations.</summary>
    public void WriteAnnotationsToString() {
        sAnnotationsText = string.Join("\r\n", entities.FindAll(e => e.Kind == 4).ConvertAll(e => e.Text));
    }

    /// <summary>Adds the characters of str to the annotation being typed.</summary>
    public unsafe void SetAnnotations(char* str) { sAnnotation += new string(str); }

    /// <summary>
    /// The string of the last WriteAnnotationsToString, in a native block that stays valid until
    /// the next call.
    /// </summary>
    public unsafe char* GetAnnotations() {
        if (pAnnotations != null) Module1.delete(pAnnotations);
        pAnnotations = (char*)Module1.@new((uint)(sAnnotationsText.Length + 1) * 2);
        for (int i = 0; i < sAnnotationsText.Length; i++) pAnnotations[i] = sAnnotationsText[i];
        pAnnotations[sAnnotationsText.Length] = '\0';
        return pAnnotations;
    }

    private static Point Pt(tagPOINT point) { return new Point(point.x, point.y); }

    private static CalibrationEntry[] Table(params double[] rows) {
        CalibrationEntry[] table = new CalibrationEntry[rows.Length / 4];
        for (int i = 0; i < table.Length; i++)
            table[i] = new CalibrationEntry { dValue = rows[4 * i], dWeeks = rows[4 * i + 1], dDays = rows[4 * i + 2], dRangeDays = rows[4 * i + 3] };
        return table;
    }

    private unsafe PointF Mm(Point p) {
        float x, y;
        CalculatePoint(p.X, p.Y, &x, &y);
        return new PointF(x, y);
    }

    private unsafe Point Screen(PointF mm) {
        int x, y;
        CalculateReversePoint(mm.X, mm.Y, &x, &y);
        return new Point(x, y);
    }

    private void AddArea(tagPOINT at, double area, double circumference) {
        iAreaIdx++;
        AddEntity(3, dataPoints.ToArray(), Pt(at), string.Format("A: {0:N2} cm²  C: {1:N2} cm", area / 100, circumference / 10));
        dataPoints.Clear();
        iDataPtsPerEntityIdx = 0;
    }

    private void AddEntity(int kind, Point[] points, Point at, string text) {
        Entity e = new Entity { Kind = kind, Mm = Array.ConvertAll(points, Mm), At = Mm(at), Text = text };
        entities.Add(e);
        DrawEntity(e);
        Module1.RefreshTheDisplay();
    }

    private void DrawCross(Point p, Pen pen) {
        gOverlayGraphics.DrawLine(pen, p.X - 5, p.Y, p.X + 5, p.Y);
        gOverlayGraphics.DrawLine(pen, p.X, p.Y - 5, p.X, p.Y + 5);
    }

    private void DrawEntity(Entity e) {
        Point[] p = Array.ConvertAll(e.Mm, Screen);
        switch (e.Kind) {
            case 0:
                gOverlayGraphics.DrawLine(YellowPen, p[0], p[1]);
                DrawCross(p[0], YellowPen);
                DrawCross(p[1], YellowPen);
                break;
            case 1:
                float r = (float)Math.Sqrt((p[1].X - p[0].X) * (p[1].X - p[0].X) + (p[1].Y - p[0].Y) * (p[1].Y - p[0].Y)) / 2;
                gOverlayGraphics.DrawEllipse(YellowPen, (p[0].X + p[1].X) / 2f - r, (p[0].Y + p[1].Y) / 2f - r, 2 * r, 2 * r);
                gOverlayGraphics.DrawLine(YellowPen, p[0], p[1]);
                break;
            case 2:
                gOverlayGraphics.DrawLine(YellowPen, p[0], p[1]);
                gOverlayGraphics.DrawLine(YellowPen, p[0], p[2]);
                break;
            case 3:
                // DrawMultipointBezier takes image-relative points and needs three.
                if (p.Length >= 3)
                    DrawMultipointBezier(new List<Point>(Array.ConvertAll(p, q => new Point(q.X - iImgXOffset, q.Y - iImgYOffset))), YellowPen);
                break;
            case 5:
                using (Pen pen = new Pen(Color.Yellow, 2)) {
                    pen.EndCap = LineCap.ArrowAnchor;
                    gOverlayGraphics.DrawLine(pen, p[0].X + 20, p[0].Y + 20, p[0].X, p[0].Y);
                }
                break;
        }
        if (e.Text != null) {
            Point at = Screen(e.At);
            gOverlayGraphics.DrawString(e.Text, measurementsFont, fontYellowBrush, at.X + 5, at.Y + 5);
        }
    }
}
