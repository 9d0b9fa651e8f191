/// <summary>
/// The program's window classes, as native records over their framework base (first field).
/// </summary>
internal struct CUIWindow
{
    public CDialog baseDialog;
    public CWnd m_FreezeBtn;
    public CWnd m_CaptureScreenBtn;
    public int m_nTGC_FIXED_BRIGHTNESS;
    public int m_nTGC_OUT_OF_RANGE;
    public CWnd m_wndCineSlider;
    public CWnd m_wndCineProgressCtrl;
    public CWnd m_wndViewControlTab;
}

internal struct CSeeMoreGPView
{
    public CView baseView;
    public int bShowTabPanes;
    public int bZoomMessageOnly;
    public int timerCount;
    public int isZoomInit;
    public int bDisableUndo;
    public int bUndoDrag;
    public int bIsImaging;
    public int bMeasurementMode;
    public int bDragging;
    public int nMeasureEntityCount;
    // The press and move handlers (Module1.ViewInput): where the dragged measurement started, its last
    // point and the length of a freehand outline so far (mm), and where the cursor is shown.
    public tagPOINT ptAnchor;
    public tagPOINT ptLast;
    public float fOutlineLength;
    public tagPOINT ptCursor;
    public int bCursorShown;
}

internal struct CTabCntrlUIPages
{
    public CDialog baseDialog;
    public int bShowTabPanes;
}

internal struct CAboutDlg
{
    public CDialog baseDialog;
    public CWnd m_PackageMessage;
    public ATL.RawData m_strVersion;
}

internal struct CMainFrame { public CMDIFrameWnd baseFrame; }

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 284)]
internal struct CChildFrame { public CMDIChildWnd baseFrame; }

internal struct CSplashWnd { public CWnd baseWnd; }

internal struct CPictureCtrl { public CWnd baseWnd; }

internal struct CSeeMoreGPApp { public CWinApp baseApp; }

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 220)]
internal struct CSeeMoreGPDoc { public CDocument baseDocument; }

// The dialogs keep their members at the byte offsets that their handlers use.
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 2912)]
internal struct CDlgAcuImageEnhancement { public CDialog baseDialog; }

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 2720)]
internal struct CDlgAdvanced { public CDialog baseDialog; }

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 152)]
internal struct CDlgAppAccess { public CDialog baseDialog; }

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 2368)]
internal struct CDlgAutoScan { public CDialog baseDialog; }

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 2240)]
internal struct CDlgFarm { public CDialog baseDialog; }
