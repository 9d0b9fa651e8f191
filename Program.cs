/*
 * Bridges native window and imaging code to managed objects and to process-wide state through
 * static helpers. Image-enhancement and measurement calls look up a managed object from a GCHandle
 * stored as a 32-bit integer in native memory, then forward their arguments and results unchanged.
 * The measurement handle in measGraphics is created by CreateMeasurementsGraphics, which must run
 * before any measurement wrapper. Frame handlers adjust cine stepping, closing and message
 * translation before deferring to base-class handlers. Other helpers copy and free native record
 * arrays by raw byte offsets, manage GDI+ shutdown references and a four-slot DC cache, format
 * bounded wide strings, and get or set global flags.
 */
using System;
using System.Runtime.InteropServices;

unsafe internal partial class Module1 {
    [return:MarshalAs(UnmanagedType.U1)]
    static internal bool GetImageFilterEnabled() {
        // Each image-enhancement wrapper resolves the managed object from prbImgEnhancement on
        // every call, with no caching. The slot must therefore hold a live handle whenever any of
        // them runs.
        ImageEnhancement instance = GetImageEnhancement(prbImgEnhancement);
        return instance.GetImageFilterEnabled();
    }

    /// <summary>
    /// No length travels with the data pointer at this layer. The int result of the managed call is
    /// returned unchanged.
    /// </summary>
    static internal int AcuImagesImageProcessing(byte* data) {
        ImageEnhancement instance = GetImageEnhancement(prbImgEnhancement);
        return instance.AcuImagesImageProcessing(data);
    }

    static internal void SetAcuFilterParameters(int version, int* acuParams) {
        ImageEnhancement instance = GetImageEnhancement(prbImgEnhancement);
        instance.SetAcuFilterParameters(version, acuParams);
    }

    [return:MarshalAs(UnmanagedType.U1)]
    static internal bool ReadAcuFilterParamsFile(int* acuParams, tagMISCFILTERPARAMS* filterParams) { 
        ImageEnhancement instance = GetImageEnhancement(prbImgEnhancement);
        return instance.ReadAcuFilterParamsFile(acuParams, filterParams);
    }

    [return:MarshalAs(UnmanagedType.U1)]
    static internal bool WriteAcuFilterParamsFile(int* acuParams, tagMISCFILTERPARAMS filterParams) {
        ImageEnhancement instance = GetImageEnhancement(prbImgEnhancement);
        return instance.WriteAcuFilterParamsFile(acuParams, filterParams);
    }

    [return:MarshalAs(UnmanagedType.U1)]
    static internal bool SapheneiaProcessImage(int iWidth, int  iHeight, byte* dataIn, byte* dataOut) {
        ImageEnhancement instance = GetImageEnhancement(prbImgEnhancement);
        return instance.SapheneiaProcessImage(iWidth, iHeight, dataIn, dataOut);
    }

    [System.Security.SecuritySafeCritical]
    static internal ImageEnhancement GetImageEnhancement(ImageEnhancementHandle* handle) {
        // The handle slot stores a GCHandle as a 32-bit integer, which ties this layout to 32-bit
        // pointers. The target must still be allocated, because FromIntPtr on a freed or zero
        // handle throws.
        IntPtr value = new IntPtr(*(int*)handle);
        GCHandle gcHandle = GCHandle.FromIntPtr(value);
        // An explicit cast from object throws InvalidCastException if the handle's target is some
        // other type.
        return (ImageEnhancement)gcHandle.Target;
    }

    static internal CRuntimeClass* GetMainFrameRuntimeClass() {
        // The main frame reports the base runtime class as its own.
        return GetBaseRuntimeClass();
    }

    /// <summary>
    /// This is unused. The result is whatever GetBaseMessageMap returns, so no frame-specific map
    /// is consulted here.
    /// </summary>
    static internal AFX_MSGMAP* GetMainFrameMessageMap(CMainFrame* This) {
        return GetBaseMessageMap();
    }

    static internal void DestroyFrameWindow(CMDIFrameWnd* This) {
        // The MDI frame pointer is reinterpreted as a CFrameWnd before the frame's destroy
        // handling runs.
        OnDestroy((CFrameWnd*)This);
    }

    static internal void StepCineProgressForward(CMainFrame* This) {
        // Moves the cine progress one frame only when a buffer is loaded. The frame number is read
        // on every call either way.
        if (GetCineBufferLoaded())
            SetStepCineProgressCtrl(1);

        GetCineFrameNumber();
    }

    static internal void StepCineProgressBackward(CMainFrame* This) {
        // Mirrors StepCineProgressForward with a step of -1.
        if (GetCineBufferLoaded())
            SetStepCineProgressCtrl(-1);

        GetCineFrameNumber();
    }

