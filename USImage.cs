/*
 * Acquires frames of vector-by-sample data, turns them into 8-bit images, keeps a ring buffer of
 * recent frames (the cine) and draws the images, depth scales and A-scan curves through GDI+
 * graphics. Raw frames arrive in ucRawImage, or in usRawRFData for RF modes, which CompressData
 * reduces to 8-bit. Each frame is then flattened into native byte buffers vector by vector and
 * handed to a DrawUSImage overload. StartImageScan and StopImageScan bracket live acquisition;
 * PlayCine runs a playback thread that walks the cine frames. m_iFrameCounter, ucRawImage and the
 * native buffers are shared by the acquisition, playback and drawing paths.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Diagnostics;
using Fenvario.Imaging;
using System.Collections.Generic;

partial class USImage : IDisposable {

    // Classes
    readonly ScanConverter scanConverter = new ScanConverter();
    readonly Scan2DClass scan2D = new Scan2DClass();
    readonly ImageProcessing imgProcessing = new ImageProcessing();
    
    public IntPtr m_hWnd;

    /// <summary>
    /// Every frame is MAX_VECTORS vectors of MAX_SAMPLES samples. The flattening loops place sample
    /// s of vector v at v * MAX_SAMPLES + s, so buffers of IMAGE_BUFFER_SIZE bytes must hold at
    /// least MAX_VECTORS * MAX_SAMPLES entries.
    /// </summary>
    public int MAX_VECTORS;
    public int MAX_SAMPLES;
    public int IMAGE_BUFFER_SIZE;
    public int SC_IMAGE_WIDTH;
    public int SC_IMAGE_HEIGHT;
    public int BMP_IMAGE_WIDTH;
    public int BMP_IMAGE_HEIGHT;

    private BufferedGraphicsContext bgcDisplayContext;
    private BufferedGraphics bgDisplayBuffer;
    private Graphics gImageGraphics;
    private Graphics gDisplayGraphics;
    private Graphics gStreamingGraphics;
    private USImageGraphics usImageGraphics;
    private Bitmap bmpImageOut;
    private PixelFormat pxlFormat;
    private RotateFlipType rotateFlipImage;
    /// <summary>
    /// Playback thread running PlayingCineLoop; PlayCine creates it on play and joins it, with a
    /// one-second limit, on stop.
    /// </summary>
    private Thread trdCineShow;
    private Thread trdTickStreamingCursor;
    private Stopwatch stopWatch;
    private Stopwatch streamingCursorWatch;
    private unsafe void* hMutex;
    private Graphics gOverlayGraphics;

    private Pen WhitePen;
    private Pen BlackPen;
    private Pen YellowPen;
    private Pen RedPen;
    private Pen GreenPen;
    private Pen BluePen;
    private Font scaleFont;
    private Brush fontYellowBrush;
    private Brush fontWhiteBrush;
    private Brush fontBlackBrush;

    private float fCorrectedMmPerPixel;
    private float fZoomScale;
    private float fImageScanRadius;
    private Rectangle ImageRect;
    private Rectangle ZoomRect;
    private Bitmap bmpUSImage;
    private Point[] ptRFImage;
    private Bitmap screenBmp;
    private Graphics gScreenGraphics;
    private IntPtr hdcOverlay;
    private IntPtr hOverlayBitmap;
    /// <summary>
    /// Native storage allocated in the constructor and released in CleanUSImage.
    /// </summary>
    private unsafe tagDISPLAYSIZE* dsViewSize;

    /// <summary>
    /// Current frame indexed [vector, sample]. GetImageFromBuffer returns a new array that replaces
    /// this reference, so code still holding the old array keeps the previous frame.
    /// </summary>
    private byte[,] ucRawImage;
    /// <summary>
    /// 16-bit RF samples, allocated by InitializeImageVariables only when an RF mode is set.
    /// </summary>
    private ushort[,] usRawRFData;
    private byte[,] ucDisplayImage;
    /// <summary>
    /// Frame list used by SaveCineFrame as a bounded queue: once Count reaches Capacity, the oldest
    /// entry is dropped before each add.
    /// </summary>
    private List<byte[,]> ImageList;

    /// <summary>
    /// Static, so one busy flag is shared by every instance and gates ImageRefresh for all of them.
    /// </summary>
    private static bool bIsBusy;
    private bool m_bUseOverlay;
    private bool m_bUseTGC;
    private bool m_bImgVerticalReference;
    private bool m_bImgHorizontalReference;
    private bool m_bFileImgVerticalReference;
    private bool m_bFileImgHorizontalReference;
    private bool m_bCineOn;
    private bool m_bImageScanOn;
    private bool m_bProbeConnected;
    private bool m_bFirstFrame;
    private bool m_bMovingCursor;
    private bool m_bVolumeDisplayed;
    private bool m_bDisplayAutoVolume;
    private bool m_bCineBufferRollover;
    private bool m_bScanFinished;
    private bool m_bGetDisplayAutoVolumeInfo;

    /// <summary>
    /// Flat native copy of the current frame, IMAGE_BUFFER_SIZE bytes, filled by PutImageToBuffer
    /// before drawing.
    /// </summary>
    private unsafe byte* byImageBuffer;
    private unsafe byte* byImageBufferOut;
    /// <summary>
    /// 256-entry byte lookup tables indexed by pixel intensity; both start as the identity mapping,
    /// so 37 maps to 37 until a table is loaded.
    /// </summary>
    private unsafe byte* PrecompLUT;
    private unsafe byte* CompLUT;
    /// <summary>
    /// Contiguous cine storage of iTotalCineFrames slots, each IMAGE_BUFFER_SIZE bytes; slot n
    /// starts at n * IMAGE_BUFFER_SIZE.
    /// </summary>
    private unsafe byte* ulCineBuffer;
    private unsafe byte* bmp3DByteArray;
    private byte byImageProbeID;
    private unsafe ushort* usRFDataVector;

    private int m_iBmpHSize;
    private int m_iBmpWSize;
    private int iXOffset;
    /// <summary>
    /// One signed offset per sample depth, added to every vector by ApplyTGC;
    /// InitializeImageVariables fills it with the ramp 0, 1, 2, and so on.
    /// </summary>
    private unsafe int* userTGC;
    /// <summary>
    /// Index of the newest saved cine slot during acquisition and of the shown slot during
    /// playback. A value of -1 means nothing has been saved yet, because saving pre-increments it.
    /// </summary>
    private int m_iFrameCounter;
    /// <summary>
    /// Frame held when a scan or playback stops; DrawCurrentFrame redraws it.
    /// </summary>
    private int m_iCurrentFrameIdx;
    /// <summary>
    /// Frames processed by StartImage since the last StartImageScan; PlayingCineLoop wraps playback
    /// at this count.
    /// </summary>
    private int m_iTotalScanCounter;
    private int iTotalCineFrames;
    private int iLastGrid;
    private int iLastDepth;
    private int iQualityPackets;
    /// <summary>
    /// Horizontal pixel offset shared by the A-scan curve points and the A-scan scale, so the two
    /// stay aligned.
    /// </summary>
    private int iAscanXOffset;
    private int iPeakVolumeIndex;
    private int lFrameIdx;

    private unsafe long* ulLastTime;
    private unsafe long* ulTimeMainLoopStart;
    private unsafe long* ulTimeFilter;
    private unsafe long* ulTimeTotalMainLoop;
    private unsafe long* ulTimeScanConverter;
    private unsafe long* ulPrecompTime;
    private unsafe long* ulBufferSavingTime;
    private unsafe long* ulTGCTime;
    private unsafe long* ulLUTCompTime;
    private unsafe long* ulImageFromBuffer;
    private unsafe long* ulTimeClone;
    private unsafe long* ulImageClearTime;
    private unsafe long* ulDrawImageTime;
    private unsafe long* ulOverlayTime;
    private unsafe long* ulRenderingTime;

    public unsafe USImage()
    {
       // Native storage for the display size, released once by CleanUSImage.
       dsViewSize = (tagDISPLAYSIZE*)Module1.@new(8u);
    }

    /// <summary>
    /// Event handler matching the scan object's event signature; it redraws with whatever frame
    /// data is current.
    /// </summary>
    void DoRefresh(Scan2DClass sender, EventArgs e)
    {
        DrawUSImage();
    }

    /// <summary>
    /// Each accepted refresh starts its own thread, so frames can be processed concurrently unless
    /// bIsBusy is set elsewhere while drawing.
    /// </summary>
    void ImageRefresh(Scan2DClass sender, EventArgs e)
    {
        // If the image is currently being displayed, do not continue.
        if (!bIsBusy)
        {

            // Start new thread for acquiring image frames.
            Thread imageThread = new Thread(StartImage);
            // Thread.Start() with no argument passes null to StartImage, which does not use its
            // parameter.
            imageThread.Start();


        }
    }
    /// <summary>
    /// Standard dispose pattern: releases resources once, and the finalizer call is suppressed
    /// because cleanup already ran.
    /// </summary>
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Only the disposing path frees anything; a call with false releases nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      if (disposing) {
        ReleaseResources();
      }
    }
    void ReleaseResources()
    {
      CleanUSImage();

    }

    public int GetImageBufferSize()
    {
        return IMAGE_BUFFER_SIZE;
    }

    public int GetSamplesPerVector()
    {
        return MAX_SAMPLES;
    }

    public void SetVectorsPerImage(int vectors)
    {
        MAX_VECTORS = vectors;
    }

    public int GetVectorsPerImage()
    {
        return MAX_VECTORS;
    }
    /// <summary>
    /// When overlay is on, overlay drawing goes to the same Graphics as the display buffer. A
    /// separate overlay Graphics is disposed first, but the display Graphics itself is never
    /// disposed here.
    /// </summary>
    public void UseOverlay(bool use)
    {
        m_bUseOverlay = use;

        // Cleanup to the overlay graphics, unless it is the display graphics itself.
        if (gOverlayGraphics != null && gOverlayGraphics != gDisplayGraphics)
            gOverlayGraphics.Dispose();

        // Override the display graphics instance with the overlay graphics.
        if (use)
            gOverlayGraphics = gDisplayGraphics;
        
    }

    public void SetOverlayBitmap(IntPtr bitmap)
    {
        hOverlayBitmap = bitmap;
    }

    /// <summary>
    /// Each call creates a new GDI bitmap handle from screenBmp, which the caller then owns.
    /// </summary>
    public IntPtr GetScreenBitmap()
    {
        return screenBmp.GetHbitmap();
    }

    /// <summary>
    /// Clears the window surface to transparent through a short-lived Graphics that is disposed
    /// right away.
    /// </summary>
    public void DrawBackground(IntPtr hwnd)
    {
        SolidBrush blueBrush = new SolidBrush(Color.Aqua);

        Graphics graphics = Graphics.FromHwnd(hwnd);
        graphics.Clear(Color.Transparent);
        graphics.Dispose();
        blueBrush.Dispose();

    }

    public bool GetProbe360()
    {
        return scan2D.Acq360;

    }

    public void SetImage360(bool set)
    {
        scan2D.Acq360 = set;
    }

    public void SetImageAScan(bool set)
    {
        scan2D.A_RFData = set;
    }

    public bool GetImageAScan()
    {
        return scan2D.A_RFData;
    }

    /// <summary>
    /// Fills the caller's struct with the bitmap dimensions and returns the same pointer, so the
    /// call can be chained.
    /// </summary>
    public unsafe tagDISPLAYSIZE* GetImageSize(tagDISPLAYSIZE* size)
    {
        size->cx = BMP_IMAGE_WIDTH;
        size->cy = BMP_IMAGE_HEIGHT;

        return size;
    }

    /// <summary>
    /// Resets per-scan state before the read thread starts, so the first frame the scan writes
    /// finds clean counters and flags.
    /// </summary>
    public void StartImageScan()
    {
        iQualityPackets = 0;
        m_bVolumeDisplayed = false;
        m_bCineBufferRollover = false;
        m_bGetDisplayAutoVolumeInfo = false;

        Module1.ResetAutoBladderVolumeVars();

        TickStreamingCursor(false);
            
        m_bImageScanOn = true;
        m_bScanFinished = false;
        // Saving pre-increments the counter, so -1 makes the first saved frame land in slot 0.
        m_iFrameCounter = -1;
        iPeakVolumeIndex = -2;
        m_iTotalScanCounter = 0;

        // Start the read scan thread.
        if (scan2D.A_RFData)
        {
            // A-scan and RF modes both read 16-bit samples into usRawRFData and differ only in the
            // probe start call; B-mode reads 8-bit samples into ucRawImage.
            scan2D.StartRFReadScan(ref usRawRFData);
            Module1.prbStartAModeScan();
        }
        else if (scan2D.RFData)
        {
            scan2D.StartRFReadScan(ref usRawRFData);
            Module1.prbStartRFModeScan();
        }
        else
        {
            // In B-mode the automatic volume display is switched on only for the bladder
            // calculation type.
            if (Module1.GetCalculationType() == tagCALCULATIONTYPE.BLADDER_CALCULATION)
                Module1.ShowAutoBladderVolume(true);

            scan2D.StartReadScan(ref ucRawImage);
            Module1.prbStartBModeScan();
        }
    }

    /// <summary>
    /// Ends acquisition. The probe is stopped before the read scan, and the cine is reordered
    /// oldest-first so later playback and frame stepping see chronological frames.
    /// </summary>
    public void StopImageScan()
    {
        m_bImageScanOn = false;

        // stop a single frame cine
        m_iCurrentFrameIdx = m_iFrameCounter;
        
        // The probe is stopped before the read thread so that no new data arrives after reading
        // stops.
        Module1.prbStopScan();
        scan2D.StopReadScan();

        // Buffer image and organize cine buffer if B-mode image is turned on.
        if (!scan2D.A_RFData)
        {
            // A-scan mode keeps no image frames, so previewing and reordering the cine happen only
            // for image modes.
            BufferImageForPreview();
            OrganizeCineBuffer();
        }

        m_bScanFinished = true;

        TickStreamingCursor(true);

        // The display flag is set only while the held frame is redrawn and the bladder results are
        // saved, then cleared again.
        if (Module1.GetCalculationType() == tagCALCULATIONTYPE.BLADDER_CALCULATION &&
            Module1.GetPerformingCalculations())
        {
            m_bGetDisplayAutoVolumeInfo = true;

            DrawCurrentFrame();
            RefreshDisplay();

            Module1.SaveBladderAutoCalculations();

            m_bGetDisplayAutoVolumeInfo = false;
        }
    }

    public void SetScanRunning(bool running)
    {
       m_bImageScanOn = running;
    }

    public bool GetScanRunning()
    {
        return m_bImageScanOn;
    }

    public bool GetDisplayAutoVolumeInfo()
    {
        return m_bGetDisplayAutoVolumeInfo;
    }

    public void SetDisplayAutoVolumeInfo(bool set)
    {
        m_bGetDisplayAutoVolumeInfo = set;
    }

    public unsafe void CopyBufferToImageFrame(byte* frame)
    {
        // Copy the provided data to our imagestore
        ucRawImage = GetImageFromBuffer(frame);
    }

    /// <summary>
    /// Replaces the current frame with a copy of the buffer and redraws it through the full
    /// pipeline, including RF compression when RF mode is on.
    /// </summary>
    public unsafe void DrawImageFromBuffer(byte* buffer)
    {
        ucRawImage = GetImageFromBuffer(buffer);

        DrawUSImage();
    }

    /// <summary>
    /// Per-frame pipeline run on a worker thread. A-scan data is flattened into usRFDataVector and
    /// drawn as a curve. Other modes draw an 8-bit image, first compressing RF samples into
    /// ucRawImage when RF mode is on. The argument is ignored.
    /// </summary>
    public unsafe void StartImage(object FrameRateMilliSeconds) 
    {
        if (scan2D.A_RFData)
        {
            PutAscanDataToBuffer(usRawRFData, usRFDataVector);
            DrawAScanImage(usRFDataVector);
        }
        else
        {
            // CompressData overwrites ucRawImage in place, so in RF mode any 8-bit data already
            // there is replaced.
            if (scan2D.RFData)
                CompressData(usRawRFData, ucRawImage);

            PutImageToBuffer(ucRawImage, byImageBuffer);
            DrawUSImage(byImageBuffer);
        }

        // The count is not synchronized, and it sets how far PlayingCineLoop plays before
        // wrapping.
        m_iTotalScanCounter++;
    }

    public int GetTotalScans()
    {
        return m_iTotalScanCounter;
    }

    /// <summary>
    /// Draws only while a probe is connected. The curve is drawn into the buffered display,
    /// overlays go on top, and Render copies the whole result to the window.
    /// </summary>
    public void DrawAScanImageGraphics()
    {
        if (m_bProbeConnected)
        {
            m_bUseOverlay = true;
            // Black: the buffer is drawn over the view, where a transparent clear keeps old curves.
            gDisplayGraphics.Clear(Color.Black);

            if (m_bImageScanOn)
            {
                // The first and last curve points take their neighbours' positions before the
                // curve is drawn; the array must hold at least two points.
                ptRFImage[0] = ptRFImage[1];
                ptRFImage[MAX_SAMPLES - 1] = ptRFImage[MAX_SAMPLES - 2];
                
                // Draw the A-Scan rf image data.
                gDisplayGraphics.DrawCurve(GreenPen, ptRFImage);

            }

             // Draw overlay on top of the A-Scan image.
             DisplayAscanOverlay();

            // Rendering after the overlay makes the curve and the overlay reach the window
            // together.
            bgDisplayBuffer.Render(gImageGraphics);

        }

    }





    /// <summary>
    /// Redraws from the stored raw data. Unlike StartImage, the A-scan branch does not rebuild
    /// usRFDataVector, so it draws the last vector already flattened.
    /// </summary>
    public unsafe void DrawUSImage()
    {
        if (scan2D.A_RFData)
        {
            // usRFDataVector is only refreshed by StartImage.
            DrawAScanImage(usRFDataVector);
        }
        else
        {
            if (scan2D.RFData)
                CompressData(usRawRFData, ucRawImage);

            byte b1 = ucRawImage[0, 0];
            byte b2 = ucRawImage[0, 100];
            PutImageToBuffer(ucRawImage, byImageBuffer);
            DrawUSImage(byImageBuffer);
        }

    }

    /// <summary>
    /// Maps MAX_SAMPLES signed RF samples to curve points across the bitmap. Each x is sample *
    /// width / MAX_SAMPLES plus iAscanXOffset. Each y is the distance of the scaled value from
    /// mid-height. Example with height 200, width 400 and 200 samples: sample 10 holding 16384
    /// scales to 50, giving y = 50 and x = 20 plus the offset.
    /// </summary>
    public unsafe void BuildAScanRFData(ushort* imagebuffer, Point[] buffer)
    {
        int sample;
        int scaledX;
        int scaledValue;
        int center;
        int width;
        int height;
        height = bmpUSImage.Size.Height;
        width = bmpUSImage.Size.Width;



        sample = 0;
        // Get rf image (short) from RF buffer
        if (0 < MAX_SAMPLES)
        {
            center = height / 2;
            scaledX = 0;
            do
            {
                // Each raw value is read as a signed short, so values above 32767 become negative.
                // For example, 49152 reads as -16384, scales to -50 at height 200 and ends at y =
                // 150.
                scaledValue = ((short)*(imagebuffer + sample) * height) / 65535;

                // The buffer must hold at least MAX_SAMPLES points.
                buffer[sample] = new Point((int)(((double)scaledX / MAX_SAMPLES) + iAscanXOffset), Math.Abs(scaledValue - center));


                sample++;
                scaledX += width;

            } while (sample < MAX_SAMPLES);
        }
    }

    public void TickStreamingCursor(bool tick)
    {
    }

    /// <summary>
    /// Renders the streaming image once per period until m_bMovingCursor goes false, busy-waiting
    /// on the stopwatch in between. The loop runs on its caller's thread and holds a core while it
    /// waits.
    /// </summary>
    public void ShowStreamingCursor(object MilliSeconds)
    {


        
        // Unboxing needs the argument to be a boxed short; a boxed int would throw
        // InvalidCastException here.
        short period = (short)MilliSeconds;


        if (m_bMovingCursor)
        {
            do
            {
                streamingCursorWatch.Reset();
                streamingCursorWatch.Start();

                // Busy-wait rather than sleep, so each render starts just after the period
                // elapses.
                while (streamingCursorWatch.ElapsedMilliseconds <= period)
                    ;

                RenderUltrasoundStreaming(bmpImageOut);
                streamingCursorWatch.Stop();

            } while (m_bMovingCursor == true);
        }

    }

    /// <summary>
    /// Targets a fixed 196-pixel square and scales the zoom by how many times that square fits in
    /// the image height. Example: an image height of 588 gives a ratio of 3, so zoom 1 becomes 3
    /// and zoom 4 would be 12, clamped to 10.
    /// </summary>
    public void TestZoomImage()
    {
        ZoomRect.X = 392 - ImageRect.X;
        ZoomRect.Y = 147 - ImageRect.Y;
        ZoomRect.Width = 196;
        ZoomRect.Height = 196;

        float zoomScale, heightRatio;

        // The ratio multiplies the current zoom, so repeated calls compound until the cap is
        // reached.
        heightRatio = (float)ImageRect.Height / ZoomRect.Height;
        zoomScale = (float)(fZoomScale * heightRatio);
        fZoomScale = zoomScale;

        // The cap comes from GetMaxZoomScale; the unclamped product is stored first and then
        // replaced.
        if (zoomScale > GetMaxZoomScale())
            fZoomScale = GetMaxZoomScale();

        Module1.SetZoomScale(fZoomScale);

    }

    public float GetZoomScale()
    {
        return fZoomScale;
    }

    public float GetMaxZoomScale()
    {
        return 10.0f;
    }

    /// <summary>
    /// The zoom rectangle covers the whole bitmap again and the scale returns to 1 before the
    /// redraw, so the redraw uses the reset values.
    /// </summary>
    public void ResetZoomImage()
    {
        ZoomRect.X = 0;
        ZoomRect.Y = 0;
        ZoomRect.Width = bmpUSImage.Size.Width;
        ZoomRect.Height = bmpUSImage.Size.Height;

        fZoomScale = 1.0f;

        Module1.SetZoomScale(1.0f);

        DrawUSImage();


    }

    /// <summary>
    /// After a finished scan this redraws ucRawImage directly. Otherwise it reads the frame held at
    /// stop from the cine into a zeroed temporary buffer and frees that buffer after drawing.
    /// GetCineFrame also replaces ucRawImage with that frame.
    /// </summary>
    public unsafe void DrawCurrentFrame()
    {
        if (m_bScanFinished)
        {
            PutImageToBuffer(ucRawImage, byImageBuffer);
            DrawUSImage(byImageBuffer);
        }
        else
        {
            int i;
            byte* buffer;

            // Read current frame from cine.
            buffer = (byte*)Module1.@new((uint)IMAGE_BUFFER_SIZE);

            for (i = 0; i < IMAGE_BUFFER_SIZE; i++)
                *(buffer + i) = 0;

            // GetCineFrame reads the slot named by m_iFrameCounter, so the counter is swapped to
            // the held index and restored afterwards, leaving acquisition and playback position
            // unchanged.
            int tempCount = m_iFrameCounter;

            m_iFrameCounter = m_iCurrentFrameIdx;
            
            // Get custom frame from the buffer.
            GetCineFrame(buffer);

            DrawUSImage(buffer);
            
            m_iFrameCounter = tempCount;

            Module1.delete(buffer);
        }



    }


    /// <summary>
    /// Sets both the playback position and the held index, so a later DrawCurrentFrame shows this
    /// frame. An out-of-range number is reset to 0 by GetCineFrame.
    /// </summary>
    public unsafe void DrawCineFrame(int framenumber)
    {
        // Read current frame from cine.
        m_iFrameCounter = framenumber;

        m_iCurrentFrameIdx = framenumber;

        byte* buffer = (byte*)Module1.@new((uint)IMAGE_BUFFER_SIZE);

        GetCineFrame(buffer);
        DrawUSImage(buffer);

        Module1.delete(buffer);

    }

    /// <summary>
    /// Images and cines loaded from file keep their own orientation flags, so changing a file
    /// image's orientation leaves the live-scan setting untouched.
    /// </summary>
    public void SetImageHorizontalOrientation(bool set)
    {
        if (Module1.GetImageFromFile() == true || Module1.GetCineFromFile() == true)
            m_bFileImgHorizontalReference = set;
        else
            m_bImgHorizontalReference = set;

    }

    public bool GetImageHorizontalOrientation()
    {
        if (Module1.GetImageFromFile() == true || Module1.GetCineFromFile() == true)
            return m_bFileImgHorizontalReference;
        else
            return m_bImgHorizontalReference;
    }

    public void SetImageVerticalOrientation(bool set)
    {
        if (Module1.GetImageFromFile() == true || Module1.GetCineFromFile() == true)
            m_bFileImgVerticalReference = set;
        else
            m_bImgVerticalReference = set;

    }

    public bool GetImageVerticalOrientation()
    {
        if (Module1.GetImageFromFile() == true || Module1.GetCineFromFile() == true)
            return m_bFileImgVerticalReference;
        else
            return m_bImgVerticalReference;
    }

    /// <summary>
    /// RotateFlipType angles run clockwise, so 90 maps to Rotate270 and 270 to Rotate90, which
    /// treats the requested degrees as counter-clockwise. Any value other than 90, 180 or 270 means
    /// no rotation.
    /// </summary>
    public void RotateImage(int deg)
    {
        switch (deg)
        {
            case 180:
                rotateFlipImage = RotateFlipType.Rotate180FlipNone;
                break;
            case 270:
                rotateFlipImage = RotateFlipType.Rotate90FlipNone;
                break;
            case 90:
                rotateFlipImage = RotateFlipType.Rotate270FlipNone;
                break;
            case 0:
            default:
                rotateFlipImage = RotateFlipType.RotateNoneFlipNone;
                break;
        }

    }

    /// <summary>
    /// Zeroes both the raw and display frames in place; both arrays must already be allocated to
    /// the current dimensions.
    /// </summary>
    public void ClearImage()
    {
        int vector;
        int sample;

        for (vector = 0; vector < MAX_VECTORS; vector++)
        {
            for (sample = 0; sample < MAX_SAMPLES; sample++)
            {
                ucRawImage[vector, sample] = 0;
                ucDisplayImage[vector, sample] = 0;
            }
        }
    }

    /// <summary>
    /// Copies the image rectangle edges into the caller's struct and returns the same pointer.
    /// </summary>
    public unsafe tagRECT* GetImageRectangle(tagRECT* pRect)
    {
        pRect->top = ImageRect.Top;
        pRect->left = ImageRect.Left;
        pRect->bottom = ImageRect.Bottom;
        pRect->right = ImageRect.Right;

        return pRect;
    }

    /// <summary>
    /// True only when all four points pass CheckBoundaries; evaluation stops at the first point
    /// that fails.
    /// </summary>
    public unsafe bool CheckZoomBoundaries(tagPOINT* pt1, tagPOINT* pt2, tagPOINT* pt3, tagPOINT* pt4)
    {
        if (CheckBoundaries(pt1) == true && 
            CheckBoundaries(pt2) == true && 
            CheckBoundaries(pt3) == true &&
            CheckBoundaries(pt4) == true)
        {
            return true;
        }
        else
            return false;
    }

    public unsafe byte* Get3DBitmapArray()
    {
        return bmp3DByteArray;
    }

    public void TurnOffTGC()
    {
        m_bUseTGC = false;
    }

    public void TurnOnTGC()
    {
        m_bUseTGC = true;
    }

    /// <summary>
    /// Copies exactly MAX_SAMPLES values, so the caller's array must hold at least that many and
    /// userTGC must already be allocated.
    /// </summary>
    public unsafe void SetTGC(int* tgc)
    {
        uint loop;

        for (loop = 0; loop < MAX_SAMPLES; loop++)
        {
            *(userTGC + loop) = *(tgc + loop);
        }

    }

    /// <summary>
    /// Copies 256 entries into PrecompLUT, so the source must hold at least 256 bytes; the table
    /// takes effect the next time it is applied.
    /// </summary>
    public unsafe void CreateImagePrecompLUT(byte* Lut)
    {

        int* lutCopy;
        uint loop;
        lutCopy = (int*)Module1.@new((uint)(256 * 4));
        for (loop = 0; loop < 256; loop++)
        {
            *(PrecompLUT + loop) = *(Lut + loop);
            *(lutCopy + loop) = *(PrecompLUT + loop);
        }

        Module1.delete(lutCopy);
    }

    public unsafe void CreateImageCompLUT(byte* Lut)
    {
        int* lutCopy;
        uint loop;

        lutCopy = (int*)Module1.@new((uint)(256 * 4));

        for (loop = 0; loop < 256; loop++)
        {
            *(CompLUT + loop) = *(Lut + loop);
            *(lutCopy + loop) = *(CompLUT + loop);
        }

        Module1.delete(lutCopy);
    }


    public void ApplyAveraging(bool avg)
    {
        scan2D.FrameAvg = avg;
    }

    public void SetImageScanRadius(float radius)
    {
        fImageScanRadius = radius;
    }

    public float GetMMPerPixelScale()
    {
        return fCorrectedMmPerPixel;
    }

    public int GetZeroOfYScale()
    {
        return scanConverter.ZeroOfYScale; 
    }

    /// <summary>
    /// Allocates and zeroes every per-frame buffer for the current dimensions and mode, and resets
    /// the TGC and both lookup tables. It must run after MAX_VECTORS, MAX_SAMPLES and
    /// IMAGE_BUFFER_SIZE are set and before any frame is processed.
    /// </summary>
    public unsafe void InitializeImageVariables()
    {
        int vector;
        int sample;
        int vectorsize;


        bool ascan = scan2D.A_RFData;
        bool rfdata = scan2D.RFData;
        // The frame buffers are sized for the mode (360 degrees or not), which clears the RF modes.
        scan2D.InitScan2D();
        scan2D.A_RFData = ascan;
        scan2D.RFData = rfdata;

        if (scan2D.A_RFData || scan2D.RFData)
        {
            uint rfByteCount;
            int elementCount = IMAGE_BUFFER_SIZE;
            // A negative size cannot be doubled into a valid count, so it requests uint.MaxValue
            // bytes instead.
            if (elementCount >= 0)
            {
                rfByteCount = (uint)(elementCount * 2);
            }
            else
            {
                rfByteCount = uint.MaxValue;
            }
            
            usRFDataVector = (ushort*)Module1.@new(rfByteCount);


            // IMAGE_BUFFER_SIZE counts 16-bit elements here, so the vector holds twice as many
            // bytes as the byte buffers.
            for (vector = 0; vector < IMAGE_BUFFER_SIZE; vector++)
            {
                *(usRFDataVector + vector) = 0;
            }

        }


        // Allocate buffers/arrays.
        byImageBuffer = (byte*)Module1.@new((uint)IMAGE_BUFFER_SIZE);

        for (vector = 0; vector < IMAGE_BUFFER_SIZE; vector++)
        {
            *(byImageBuffer + vector) = 0;
        }

        byImageBufferOut = (byte*)Module1.@new((uint)IMAGE_BUFFER_SIZE);

        for (vector = 0; vector < IMAGE_BUFFER_SIZE; vector++)
        {
            *(byImageBufferOut + vector) = 0;
        }

        uint tgcByteCount;
        vectorsize = MAX_SAMPLES;
        // The upper bound keeps the four-byte product within 32 bits; larger or negative sizes
        // request uint.MaxValue bytes.
        if (vectorsize >= 0 && vectorsize <= 0x3fffffff)
        {
            tgcByteCount = (uint)(vectorsize * 4);
        }
        else
        {
            tgcByteCount = uint.MaxValue;
        }
        userTGC = (int*)Module1.@new(tgcByteCount);

        // The default TGC adds the sample index itself. For example, sample 50 gains 50 and every
        // sample from 255 on saturates to 255 when ApplyTGC runs.
        for (sample = 0; sample < MAX_SAMPLES; sample++)
            *(userTGC + sample) = sample;

        // Precomp native 8-bit gray scale.
        PrecompLUT = (byte*)Module1.@new(256);
        for (sample = 0; sample < 256; sample++)
            *(PrecompLUT + sample) = (byte)sample;

        CompLUT = (byte*)Module1.@new(256);
        for (sample = 0; sample < 256; sample++)
            *(CompLUT + sample) = (byte)sample;

        //Get new image sizes
        if (scan2D.A_RFData || scan2D.RFData)
        {
            //Allocate memory for the rf data vector
            ptRFImage = new Point[MAX_SAMPLES];
            // RF arrays are created for both A-scan and RF image modes, since both read 16-bit
            // samples.
            usRawRFData = new ushort[MAX_VECTORS, MAX_SAMPLES];

            for (vector = 0; vector < MAX_VECTORS; vector++)
            {
                for (sample = 0; sample < MAX_SAMPLES; sample++)
                {
                    usRawRFData[vector, sample] = 0;
                }
            }

                
        }

        // A-scan mode draws only the curve, so the 8-bit frame arrays are skipped.
        if (scan2D.A_RFData == false)
        {
            ucRawImage = new byte[MAX_VECTORS, MAX_SAMPLES];
            ucDisplayImage = new byte[MAX_VECTORS, MAX_SAMPLES];
            for (vector = 0; vector < MAX_VECTORS; vector++)
            {
                for (sample = 0; sample < MAX_SAMPLES; sample++)
                {
                    ucRawImage[vector, sample] = 0;
                    ucDisplayImage[vector, sample] = 0;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the TGC, the lookup tables and the 8-bit frame arrays for new dimensions, freeing
    /// the old native tables first. The flat image buffers, the RF data and the cine are left as
    /// they are.
    /// </summary>
    public unsafe void InitializeImageVariables1()
    {
        int* tgc;
        int sample;
        int vectorsize;


        // Allocate buffers/arrays.
        tgc = userTGC;
        // Freeing before reallocating lets this run repeatedly without leaking the earlier table.
        if (tgc != null)
            Module1.delete(tgc);

        uint byteCount;
        vectorsize = MAX_SAMPLES;
        if (vectorsize >= 0 && vectorsize <= 0x3fffffff)
        {
            byteCount = (uint)(vectorsize * 4);
        }
        else
        {
            byteCount = uint.MaxValue;
        }
        userTGC = (int*)Module1.@new(byteCount);

        for (sample = 0; sample < MAX_SAMPLES; sample++)
            *(userTGC + sample) = sample;

        // Precomp native 8-bit gray scale.
        if (PrecompLUT != null)
            Module1.delete(PrecompLUT);
        PrecompLUT = (byte*)Module1.@new(256);
        for (sample = 0; sample < 256; sample++)
            *(PrecompLUT + sample) = (byte)sample;

        if (CompLUT != null)
            Module1.delete(CompLUT);
        CompLUT = (byte*)Module1.@new(256);
        for (sample = 0; sample < 256; sample++)
            *(CompLUT + sample) = (byte)sample;

        // New arrays start zeroed, so the previous frame content is discarded.
        ucRawImage = new byte[MAX_VECTORS, MAX_SAMPLES];
        ucDisplayImage = new byte[MAX_VECTORS, MAX_SAMPLES];
    }

    /// <summary>
    /// Frees the native buffers, the cine and the drawing objects. Apart from dsViewSize the
    /// pointers keep their values afterwards, so this is meant to run once, at the end of the
    /// object's use.
    /// </summary>
    public unsafe void CleanUSImage()
    {
        // Frees this instance's display size once.
        Module1.delete(dsViewSize);
        dsViewSize = null;


        if (usRFDataVector != null)
            Module1.delete((void*)usRFDataVector);

        if (byImageBuffer != null)
            Module1.delete(byImageBuffer);

        if (byImageBufferOut != null)
            Module1.delete(byImageBufferOut);

        if (userTGC != null)
            Module1.delete(userTGC);
        if (PrecompLUT != null)
            Module1.delete(PrecompLUT);
        if (CompLUT != null)
            Module1.delete(CompLUT);

        ucRawImage = null;
        ucDisplayImage = null;

        // Dispose Bitmap
        if (bmpImageOut != null)
            bmpImageOut.Dispose();

        // Clean up cine buffer.
        if (ulCineBuffer != null)
            Module1.free(ulCineBuffer);

        ImageList.Clear();

        // Dispose stop watches.
        IDisposable watch = stopWatch as IDisposable;
        if (watch != null)
            watch.Dispose();

        // Dispose pens.
        if (WhitePen != null)
            WhitePen.Dispose();

        if (BlackPen != null)
            BlackPen.Dispose();

        if (YellowPen != null)
            YellowPen.Dispose();

        if (RedPen !=  null)
            RedPen.Dispose();

        if (GreenPen != null)
            GreenPen.Dispose();

        if (BluePen != null)
            BluePen.Dispose();

        // Dispose alternate overlay graphics.
        if (gOverlayGraphics != null)
            gOverlayGraphics.Dispose();


        // Dispose graphics.
        gDisplayGraphics.Dispose();
        gImageGraphics.Dispose();


    
    }
    /// <summary>
    /// If a cine buffer exists it is replaced by a zeroed one sized from GetCineFrames, and then
    /// every byte up to iTotalCineFrames * IMAGE_BUFFER_SIZE is zeroed.
    /// </summary>
    public unsafe void ClearCineBuffer()
    {
        uint loop;

        // Clear cine buffer data if it previously contains data.
        if (ulCineBuffer != null)
        {
            Module1.free(ulCineBuffer);

            // Allocate new cine buffer memory.
            int frames = GetCineFrames();
            ulCineBuffer = (byte*)Module1.calloc((uint)frames, (uint)IMAGE_BUFFER_SIZE);
        }

        // The byte count comes from iTotalCineFrames, so the buffer must already hold that many
        // frames.
        for (loop = 0; loop < iTotalCineFrames * IMAGE_BUFFER_SIZE; loop++)
            *(ulCineBuffer + loop) = 0;
    }
    public unsafe byte* GetCineBufferPtr()
    {
        return ulCineBuffer;
    }

    /// <summary>
    /// An out-of-range counter is reset to 0, which also moves the playback position to the first
    /// slot.
    /// </summary>
    public unsafe byte* GetCurrentCineFramePtr()
    {
        if (m_iFrameCounter >= iTotalCineFrames || m_iFrameCounter < 0)
            m_iFrameCounter = 0;

        return ulCineBuffer + (IMAGE_BUFFER_SIZE * m_iFrameCounter);
    }

    /// <summary>
    /// Unlike GetCurrentCineFramePtr, this leaves the counter alone and returns slot 0 for an
    /// out-of-range frame.
    /// </summary>
    public unsafe byte* GetCineFramePtr(int frame)
    {
        if (frame < iTotalCineFrames && frame >= 0)
            return ulCineBuffer + (IMAGE_BUFFER_SIZE * frame);
        else
            return ulCineBuffer;
    }

    /// <summary>
    /// Stores the number without a range check; readers such as GetCineFrame later reset
    /// out-of-range values to 0. A still redraw happens only when a cine is loaded from file or
    /// already buffered.
    /// </summary>
    public void SetCineFrameNumber(int framenumber)
    {
        m_iFrameCounter = framenumber;

        if (Module1.GetCineFromFile() == true || Module1.GetCineBufferLoaded() == true)
        {
            Module1.DisplayStillImage();
        }

    }

    public int GetCineFrameNumber()
    {
        return m_iFrameCounter;

    }

    /// <summary>
    /// Starting play resets the volume and scan state much as StartImageScan does and launches
    /// PlayingCineLoop. Stopping records the held frame, waits up to one second for the thread,
    /// then redraws and saves results depending on calculation type and configuration.
    /// </summary>
    public void PlayCine(bool play)
    {
        // Turn on/off cine thread
        m_bCineOn = play;

        if (play == true)
        {
            // Starting playback under these configurations clears earlier measurements and
            // entities, so a replayed cine begins with no stale results.
            if ((Module1.GetCustomer() == tagCUSTOMERTYPE.PALISADES && 
                 Module1.GetPackageType() == tagPACKAGETYPE.PROFESSIONAL_ || 
                 Module1.GetPackageType() == tagPACKAGETYPE.LITE || 
                 Module1.GetPackageType() == tagPACKAGETYPE.PRO))
            {
                Module1.SetStartExam(true);
                Module1.ClearCalculationsMeasurements();
                if (Module1.RemoveAllEntities() > 0)
                    Module1.RedrawDisplay();
            }

            // After a finished scan the counter goes back to -1; PlayingCineLoop reads it through
            // GetCineFrame, which maps -1 to slot 0.
            if (m_bScanFinished)
            {
                m_bScanFinished = false;
                m_iFrameCounter = -1;
            }
            iPeakVolumeIndex = -2;
            m_bCineBufferRollover = false;

            Module1.ResetAutoBladderVolumeVars();

            iQualityPackets = 0;
            m_bVolumeDisplayed = false;

            TickStreamingCursor(false);

            if (Module1.GetCalculationType() == tagCALCULATIONTYPE.BLADDER_CALCULATION)
            {
                m_bGetDisplayAutoVolumeInfo = true;
                Module1.ShowAutoBladderVolume(true);
            }

            // Start Cine playback thread.
            trdCineShow = new Thread(PlayingCineLoop);

            Module1.prbGetProbeFrameRate(Module1.prbGetDepth());

            // Set cine playback frame rate to match prior to scanning.
            short milliseconds = (short)(1000 / Module1.prbGetProbeFrameRate(Module1.prbGetDepth()));

            // The playback period is 1000 divided by the probe frame rate at the current depth.
            // For example, 20 frames per second gives 50 ms, passed as a boxed short as
            // PlayingCineLoop requires.
            trdCineShow.Start(milliseconds);

            // Set thread type to background.
            trdCineShow.IsBackground = true;

            // Keep starting cine thread until active state.
            while (trdCineShow.IsAlive == false) ;

        }
        else
        {
            // stop a single frame cine
            m_iCurrentFrameIdx = m_iFrameCounter;
            
            // Stop Cine thread
            if (trdCineShow != null)
            {

                // The loop ends only after it reads m_bCineOn as false, which is why the flag is
                // cleared before joining; the join gives up after 1000 ms.
                trdCineShow.Join(1000);
                trdCineShow = null;
            }


            if (Module1.GetCalculationType() == tagCALCULATIONTYPE.BLADDER_CALCULATION)
            {
                DrawCurrentFrame();
                RefreshDisplay();

                m_bGetDisplayAutoVolumeInfo = false;
            }


            // Save the calculations for a live acquired cine.
            if (Module1.GetCustomer() == tagCUSTOMERTYPE.PALISADES)
            {
                if (Module1.GetImageFromFile() == false &&
                    Module1.GetCineFromFile() == false &&
                    Module1.GetCineBufferLoaded() == true)
                {
                    Module1.SaveBladderAutoCalculations();
                }
            }

            if (Module1.GetPackageType() == tagPACKAGETYPE.LITE ||
                Module1.GetPackageType() == tagPACKAGETYPE.PRO)
                Module1.SetStartExam(false);

        }
    }

    public int GetCineFrames()
    {
        return iTotalCineFrames;
    }

    /// <summary>
    /// Moves by step and wraps once. For example, with 10 frames, stepping +1 from 9 gives 0 and
    /// stepping -1 from 0 gives 9; a larger overshoot goes to the first or last slot.
    /// </summary>
    public unsafe void StepCineBuffer(int step)
    {
        byte* buffer;

        // Increment/decrement cine frame.
        m_iFrameCounter = step + m_iFrameCounter;

        // Only the direction of the step decides which end the counter wraps to.
        if (step > 0)
        {
            if (m_iFrameCounter >= iTotalCineFrames)
                m_iFrameCounter = 0;
        }
        else
        {
            if (m_iFrameCounter < 0)
                m_iFrameCounter = iTotalCineFrames - 1;
        }

        // Read next frame from cine.
        buffer = (byte*)Module1.@new((uint)IMAGE_BUFFER_SIZE);
        GetCineFrame(buffer);
        DrawUSImage(buffer);

        Module1.delete(buffer);
    }

    /// <summary>
    /// Copies the buffered display to the window without redrawing its contents.
    /// </summary>
    public void RefreshDisplay()
    {
        bgDisplayBuffer.Render(gImageGraphics);
    }

    /// <summary>
    /// Streams only while image streaming is enabled, using the last composed output bitmap.
    /// </summary>
    public void PushToStreaming()
    {
        if (Module1.GetImageStreaming())
            RenderUltrasoundStreaming(bmpImageOut);

    }

    public void SetImageProbeID(byte probeID)
    {
        byImageProbeID = probeID;
    }

    public int GetPeakVolumeIndex()
    {
        return iPeakVolumeIndex;
    }


    //
    // Private Methods
    //
    private unsafe tagDISPLAYSIZE* AdjustImageSize(tagDISPLAYSIZE* size, int imgHeight)
    {
        // Height and width are both forced even. Example: height 481 becomes 480, and an aspect
        // ratio of 1.33 gives 638.4 + 0.5, truncated to 638.
        imgHeight -= (imgHeight % 2);
        int width = (int)(Module1.GetProbeImageAspectRatio() * (float)imgHeight + 0.5);
        width -= (width % 2);

        size->cy = imgHeight;
        size->cx = width;

        return size;
    }

    /// <summary>
    /// Bytes per pixel come from the pixel format's bit size rounded up to whole bytes.
    /// </summary>
    private int GetImageStride(int width)
    {
        int bytesperpixel;

        bytesperpixel = (Image.GetPixelFormatSize(pxlFormat) + 7) / 8;

        // For one byte per pixel this rounds the width up to a multiple of 4: 100 stays 100 and
        // 101 becomes 104.
        return (((((width + 4 - 1) * (bytesperpixel))) / (bytesperpixel * 4)) * 4);
    }


    // ========================================================
    // Apply TGC to sample by sample intensity values.
    // This routine uses the userTGC variable which can be set
    // based on system TGC or by TGC slider settings.
    // ========================================================
    private unsafe byte[,] ApplyTGC(byte[,] inputdata)
    {
        short temp;
        int vector;
        int sample;


        for (vector = 0; vector < MAX_VECTORS; vector++)
        {
            for (sample = 0; sample < MAX_SAMPLES; sample++)
            {
                // Extend range of samples for more headroom.
                temp = (short)inputdata[vector, sample];

                // The int sum is cast to short before clamping; offsets within short range then
                // clamp to 0 to 255. Example: 100 at sample 50 with the default ramp gives 150.
                temp = (short)(*(userTGC + sample) + temp);

                // Clamping keeps negative offsets from wrapping and large ones from exceeding the
                // byte range.
                if (temp < 0)
                    temp = 0;
                else if (temp > 255)
                    temp = 255;

                // The input array is changed in place and also returned.
                inputdata[vector, sample] = (byte)temp;
            }
        }

        return inputdata;
    }


    // ========================================================
    // Apply Post LUT to convert 8-bit intensity values.
    // This routine uses the PostLUT paramter to map 8-bit 
    // values to a different space.
    // ========================================================
    private unsafe byte[,] ApplyLUT(byte[,] rawdata)
    {
        int vector;
        int sample;
        // Create temp buffer to hold post LUT image.
        byte[,] lut = new byte[MAX_VECTORS, MAX_SAMPLES];

        for (vector = 0; vector < MAX_VECTORS; vector++)
        {
            for (sample = 0; sample < MAX_SAMPLES; sample++)
            {
                // Each pixel indexes PrecompLUT into a new array, leaving the input untouched;
                // with the default identity table the copy is unchanged.
                lut[vector, sample] = *(rawdata[vector, sample] + PrecompLUT);
            }
        }

        return lut;
    }


    /// <summary>
    /// In-place table mapping over the flat buffer; the buffer must hold MAX_VECTORS * MAX_SAMPLES
    /// bytes.
    /// </summary>
    private unsafe void ApplyPrecompLUTToBuffer(byte* buffer)
    {
        int vector;
        int sample;

        for (vector = 0; vector < MAX_VECTORS; vector++)
        {
            for (sample = 0; sample < MAX_SAMPLES; sample++)
            {
                *(buffer + ((MAX_SAMPLES * vector) + sample)) = *(PrecompLUT + *(buffer + ((MAX_SAMPLES * vector) + sample)));
            }
        }

    }

    /// <summary>
    /// Same in-place mapping as ApplyPrecompLUTToBuffer, but through CompLUT.
    /// </summary>
    private unsafe void ApplyCompLUTToBuffer(byte* buffer)
    {
        int vector;
        int sample;

        for (vector = 0; vector < MAX_VECTORS; vector++)
        {
            for (sample = 0; sample < MAX_SAMPLES; sample++)
            {
                *(buffer + ((MAX_SAMPLES * vector) + sample)) = *(CompLUT + *(buffer + ((MAX_SAMPLES * vector) + sample)));
            }
        }

    }



    /// <summary>
    /// Round-trips the frame through a temporary native buffer so the native processing routine can
    /// work on it. It returns a new array and frees the buffer.
    /// </summary>
    private unsafe byte[,] DisplayAcuEnhancedImage(byte[,] data)
    {
        byte* pByImage;

        pByImage = (byte*)Module1.@new((uint)IMAGE_BUFFER_SIZE);

        PutImageToBuffer(data, pByImage);

        Module1.AcuImagesImageProcessing(pByImage);

        byte[,] temp = GetImageFromBuffer(pByImage);

        Module1.delete(pByImage);

        return temp;

    }

    /// <summary>
    /// Runs in place only when filtering is enabled. The filter type for the current probe selects
    /// one of three native routines, and any other type leaves the data unchanged.
    /// </summary>
    private unsafe void ProcessEnhancedImageBuffer(byte* data)
    {
        if (Module1.GetImageFilterEnabled() == true)
        {

            switch (Module1.GetImageFilterType(Module1.GetProbeIndex()))
            {

                case tagIMAGEFILTERTYPE.ACUIMAGES_DEFAULT_FILTER:
                    Module1.AcuImagesImageProcessing(data);
                    break;

                case tagIMAGEFILTERTYPE.SAPHENIA_DEFAULT_FILTER:
                    Module1.SapheneiaProcessImage(MAX_SAMPLES, MAX_VECTORS, data, data);
                    break;

                case tagIMAGEFILTERTYPE.CUSTOM_FILTER:
                    Module1.ProcessMedianFilter(MAX_SAMPLES, MAX_VECTORS, data);
                    break;
            }

        }

    }


    // ================================================
    // Organize cine buffer to reflect current image, 
    // up to cine buffer size.
    // ================================================
    private unsafe void OrganizeCineBuffer()
    {
        int byteCount, frame;
        int img, columnloc;
        byte* imgbuffer;

        // Rebuilds the cine buffer after a wrap so the oldest frame sits at index 0. The counter
        // is the index of the newest frame; frames 0..counter are copied aside, the rest shifted
        // down to the front, then the copied frames appended at the end. Example: 10 frames with
        // counter 2 gives old frames 3..9 at 0..6 and old frames 0..2 at 7..9.
        byteCount = IMAGE_BUFFER_SIZE * (m_iFrameCounter + 1);


        // The scratch buffer holds the frames up to and including the newest one.
        imgbuffer = (byte*)Module1.@new((uint)byteCount);

        frame = m_iFrameCounter + 1;

        // Reordering is needed only after a wrap. If the newest frame is already the last slot,
        // the order is already oldest-first.
        if (frame != iTotalCineFrames && m_bCineBufferRollover == true)
        {
            for (img = 0; img < frame; img++)
            {
                for (columnloc = 0; columnloc < IMAGE_BUFFER_SIZE; columnloc++)
                {
                    *(imgbuffer + (IMAGE_BUFFER_SIZE * img + columnloc)) = *(ulCineBuffer + (IMAGE_BUFFER_SIZE * img + columnloc));
                }
            }

            // The forward copy shifts frames toward lower addresses, so each source slot is read
            // before it is overwritten.
            for (img = 0; img < iTotalCineFrames - frame; img++)
            {
                for (columnloc = 0; columnloc < IMAGE_BUFFER_SIZE; columnloc++)
                {
                  *(ulCineBuffer + (IMAGE_BUFFER_SIZE * img + columnloc)) = *(ulCineBuffer + ((frame + img) * IMAGE_BUFFER_SIZE + columnloc));
                }
            }

            for (img = 0; img < frame; img++)
            {
                for (columnloc = 0; columnloc < IMAGE_BUFFER_SIZE; columnloc++)
                {
                    // The target index is img - frame + iTotalCineFrames, which places the saved
                    // frames after the shifted block. With 10 frames and counter 2, img 0 lands
                    // at 7.
                    byte* pframe =
                        ulCineBuffer +
                        (((img - frame + iTotalCineFrames) * IMAGE_BUFFER_SIZE) + columnloc);

                    *pframe = *(imgbuffer + ((IMAGE_BUFFER_SIZE * img) + columnloc));
                }
            }
        }

        Module1.delete(imgbuffer);

    }


    /// <summary>
    /// Saves a frame into the cine ring. Wrapping to slot 0 sets the rollover flag that
    /// OrganizeCineBuffer needs to restore chronological order.
    /// </summary>
    private unsafe void SaveCineFrameToBuffer(byte* frame)
    {
        int loop;

        // Increment cine counter.  If beyond our settings then
        // reset and set rollover flag.
        if (++m_iFrameCounter >= iTotalCineFrames)
        {
            m_iFrameCounter = 0;
            m_bCineBufferRollover = true;
        }

        // The frame must hold IMAGE_BUFFER_SIZE bytes; it is copied into the slot chosen by the
        // updated counter.
        for (loop = 0; loop < IMAGE_BUFFER_SIZE; loop++)
        {
            *(ulCineBuffer + ((uint)(m_iFrameCounter * IMAGE_BUFFER_SIZE) + loop)) = *(frame + loop);
        }


    }

    /// <summary>
    /// Advances the same frame counter as SaveCineFrameToBuffer but stores into the frame list. A
    /// wrap here does not set the rollover flag.
    /// </summary>
    private void SaveCineFrame(byte[,] frame)
    {
        // Increment cine counter.  If beyond our settings then
        // reset and set rollover flag.
        if (++m_iFrameCounter >= iTotalCineFrames)
        {
            m_iFrameCounter = 0;
        }


        // Capacity acts as the frame limit, so the list keeps only the most recent frames.
        if (ImageList.Count == ImageList.Capacity)
            ImageList.RemoveAt(0);

        ImageList.Add(frame);

    }
    // ===========================================================
    // Play cine while cine button is on
    // ===========================================================
    private unsafe void PlayingCineLoop(object FrameRateMilliSeconds)
    {
        // Unboxing needs a boxed short, which PlayCine supplies.
        short milliseconds = (short)FrameRateMilliSeconds;

        byte* buffer;

        buffer = (byte*)Module1.@new((uint)IMAGE_BUFFER_SIZE);

        // Loop through cine frames while cine loop is active.
        if (m_bCineOn == true)
        {
            do
            {
                stopWatch.Reset();
                stopWatch.Start();

                // DrawCineFrame also sets the held index, so stopping keeps the last frame shown.
                DrawCineFrame(m_iFrameCounter);

                // Wait out the remainder of the frame period.
                while (stopWatch.ElapsedMilliseconds <= milliseconds)
                    ;

                stopWatch.Stop();

                // Playback wraps at the number of frames scanned in this session rather than the
                // cine size. When the cine comes from file the counter keeps rising, and
                // GetCineFrame resets it to 0 once it passes the cine size.
                if (++m_iFrameCounter >= m_iTotalScanCounter)
                {
                    if (Module1.GetCineFromFile() == false)
                        m_iFrameCounter = 0;
                }

            } while (m_bCineOn == true);
        }

        Module1.delete(buffer);
    }

    /// <summary>
    /// Copies the slot at the counter into the caller's buffer, which must hold IMAGE_BUFFER_SIZE
    /// bytes. It also replaces ucRawImage with that frame, so later redraws show it.
    /// </summary>
    private unsafe void GetCineFrame(byte* frame)
    {
        int loop;

        if (m_iFrameCounter >= iTotalCineFrames || m_iFrameCounter < 0)
            m_iFrameCounter = 0;

        for (loop = 0; loop < IMAGE_BUFFER_SIZE; loop++)
            *(frame + loop) = *(ulCineBuffer + ((uint)(m_iFrameCounter * IMAGE_BUFFER_SIZE) + loop));

        // ucRawImage becomes the frame just read.
        ucRawImage = GetImageFromBuffer(frame);
    }

    /// <summary>
    /// Builds a new array from the slot at the counter, resetting only counters at or above the
    /// cine size.
    /// </summary>
    private unsafe byte[,] GetCineFrameFromBuffer()
    {
        uint vector;
        uint sample;

        byte[,] image = new byte[MAX_VECTORS, MAX_SAMPLES];

        if (m_iFrameCounter >= iTotalCineFrames)
            m_iFrameCounter = 0;

        // Example: frame 3 with a 131072-byte buffer starts at byte 393216.
        uint frameOffset = (uint)(IMAGE_BUFFER_SIZE * m_iFrameCounter);

        for (vector = 0; vector < MAX_VECTORS; vector++)
        {
            for (sample = 0; sample < MAX_SAMPLES; sample++)
            {
                // Vector-major layout: with 512 samples, vector 2 sample 3 reads byte 1027 of the
                // slot.
                image[vector, sample] = *(ulCineBuffer + (MAX_SAMPLES * (int)vector + (int)sample + (int)frameOffset));
            }
        }

        return image;
    }

    /// <summary>
    /// Resets an overrun counter and returns null, so callers must check for null.
    /// </summary>
    private byte[,] GetCineFrameFailed()
    {
        if (m_iFrameCounter >= iTotalCineFrames)
            m_iFrameCounter = 0;

        return null;
    }

    /// <summary>
    /// Copies the bitmap's pixels row by row into bmp3DByteArray, treating each pixel as one byte
    /// and dropping the padding at the end of each row.
    /// </summary>
    private unsafe void Set3DBitmapArray(Rectangle rect, Bitmap bmpimage)
    {
        int from;
        int offset;
        int x;
        int y;

        BitmapData data = bmpimage.LockBits(rect, ImageLockMode.ReadOnly, bmpimage.PixelFormat);
        IntPtr scan0 = data.Scan0;
        int byteCount = Math.Abs(data.Stride) * bmpimage.Height;
        byte[] pixels = new byte[byteCount];
        System.Runtime.InteropServices.Marshal.Copy(scan0, pixels, 0, byteCount);
        int stride = Math.Abs(data.Stride);
        // Bytes per row minus the width: a 402-pixel row with a 404-byte stride leaves 2 padding
        // bytes to skip.
        int rowPadding = byteCount / (bmpimage.Height) - bmpimage.Width;
        offset = 0;
        from = 0;

        // Rows and columns come from BMP_IMAGE_HEIGHT and BMP_IMAGE_WIDTH, so the bitmap must be
        // at least that large.
        for (y = 0; y < BMP_IMAGE_HEIGHT; y++)
        {
            for (x = 0; x < BMP_IMAGE_WIDTH; x++)
            {
                *(bmp3DByteArray + offset) = pixels[from];
                offset++;
                from++;
            }

            from += rowPadding;
        }

        bmpimage.UnlockBits(data);
    }

    private void CompressData(ushort[,] RFimage, byte[,] image)
    {
        int vect, sample;
        int scaledamp;

        for (vect = 0; vect < MAX_VECTORS; vect++)
        {
            for (sample = 0; sample < MAX_SAMPLES; sample++)
            {
                // RF samples are centred on 32767. The code takes the magnitude about that centre,
                // divides it by 128, and inverts it. Example: 40000 gives 7233, then 56, stored as
                // 200. Samples within 127 of the centre give 256, kept at 255.
                scaledamp = RFimage[vect, sample] - 32767;
                if (scaledamp < 0)
                    scaledamp = -scaledamp;

                scaledamp >>= 7;


                image[vect, sample] = (byte)Math.Min(255, 256 - scaledamp);
            }
        }
    }

    /// <summary>
    /// Flattens the 16-bit samples vector by vector; the offset counts ushort elements, so the
    /// buffer must hold MAX_VECTORS * MAX_SAMPLES of them.
    /// </summary>
    private unsafe void PutAscanDataToBuffer(ushort[,] image, ushort* buffer)
    {
        int vect, sample;

        for (vect = 0; vect < MAX_VECTORS; vect++)
        {
            for (sample = 0; sample < MAX_SAMPLES; sample++)
            {
                *(ushort*)(buffer + (MAX_SAMPLES * vect + sample)) = image[vect, sample];
            }
        }

    }

    /// <summary>
    /// Flattens the frame vector by vector into the byte buffer; GetImageFromBuffer is its exact
    /// inverse.
    /// </summary>
    private unsafe void PutImageToBuffer(byte[,] image, byte* buffer)
    {
        int vector;
        int sample;

        for (vector = 0; vector < MAX_VECTORS; vector++)
        {
            for (sample = 0; sample < MAX_SAMPLES; sample++)
            {
                *(buffer + ((MAX_SAMPLES * vector) + sample)) = image[vector, sample];
            }
        }
    }

    /// <summary>
    /// Returns a new array, so the buffer can be freed or reused right after the call.
    /// </summary>
    private unsafe byte[,] GetImageFromBuffer(byte* buffer)
    {
        int vector;
        int sample;
        byte[,] image = new byte[MAX_VECTORS, MAX_SAMPLES];

        for (vector = 0; vector < MAX_VECTORS; vector++)
        {
            for (sample = 0; sample < MAX_SAMPLES; sample++)
            {
                image[vector, sample] = *(buffer + ((MAX_SAMPLES * vector) + sample));
            }
        }

        return image;
    }

    /// <summary>
    /// Linear search of the installed encoders by format GUID; returns null when none matches.
    /// </summary>
    private ImageCodecInfo GetEncoderInfo(ImageFormat format)
    {
        int j;
        ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
        for (j = 0; j < encoders.Length; ++j)
        {
            if (encoders[j].FormatID == format.Guid)
            {
                return encoders[j];
            }
        }
        return null;

    }

    /// <summary>
    /// Draws an 8-pixel yellow line between two fixed points straight onto the window.
    /// </summary>
    private unsafe void DrawThickLine(IntPtr hwnd)
    {
        Pen yellowPen;

        Graphics dispGraph = Graphics.FromHwnd(hwnd);
        yellowPen = new Pen(Brushes.Yellow);
        yellowPen.Width = 8;
        Point p1 = new Point(20, 200);
        Point p2 = new Point(500, 200);

        dispGraph.DrawLine(yellowPen, p1, p2);
        yellowPen.Dispose();

    }

    /// <summary>
    /// Ratio of the target width to the bitmap width: a 320-pixel bitmap with a 640-pixel target
    /// gives 2.
    /// </summary>
    private float GetBitmapScale(Bitmap bmp)
    {
        double scale;

        scale = (double)BMP_IMAGE_WIDTH / bmp.Width;

        return (float)scale;

    }

    /// <summary>
    /// Draws the depth ruler on the overlay. A zero scale switches to black pens and reuses the
    /// last grid and depth. Otherwise the values are stored, and the pen pair that is not used is
    /// disposed.
    /// </summary>
    private void LinearScale(int scale, int depth)
    {
        int y;

        Brush brush;
        Pen pen;
        int location;

        Font drawFont;
        int lspace;
        int vspace;
        int interval;
        int max;
        String s;
        int len;
        double valr;
        PointF drawPoint;
        drawPoint = new PointF();
        Point pt1 = new Point();
        Point pt2 = new Point();
        Point pt = new Point();

        drawFont = new Font("Arial", 10);

        // Set our colors and pens for drawing.
        Pen blackPen = new Pen(Brushes.Black);
        Brush blackBrush = new SolidBrush(Color.Black);

        pen = new Pen(Brushes.White);
        brush = new SolidBrush(Color.White);

        max = Module1.GetDepthResolution(Module1.GetProbeIndex());


        // If act as a toggle for measurement scale since the scale
        // should always be black. The pair not drawn with is released.
        if (scale == 0)
        {
            pen.Dispose();
            brush.Dispose();
            pen = blackPen;
            brush = blackBrush;
            scale = iLastGrid;
            depth = iLastDepth;
        }
        else
        {
            blackPen.Dispose();
            blackBrush.Dispose();
            iLastGrid = scale;
            iLastDepth = depth;
        }

        valr = depth;
        // Depth in pixels. Example: depth 100 at 0.25 mm per pixel gives 400.
        interval = (int)(valr / fCorrectedMmPerPixel + 0.5);

        location = scanConverter.ZeroOfYScale + 25;

        // Pixels between major marks. With zoom 1, interval 400, depth 100 and a resolution of 10,
        // this gives 40; with scale 2, the minor spacing becomes 8.
        vspace = (int)((fZoomScale * interval / valr)
               * max + 0.5);
        // space between each mark
        lspace = (int)(((double)vspace / max) * scale + 0.5);


        // draw scale with 0.1cm base.
        len = depth / max;
        pt.X = 15;
        pt.Y = location;
        drawPoint = pt;
        gOverlayGraphics.DrawString("cm", drawFont, brush, drawPoint);
        // With depth 100 and resolution 10 there are 10 major steps, each with 10 / scale minor
        // ticks, except the last.
        for (int k = 0; k <= len; k++)
        {

            // Base line.
            pt1.X = 0;
            pt1.Y = location;
            pt2.X = 8;
            pt2.Y = location;
            gOverlayGraphics.DrawLine(pen, pt1, pt2);

            // Small lines.
            if (k != len)
            {
                // This loop needs a nonzero scale; integer division sets the count, so scale 3
                // with resolution 10 draws 3 ticks.
                for (int l = 0; l <= (max / scale) - 1; l++)
                {
                    y = l * lspace + location;
                    pt1.X = 0;
                    pt1.Y = y;
                    pt2.X = 3;
                    pt2.Y = y;
                    gOverlayGraphics.DrawLine(pen, pt1, pt2);
                }
            }

            // Numbers.
            if (k != 0)
            {
                // A resolution of 10 prints whole numbers. Otherwise k * resolution / 10 is
                // printed with one decimal: 5 at k = 3 shows 1.5.
                if (max == 10)
                    s = String.Format("{0,2:d}", k);
                else
                    s = String.Format("{0,2:N1}", (k * max) / 10.0);

                pt.X = 15;
                pt.Y = location - 8;
                drawPoint = pt;
                gOverlayGraphics.DrawString(s, drawFont, brush, drawPoint);
            }

            location = vspace + location;


        }

        pen.Dispose();
        brush.Dispose();
        drawFont.Dispose();
    }

    /// <summary>
    /// Draws the A-scan axes: a vertical line at the offset, a horizontal line at mid-height, and
    /// six ticks labelled in samples.
    /// </summary>
    private unsafe void AScanScale(int scale, int depth)
    {
        int x, y;
        int len;
        Pen pen;
        Brush brush;
        Font drawFont;
        Point pt1 = new Point();
        Point pt2 = new Point();
        Point pt = new Point();
        string s;
        PointF drawPoint;
        drawPoint = new PointF();
        drawFont = new Font("Arial", 10);

        Pen blackPen = new Pen(Brushes.Black);
        Brush blackBrush = new SolidBrush(Color.Black);

        pen = new Pen(Brushes.White);
        brush = new SolidBrush(Color.White);



        int iHeight = bmpUSImage.Size.Height;
        int iWidth = bmpUSImage.Size.Width;



        // A zero scale switches to black drawing; the white pair made above is then not the one
        // disposed at the end.
        if (scale == 0)
        {
            pen = blackPen;
            brush = blackBrush;

        }

        // Draw left line
        pt1.X = iAscanXOffset;
        pt1.Y = 25;
        pt2.X = iAscanXOffset;
        pt2.Y = iHeight;
        gOverlayGraphics.DrawLine(pen, pt1, pt2);

        // Draw vertical center line
        pt1.X = iAscanXOffset;
        y = iHeight / 2;
        pt1.Y = y;
        pt2.X = iAscanXOffset + iWidth;
        pt2.Y = y;
        gOverlayGraphics.DrawLine(pen, pt1, pt2);


        pt.X = pt2.X + 50;
        pt.Y = pt2.Y + 10;
        s = "[samples]";
        drawPoint = pt;
        gOverlayGraphics.DrawString(s, drawFont, brush, drawPoint);

        // Draw left tick and numbers.
        x = 0;

        // Scale is divided into 5 increments.
        int iWidthIncrement = (int)(iWidth / 5.0 + 0.5);
        // Ticks split the width and the sample count into fifths: 400 pixels and 512 samples give
        // steps of 80 pixels and 102 samples, labelled 0 to 510.
        int iSampleIncrement = (int)(MAX_SAMPLES / 5.0 + 0.5);
        len = 0;

        x = 0;
        // Six passes draw both ends and four inner ticks.
        for (int i = 6; i > 0; i--)
        {
            // Base line.
            pt.X = iAscanXOffset + x;
            pt1.X = pt.X;
            // Each tick runs from the centre line down toward the label row.
            gOverlayGraphics.DrawLine(pen, pt1, pt);

            s = String.Format("{0,4:d}", len);
            pt.X = pt.X - 16;
            pt.Y = pt2.Y + 14;
            drawPoint = pt;
            gOverlayGraphics.DrawString(s, drawFont, brush, drawPoint);
            x = iWidthIncrement + x;
            len = iSampleIncrement + len;
        }

        pen.Dispose();
        brush.Dispose();
        drawFont.Dispose();
    }

    /// <summary>
    /// Streaming version of the depth ruler, drawn on a given Graphics. It reads the pixel scale
    /// and zero offset from the scan converter on each call and always uses a resolution of 10.
    /// </summary>
    private void LinearStreamScale(Graphics gGraph, int scale, int depth)
    {
        int y;

        Brush brush;
        Pen pen;
        int location;

        Font drawFont;
        int lspace;
        int vspace;
        int interval;
        String s;
        int len;
        double valr;
        PointF drawPoint;
        drawPoint = new PointF();
        Point pt1 = new Point();
        Point pt2 = new Point();
        Point pt = new Point();

        drawFont = new Font("Arial", 10);

        // Determine pens and brushes for paint to screen.
        Pen blackPen = new Pen(Brushes.Black);
        Brush blackBrush = new SolidBrush(Color.Black);

        pen = new Pen(Brushes.White);
        brush = new SolidBrush(Color.White);

        // Use black brushes for printing output.
        if (scale == 0)
        {
            pen = blackPen;
            brush = blackBrush;

            scale = iLastGrid;
            depth = iLastDepth;
        }
        else
        {
            iLastGrid = scale;
            iLastDepth = depth;
        }

        // Determine scale (have to obtain constantly since this
        // is a streaming image).

        // Get image depth pixel to mm scale.
        float mmPerPix = scanConverter.MmPerPixel;

        valr = depth;
        interval = (int)((valr / mmPerPix) + 0.5);

        // Get the offset for drawing the depth scale.
        double zeroOfYScale = scanConverter.ZeroOfYScale;
        // The zero offset is scaled by the probe aspect ratio for the streamed image.
        location = (int)(Module1.GetProbeImageAspectRatio() * zeroOfYScale + 0.5);

        // vspace = space interval in pixels.
        vspace = (int)((fZoomScale * interval / (valr)) * 10 + 0.5);
        // Example: vspace 40 with scale 2 gives minor ticks 8 pixels apart.
        lspace = (int)(((double)vspace / 10) * scale + 0.5);


        // draw scale with 0.1cm base.
        len = depth / 10;
        pt.X = 15;
        pt.Y = location;
        drawPoint = pt;
        gGraph.DrawString("cm", drawFont, brush, drawPoint);
        for (int k = 0; k <= len; k++)
        {

            // Base line.
            pt1.X = 0;
            pt1.Y = location;
            pt2.X = 8;
            pt2.Y = location;
            gGraph.DrawLine(pen, pt1, pt2);

            // Small lines.
            if (k != len)
            {
                // Minor ticks stop once they pass the depth in pixels plus 25, so the ruler does
                // not run below the image.
                for (int l = 0; l <= (10 / scale) - 1; l++)
                {
                    y = l * lspace + location;

                    pt1.X = 0;
                    pt1.Y = y;
                    pt2.X = 3;
                    pt2.Y = y;
                    gGraph.DrawLine(pen, pt1, pt2);

                    // Stop past the bottom of the depth scale.
                    if (pt2.Y > interval + 25)
                        break;

                }
            }

            // Numbers.
            if (k != 0)
            {
                // Labels are whole numbers only, matching the fixed resolution of 10.
                s = String.Format("{0,2:d}", k);
                pt.X = 15;
                pt.Y = location - 8;
                drawPoint = pt;
                gGraph.DrawString(s, drawFont, brush, drawPoint);
            }

            // Stop past the bottom of the depth scale.
            if (pt2.Y > interval + 25)
                break;

            location = vspace + location;


        }

        pen.Dispose();
        brush.Dispose();
        drawFont.Dispose();

    }
}
