using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Fenvario.Imaging;

/// <summary>
/// USImage: the set-up of the display and the cine buffer, and the drawing of a
/// frame: TGC and LUTs, scan conversion, orientation, zoom, overlay and rendering into the view.
/// </summary>
partial class USImage
{
    private readonly object drawLock = new object();

    /// <summary>
    /// Sets up the display in the view window of the given size: its buffered graphics, the image
    /// size (the view's height, the probe's aspect ratio), pens, fonts, stopwatches and the image
    /// list. New frames from the probe then refresh it.
    /// </summary>
    public unsafe void InitializeDisplay(IntPtr hWnd, int viewWidth, int viewHeight)
    {
        m_hWnd = hWnd;
        dsViewSize->cx = viewWidth;
        dsViewSize->cy = viewHeight;
        pxlFormat = PixelFormat.Format8bppIndexed;

        tagDISPLAYSIZE size;
        AdjustImageSize(&size, viewHeight);
        BMP_IMAGE_WIDTH = SC_IMAGE_WIDTH = Math.Min(size.cx, viewWidth - (viewWidth % 2));
        BMP_IMAGE_HEIGHT = SC_IMAGE_HEIGHT = size.cy;
        iXOffset = (viewWidth - BMP_IMAGE_WIDTH) / 2;
        iAscanXOffset = 40;
        ImageRect = new Rectangle(iXOffset, 0, BMP_IMAGE_WIDTH, BMP_IMAGE_HEIGHT);
        bmpUSImage = new Bitmap(BMP_IMAGE_WIDTH, BMP_IMAGE_HEIGHT, PixelFormat.Format8bppIndexed);
        ZoomRect = new Rectangle(0, 0, BMP_IMAGE_WIDTH, BMP_IMAGE_HEIGHT);
        fZoomScale = 1.0f;

        gImageGraphics = Graphics.FromHwnd(hWnd);
        bgcDisplayContext = BufferedGraphicsManager.Current;
        bgDisplayBuffer = bgcDisplayContext.Allocate(gImageGraphics, new Rectangle(0, 0, viewWidth, viewHeight));
        gDisplayGraphics = bgDisplayBuffer.Graphics;
        screenBmp = new Bitmap(viewWidth, viewHeight);
        gScreenGraphics = Graphics.FromImage(screenBmp);
        UseOverlay(true);

        WhitePen = new Pen(Color.White);
        BlackPen = new Pen(Color.Black);
        YellowPen = new Pen(Color.Yellow);
        RedPen = new Pen(Color.Red);
        GreenPen = new Pen(Color.LightGreen);
        BluePen = new Pen(Color.Blue);
        scaleFont = new Font("Arial", 10);
        fontYellowBrush = new SolidBrush(Color.Yellow);
        fontWhiteBrush = new SolidBrush(Color.White);
        fontBlackBrush = new SolidBrush(Color.Black);
        stopWatch = new Stopwatch();
        streamingCursorWatch = new Stopwatch();
        ImageList = new List<byte[,]>();
        m_bProbeConnected = Module1.prbGetNumberAttachedProbes() > 0;

        Module1.InitializeDisplayOverlay(gDisplayGraphics, *dsViewSize, size, iXOffset, 0);
        // Set up again for another probe, the display keeps one handler of the frames.
        scan2D.NewImageTick -= ImageRefresh;
        scan2D.NewImageTick += new Scan2DClass.NewImageHandler(ImageRefresh);
    }

    public void SetImageRF(bool set)
    {
        scan2D.RFData = set;
    }

    /// <summary>
    /// Sizes the frames to what the acquisition mode delivers.
    /// </summary>
    public void SetAcquisitionSize()
    {
        MAX_VECTORS = scan2D.GetNumberOfAcqLines;
        MAX_SAMPLES = scan2D.GetNumberOfSamples;
        IMAGE_BUFFER_SIZE = MAX_VECTORS * MAX_SAMPLES;
    }

    /// <summary>
    /// Rebuilds the scan conversion tables for the depth (mm) and the image's orientation.
    /// </summary>
    public void RebuildScanConverter(int depth)
    {
        if (scan2D.A_RFData)
            return;
        scanConverter.HardInitScanConverter(depth, GetImageVerticalOrientation(), GetImageHorizontalOrientation(),
            SC_IMAGE_WIDTH, SC_IMAGE_HEIGHT);
        fCorrectedMmPerPixel = scanConverter.MmPerPixel;
        Module1.SetMetricToPixel(fCorrectedMmPerPixel);
        Module1.SetImageZero(scanConverter.ZeroOfYScale);
    }

    /// <summary>
    /// Sizes the cine buffer to hold the given number of frames.
    /// </summary>
    public unsafe void SetCineBuffer(int frames)
    {
        if (ulCineBuffer != null)
            Module1.free(ulCineBuffer);
        iTotalCineFrames = frames;
        ulCineBuffer = (byte*)Module1.calloc((uint)frames, (uint)IMAGE_BUFFER_SIZE);
        ImageList = new List<byte[,]>(frames);
        m_iFrameCounter = -1;
        m_bCineBufferRollover = false;
    }

