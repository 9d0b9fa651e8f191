/*
 * Holds the program's shared state as statics and offers flat functions over its managed objects.
 * The USBProbe and ImageEnhancement objects are kept alive by GCHandles whose values sit in
 * four-byte native blocks, and every prb* call resolves the probe again through that block. The
 * image functions forward to usImage. The set-up functions combine probe readings with usImage
 * settings and build 256-entry grey-level tables on the stack for intensity, contrast and
 * compensation. CreateUsbProbe must run before any prb* call, and usImage must hold an object
 * before the image functions are used.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Module1: the program's globals, the prb* functions over its USBProbe, the
/// wrappers over its USImage and the per-probe set-up of the imaging path.
/// </summary>
internal unsafe partial class Module1
{
    // Managed objects held by the program.
    internal static UsbProbeHandle* prbUsbProbe;
    internal static ImageEnhancementHandle* prbImgEnhancement;
    internal static USBProbeControlManager* usbProbeCntrlMgr;
    internal static AutoBladderVolIntf* autoBladderVolume;
    internal static MeasurementsGraphics* measGraphics;
    internal static USImage usImage;

    // Windows.
    internal static CMainFrame* pMainFrame;
    internal static CFrameWnd* pGlobalImgFrame;
    internal static HWND__* hGlobalImageWindow;
    internal static HWND__* hViewHandle;
    internal static HDC__* hdcHandle;
    internal static tagDISPLAYSIZE dsMainFrameSize;
    internal static float fMainFrameAspectRatio;
    internal static int iDialogWidth;
    internal static int iDialogDefaultWidth;
    internal static int iScreenOptimumScale;
    internal static int bSplashEnabled;

    // State.
    internal static bool b3DImaging, bApplicationInitialized, bAutoBladderVolumeReady, bAutoBladderVolumeValidation;
    internal static bool bAutoButton, bAutoVolumeCalipers, bAutoVolumeRealTime, bBiopsyGuide, bButtonReference;
    internal static bool bCenterline, bCineBufferFilled, bCineFromFile, bCineRunning, bCineSliderUsed;
    internal static bool bCineStopButtonPressed, bClosingProgram, bDisplayJPG, bEnableCalculations, bEnableExam;
    internal static bool bFileLoading, bImageAdjusting, bImageAveraging, bImageCompensation, bImageFromFile;
    internal static bool bImageSettingsSet, bInAutoScanDialog, bInDrawingProcess, bInMeasurementsDialog;
    internal static bool bInVBAutoScanDialog, bPatientFileChanged, bPerformingCalculations, bPlayerIconSet;
    internal static bool bPresetChanged, bProbeChangedAdvanced, bProbeChangedAuto, bProbeFreeze, bProbesInitialized;
    internal static bool bRemovedMeasurement, bRunThread, bRunningStreaming, bSavingImageFile, bScanStopButtonPressed;
    internal static bool bSetAdvChange, bSetAutoChange, bSetImageStreaming, bSpaceBar, bStartExam;
    internal static bool bUserSetChanges, bUsingSpaceBar, bVBCorrected, bZoom;
    /// <summary>
    /// The cine buffer size that InitializeImageVariables requests.
    /// </summary>
    internal static int iDefaultCineFrames = 128;
    internal static int iExamPatientIndex, iFieldSize, iGrid, iImageContrast, iImageCounter, iImageIntensity;
    internal static int iImageRotation, iNoProbes, iTabIndex, iUserSetChangesIdx, ProgressCtrlStep;
    internal static float fScanRateSum;
    internal static tagPOINT ptAbsoluteFramePosition, ptCurrPos, ptCursorPoint;
    internal static tagTABTYPE tCurrentTab;
    internal static tagPLAYER PlayerMode;
    internal static tagPROBESFOUNDSTATUS ProbeFoundStatus;
    internal static tagPROBEPARAMS CineSettings;
    internal static tagDOWNLOADSETTINGS DownloadSettings;
    internal static tagTGCGAINS TGCGains;
    internal static tagPARAMSINDICES ParamsIndices;
    internal static byte* ProbeLUT;

    /// <summary>The purchased package: no file of the program sets one.</summary>
    internal static tagPACKAGETYPE GetPackageType()
    {
        return tagPACKAGETYPE.PACKAGE_NONE;
    }

    #region The probe

    internal static void CreateUsbProbe()
    {
        // The four bytes hold the GCHandle's value as an int. The handle keeps the probe
        // reachable, and GetUsbProbe turns the same int back into the handle.
        UsbProbeHandle* holder = (UsbProbeHandle*)@new(4u);
        *(int*)holder = (int)GCHandle.ToIntPtr(GCHandle.Alloc(new USBProbe())).ToPointer();
        prbUsbProbe = holder;
    }

    internal static void CreateImageEnhancement()
    {
        ImageEnhancementHandle* holder = (ImageEnhancementHandle*)@new(4u);
        *(int*)holder = (int)GCHandle.ToIntPtr(GCHandle.Alloc(new ImageEnhancement())).ToPointer();
        prbImgEnhancement = holder;
    }

    internal static USBProbe GetUsbProbe(UsbProbeHandle* handle)
    {
        // Reverses CreateUsbProbe: the stored int becomes a GCHandle again, and its Target is cast
        // to USBProbe.
        return (USBProbe)GCHandle.FromIntPtr(new IntPtr(*(int*)handle)).Target;
    }

    private static USBProbe Probe
    {
        // The probe is resolved on every use, so a new prbUsbProbe takes effect on the next prb*
        // call.
        get { return GetUsbProbe(prbUsbProbe); }
    }

    internal static int prbFindProbes() { return Probe.FindProbes(); }
    internal static bool prbSelectProbe(int index) { return Probe.SelectProbe(index); }
    internal static int prbGetNumberAttachedProbes() { return Probe.GetNumberAttachedProbes(); }
    internal static int prbGetDepth() { return Probe.GetDepth(); }
    internal static int prbGetProbeMaxDepth(int index) { return Probe.GetProbeMaxDepth(index); }
    internal static short prbGetProbeFrameRate(int depth) { return Probe.GetProbeFrameRate(depth); }
    internal static float prbGetScanRadius() { return Probe.GetScanRadius(); }
    internal static float prbGetScanAngle() { return Probe.GetScanAngle(); }
    internal static float prbGetProbeCurrentFrequency() { return Probe.GetProbeCurrentFrequency(); }
    internal static bool prbStartBModeScan() { return Probe.StartBModeScan(); }
    internal static bool prbStartAModeScan() { return Probe.StartAModeScan(); }
    internal static bool prbStartRFModeScan() { return Probe.StartRFModeScan(); }
    internal static bool prbStopScan() { return Probe.StopScan(); }
    internal static bool prbStartProbe() { return Probe.StartProbe(); }
    internal static bool prbStopProbe() { return Probe.StopProbe(); }
    internal static bool prbSetHighVoltage(byte level) { return Probe.SetHighVoltage(level); }

    internal static void prbSetGains(int iTGC1, int iTGC2, int iTGC3)
    {
        // The range 0..100 is set before every SetGains call, so the three TGC values are always
        // given against that range.
        Probe.SetGainsRange(0, 100);
        Probe.SetGains(iTGC1, iTGC2, iTGC3);
    }

    #endregion

    #region The image

    internal static bool GetScanRunning() { return usImage.GetScanRunning(); }
    internal static void StartImageScan() { usImage.StartImageScan(); }
    internal static void StopImageScan() { usImage.StopImageScan(); }
    internal static void ApplyAveraging(bool avg) { usImage.ApplyAveraging(avg); }
    internal static void ClearCineBuffer() { usImage.ClearCineBuffer(); }
    internal static void SetCineBuffer(int frames) { usImage.SetCineBuffer(frames); }
    internal static int GetCineFrames() { return usImage.GetCineFrames(); }
    internal static void StepCineBuffer(int step) { usImage.StepCineBuffer(step); }
    internal static void PlayCine(bool play) { usImage.PlayCine(play); }
    internal static void DrawCurrentFrame() { usImage.DrawCurrentFrame(); }
    internal static void DrawImage() { usImage.DrawImage(); }
    internal static void DrawCineFrame(int frame) { usImage.DrawCineFrame(frame); }
    internal static void BufferImageForPreview() { usImage.BufferImageForPreview(); }
    internal static void RefreshDisplay() { usImage.RefreshDisplay(); }
    internal static float GetZoomScale() { return usImage.GetZoomScale(); }
    internal static void ResetZoomImage() { usImage.ResetZoomImage(); }
    internal static void ClearImage() { usImage.ClearImage(); }
    internal static bool GetImageAScan() { return usImage.GetImageAScan(); }
    internal static int GetTotalScans() { return usImage.GetTotalScans(); }
    internal static int GetCineFrameNumber() { return usImage.GetCineFrameNumber(); }

    /// <summary>
    /// The acquisition mode of the selected probe: a probe without a sector angle is the A probe,
    /// which scans in A-RF mode; a full circle is a 360 degree probe.
    /// </summary>
    internal static void InitializeScan2D()
    {
        float angle = prbGetScanAngle();
        // These are exact float comparisons: an angle of 0 marks the A probe, and an angle equal
        // to 2π as a float marks a 360 degree probe. Any other angle sets both flags false.
        usImage.SetImageAScan(angle == 0.0f);
        usImage.SetImage360(angle == 2 * (float)Math.PI);
    }

    internal static void InitializeImageVariables()
    {
        // The acquisition size comes first, then the image variables, then a cine buffer of
        // iDefaultCineFrames frames, which is 128 unless changed.
        usImage.SetAcquisitionSize();
        usImage.InitializeImageVariables();
        SetCineBuffer(iDefaultCineFrames);
    }

    internal static void InitializeProbeImageVariables()
    {
        // A newly selected probe is set up in this order: scan radius, intensity, contrast, TGC
        // gains, then the bladder-volume overlay. The intensity and contrast come from the stored
        // iImageIntensity and iImageContrast.
        usImage.SetImageScanRadius(prbGetScanRadius());
        SetProbeIntensity(iImageIntensity);
        SetProbeContrast(iImageContrast);
        SetGains(GetImageTGCGains());
        InitializeAutoBladderVolume(GetImageGraphics((ImageGraphicsHandle*)measGraphics).GetOverlayGraphics());
    }

    internal static void RebuildScanConverter()
    {
        usImage.RebuildScanConverter(prbGetDepth());
    }

    /// <summary>
    /// Intensity (-100..100) shifts the grey levels of the display through the precompensation
    /// table.
    /// </summary>
    internal static void SetProbeIntensity(int intensity)
    {
        // The setting is stored first. The table is then built with contrast 0, so intensity 30
        // becomes a brightness of 0.3 and -100 becomes -1.0.
        SetImageIntensity(intensity);
        // The table holds one output grey level for each of the 256 input levels, on the stack for
        // the length of this call.
        byte* lut = stackalloc byte[256];
        BrightnessContrastControl(lut, intensity / 100.0f, 0.0f);
        usImage.CreateImagePrecompLUT(lut);
    }

    /// <summary>
    /// Contrast (-100..100) steepens or flattens the grey levels through the compensation table.
    /// </summary>
    internal static void SetProbeContrast(int contrast)
    {
        SetImageContrast(contrast);
        byte* lut = stackalloc byte[256];
        // The mirror of SetProbeIntensity: brightness 0 and contrast / 100, written to the
        // compensation table, so intensity and contrast live in separate tables.
        BrightnessContrastControl(lut, 0.0f, contrast / 100.0f);
        usImage.CreateImageCompLUT(lut);
    }

    /// <summary>
    /// Image compensation: its brightness and contrast, then its gamma, on top of the probe's
    /// contrast in the compensation table.
    /// </summary>
    internal static void ImageCompensation(tagCORRECTIONPARAMS parameters)
    {
        byte* lut = stackalloc byte[256];
        // The table starts from the stored contrast alone, as SetProbeContrast would build it, so
        // this replaces the whole compensation table and leaves the intensity table untouched.
        BrightnessContrastControl(lut, 0.0f, GetImageContrast() / 100.0f);
        // BrightnessContrastFunction and then the gamma step are applied to the same table, in
        // that order.
        BrightnessContrastFunction(lut, parameters.fBrightness, parameters.fContrast);
        CreateLUT_GammaCompensation(lut, parameters.fGamma);
        usImage.CreateImageCompLUT(lut);
    }

    internal static tagIMAGEFILTERTYPE GetImageFilterType(int probeIndex)
    {
        return (tagIMAGEFILTERTYPE)GetImageEnhancement(prbImgEnhancement).GetImageFilterType(probeIndex);
    }

    /// <summary>
    /// The custom filter: a 3 x 3 median, then a 3-sample moving average along each vector.
    /// </summary>
    internal static void ProcessMedianFilter(int width, int height, byte* data)
    {
        // The copy of the input lets every median read unfiltered neighbours; reading from data
        // while writing it would let filtered pixels feed into later ones.
        byte* source = (byte*)@new((uint)(width * height));
        byte* window = stackalloc byte[9];
        CopyVector(width * height, data, source);
        // Only interior pixels are filtered, so the first and last rows and columns keep their
        // values. An image less than three pixels wide or high skips this pass.
        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                for (int k = 0; k < 9; k++)
                    window[k] = source[(y + k / 3 - 1) * width + x + k % 3 - 1];
                data[y * width + x] = GetMedianValue(window, 9, 5);
            }
        }
        // The median result is copied again, so the averaging also reads unchanged neighbours.
        CopyVector(width * height, data, source);
        for (int y = 0; y < height; y++)
            for (int x = 1; x < width - 1; x++)
                data[y * width + x] = GetAverageValue(source + y * width + x - 1, 3);
        // The copy is released with delete, which pairs with the @new above.
        delete(source);
    }

    #endregion
}
