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
        CSeeMoreGPView *view,
        uint nFlags,
        CPoint point)
    {
        tagPOINT pt = PointOf(point);
        if (EnableMeasurements())
        {
            if (GetMeasurementType() != tagMEASUREMENT.MEAS_DESELECT)
            {
                view->bMeasurementMode = 1;
                view->bDragging = 1;
                view->bUndoDrag = 0;
                view->bCursorShown = 0;
                view->ptAnchor = pt;
                view->ptLast = pt;
                view->fOutlineLength = 0;
                CrossPoint(pt, 0x00FFFFu);
            }
        }
        else if (!GetPerformingCalculations())
        {
            Pointer(pt);
            SetInAnnotation(true);
        }

        CallDefault((CWnd*)view);
    }

    /// <summary>
    /// While a measurement is dragged, a freehand outline grows by a segment, and any other
    /// measurement is drawn again to point (the one of the last move is taken back first). When
    /// nothing is dragged and measurements are enabled, the cursor follows the mouse.
    /// </summary>
    internal static void HandleMouseMove(
        CSeeMoreGPView *view,
        uint nFlags,
        CPoint point)
    {
        tagPOINT pt = PointOf(point);
        tagMEASUREMENT type = GetMeasurementType();
        if (view->bDragging == 0)
        {
            if (EnableMeasurements())
            {
                if (view->bCursorShown != 0)
                {
                    Cursor(view->ptCursor, false);
                }

                Cursor(pt, true);
                view->ptCursor = pt;
                view->bCursorShown = 1;
            }
        }
        else if (type == tagMEASUREMENT.MEAS_AREA)
        {
            if (!GetDrawLineAndArea())
            {
                StoreDataPoint(view->ptAnchor);
            }

            DrawFreehandAreaLine(view->ptLast, pt, true);
            StoreDataPoint(pt);
            view->fOutlineLength += CalculateDistance(view->ptLast, pt);
            view->ptLast = pt;
        }
        else
        {
            if (view->bUndoDrag != 0)
            {
                if (type == tagMEASUREMENT.MEAS_DISTANCE)
                {
                    DecreaseDistanceMeasurement();
                }

                RemoveEntities();
                RedrawDisplay();
                RedrawAllEntities();
            }

            view->bUndoDrag = (type == tagMEASUREMENT.MEAS_DISTANCE ? DrawDistanceEntity(view->ptAnchor, pt) :
                type == tagMEASUREMENT.MEAS_CIRCLE ? DrawCircleEntity(view->ptAnchor, pt) :
                DrawAngleFromCenterEntity(view->ptAnchor, pt)) ? 1 : 0;
        }

        CallDefault((CWnd*)view);
    }

    /// <summary>
    /// The release closes a freehand outline being drawn, labelled at point with its area and
    /// circumference; HandleLeftButtonUp then finishes the measurement.
    /// </summary>
    internal static void HandleLeftButtonRelease(
        CSeeMoreGPView *view,
        uint nFlags,
        CPoint point)
    {
        if (view->bDragging != 0 && GetDrawLineAndArea())
        {
            DrawFreehandAreaLine(view->ptLast, view->ptAnchor, false);
            AnnotateAerialCircumference(PointOf(point), view->fOutlineLength + CalculateDistance(view->ptLast, view->ptAnchor));
        }

        HandleLeftButtonUp(view, nFlags, point);
    }

    /// <summary>
    /// Typing goes to the annotation at the pointer: Backspace takes the last character back, Enter
    /// writes the annotation on the image.
    /// </summary>
    internal static void HandleChar(
        CSeeMoreGPView *view,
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

        CallDefault((CWnd*)view);
    }

    private static tagPOINT PointOf(CPoint point)
    {
        tagPOINT pt;
        pt.x = point.x;
        pt.y = point.y;
        return pt;
    }
}
