using System.Runtime.InteropServices;

// The program's own declarations: its enums, the native records it keeps by pointer (with the
// sizes its allocations and offsets use), and the 4-byte holders of its managed objects.

internal enum tagCALCULATIONTYPE
{
    CALCULATIONS_NONE,
    CALCULATIONS_DISTANCE,
    CALCULATIONS_DISTANCE_ON_CALIPERS,
    CALCULATIONS_HC,
    CALCULATIONS_AC,
    CALCULATIONS_LEG_LENGTH,
    CALCULATIONS_THIGH_LENGTH,
    CALCULATIONS_ARM_LENGTH,
    BLADDER_CALCULATION,
}

internal enum tagCUSTOMERTYPE { NotSet, CUSTOMER_MEDICAL_E, CUSTOMER_MEDICAL_UCM, PALISADES }

/// <summary>
/// The purchased package. PACKAGE_NONE is what an unlicensed program has.
/// </summary>
internal enum tagPACKAGETYPE { PACKAGE_NONE, LITE, PRO, PROFESSIONAL_, PKG_INCH_VET, PKG_MULTILINGUAL, PKG_VB_LIST, PKG_EYE_CUP_1_PLUS_8 }

internal enum tagIMAGEFILTERTYPE { NO_FILTER, ACUIMAGES_DEFAULT_FILTER, SAPHENIA_DEFAULT_FILTER, CUSTOM_FILTER }

internal enum tagMEASUREMENT { MEAS_DESELECT, MEAS_DISTANCE, MEAS_CIRCLE, MEAS_ANGLE, MEAS_AREA }

/// <summary>
/// The cine player's state; each state has two spellings.
/// </summary>
internal enum tagPLAYER
{
    Stopped = 0, PLAYER_STOP = 0,
    Paused = 1, PLAYER_REVERSE = 1,
    Playing = 2, PLAYER_FORWARD = 2,
}

internal enum tagTABTYPE { TABTYPE_NONE, Auto, Advanced }

internal enum tagPROBESFOUNDSTATUS { PROBES_NOT_FOUND, PROBES_FOUND }

internal struct tagDISPLAYSIZE { public int cx; public int cy; }

/// <summary>The three TGC bands: near, middle and far field.</summary>
internal struct tagTGCGAINS { public int iTGC1; public int iTGC2; public int iTGC3; }

/// <summary>Image compensation: brightness and contrast (-1..1) and gamma; 0, 0, 1.01 is neutral.</summary>
internal struct tagCORRECTIONPARAMS { public float fBrightness; public float fContrast; public float fGamma; }

internal struct tagAERIALDATA { public float fArea; public float fCircumference; }

/// <summary>A gestational age and its spread (± days).</summary>
internal struct tagPERIOD { public int iWeeks; public int iDays; public int iRangeDays; }

/// <summary>One row of an OB table: the measured value in mm, then the tagPERIOD it gives.</summary>
internal struct CalibrationEntry { public double dValue; public double dWeeks; public double dDays; public double dRangeDays; }

internal struct tagMISCFILTERPARAMS { public int iFilterType; public int iFieldSize; public float fGain; public float fThreshold; }

/// <summary>
/// The settings that a page publishes (SetParamsIndices), ten ints as each page fills them: the
/// selections of the automatic and advanced pages' combo boxes first, the contrast at 4, the
/// intensity at 5 and the high voltage at 9; the code does not show what the others are.
/// </summary>
internal struct tagPARAMSINDICES
{
    public int iSelection1, iSelection2, iParam2, iParam3;
    public int iContrast, iIntensity;
    public int iParam6, iParam7, iParam8;
    public int iHighVoltage;
}

[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct tagDOWNLOADSETTINGS { }
[StructLayout(LayoutKind.Sequential, Size = 64)] internal struct tagPROBESETTINGS { }
[StructLayout(LayoutKind.Sequential, Size = 64)] internal struct tagPROBEPARAMS { }
[StructLayout(LayoutKind.Sequential, Size = 44)] internal struct tagPATIENTDATA { }
[StructLayout(LayoutKind.Sequential, Size = 1536)] internal struct tagPATIENTDATASTRING { }
[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct tagENTITYDATA { }
[StructLayout(LayoutKind.Sequential, Size = 56)] internal struct tagDISPLAYDATA { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct tagGENERALPREFERENCES { }
[StructLayout(LayoutKind.Sequential, Size = 64)] internal struct tagPREFERENCES { }
[StructLayout(LayoutKind.Sequential, Size = 32)] internal struct tagDISPLAYCOMPONENTS { }

/// <summary>A counted string: its characters' block at offset 0.</summary>
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct RawData { }

/// <summary>Arrays kept natively: data pointer at 0, count at 4, capacity at 8.</summary>
[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct PointerList { }
[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct PointArray { }
[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct ProbeSettingsList { }
[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct ParamsList { }

/// <summary>4-byte native holders of a GCHandle to one of the program's managed objects.</summary>
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct ImageEnhancementHandle { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct ImageGraphicsHandle { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct UsbProbeHandle { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct VolumeHandle { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct AutoBladderVolIntf { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct MeasurementsGraphics { }
internal unsafe struct USBProbeControlManager { public void* instanceHandle; }
