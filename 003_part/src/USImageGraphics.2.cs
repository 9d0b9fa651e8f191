using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

internal partial class USImageGraphics {
    /// <summary>
    /// One drawn measurement, in display coordinates. Kind: 0 distance, 1 circle (A and B are the
    /// ends of its diameter), 2 angle (Points[0] is the apex), 3 area (Points is the outline),
    /// 4 annotation text, 5 pointer arrow. Text is drawn next to B.
    /// </summary>
    private sealed class Entity {
        public int Kind;
        public Point A, B;
        public string Text;
        public List<Point> Points;
    }

    private List<Entity> entities = new List<Entity>();
    private List<Point> dataPoints = new List<Point>();
    private string sAnnotationsText = "";
    private unsafe char* pAnnotations;

    /// <summary>
    /// Keeps the overlay Graphics and the sizes. The first call also creates the colours, pens,
    /// brushes, images and measurement lists. The band below yHORIS_LINE (two iOffsetY high) holds
    /// the patient data and the status message.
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
        yHORIS_LINE = yDisplaySize - 2 * iOffsetY;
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
            InitializeMeasurements();
            bVariablesInitialized = true;
        }
        SetFonts();
    }

    public void InitializeMeasurements() {
        if (fDistanceMeasurement == null) fDistanceMeasurement = new List<float>();
        if (sMeasurementResult == null) sMeasurementResult = new List<string>();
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
        measurementsFont = new Font("Arial", iSetMeasurementsFontSize > 0 ? iSetMeasurementsFontSize : iViewFontSize + 2);
    }

    /// <summary>
    /// depth is in mm. It is written in cm at the top right, and a tick goes to the right of the
    /// image for every cm, a longer one every 5 cm.
    /// </summary>
    public unsafe void DisplayProbeDepth(int depth) {
        int x, y;
        int xTick = (xDisplaySize + iImageWidth) / 2 + 4;
        gOverlayGraphics.DrawString(string.Format("D: {0:N1} cm", depth / 10d), viewFont, fontWhiteBrush, xDisplaySize - xRightOffset, 25);
        for (int mm = 0; mm <= depth; mm += 10) {
            CalculateReversePoint(1f, mm, &x, &y);
            gOverlayGraphics.DrawLine(WhitePen, xTick, y, xTick + (mm % 50 == 0 ? 10 : 5), y);
        }
    }

    public void DisplayProbeFrequency(float freq) {
        gOverlayGraphics.DrawString(string.Format("F: {0:N1} MHz", freq), viewFont, fontWhiteBrush, xDisplaySize - xRightOffset, 45);
    }

    /// <summary>
    /// Writes the patient data on one line in the band below the horizontal line, and the
    /// annotation being typed at the annotation point.
    /// </summary>
    public unsafe void DisplayAnnotation() {
        int* components = stackalloc int[2];
        ScaleDisplayComponents((tagDISPLAYCOMPONENTS*)components);
        string patient = string.Join("  ", new[] { m_sPatient_ID, m_sClincian, m_sFacility, m_sOwnerPet }).Trim();
        gOverlayGraphics.DrawString(patient, viewFont, fontWhiteBrush, components[0], yHORIS_LINE + (iPatientDataFieldHeight - components[1]) / 2);
        if (!string.IsNullOrEmpty(sAnnotation))
            gOverlayGraphics.DrawString(sAnnotation, measurementsFont, fontYellowBrush, ptAnnotationPoint.X + 5, ptAnnotationPoint.Y + 5);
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
    public unsafe float CalculateDistance(tagPOINT first, tagPOINT second) {
        float x1, y1, x2, y2;
        CalculatePoint(first.x, first.y, &x1, &y1);
        CalculatePoint(second.x, second.y, &x2, &y2);
        return (float)Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
    }

    /// <summary>Draws a line, stores its length for the calculations and labels it in cm.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool DrawDistanceEntity(tagPOINT first, tagPOINT second) {
        float distance = CalculateDistance(first, second);
        fDistanceMeasurement.Add(distance);
        iLineIdx++;
        AddEntity(0, Pt(first), Pt(second), null, string.Format("{0}: {1:N2} cm", iLineIdx, distance / 10d));
        return true;
    }

    /// <summary>A circle on the diameter first-second, labelled with its circumference and area.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool DrawCircleEntity(tagPOINT first, tagPOINT second) {
        float d = CalculateDistance(first, second);
        iAreaIdx++;
        AddEntity(1, Pt(first), Pt(second), null, string.Format("C: {0:N2} cm  A: {1:N2} cm²", Math.PI * d / 10, Math.PI * d * d / 400));
        return true;
    }

    /// <summary>The angle at the image centre between the rays to first and to second.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool DrawAngleFromCenterEntity(tagPOINT first, tagPOINT second) {
        tagPOINT c;
        Get360ImageCenter(&c);
        double angle = Math.Abs(Math.Atan2(first.y - c.y, first.x - c.x) - Math.Atan2(second.y - c.y, second.x - c.x)) * 180 / Math.PI;
        if (angle > 180) angle = 360 - angle;
        AddEntity(2, Pt(first), Pt(second), new List<Point> { new Point(c.x, c.y) }, string.Format("{0:N1}°", angle));
        return true;
    }

    public void DrawFreehandAreaLine(tagPOINT first, tagPOINT second, [MarshalAs(UnmanagedType.U1)] bool draw) {
        bDrawLineAndArea = draw;
        gOverlayGraphics.DrawLine(draw ? YellowPen : TransparentPen, Pt(first), Pt(second));
    }

    /// <summary>Collects a point of the outline that the next Annotate... call closes.</summary>
    public void StoreDataPoint(tagPOINT point) {
        dataPoints.Add(Pt(point));
        iTotalDataPtsIdx++;
        iDataPtsPerEntityIdx++;
    }

    public void AnnotateAerialCircumference(tagPOINT point, float fCircumf) {
        AddArea(Pt(point), string.Format("C: {0:N2} cm", fCircumf / 10d));
    }

    /// <summary>
    /// Area and circumference are computed from the stored outline in mm, so the fields of data
    /// are not read.
    /// </summary>
    public unsafe void AnnotateAerialAreaAndCircumference(tagPOINT point, tagAERIALDATA data) {
        double area = 0, circumference = 0;
        float x0, y0, x1, y1;
        for (int i = 0; i < dataPoints.Count; i++) {
            Point p = dataPoints[i], q = dataPoints[(i + 1) % dataPoints.Count];
            CalculatePoint(p.X, p.Y, &x0, &y0);
            CalculatePoint(q.X, q.Y, &x1, &y1);
            area += x0 * y1 - x1 * y0;
            circumference += Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
        }
        AddArea(Pt(point), string.Format("A: {0:N2} cm²  C: {1:N2} cm", Math.Abs(area) / 200, circumference / 10));
    }

    public void CrossPoint(tagPOINT point, uint color) {
        using (Pen pen = new Pen(COLORREFToColor(color))) DrawCross(Pt(point), pen);
    }

    /// <summary>Draws the cursor image centred on point; off erases that square.</summary>
    public void Cursor(tagPOINT point, [MarshalAs(UnmanagedType.U1)] bool on) {
        if (on) {
            gOverlayGraphics.DrawImage(imgCursor, point.x - 7, point.y - 7, 15, 15);
            return;
        }
        CompositingMode mode = gOverlayGraphics.CompositingMode;
        gOverlayGraphics.CompositingMode = CompositingMode.SourceCopy;
        gOverlayGraphics.FillRectangle(fontTransparentBrush, point.x - 7, point.y - 7, 15, 15);
        gOverlayGraphics.CompositingMode = mode;
    }

    /// <summary>An arrow pointing at point; an annotation typed next starts there.</summary>
    public void Pointer(tagPOINT point) {
        ptAnnotationPoint = Pt(point);
        iPointerIdx++;
        AddEntity(5, ptAnnotationPoint, ptAnnotationPoint, null, null);
    }

    public int GetNoOfMeasurementEntities() { return entities.Count; }

    public int GetNoOfAerialMeasurements() { return iAreaIdx; }

    /// <summary>Removes the newest entity. Returns how many were removed, 0 or 1.</summary>
    public int RemoveEntities() {
        if (entities.Count == 0) return 0;
        Entity e = entities[entities.Count - 1];
        entities.RemoveAt(entities.Count - 1);
        if (e.Kind == 0) iLineIdx--;
        if (e.Kind == 1 || e.Kind == 3) iAreaIdx--;
        if (e.Kind == 4) iAnnotationIdx--;
        if (e.Kind == 5) iPointerIdx--;
        return 1;
    }

    /// <summary>Removes every entity and stored point. Returns how many entities were removed.</summary>
    public int RemoveAllEntities() {
        int count = entities.Count;
        entities.Clear();
        dataPoints.Clear();
        iLineIdx = iAreaIdx = iPointerIdx = iAnnotationIdx = iTotalDataPtsIdx = iDataPtsPerEntityIdx = 0;
        return count;
    }

    /// <summary>Draws every entity again. Returns how many were drawn.</summary>
    public int RedrawEntities() {
        foreach (Entity e in entities) DrawEntity(e);
        return entities.Count;
    }

    public void RedrawAllEntities() {
        RedrawEntities();
        DisplayCalculationsMeasurements();
    }

    /// <summary>
    /// Volume from the first three distances (see CalculateProstateVolume), under the "Volume"
    /// heading. Fewer than three distances give 0.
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
    /// Shows the newest distance under the name of type. Head and abdominal circumference are the
    /// circumference of the ellipse on the two newest distances.
    /// </summary>
    public void CalculateOB(tagCALCULATIONTYPE type) {
        int n = fDistanceMeasurement.Count;
        if (n == 0) return;
        CalculationType = type;
        double value = fDistanceMeasurement[n - 1];
        if (n >= 2 && (type == tagCALCULATIONTYPE.CALCULATIONS_HC || type == tagCALCULATIONTYPE.CALCULATIONS_AC))
            value = Math.PI * (fDistanceMeasurement[n - 2] + value) / 2;
        string text = string.Format("{0}: {1:N2} cm", type.ToString().Replace("CALCULATIONS_", ""), value / 10);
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
            AddEntity(4, ptAnnotationPoint, ptAnnotationPoint, null, sAnnotation);
        }
        sAnnotation = "";
        bEnteredAnnotation = true;
        bInAnnotation = false;
    }

    public void BackspacingAnnotation() {
        if (!string.IsNullOrEmpty(sAnnotation)) sAnnotation = sAnnotation.Substring(0, sAnnotation.Length - 1);
    }

    /// <summary>Collects the texts of all annotation entities, one a line, for GetAnnotations.</summary>
    public void WriteAnnotationsToString() {
        List<string> texts = new List<string>();
        foreach (Entity e in entities) if (e.Kind == 4) texts.Add(e.Text);
        sAnnotationsText = string.Join("\n", texts);
    }

    /// <summary>Sets the text being typed.</summary>
    public unsafe void SetAnnotations(char* str) { sAnnotation = str == null ? "" : new string(str); }

    /// <summary>
    /// The string of the last WriteAnnotationsToString, in a native block that stays valid until
    /// the next call.
    /// </summary>
    public unsafe char* GetAnnotations() {
        if (pAnnotations != null) Module1.dnt(pAnnotations);
        pAnnotations = (char*)Module1.dnx((uint)(sAnnotationsText.Length + 1) * 2);
        for (int i = 0; i < sAnnotationsText.Length; i++) pAnnotations[i] = sAnnotationsText[i];
        pAnnotations[sAnnotationsText.Length] = '\0';
        return pAnnotations;
    }

    private static Point Pt(tagPOINT point) { return new Point(point.x, point.y); }

    private void AddArea(Point at, string text) {
        iAreaIdx++;
        AddEntity(3, at, at, new List<Point>(dataPoints), text);
        dataPoints.Clear();
        iDataPtsPerEntityIdx = 0;
    }

    private void AddEntity(int kind, Point a, Point b, List<Point> points, string text) {
        Entity e = new Entity { Kind = kind, A = a, B = b, Points = points, Text = text };
        entities.Add(e);
        DrawEntity(e);
    }

    private void DrawCross(Point p, Pen pen) {
        gOverlayGraphics.DrawLine(pen, p.X - 5, p.Y, p.X + 5, p.Y);
        gOverlayGraphics.DrawLine(pen, p.X, p.Y - 5, p.X, p.Y + 5);
    }

    private void DrawEntity(Entity e) {
        switch (e.Kind) {
            case 0:
                gOverlayGraphics.DrawLine(YellowPen, e.A, e.B);
                DrawCross(e.A, YellowPen);
                DrawCross(e.B, YellowPen);
                break;
            case 1:
                float r = (float)Math.Sqrt((e.B.X - e.A.X) * (e.B.X - e.A.X) + (e.B.Y - e.A.Y) * (e.B.Y - e.A.Y)) / 2;
                gOverlayGraphics.DrawEllipse(YellowPen, (e.A.X + e.B.X) / 2f - r, (e.A.Y + e.B.Y) / 2f - r, 2 * r, 2 * r);
                gOverlayGraphics.DrawLine(YellowPen, e.A, e.B);
                break;
            case 2:
                gOverlayGraphics.DrawLine(YellowPen, e.Points[0], e.A);
                gOverlayGraphics.DrawLine(YellowPen, e.Points[0], e.B);
                break;
            case 3:
                // DrawMultipointBezier takes image-relative points.
                if (e.Points.Count >= 3)
                    DrawMultipointBezier(e.Points.ConvertAll(p => new Point(p.X - iImgXOffset, p.Y - iImgYOffset)), YellowPen);
                break;
            case 5:
                using (Pen pen = new Pen(Color.Yellow, 2)) {
                    pen.EndCap = LineCap.ArrowAnchor;
                    gOverlayGraphics.DrawLine(pen, e.A.X + 20, e.A.Y + 20, e.A.X, e.A.Y);
                }
                break;
        }
        if (e.Text != null) gOverlayGraphics.DrawString(e.Text, measurementsFont, fontYellowBrush, e.B.X + 5, e.B.Y + 5);
    }
}