    static internal void CloseMainFrame(CMainFrame* This) {
        // The closing flag is set before any teardown so that code reacting during CloseProgram or
        // the base OnClose can read GetClosingProgram and skip work.
        SetClosingProgram(true);

        CloseProgram();

        // The base close runs last, so program cleanup has already finished when the frame itself
        // starts closing.
        base_OnClose((CFrameWnd*)This);
    }

    static internal int TranslateNcDoubleClick(CMainFrame* This, tagMSG* pMsg) {
        // Rewrites the message id in place so a double-click on the non-client area (title bar)
        // reaches the base handler as a plain left-button press. The frame therefore never sees
        // the non-client double-click, which would otherwise maximize or restore the window. The
        // id is read at offset 4 of the MSG structure, just past the window handle on 32-bit
        // builds.
        if (*(int*)((nint)pMsg + 4) == 163)//WM_NCLBUTTONDBLCLK
            *(int*)((nint)pMsg + 4) = 513;//WM_LBUTTONDOWN;

        // The base handler sees the possibly rewritten message, and its result is returned as is.
        // In MFC, nonzero means the message was handled and will not be dispatched further.
        return base_PreTranslateMessage((CMDIFrameWnd*)This, pMsg);
    }

    static internal int OnMouseWheelStep(CMainFrame* This, uint nFlags, short zDelta, CPoint pt) {
        // Stepping by wheel happens only when no scan and no cine playback are running and a cine
        // buffer is loaded. The division truncates toward zero. For example, zDelta 240 steps +2,
        // -120 steps -1, and 60 steps 0, so wheel deltas smaller than 120 never move the cine.
        if (!GetScanRunning() && !GetCineRunning() && GetCineBufferLoaded())
            SetStepCineProgressCtrl(zDelta / 120);
        // The base wheel handler runs in every case, but none of the wheel arguments are passed to
        // it.
        return base_OnMouseWheel((CWnd*)This);
    }

    static internal uint GetFrameStateFlags(CFrameWnd* This) {
        // Raw read of the state field at byte offset 200 of the frame object, which depends on the
        // MFC class layout.
        return (uint)*(int*)((nint)This + 200);
    }

    static internal int LoadMenuFromResource(CMenu* This, uint nIDResource) {
        // Only the low 16 bits of the id are kept. For example, 0x10065 becomes 0x0065, which is
        // then used as an integer resource id.
        ushort rid = (ushort)nIDResource;
        // Finds the module holding a menu resource with this id, so the menu can load from a
        // resource module other than the executable.
        var hInst = AfxFindResourceHandle(rid, 4/*RT_MENU*/ );
        var hMenu = LoadMenuW(hInst, rid);
        // The loaded menu handle is attached to the CMenu object, and _LoadMenu's result becomes
        // the return value.
        return _LoadMenu(This, hMenu);
    }

    static internal void ReleaseEntityString(tagENTITYDATA* This) {
        // Clears the string member at offset 4 of the entity record, the same field that
        // FreeEntityDataArray clears.
        Clear((RawData*)((nint)This + 4));
    }

    static internal void CreateMeasurementsGraphics() {
        // Allocates a 4-byte native block whose only field is a GCHandle to the managed graphics
        // object. Every measurement wrapper below dereferences measGraphics, so this must run
        // before any of them.
        MeasurementsGraphics* graphics = (MeasurementsGraphics*)@new(4u);
        bool constructed = false;
        MeasurementsGraphics* result;
        try {
            // When @new returns null, no managed object is created and measGraphics is set to
            // null.
            if (graphics != null) {
                // The GCHandle keeps the USImageGraphics instance alive while native code holds
                // only its integer value. Nothing here frees the handle.
                IntPtr handle = (IntPtr)GCHandle.Alloc(new USImageGraphics());
                *(int*)graphics = (int)handle.ToPointer();
                // The native block is returned with its only field holding the handle's integer
                // value. GetImageGraphics later reads that same field.
                result = graphics;
                constructed = true;
            }
            else {
                result = null;
                constructed = true;
            }
        }
        finally {
            // The native block is deleted only if an exception escaped before construction
            // finished. In that case measGraphics is never assigned.
            if (!constructed) {
                delete((void*)graphics);
            }
        }
        // measGraphics is written only after the try block completes normally.
        measGraphics = result;
    }
    
