using System;
using System.Linq;
using System.Runtime.InteropServices;

internal partial class Module1
{
    internal static float GetMainFrameAspectRatio() { return fMainFrameAspectRatio; }

    internal static void Set3DImaging(bool set)
    {
        b3DImaging = set;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool Get3DImaging()
    {
        return b3DImaging;
    }

    /// <summary>
    /// Runs scan, image and probe setup before rebuilding the scan converter, which depends on
    /// those values. Fonts are set last.
    /// </summary>
    internal static void InitializePerProbeSelection()
    {
        InitializeScan2D();
        InitializeImageVariables();
        InitializeProbeImageVariables();
        RebuildScanConverter();
        SetFonts();
    }

    internal static void SetZoom(bool zoom)
    {
        bZoom = zoom;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetZoom()
    {
        return bZoom;
    }

    internal static void SetButtonReferenceLeft(bool reference)
    {
        bButtonReference = reference;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetButtonReferenceLeft()
    {
        return bButtonReference;
    }

    internal static void SetImageRotation(int rotation)
    {
        iImageRotation = rotation;
    }

    internal static int GetImageRotation()
    {
        return iImageRotation;
    }

    internal static void SetDownloadSettings(tagDOWNLOADSETTINGS settings)
    {
        DownloadSettings = settings;
    }

    internal static tagDOWNLOADSETTINGS GetDownloadSettings()
    {
        return DownloadSettings;
    }


    /// <summary>
    /// Slider positions 0..3 map to scales 0, 2, 5 and 10. Any other position falls back to 0.
    /// </summary>
    internal static int ConvertPosToGridScale(int pos)
    {
        // This function converts a pos value from the grid slider to
        // a scale value between 0 and 10.

        switch (pos)
        {

            case 0:
                return 0;
            case 1:
                return 2;
            case 2:
                return 5;
            case 3:
                return 10;
            default:
                return 0;
        }
    }

    internal static void SetGrid(int grid)
    {
        iGrid = grid;
    }

    internal static int GetGrid()
    {
        return iGrid;
    }

    internal static void SetImageIntensity(int value)
    {
        iImageIntensity = value;
    }

    internal static int GetImageIntensity()
    {
        return iImageIntensity;
    }

    internal static void SetImageContrast(int value)
    {
        iImageContrast = value;
    }

    internal static int GetImageContrast()
    {
        return iImageContrast;
    }

    internal static void SetExamPatientIndex(int patientIndex)
    {
        iExamPatientIndex = patientIndex;
    }

    internal static int GetExamPatientIndex()
    {
        return iExamPatientIndex;
    }

    internal static void SetEnableExam(bool enable)
    {
        bEnableExam = enable;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetEnableExam()
    {
        return bEnableExam;
    }

    internal static void SetStartExam(bool start)
    {
        bStartExam = start;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetStartExam()
    {
        return bStartExam;
    }

    internal static void SetAutoButton(bool button)
    {
        bAutoButton = button;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetAutoButton()
    {
        return bAutoButton;
    }

    internal static void SetAutoSpaceBar(bool spacebar)
    {
        bSpaceBar = spacebar;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetAutoSpaceBar()
    {
        return bSpaceBar;
    }

    /// <summary>
    /// sel 0 turns both triggers off, 1 keeps only the button, and 2 keeps only the spacebar. Any
    /// other value leaves both on.
    /// </summary>
    internal static void SetAutoSave(int sel)
    {
        bool button, spacebar;

        // both on unless the selection turns one off
        button = true;
        spacebar = true;
        switch (sel)
        {
            case 0:
                // None
                spacebar = false;
                button = false;
                break;
            case 1:
                // Button Only
                spacebar = false;
                break;
            case 2:
                // Spacebar Only
                button = false;
                break;
        }

        SetAutoButton(button);
        SetAutoSpaceBar(spacebar);
    }

    internal static void ResetImageCounter()
    {
        iImageCounter = 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetProbeFreeze()
    {
        return bProbeFreeze;
    }

    internal static void SetProbeFreeze(bool freeze)
    {
        // Purpose:
        //   Set the freeze/run state of the probe.
        //
        // Parameters:
        //   freeze: the freeze/run state of the probe
        //
        bProbeFreeze = freeze;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetCineRunning()
    {
        // Purpose:
        //   Retrieve the current run/stop state of the cine player
        //
        // Paramters:
        //   None

        return bCineRunning;
    }

    internal static void SetCineRunning(bool running)
    {
        // Purpose:
        //   Set the current run/stop state of the cine player
        //
        // Parameters:
        //   running: cine's current run/stop state

        bCineRunning = running;
    }

    internal static void SetCineBufferLoaded(bool filled)
    {
        bCineBufferFilled = filled;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetCineBufferLoaded()
    {
        return bCineBufferFilled;
    }
    internal static void SetCineFromFile(bool set)
    {
        bCineFromFile = set;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetCineFromFile()
    {
        // Indicates whether the display is a CINE loop from a file
        return bCineFromFile;
    }

    internal static void SetImageFromFile(bool set)
    {
        bImageFromFile = set;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetImageFromFile()
    {
        // indicates whether the display is a still image from a file
        return bImageFromFile;
    }
    internal static void SetCineSliderUsed(bool used)
    {
        // this indicates whether the user has manually moved the CINE
        //   player slider into the CINE buffer
        bCineSliderUsed = used;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetCineSliderUsed()
    {
        // this indicates whether the user has manually moved the CINE
        //   player slider into the CINE buffer
        return bCineSliderUsed;
    }

    internal static void SetImageAdjusting(bool adjusting)
    {
        bImageAdjusting = adjusting;
    }
    internal static void SetAutoBladderVolumeValidation(bool validate)
    {
        // Used to validate Auto Bladder Volume Measurements
        bAutoBladderVolumeValidation = validate;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetAutoBladderVolumeValidation()
    {
        // Used to validate Auto Bladder Volume Measurements
        return bAutoBladderVolumeValidation;
    }

    internal static void SetAutoBladderVolumeReady(bool ready)
    {
        // Used to validate Auto Bladder Volume Measurements
        bAutoBladderVolumeReady = ready;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetAutoBladderVolumeReady()
    {
        // Used to validate Auto Bladder Volume Measurements
        return bAutoBladderVolumeReady;
    }

    internal static void SetAutoVolumeRealTime(bool realtime)
    {
        bAutoVolumeRealTime = realtime;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetAutoVolumeRealTime()
    {
        return bAutoVolumeRealTime;

    }

    internal static void SetAutoVolumeCalipers(bool set)
    {
        bAutoVolumeCalipers = set;

    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetAutoVolumeCalipers()
    {
        return bAutoVolumeCalipers;
    }

    internal static int ConvertPosToCineFrames(int pos)
    {
        // Maps the slider position to a power-of-two frame count: pos 0 gives 32, pos 1 gives 64,
        // and pos 3 gives 256. Negative positions give fractions that truncate, down to 0 for pos
        // -6 or below.
        return (int)(Math.Pow(2.0, (pos + 5)));
    }

    /// <summary>
    /// A step of 0 moves nothing in the cine buffer but is still recorded as the current step.
    /// </summary>
    internal static void SetStepCineProgressCtrl(int step)
    {
        if (step != 0)
        {
            StepCineBuffer(step);
        }
        ProgressCtrlStep = step;
    }

    internal static int GetStepCineProgressCtrl()
    {
        return ProgressCtrlStep;
    }

    internal static void SetDefaultCineFrames(int frames)
    {
        iDefaultCineFrames = frames;
    }

    /// <summary>
    /// Averaging is reset and the VB correction cleared before the probe stops, so the frames left
    /// in the cine buffer are uncorrected for measurements. The cine buffer is marked loaded both
    /// before and after the stop.
    /// </summary>
    internal static void StopRunningProbe()
    {
        // Purpose:
        //   Stop running the ultrasound probe
        //
        // Parameters:
        //   None
        MessageBeep(0);

        SetCineBufferLoaded(true);

        // don't distort measurement results using VB-corrected images:
        SetVBCorrected(false);
        ApplyAveraging(true);   // reset averaging buffers to clear averaging


        prbStopProbe();
        bRunThread = false;
        SetProbeFreeze(false);
        SetCineBufferLoaded(true);

        StopImageScan();
    }

    internal static void StartRunningProbe()
    {
        // Purpose:
        //   Start running the ultrasound probe
        //
        // Parameters:
        //   None
        MessageBeep(0);

        SetVBCorrected(false);

        ApplyAveraging(GetAveraging());   // reset averaging buffers to clear averaging

        // The buffer is resized to the default frame count before it is cleared, so a new scan
        // always starts with the default length and an empty buffer.
        if (iDefaultCineFrames != GetCineFrames())
        {
            SetCineBuffer(iDefaultCineFrames);
        }

        ClearCineBuffer();
        bRunThread = true;

        // we keep a run sum of FPS to update the CINE player control with an
        // realistic average FPS.  We also reset the run sum too.
        fScanRateSum = 0;

        // The frozen-flag is set true while running. From here the display is treated as live
        // rather than from a file, and the cine buffer counts as not yet loaded.
        SetProbeFreeze(true);
        SetImageFromFile(false);
        SetCineFromFile(false);
        SetCineBufferLoaded(false);
        SetPresetChanged(false);


        // reset this flag so that not all frames are used in cine display.
        //   In other words, we start with the last buffer frame.
        SetCineSliderUsed(false);

        // remove all entities within image area when running
        RemoveAllEntities();

        // rebuild only if no zoom applied
        if (GetZoomScale() == 1)
        {
            RebuildScanConverter();
        }

        // The probe is started only after the buffers, flags and converter are ready, so the first
        // frames land in a cleared buffer.
        prbStartProbe();

        StartImageScan();
    }

    internal static void DisplayNotAveragedImage()
    {
    }


    /// <summary>
    /// Does nothing while a scan is running. Otherwise a live frame is redrawn from the current
    /// frame, and file content is redrawn through DrawImage.
    /// </summary>
    internal static void DisplayStillImage()
    {
        if (!GetScanRunning())
        {
            if ((!GetImageFromFile() && !GetCineFromFile()))
            {
                DrawCurrentFrame();
            }
            else
            {
                DrawImage();
            }
            BufferImageForPreview();
        }
    }

    internal static void RefreshTheDisplay()
    {
        RefreshDisplay();
    }


    internal static void SetProbeFoundStatus(tagPROBESFOUNDSTATUS found)
    {
        ProbeFoundStatus = found;
    }

    internal static void SetProbeAutoSettingsChanged(bool changed)
    {
        bProbeChangedAuto = changed;
    }
    internal static void SetProbeAdvancedSettingsChanged(bool changed)
    {
        bProbeChangedAdvanced = changed;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetProbeSettingsChanged()
    {
        // True when either the auto or the advanced settings flag is set.
        return ((!bProbeChangedAuto && !bProbeChangedAdvanced) ? 0 : 1) != 0;
    }

    internal static void SetApplicationInitialized(bool initialized)
    {
        bApplicationInitialized = initialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetApplicationInitialized()
    {
        return bApplicationInitialized;
    }

    internal static void SetProbesInitialized(bool initialized)
    {
        bProbesInitialized = initialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetProbesInitialized()
    {
        return bProbesInitialized;
    }

    internal static void SetProbesNumber(int count)
    {
        iNoProbes = count;
    }

    internal static void SetPlayerButton(bool set)
    {
        bPlayerIconSet = set;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetPlayerButton()
    {
        return bPlayerIconSet;
    }

    internal static void SetPlayerIcon(tagPLAYER mode)
    {
        PlayerMode = mode;
    }

    /// <summary>
    /// Each field is checked over a fixed window of 16-bit characters, starting at an offset
    /// counted from the start of the record. Any value outside 32..122 in that window, including a
    /// zero, sets the field's first character to 0. The field then reads as empty, but the rest of
    /// the window is left unchanged. Some windows reach into later fields, so one field's contents
    /// can empty another.
    /// </summary>
    unsafe internal static void ClearPatientData(tagPATIENTDATASTRING* data)
    {
        // test to see if any invalid character exists (not between 32 and 122)
        ushort* chars = (ushort*)data;
        int i;

        // check patient name
        for (i = 0; i < 64; i++)
        {
            // The loop does not stop at the first bad character. It always scans the whole window,
            // and clearing element 0 more than once has no further effect.
            if (chars[i] < 32 || chars[i] > 122)
            {
                chars[0] = 0;
            }
        }

        // check ChartNumber string
        ushort* szChartNumber = chars + 32;
        for (i = 0; i < 64; i++)
        {
            if (szChartNumber[i] < 32 || szChartNumber[i] > 122)
            {
                szChartNumber[0] = 0;
            }
        }

        // check ProcedureCode string
        ushort* szProcedureCode = chars + 160;
        for (i = 0; i < 24; i++)
        {
            if (szProcedureCode[i] < 32 || szProcedureCode[i] > 122)
            {
                szProcedureCode[0] = 0;
            }
        }

        // check ICDCode string
        ushort* szICDCode = chars + 96;
        for (i = 0; i < 64; i++)
        {
            if (szICDCode[i] < 32 || szICDCode[i] > 122)
            {
                szICDCode[0] = 0;
            }
        }

        // check ProcedureDuration string
        ushort* szProcedureDuration = chars + 174;
        for (i = 0; i < 24; i++)
        {
            if (szProcedureDuration[i] < 32 || szProcedureDuration[i] > 122)
            {
                szProcedureDuration[0] = 0;
            }
        }

        // check StructureClassification string
        ushort* szStructureClassification = chars + 64;
        for (i = 0; i < 64; i++)
        {
            if (szStructureClassification[i] < 32 || szStructureClassification[i] > 122)
            {
                szStructureClassification[0] = 0;
            }
        }

        // check MedicalCode string
        ushort* szMedicalCode = chars + 454;
        for (i = 0; i < 256; i++)
        {
            if (szMedicalCode[i] < 32 || szMedicalCode[i] > 122)
            {
                szMedicalCode[0] = 0;
            }
        }

        // check ViewCode string
        ushort* szViewCode = chars + 198;
        for (i = 0; i < 512; i++)
        {
            if (szViewCode[i] < 32 || szViewCode[i] > 122)
            {
                szViewCode[0] = 0;
            }
        }

        // check BodySite string
        ushort* szBodySite = chars + 128;
        for (i = 0; i < 64; i++)
        {
            if (szBodySite[i] < 32 || szBodySite[i] > 122)
            {
                szBodySite[0] = 0;
            }
        }

        // check DOB
        ushort* szDOB = chars + 172;
        for (i = 0; i < 4; i++)
        {
            if (szDOB[i] < 32 || szDOB[i] > 122)
            {
                szDOB[0] = 0;
            }
        }

        // check Thyroid Measurements
        ushort* szScanDate = chars + 186;
        for (i = 0; i < 24; i++)
        {
            if (szScanDate[i] < 32 || szScanDate[i] > 122)
            {
                szScanDate[0] = 0;
            }
        }
    }

    /// <summary>
    /// Remaps every entry of a 256-entry table in place as out = (in/255)^gamma * 255, with the
    /// result truncated. For example, with gamma 2.0 an entry of 128 gives 0.502^2 * 255 = 64.2, so
    /// 64. A gamma of 1 leaves the table unchanged.
    /// </summary>
    unsafe internal static void CreateLUT_GammaCompensation(byte* lut, float gamma)
    // Purpose: to calculate the gamma corrected LUT for
    //          the given gamma
    {
        int i;
        int* gamma_lut = (int*)Marshal.AllocHGlobal(1024);

        for (i = 0; i < 256; i++)
        {
            float fConverted = (float)(lut[i] / 255.0);
            // Math.Pow of a value in 0..1 stays in 0..1, so the product is at most 255. The mask
            // keeps the cast within one byte.
            byte gamma_value = (byte)(((uint)((float)Math.Pow(fConverted, gamma) * 255.0)) & 255);
            lut[i] = gamma_value;
            gamma_lut[i] = gamma_value;
        }
        Marshal.FreeHGlobal((IntPtr)gamma_lut);
    }

    /// <summary>
    /// Applies a brightness/contrast line to the values already in lut, so it can be chained after
    /// another table. The result is clamped to 0..255.
    /// </summary>
    unsafe internal static void BrightnessContrastFunction(byte* lut, float brightness, float contrast)
    {
        int x, capped, clamped, value;
        int* cappedLut;
        double pivotOut, pivotIn, slope;
        cappedLut = (int*)Marshal.AllocHGlobal(1024);

        // The slope is the tangent of an angle between 1 and 89 degrees. contrast 0 gives tan 45 =
        // 1, contrast 1 gives about 57.3 (steep), and contrast -1 gives about 0.0175 (nearly
        // flat). Values of contrast outside -1..1 push the angle toward 90 degrees, where the
        // slope blows up.
        slope = Math.Tan((contrast * 44.0 + 45.0) / 180.0 * Math.PI);

        x = 0;
        // parameters that are need for affine function coordinates
        pivotIn = (1 - brightness) * 127.5;
        pivotOut = (1 + brightness) * 127.5;

        do
        {
            // Adding 0.5 before the int cast rounds non-negative results. Negative results are
            // then forced to 0 by the clamp below.
            value = (int)((lut[x] - pivotIn) * slope + pivotOut + 0.5);

            if (255 >= value)
            {
                capped = value;
            }
            else
            {
                capped = 255;
            }

            cappedLut[x] = capped;

            if (0 <= capped)
            {
                clamped = capped;
            }
            else
            {
                clamped = 0;
            }

            lut[x] = (byte)clamped;

            x = x + 1;

        } while (x < 256);

        Marshal.FreeHGlobal((IntPtr)cappedLut);
    }

    /// <summary>
    /// Same line as BrightnessContrastFunction, but built from the index x rather than the existing
    /// entry. Any previous contents of lut are therefore overwritten, not composed.
    /// </summary>
    unsafe internal static void BrightnessContrastControl(byte* lut, float brightness, float contrast)
    {
        int x, capped, clamped, value;
        int* cappedLut;
        double pivotOut, pivotIn, slope;
        cappedLut = (int*)Marshal.AllocHGlobal(1024);

        slope = Math.Tan((contrast * 44.0 + 45.0) / 180.0 * Math.PI);
        x = 0;

        // parameters that are need for affine function coordinates
        pivotIn = (1 - brightness) * 127.5;
        pivotOut = (1 + brightness) * 127.5;

        do
        {
            value = (int)((x - pivotIn) * slope + pivotOut + 0.5);

            if (255 >= value)
            {
                capped = value;
            }
            else
            {
                capped = 255;
            }


            cappedLut[x] = capped;



            if (0 <= capped)
            {
                clamped = capped;
            }
            else
            {
                clamped = 0;
            }

            lut[x] = (byte)clamped;

            x = x + 1;

        } while (x < 256);

        Marshal.FreeHGlobal((IntPtr)cappedLut);
    }






    internal static void SetImageCompensation(bool set)
    {
        bImageCompensation = set;
    }

    internal static void SetImageTGCGains(tagTGCGAINS gains)
    {
        TGCGains = gains;
    }

    internal static tagTGCGAINS GetImageTGCGains()
    {
        return TGCGains;
    }

    internal static void SetImageSettingsSet(bool set)
    {
        bImageSettingsSet = set;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetImageSettingsSet()
    {
        return bImageSettingsSet;
    }

    internal static void SetAveraging(bool avg)
    {
        bImageAveraging = avg;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetAveraging()
    {
        return bImageAveraging;
    }

    internal static void SetCenterline(bool set)
    {
        bCenterline = set;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetCenterline()
    {

        return bCenterline;

    }

    internal static void SetBiopsyGuide(bool set)
    {
        bBiopsyGuide = set;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetBiopsyGuide()
    {
        return bBiopsyGuide;
    }

    internal static void BlankDisplay()
    {
        // Purpose:
        //   Remove the current image displayed.  This applies
        //   whether a still image, CINE frame, or an image from
        //   a file is displayed.
        //
        // Parameters:
        //   None
        ClearCineBuffer();
        ClearImage();
    }

    /// <summary>
    /// Draws the still image first and then refreshes, so the refresh shows the newly drawn frame.
    /// </summary>
    internal static void RedrawDisplay()
    {
        // Purpose:
        //   Redraw the current display as set up which is likely
        //   not what the user sees at any given time.
        //
        // Parameters:
        //   None
        DisplayStillImage();
        RefreshDisplay();
    }

    internal static void SetDisplayJPG(bool set)
    {
        bDisplayJPG = set;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetDisplayJPG()
    {
        return bDisplayJPG;
    }

    internal static void SetImageStreaming(bool set)
    {
        bSetImageStreaming = set;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetImageStreaming()
    {
        return bSetImageStreaming;
    }
    internal static void SetPresetChanged(bool changed)
    {
        bPresetChanged = changed;
    }
    internal static void SetPatientFileChanged(bool set)
    {
        bPatientFileChanged = set;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetPatientFileChanged()
    {
        return bPatientFileChanged;
    }

    internal static void SaveCineSettings(tagPROBEPARAMS settings)
    {
        CineSettings = settings;
    }

    internal static void SetCurrentPosition(tagPOINT pos)
    {
        ptCurrPos = pos;
    }

    internal static tagPOINT GetCurrentPosition()
    {
        return ptCurrPos;
    }
    internal static void SetAbsoluteFramePosition(tagPOINT pos)
    {
        ptAbsoluteFramePosition = pos;
    }

    internal static tagPOINT GetAbsoluteFramePosition()
    {
        return ptAbsoluteFramePosition;
    }



    internal static void SetCineStopPressed(bool pressed)
    {
        bCineStopButtonPressed = pressed;
    }

    internal static void SetScanStopPressed(bool pressed)
    {
        bScanStopButtonPressed = pressed;
    }

    /// <summary>
    /// The preview is buffered after the file flag is cleared but before playback stops. Averaging
    /// is applied again afterwards, so the final frame is drawn averaged.
    /// </summary>
    internal static void StopPlayingCine()
    {
        // Purpose:
        //   Stop playing the CINE buffer.  This function may be called
        //   by an external application without the player button being
        //   pressed down.

        // Parameters:
        //   None

        SetCineRunning(false);
        SetImageFromFile(false);
        BufferImageForPreview();
        PlayCine(false);

        // we apply averaging to draw if interrupted during averaged playback
        //   Not necessary to call ApplyAveraging again if averaging was turned off
        //   before interruption of playback.  This is because ApplyAveraging(FALSE)
        //   is called whenever averaging is turned off.
        ApplyAveraging(true);

    }

    /// <summary>
    /// Averaging and the cleared VB correction are set before PlayCine, so the first played frame
    /// already uses them.
    /// </summary>
    internal static void StartPlayingCine()
    {
        // Purpose:
        //   Start playing the CINE buffer.  This function may be called
        //   by an external application without the player button being
        //   pressed down.

        // Parameters:
        //   None
        SetVBCorrected(false);

        // always start playing cine with whatever averaging is selected!
        ApplyAveraging(GetAveraging());
        SetCineRunning(true);
        PlayCine(true);
    }


    internal static void SetTabIndex(int index)
    {
        iTabIndex = index;
    }

    internal static int GetTabIndex()
    {
        return iTabIndex;
    }

    internal static void CalibrateProbe()
    {
    }

    unsafe internal static void SetViewHandle(HWND__* handle)
    {
        hViewHandle = handle;
    }


    internal static void SetRemovedMeasurement(bool set)
    {
        bRemovedMeasurement = set;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetRemovedMeasurement()
    {
        return bRemovedMeasurement;
    }

    internal static void SetSavingImageFile(bool set)
    {
        bSavingImageFile = set;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetSavingImageFile()
    {
        return bSavingImageFile;
    }
}

#pragma warning restore 169
