/// <summary>
/// Module1: the view's press, move and typing handlers. They place and drag the
/// measurements that HandleLeftButtonUp then finishes, and type the annotations.
/// </summary>
internal unsafe partial class Module1
{
    /// <summary>
    /// While measurements are enabled, a press starts a measurement of the selected type at point
    /// (a cross marks it). Otherwise, unless calculations are performed, it places a pointer where
    /// the annotation typed next is written.
    /// </summary>
    internal static void HandleLeftButtonDown(
        CSeeMoreGPView *_this,
        uint nFlags,
        CPoint point)
    {
        tagPOINT pt = PointOf(point);
        if (EnableMeasurements())
        {
            if (GetMeasurementType() != tagMEASUREMENT.MEAS_DESELECT)
            {
                _this->bMeasurementMode = 1;
                _this->bDragging = 1;
                _this->bUndoDrag = 0;
                _this->bCursorShown = 0;
                _this->ptAnchor = pt;
                _this->ptLast = pt;
                _this->fOutlineLength = 0;
                CrossPoint(pt, 0x00FFFFu);
            }
        }
        else if (!GetPerformingCalculations())
        {
            Pointer(pt);
            SetInAnnotation(true);
        }

        CallDefault((CWnd*)_this);
    }

    /// <summary>
    /// While a measurement is dragged, a freehand outline grows by a segment, and any other
    /// measurement is drawn again to point (the one of the last move is taken back first). When
    /// nothing is dragged and measurements are enabled, the cursor follows the mouse.
    /// </summary>
    internal static void HandleMouseMove(
        CSeeMoreGPView *_this,
        uint nFlags,
        CPoint point)
    {
        tagPOINT pt = PointOf(point);
        tagMEASUREMENT type = GetMeasurementType();
        if (_this->bDragging == 0)
        {
            if (EnableMeasurements())
            {
                if (_this->bCursorShown != 0)
                {
                    Cursor(_this->ptCursor, false);
                }

                Cursor(pt, true);
                _this->ptCursor = pt;
                _this->bCursorShown = 1;
            }
        }
        else if (type == tagMEASUREMENT.MEAS_AREA)
        {
            if (!GetDrawLineAndArea())
            {
                StoreDataPoint(_this->ptAnchor);
            }

            DrawFreehandAreaLine(_this->ptLast, pt, true);
            StoreDataPoint(pt);
            _this->fOutlineLength += CalculateDistance(_this->ptLast, pt);
            _this->ptLast = pt;
        }
        else
        {
            if (_this->bUndoDrag != 0)
            {
                if (type == tagMEASUREMENT.MEAS_DISTANCE)
                {
                    DecreaseDistanceMeasurement();
                }

                RemoveEntities();
                RedrawDisplay();
                RedrawAllEntities();
            }

            _this->bUndoDrag = (type == tagMEASUREMENT.MEAS_DISTANCE ? DrawDistanceEntity(_this->ptAnchor, pt) :
                type == tagMEASUREMENT.MEAS_CIRCLE ? DrawCircleEntity(_this->ptAnchor, pt) :
                DrawAngleFromCenterEntity(_this->ptAnchor, pt)) ? 1 : 0;
        }

        CallDefault((CWnd*)_this);
    }

    /// <summary>
    /// The release closes a freehand outline being drawn, labelled at point with its area and
    /// circumference; HandleLeftButtonUp then finishes the measurement.
    /// </summary>
    internal static void HandleLeftButtonRelease(
        CSeeMoreGPView *_this,
        uint nFlags,
        CPoint point)
    {
        if (_this->bDragging != 0 && GetDrawLineAndArea())
        {
            DrawFreehandAreaLine(_this->ptLast, _this->ptAnchor, false);
            AnnotateAerialCircumference(PointOf(point), _this->fOutlineLength + CalculateDistance(_this->ptLast, _this->ptAnchor));
        }

        HandleLeftButtonUp(_this, nFlags, point);
    }

    /// <summary>
    /// Typing goes to the annotation at the pointer: Backspace takes the last character back, Enter
    /// writes the annotation on the image.
    /// </summary>
    internal static void HandleChar(
        CSeeMoreGPView *_this,
        uint nChar)
    {
        if (GetInAnnotation())
        {
            if (nChar == '\b')
            {
                BackspacingAnnotation();
            }
            else if (nChar == '\r')
            {
                EnterAnnotation();
            }
            else if (nChar >= ' ')
            {
                char* typed = stackalloc char[2];
                typed[0] = (char)nChar;
                typed[1] = '\0';
                SetAnnotations(typed);
            }

            RedrawDisplay();
            RedrawAllEntities();
            DisplayAnnotation();
        }

        CallDefault((CWnd*)_this);
    }

    private static tagPOINT PointOf(CPoint point)
    {
        tagPOINT pt;
        pt.x = point.x;
        pt.y = point.y;
        return pt;
    }
}