    /// <summary>
    /// Draws one frame of MAX_VECTORS lines of MAX_SAMPLES samples. While scanning, the frame is
    /// first kept in the cine buffer.
    /// </summary>
    public unsafe void DrawUSImage(byte* buffer)
    {
        lock (drawLock)
        {
            bIsBusy = true;
            try
            {
                if (m_bImageScanOn)
                    SaveCineFrameToBuffer(buffer);

                Module1.CopyVector(IMAGE_BUFFER_SIZE, buffer, byImageBufferOut);
                ProcessEnhancedImageBuffer(byImageBufferOut);
                byte[,] lines = GetImageFromBuffer(byImageBufferOut);
                if (m_bUseTGC)
                    lines = ApplyTGC(lines);
                PutImageToBuffer(lines, byImageBufferOut);
                ApplyPrecompLUTToBuffer(byImageBufferOut);
                ApplyCompLUTToBuffer(byImageBufferOut);
                lines = GetImageFromBuffer(byImageBufferOut);

                // RF frames hold two samples for each B-mode sample.
                if (MAX_SAMPLES > ScanConverter.MAX_SAMPLES)
                {
                    byte[,] halved = new byte[MAX_VECTORS, ScanConverter.MAX_SAMPLES];
                    for (int v = 0; v < MAX_VECTORS; v++)
                        for (int s = 0; s < ScanConverter.MAX_SAMPLES; s++)
                            halved[v, s] = lines[v, 2 * s];
                    lines = halved;
                }
                ucDisplayImage = lines;

                scan2D.Build2D(ref bmpUSImage, lines);
                Bitmap image = new Bitmap(bmpUSImage);
                image.RotateFlip(rotateFlipImage);
                if (bmpImageOut != null)
                    bmpImageOut.Dispose();
                bmpImageOut = image;

                gDisplayGraphics.Clear(Color.Black);
                gDisplayGraphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                gDisplayGraphics.DrawImage(bmpImageOut, ImageRect, ZoomRect, GraphicsUnit.Pixel);
                DrawOverlay();

                // The bladder of each live frame, and of each frame drawn for the volume info: good
                // frames are counted, a volume once shown stays shown, the peak frame is kept.
                if (Module1.GetCalculationType() == tagCALCULATIONTYPE.BLADDER_CALCULATION &&
                    (m_bImageScanOn || m_bGetDisplayAutoVolumeInfo))
                {
                    int quality;
                    Module1.InitializeAutoBladderBitmap(bmpUSImage, iXOffset, 0);
                    if (Module1.AutomaticBladderVolumeCalculation(bmpUSImage, m_iFrameCounter, scanConverter.ZeroOfYScale,
                            fCorrectedMmPerPixel, m_bVolumeDisplayed, &quality) > 0)
                    {
                        iQualityPackets++;
                        m_bVolumeDisplayed = true;
                    }
                    iPeakVolumeIndex = Module1.GetAutoBladderVolume((VolumeHandle*)Module1.autoBladderVolume).GetPeakVolumeFrame();
                }
                RenderToView();
                PushToStreaming();
            }
            finally
            {
                bIsBusy = false;
            }
        }
    }

    /// <summary>
    /// The depth scale with its grid, the centerline, and the depth and frequency texts.
    /// </summary>
    private void DrawOverlay()
    {
        int depth = Module1.prbGetDepth();
        if (Module1.GetGrid() > 0)
            LinearScale(Module1.GetGrid(), depth);
        if (Module1.GetCenterline())
            Module1.DrawCenterline(true);
        if (Module1.GetBiopsyGuide())
            Module1.DrawBiopsyGuide(true);
        Module1.DisplayProbeDepth(depth);
        Module1.DisplayProbeFrequency(Module1.prbGetProbeCurrentFrequency());
    }

    /// <summary>
    /// Renders the display buffer into the view, on the view's own thread.
    /// </summary>
    private void RenderToView()
    {
        OnViewThread(RefreshDisplay);
    }

    /// <summary>
    /// Draws the waveform of an A-scan line.
    /// </summary>
    public unsafe void DrawAScanImage(ushort* data)
    {
        lock (drawLock)
            BuildAScanRFData(data, ptRFImage);
        // A frame whose turn on the view's thread comes after Freeze would clear the waveform.
        OnViewThread(() => { lock (drawLock) if (m_bImageScanOn) DrawAScanImageGraphics(); });
    }

    private void OnViewThread(MethodInvoker draw)
    {
        Control view = Control.FromHandle(m_hWnd);
        if (view != null && view.InvokeRequired)
        {
            if (view.IsHandleCreated && !view.IsDisposed)
                view.BeginInvoke(draw);
        }
        else
            draw();
    }

    public void DisplayAscanOverlay()
    {
        AScanScale(1, Module1.prbGetDepth());
        Module1.DisplayProbeFrequency(Module1.prbGetProbeCurrentFrequency());
    }

    /// <summary>
    /// Shows the image in the streaming window, when one is set.
    /// </summary>
    public void RenderUltrasoundStreaming(Bitmap bmp)
    {
        if (gStreamingGraphics == null || bmp == null)
            return;
        gStreamingGraphics.DrawImage(bmp, 0, 0);
        if (Module1.GetGrid() > 0)
            LinearStreamScale(gStreamingGraphics, Module1.GetGrid(), Module1.prbGetDepth());
    }

    public unsafe bool CheckBoundaries(tagPOINT* pt)
    {
        return ImageRect.Contains(pt->x, pt->y);
    }

    /// <summary>
    /// Keeps a copy of the display for preview and screen capture.
    /// </summary>
    public void BufferImageForPreview()
    {
        lock (drawLock)
        {
            if (bgDisplayBuffer != null)
                bgDisplayBuffer.Render(gScreenGraphics);
        }
    }

    /// <summary>
    /// Draws the current raw image again.
    /// </summary>
    public unsafe void DrawImage()
    {
        PutImageToBuffer(ucRawImage, byImageBuffer);
        DrawUSImage(byImageBuffer);
    }
}