    static internal void InitializeDisplayOverlay(System.Drawing.Graphics gGraphics, tagDISPLAYSIZE dsViewSize, tagDISPLAYSIZE dsImageSize, int iImgXOffset, int iImgYOffset) {
        // This and every measurement wrapper below resolve the USImageGraphics object through
        // measGraphics on each call, then pass their arguments and return values through
        // unchanged.
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).InitializeDisplayOverlay(gGraphics, dsViewSize, dsImageSize, iImgXOffset, iImgYOffset);
    }

    static internal void InitializeMeasurements() {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).InitializeMeasurements();
    }

    static internal void SetMetricToPixel(float coeff) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetMetricToPixel(coeff);
    }

    static internal void SetImageZero(int imgzero) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetImageZero(imgzero);
    }

    static internal void DisplayProbeDepth(int depth) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).DisplayProbeDepth(depth);
    }

    static internal void DisplayProbeFrequency(float freq) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).DisplayProbeFrequency(freq);
    }

    static internal void DisplayAnnotation() {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).DisplayAnnotation();
    }

    static internal void DrawCenterline([MarshalAs(UnmanagedType.U1)] bool set) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).DrawCenterline(set);
    }

    static internal void DrawBiopsyGuide([MarshalAs(UnmanagedType.U1)] bool set) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).DrawBiopsyGuide(set);
    }

    static internal void HorizontalLine() {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).HorizontalLine();
    }

    static internal void SetPushbutton([MarshalAs(UnmanagedType.U1)] bool left, [MarshalAs(UnmanagedType.U1)] bool down) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetPushbutton(left, down);
    }

    static internal int GetHorizontalOffset() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetHorizontalOffset();
    }

    static internal void DisplayZoomScale(float zoomScale) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).DisplayZoomScale(zoomScale);
    }

    static internal void SetZoomScale(float scale) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetZoomScale(scale);
    }

    /// <summary>
    /// The float distance comes from the managed object unchanged. This layer applies no scaling.
    /// </summary>
    static internal float CalculateDistance(tagPOINT pt1, tagPOINT pt2) {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).CalculateDistance(pt1, pt2);
    }

    [return:MarshalAs(UnmanagedType.U1)]
    static internal bool DrawDistanceEntity(tagPOINT pt1, tagPOINT pt2) {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).DrawDistanceEntity(pt1, pt2);
    }

    static internal void CrossPoint(tagPOINT pt, uint color) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).CrossPoint(pt, color);
    }

    static internal void Cursor(tagPOINT pt, [MarshalAs(UnmanagedType.U1)] bool on) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).Cursor(pt, on);
    }

    [return:MarshalAs(UnmanagedType.U1)]
    static internal bool GetDrawLineAndArea() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetDrawLineAndArea();
    }

    static internal void AnnotateAerialCircumference(tagPOINT pt, float fCircumf) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).AnnotateAerialCircumference(pt, fCircumf);
    }

    static internal void AnnotateAerialAreaAndCircumference(tagPOINT pt, tagAERIALDATA data) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).AnnotateAerialAreaAndCircumference(pt, data);
    }

    static internal void DrawFreehandAreaLine(tagPOINT pt1, tagPOINT pt2, [MarshalAs(UnmanagedType.U1)] bool draw) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).DrawFreehandAreaLine(pt1, pt2, draw);
    }

    static internal void Pointer(tagPOINT pt) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).Pointer(pt);
    }

    static internal void SetCalculationType(tagCALCULATIONTYPE type) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetCalculationType(type);
    }

    static internal void CalculateOB(tagCALCULATIONTYPE type) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).CalculateOB(type);
    }

    static internal float CalculateAmnioticFluidIndex() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).CalculateAmnioticFluidIndex();
    }

    /// <summary>
    /// The index returned here is whatever the managed object reports after incrementing. The
    /// decrement, get and reset wrappers return its index the same way.
    /// </summary>
    static internal int IncrCalcIdx() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).IncrCalcIdx();
    }

    static internal int DecrCalcIdx() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).DecrCalcIdx();
    }

    static internal int GetCalcIdx() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetCalcIdx();
    }

    static internal int ResetCalcIdx() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).ResetCalcIdx();
    }

    static internal void SetMeasurementsFinished([MarshalAs(UnmanagedType.U1)] bool set) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetMeasurementsFinished(set);
    }

    [return:MarshalAs(UnmanagedType.U1)]
    static internal bool GetMeasurementsFinished() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetMeasurementsFinished();
    }

    static internal int RemoveAllEntities() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).RemoveAllEntities();
    }

    static internal int RemoveEntities() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).RemoveEntities();
    }

    static internal int RedrawEntities() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).RedrawEntities();
    }

    static internal void RedrawAllEntities() {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).RedrawAllEntities();
    }

    static internal void SetCalculationsFolderPath(string path) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetCalculationsFolderPath(path);
    }

    static internal string GetCalculationsFolderPath() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetCalculationsFolderPath();
    }

    static internal void SetStatusMessage(string message) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetStatusMessage(message);
    }

    static internal string GetStatusMessage() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetStatusMessage();
    }

    static internal void DisplayStatusMessage(string message) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).DisplayStatusMessage(message);
    }

    static internal void SetInAnnotation([MarshalAs(UnmanagedType.U1)] bool @in) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetInAnnotation(@in);
    }

    [return:MarshalAs(UnmanagedType.U1)]
    static internal bool GetInAnnotation() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetInAnnotation();
    }

    static internal void EnterAnnotation() {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).EnterAnnotation();
    }

    static internal void BackspacingAnnotation() {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).BackspacingAnnotation();
    }

    static internal void WriteAnnotationsToString() {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).WriteAnnotationsToString();
    }

    static internal void SetAnnotations(char* str) {
        // The raw character pointer is handed over as is. This wrapper neither copies nor checks
        // it.
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetAnnotations(str);
    }

    static internal char* GetAnnotations() {
        // The returned pointer comes straight from the graphics object. This wrapper neither
        // copies nor frees it.
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetAnnotations();
    }

    static internal void StoreDataPoint(tagPOINT pt) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).StoreDataPoint(pt);
    }

    static internal int GetTotalPoints() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetTotalPoints();
    }

    static internal tagCALCULATIONTYPE GetCalculationType() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetCalculationType();
    }

    static internal float CalculateUrologyVolumes(tagCALCULATIONTYPE type) {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).CalculateUrologyVolumes(type);
    }

    static internal int GetNoOfMeasurementEntities() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetNoOfMeasurementEntities();
    }

    static internal int GetNoOfDistanceMeasurements() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetNoOfDistanceMeasurements();
    }

    static internal int GetNoOfAerialMeasurements() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetNoOfAerialMeasurements();
    }

    static internal void AddIntegerMeasurement(int measurement) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).AddIntegerMeasurement(measurement);
    }

    static internal void DisplayCalculationsMeasurements() {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).DisplayCalculationsMeasurements();
    }

    static internal void ClearCalculationsMeasurements() {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).ClearCalculationsMeasurements();
    }

    static internal void SetEnteredAnnotation([MarshalAs(UnmanagedType.U1)] bool set) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetEnteredAnnotation(set);
    }

    [return:MarshalAs(UnmanagedType.U1)]
    static internal bool GetEnteredAnnotation() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetEnteredAnnotation();
    }

    [return:MarshalAs(UnmanagedType.U1)]
    static internal bool DrawCircleEntity(tagPOINT pt1, tagPOINT pt2) {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).DrawCircleEntity(pt1, pt2);
    }

    static internal int DecreaseDistanceMeasurement() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).DecreaseDistanceMeasurement();
    }

    static internal void SetMeasurementType(tagMEASUREMENT meas) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetMeasurementType(meas);
    }

    static internal tagMEASUREMENT GetMeasurementType() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetMeasurementType();
    }

    static internal void SetMeasurements([MarshalAs(UnmanagedType.U1)] bool set) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetMeasurements(set);
    }

    [return:MarshalAs(UnmanagedType.U1)]
    static internal bool GetMeasurements() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetMeasurements();
    }

    static internal void SetMeasurementsFontSize(int size) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetMeasurementsFontSize(size);
    }

    static internal void SetFonts() {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetFonts();
    }

    static internal void PushImageBitmap(System.Drawing.Bitmap map) {
        // The bitmap reference is passed on. This wrapper neither clones nor disposes the bitmap.
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).PushImageBitmap(map);
    }

    static internal void IncrementAngleMeasurementPoint() {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).IncrementAngleMeasurementPoint();
    }

    static internal void SetAngleMeasurementPoints(int point) {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).SetAngleMeasurementPoints(point);
    }

    static internal int GetAngleMeasurementPoints() {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetAngleMeasurementPoints();
    }

    [return:MarshalAs(UnmanagedType.U1)]
    static internal bool DrawAngleFromCenterEntity(tagPOINT pt1, tagPOINT pt2) {
        return GetImageGraphics((ImageGraphicsHandle*)measGraphics).DrawAngleFromCenterEntity(pt1, pt2);
    }

    static internal void DrawCrossHairs() {
        GetImageGraphics((ImageGraphicsHandle*)measGraphics).DrawCrossHairs();
    }

    //Returns the managed object behind a native object, given handle as a pointer to the native object
    [System.Security.SecuritySafeCritical]
    static internal USImageGraphics GetImageGraphics(ImageGraphicsHandle* handle) { 
      // Same 32-bit handle layout as GetImageEnhancement. This assumes measGraphics was set by
      // CreateMeasurementsGraphics and is not null.
      IntPtr value = new IntPtr(*(int *)handle);
      GCHandle gcHandle = GCHandle.FromIntPtr(value);
      // A freed or zero handle makes FromIntPtr throw. A target of another type makes the cast
      // throw.
      return (USImageGraphics)gcHandle.Target;
    }

    [System.Runtime.CompilerServices.SpecialName]
    static internal PointArray* CopyPointArray(PointArray* This, PointArray* src) {
        *(int*)This = 0;
        *(int*)((nint)This + 4) = 0;
        *(int*)((nint)This + 8) = 0;
        int count = *(int*)((nint)src + 4);
        // With a zero source count, This is left as an empty header with a null data pointer, and
        // nothing is allocated.
        if (count != 0) {
            // calloc zero-fills the block. If allocation fails, This keeps its null pointer and
            // zero words and is returned as an empty array.
            void* buffer = calloc((uint)count, 8U);
            *(int *)This = (int)buffer;
            if (buffer != null) {
                *(int*)((nint)This + 8) = *(int *)((nint)src + 4);
                int index = 0;
                count = *(int*)((nint)src + 4);
                if (0 < count) {
                    do {
                        // This bounds check against the source count raises an access-violation
                        // status rather than reading past the source buffer. The count is reread
                        // on each pass.
                        if (index < 0 || index >= count) {
                            RaiseException(3221225612U, 1U, 0U, null);
                            break;
                        }
                        // The element address is the source data pointer plus index times 8.
                        // CopyPointElement receives the destination header, not a slot address.
                        CopyPointElement(This, (tagPOINT*)(index * 8 + *(int *)src));
                        index = index + 1;
                        count = *(int*)((nint)src + 4);
                    } while (index < count);
                }
            }
        }
        return This;
    }

    [System.Runtime.CompilerServices.SpecialName]
    static internal NativeBlock* CopyEntityDataArray(NativeBlock* This, NativeBlock* src) {
        *(int*)This = 0;
        *(int*)((nint)This + 4) = 0;
        *(int*)((nint)This + 8) = 0;
        int count = *(int*)((nint)src + 4);
        if (count != 0) {
            int index;
            int offset;
            void* buffer = calloc((uint)count, 12U);
            *(int *)This = (int)buffer;
            if (buffer != null) {
                *(int*)((nint)This + 8) = *(int *)((nint)src + 4);
                index = 0;
                count = *(int*)((nint)src + 4);
                if (0 < count) {
                    offset = 0;
                    do {
                        if (index < 0 || index >= count) {
                            RaiseException(3221225612U, 1U, 0U, null);
                            break;
                        }
                        // Record address is the source data pointer plus the running offset.
                        // CopyEntityDataElement is given the destination header.
                        CopyEntityDataElement(This, (tagENTITYDATA*)(*(int *)src + offset));
                        index = index + 1;
                        // The offset advances by the 12-byte record size in step with the index,
                        // so record i starts at i*12.
                        offset = offset + 12;
                        count = *(int*)((nint)src + 4);
                    } while (index < count);
                }
            }
        }
        return This;
    }

    static internal void ReleaseEntityDataArray(NativeBlock* This) {
        // Releases the array through FreeEntityDataArray, which clears each record's string and
        // then frees the block.
        FreeEntityDataArray(This);
    }

    /// <summary>
    /// Intentionally does nothing with either argument.
    /// </summary>
    static internal void EmptyPointHandler(void* target, tagPOINT* point) {
    }

    static internal void EmptyEntityHandler(void* target, tagENTITYDATA* entity) {
    }

    /// <summary>
    /// Walks every record before freeing the block. For example, with a count of 3 the records sit
    /// at offsets 0, 12 and 24, and their strings at 4, 16 and 28.
    /// </summary>
    static internal void FreeEntityDataArray(NativeBlock* This) {
        // A null data pointer skips the loop and the free. A second call after a successful one
        // therefore only re-zeroes the two header words.
        if (*(int*)This != 0) {
            int recordSize = 12;
            int index = 0;
            // Each record's string at offset 4 is cleared before the block is freed. Otherwise the
            // strings' own storage would be lost.
            if (0 < *(int*)((nint)This + 4)) {
                int offset = 0;
                do {
                    tagENTITYDATA* entity = (tagENTITYDATA*)(offset + *(int *)This);
                    Clear((RawData*)((nint)entity + 4));
                    index = index + 1;
                    offset = offset + recordSize;
                } while (index < *(int*)((nint)This + 4));
            }
            // The data pointer is zeroed right after the free, so a later call cannot free the
            // same block again.
            free((void*)*(int *)This);
            *(int*)This = 0;
        }
        *(int*)((nint)This + 4) = 0;
        *(int*)((nint)This + 8) = 0;
    }

    static internal void FreeGdiplusMemory(void* memory) {
        // Returns memory to the GDI+ allocator with GdipFree.
        GdipFree(memory);
    }

    static internal void DeleteGdiplusGraphics(Gdiplus.Graphics* This) {
        // The native GDI+ graphics handle is the int stored at offset 0 of the Graphics object.
        // Only that handle is deleted, not the object holding it.
        GdipDeleteGraphics(*(int *)This);
    }

    static internal int LoadPictureFromFile(CPictureCtrl* This, RawData* szFilePath) {
        return LoadFromFile(This, szFilePath);
    }

    static internal void ResetPictureControl(CPictureCtrl* This) {
        // Runs the base left-button handling first. PostMessage then queues a message made of
        // fixed values to the control itself and returns without waiting for it.
        base_OnLButtonDown((CWnd*)This);
        base_PostMessageW((CWnd*)This, 0U, 13U, 0U);
    }

    /// <summary>
    /// The exception object is left untouched. Whoever owns it keeps the job of deleting it.
    /// </summary>
    static internal void IgnoreException(CException* This){
    }

    /// <summary>
    /// pszDest is not inspected. For example, with cchMax 100, a cchDest of 0 or 101 yields
    /// E_INVALIDARG, while a cchDest of 1 or 100 yields S_OK.
    /// </summary>
    static internal int ValidateBufferSize(char* pszDest, uint cchDest, uint cchMax) {
        int hr = 0;
        // Returns E_INVALIDARG when the destination holds no characters or exceeds the allowed
        // maximum. Otherwise it returns S_OK.
        if ((cchDest == 0) || (cchDest > cchMax) ) {
            hr = -2147024809; /* 0x80070057 */
        }
        return hr;
    }

    static internal int FormatStringSafely(char* pszDest, uint cchDest, uint* pcchNewDestLength, char* pszFormat, sbyte* argList) {
        int hr = 0;

        // One character is reserved for the terminator. cchDest must be at least 1, or this
        // unsigned subtraction wraps.
        uint cchMaxPrintf = cchDest - 1;
        // Example with cchDest 10, so the limit is 9. A 5-character result gives iRet 5, a length
        // of 5 and S_OK, and _vsnwprintf writes the terminator itself. A 12-character result does
        // not fit, so the buffer is cut to 9 characters and the insufficient-buffer status is
        // returned.
        int iRet = _vsnwprintf(pszDest, cchMaxPrintf, pszFormat, argList);

        uint cchNewDestLength;
        // A negative or oversized result means truncation. The buffer is terminated at its last
        // slot and the call returns the insufficient-buffer status, while still reporting the
        // truncated length.
        if ((iRet < 0) || ((uint)iRet > cchMaxPrintf)) {
            pszDest[cchMaxPrintf] = '\0';
            cchNewDestLength = cchMaxPrintf;
            hr = -2147024774; /* 0x8007007A */
        } else if (iRet == (int)cchMaxPrintf) {
            pszDest[cchMaxPrintf] = '\0';
            cchNewDestLength = cchMaxPrintf;
        } else {
            cchNewDestLength = (uint)iRet;
        }
        // Reporting the length is optional. A null pointer skips it, but the formatting result is
        // unchanged.
        if (pcchNewDestLength != null) {
            *(int*)pcchNewDestLength = (int)cchNewDestLength;
        }
        return hr;
    }

    static internal void ShutdownGdiPlus(ATL.CImage.CInitGDIPlus* This) {
        // The object holds the GDI+ token at offset 0 and its critical section at offset 4.
        var criticalSection = (_RTL_CRITICAL_SECTION*)((nint)This + 4);
        // The token is read and cleared under the lock, so concurrent shutdown calls call
        // GdiplusShutdown at most once.
        EnterCriticalSection(criticalSection);

        // A zero token means GDI+ is not started, or was already shut down, so GdiplusShutdown is
        // skipped.
        uint token = (uint)(*(int *)This);
        if (token != 0) {
            GdiplusShutdown(token);
        }

        *(int*)This = 0;
        LeaveCriticalSection(criticalSection);
    }

    static internal void ReleaseGdiPlusReference(ATL.CImage.CInitGDIPlus* This) {
        var criticalSection = (_RTL_CRITICAL_SECTION*)((nint)This + 4);
        EnterCriticalSection(criticalSection);

        // The reference count at offset 28 is decremented under the same lock. GDI+ shuts down
        // only when it reaches zero. Going below zero means a release had no matching add.
        --(*(int *)((nint)This + 28));
        if (*(int *)((nint)This + 28) == 0) {
            // The lock is still held here, and ShutdownGdiPlus enters the same critical section
            // again. Windows critical sections are reentrant for the owning thread, so this does
            // not deadlock.
            ShutdownGdiPlus(This);
        }

        LeaveCriticalSection(criticalSection);
    }

    static internal HDC__* AcquireCachedDc(ATL.CImage.CDCCache* This) {
        const int size = 4;
        int i = 0;
        ATL.CImage.CDCCache* cache = This;
        do {
            // Each of the 4 slots is taken atomically by swapping in null, so two threads never
            // get the same DC. When all slots are empty, a new memory DC is created.
            HDC__* dc = (HDC__*)InterlockedExchange((int*)cache, 0);
            if (dc != null) return dc;
            ++i;
            cache = (ATL.CImage.CDCCache*)((nint)cache + 4);
        } while (i < size);
        // With all four slots empty, CreateCompatibleDC(null) creates a new memory DC compatible
        // with the screen. The caller is expected to return it through ReleaseCachedDc.
        return CreateCompatibleDC(null);
    }

    static internal void ReleaseCachedDc(ATL.CImage.CDCCache* This, HDC__* dc) {
        const int size = 4;
        int i = 0;
        ATL.CImage.CDCCache* cache = This;
        HDC__* previous;
        do {
            // The DC is stored in the first empty slot. An occupied slot's DC is carried forward
            // to the next slot. If all 4 are full, the DC displaced last is deleted, so the cache
            // never holds more than 4.
            previous = (HDC__*)InterlockedExchange((int*)cache, (int)dc);
            // Example with slots A, empty, B, C. Releasing D swaps D into slot 0 and carries A
            // forward, then swaps A into slot 1 and finds it empty, leaving D, A, B, C with
            // nothing deleted.
            if (previous == null) return;
            dc = previous;
            ++i;
            cache = (ATL.CImage.CDCCache*)((nint)cache + 4);
        } while (i < size);
        // Only the DC displaced from the last slot is deleted. The DC passed in stays cached in
        // slot 0.
        DeleteDC(previous);
    }

    static internal HBITMAP__* DetachBitmapHandle(ATL.CImage* This) {
        // Ownership of the bitmap handle passes to the caller. The object is reset to its empty
        // state: no bitmap, zero size, and -1 for the transparent color and index fields.
        var bitmap = (HBITMAP__*)(*(int *)((nint)This + 4));
        *(int*)((nint)This + 4) = 0;
        *(int*)((nint)This + 8) = 0;
        *(int*)((nint)This + 12) = 0;
        *(int*)((nint)This + 16) = 0;
        *(int*)((nint)This + 24) = 0;
        *(int*)((nint)This + 20) = 0;
        *(int*)((nint)This + 32) = -1;
        *(int*)((nint)This + 36) = -1;
        *(byte*)((nint)This + 29) = 0;
        *(byte*)((nint)This + 28) = 0;
        // The caller now owns the handle and must delete it. The image object no longer refers to
        // it.
        return bitmap;
    }

    static internal void ReleasePreferenceString(tagGENERALPREFERENCES* This) {
        // Clears the string member at offset 4 of the preferences record.
        Clear((RawData*)((nint)This + 4) );
    }

    static internal void AllocateProbeLut() {
        // The table is 255 bytes and zero-filled, so any index up to 254 reads 0 until it is set.
        ProbeLUT = (byte*)AfxAllocZeroMem(255U);
    }

    static internal void SaveDefaultDialogWidth() {
        // Takes a snapshot of the current width. Later SetDialogWidth calls leave the saved
        // default unchanged until this runs again.
        iDialogDefaultWidth = iDialogWidth;
    }

    static internal void RegisterFirstExitHandler() {
      // Registers terminator_deleter with _atexit_m, so it runs when the process or module exits.
      _atexit_m(&terminator_deleter);
    }

    static internal void RegisterSecondExitHandler() {
      // Registers terminator with _atexit_m in the same way.
      _atexit_m(&terminator);
    }

    static internal void RegisterThirdExitHandler() {
      // Registers terminator2 with _atexit_m in the same way.
      _atexit_m(&terminator2);
    }

    static internal void SetImageHandle(HWND__* hImgWnd) {
        // Stores the window handle as given. No validity check is made.
        hGlobalImageWindow = hImgWnd;
    }
    static internal HWND__* GetImageHandle() {
        return hGlobalImageWindow;
    }
    static internal void SetImageFrame(CFrameWnd* frame) {
        // Only a setter exists here for the image frame pointer. The value is stored unchanged.
        pGlobalImgFrame = frame;
    }

    static internal void SetWindowFrame(CMainFrame* frame) {
        pMainFrame = frame;
    }
    static internal CMainFrame* GetWindowFrame() {
        return pMainFrame;
    }

    static internal void SetClosingProgram([MarshalAs(UnmanagedType.U1)] bool set) {
        // CloseMainFrame sets this flag before teardown begins, and GetClosingProgram reads it.
        bClosingProgram = set;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    static internal bool GetClosingProgram() {
        return bClosingProgram;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static internal bool GetFileLoading() {
        // Only a getter exists here. bFileLoading is changed elsewhere.
        return bFileLoading;
    }
    static internal tagCUSTOMERTYPE GetCustomer(){
        // Always reports an unset customer type.
        return tagCUSTOMERTYPE.NotSet;
    }
    static internal void SetCurrentTab(tagTABTYPE tab) {
        tCurrentTab = tab;
    }
    static internal tagTABTYPE GetCurrentTab() {
        return tCurrentTab;
    }

    static internal void UserSetChanges([MarshalAs(UnmanagedType.U1)] bool set) {
        bUserSetChanges = set;
        // Each change resets the index to 4, whatever value is passed.
        iUserSetChangesIdx = 4;
    }

    static internal void SetInMeasurementsDialog([MarshalAs(UnmanagedType.U1)] bool set) {
        bInMeasurementsDialog = set;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    static internal bool GetInMeasurementsDialog() {
        return bInMeasurementsDialog;
    }
    static internal void SetInAutoScanDialog([MarshalAs(UnmanagedType.U1)] bool set) {
        bInAutoScanDialog = set;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    static internal bool GetInAutoScanDialog() {
        return bInAutoScanDialog;
    }
    static internal void SetInVBAutoScanDialog([MarshalAs(UnmanagedType.U1)] bool set) {
        bInVBAutoScanDialog = set;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    static internal bool GetInVBAutoScanDialog() {
        return bInVBAutoScanDialog;
    }
    static internal void SetUsingSpaceBarForWriting([MarshalAs(UnmanagedType.U1)] bool set) {
        bUsingSpaceBar = set;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    static internal bool GetUsingSpaceBarForWriting() {
        return bUsingSpaceBar;
    }
    static internal void SetEnableCalculations([MarshalAs(UnmanagedType.U1)] bool set) {
        bEnableCalculations = set;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    static internal bool GetEnableCalculations() {
        return bEnableCalculations;
    }
    static internal void SetPerformingCalculations([MarshalAs(UnmanagedType.U1)] bool set) {
        bPerformingCalculations = set;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    static internal bool GetPerformingCalculations() {
        return bPerformingCalculations;
    }
  static internal void SetParamsIndices(tagPARAMSINDICES values) {
    // The struct is stored by value, so later changes to the caller's copy do not reach
    // ParamsIndices.
    ParamsIndices = values;
  }

  static internal tagPARAMSINDICES GetParamsIndices() {
    // Returns a copy. Changing the returned struct does not update ParamsIndices.
    return ParamsIndices;
  }
  static internal void SetAdvChange([MarshalAs(UnmanagedType.U1)] bool set) {
    bSetAdvChange = set;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  static internal bool GetAdvChange() {
    return bSetAdvChange;
  }
  static internal void SetAutoChange([MarshalAs(UnmanagedType.U1)] bool set) {
    bSetAutoChange = set;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  static internal bool GetAutoChange() {
    return bSetAutoChange;
  }

  static internal void SetScreenOptimumScale(int scale) {
    // Stores the scale with no range check.
    iScreenOptimumScale = scale;
  }

  static internal int GetScreenOptimumScale() {
    return iScreenOptimumScale;
  }
    static internal void SetDialogWidth (int width) {
        // Updates the live width only. The default changes only when SaveDefaultDialogWidth runs.
        iDialogWidth = width;
    }
    static internal int GetDialogDefaultWidth () {
        return iDialogDefaultWidth;
    }
    static internal tagDISPLAYSIZE GetMainFrameSize() {
        // Returns a copy of the stored size struct.
        return dsMainFrameSize;
    }
    static internal void SetMainFrameSize(tagDISPLAYSIZE size) {
        // The struct is copied into dsMainFrameSize as given.
        dsMainFrameSize = size;
    }
    static internal void SetMainFrameAspectRatio(float ratio) {
        // Any float is accepted, including zero or negative values.
        fMainFrameAspectRatio = ratio;
    }

}
