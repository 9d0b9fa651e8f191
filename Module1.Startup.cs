using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Module1: the program's windows (main frame, view and control panel) with their
/// message maps, the objects its framework code creates, and the start and close of the program.
/// </summary>
internal unsafe partial class Module1
{
    // Controls of the control panel (the UI window).
    internal const int IDC_FREEZE = 1000;
    internal const int IDC_CAPTURE_SCREEN = 1003;
    internal const int IDC_CINE_FORWARD = 1004;
    internal const int IDC_CINE_BACK = 1005;
    internal const int IDC_TGC_OUT_OF_RANGE = 1018;
    internal const int IDC_TGC_FIXED_BRIGHTNESS = 1019;
    internal const int IDC_CINE_SLIDER = 1231;
    internal const int IDC_VIEW_TAB = 1240;

    private const uint WM_CLOSE = 0x10, WM_NCLBUTTONDBLCLK = 0xA3, WM_KEYDOWN = 0x100, WM_COMMAND = 0x111, WM_HSCROLL = 0x114;
    private const uint WM_CHAR = 0x102, WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_LBUTTONDBLCLK = 0x203;
    private const uint WM_MOUSEWHEEL = 0x20A, WM_NOTIFY = 0x4E;
    private const int TCN_SELCHANGE = -551;

    internal static CUIWindow* pUiWindow;
    internal static CSeeMoreGPView* pView;
    internal static CDlgFarm* pFarmDialog;

    private static AFX_MSGMAP* uiWindowMap, viewMap, frameMap, baseOnlyMap;
    private static CRuntimeClass* docClass, viewClass, childFrameClass;

    private static CPoint PointOf(int lParam)
    {
        CPoint point;
        point.x = (short)(lParam & 0xFFFF);
        point.y = (short)(lParam >> 16);
        return point;
    }

    #region Message maps

    internal static AFX_MSGMAP* GetUiWindowThisMessageMap()
    {
        if (uiWindowMap == null)
            uiWindowMap = NewMessageMap(GetBaseMessageMap(),
                MsgEntry(WM_COMMAND, 0, IDC_FREEZE, (w, m, wp, lp) => { OnFreezeClicked((CUIWindow*)w); return 0; }),
                MsgEntry(WM_COMMAND, 0, IDC_CAPTURE_SCREEN, (w, m, wp, lp) => { OnCaptureClicked(); return 0; }),
                MsgEntry(WM_COMMAND, 0, IDC_CINE_FORWARD, (w, m, wp, lp) => { IncrementCineProgress((CUIWindow*)w); return 0; }),
                MsgEntry(WM_COMMAND, 0, IDC_CINE_BACK, (w, m, wp, lp) => { DecrementCineProgress((CUIWindow*)w); return 0; }),
                MsgEntry(WM_HSCROLL, 0, 0, (w, m, wp, lp) => { OnCineScroll((CUIWindow*)w, wp & 0xFFFF, wp >> 16, (CScrollBar*)CWndFromHandle(lp)); return 0; }),
                MsgEntry(WM_MOUSEWHEEL, 0, 0, (w, m, wp, lp) => OnUiMouseWheel((CUIWindow*)w, wp & 0xFFFF, (short)(wp >> 16), PointOf(lp))),
                MsgEntry(WM_NOTIFY, TCN_SELCHANGE, IDC_VIEW_TAB, (w, m, wp, lp) => { int result; OnTabChanged((CUIWindow*)w, (tagNMHDR*)lp, &result); return result; }));
        return uiWindowMap;
    }

    internal static AFX_MSGMAP* GetViewThisMessageMap()
    {
        if (viewMap == null)
            viewMap = NewMessageMap(GetBaseMessageMap(),
                MsgEntry(WM_LBUTTONDOWN, 0, 0, (w, m, wp, lp) => { HandleLeftButtonDown((CSeeMoreGPView*)w, wp, PointOf(lp)); return 0; }),
                MsgEntry(WM_MOUSEMOVE, 0, 0, (w, m, wp, lp) => { HandleMouseMove((CSeeMoreGPView*)w, wp, PointOf(lp)); return 0; }),
                MsgEntry(WM_LBUTTONUP, 0, 0, (w, m, wp, lp) => { HandleLeftButtonRelease((CSeeMoreGPView*)w, wp, PointOf(lp)); return 0; }),
                MsgEntry(WM_CHAR, 0, 0, (w, m, wp, lp) => { HandleChar((CSeeMoreGPView*)w, wp); return 0; }),
                MsgEntry(WM_LBUTTONDBLCLK, 0, 0, (w, m, wp, lp) => { HandleLeftButtonDblClk((CSeeMoreGPView*)w, wp, PointOf(lp)); return 0; }),
                MsgEntry(WM_KEYDOWN, 0, 0, (w, m, wp, lp) => { HandleKeyDown((CSeeMoreGPView*)w, wp, 1, 0); return 0; }));
        return viewMap;
    }

    /// <summary>
    /// The main frame: the wheel steps the cine, the arrow keys step it one frame, and closing
    /// the frame closes the program.
    /// </summary>
    private static AFX_MSGMAP* GetMainFrameThisMessageMap(CMainFrame* frame)
    {
        if (frameMap == null)
            frameMap = NewMessageMap(GetMainFrameMessageMap(frame),
                MsgEntry(WM_MOUSEWHEEL, 0, 0, (w, m, wp, lp) => OnMouseWheelStep((CMainFrame*)w, wp & 0xFFFF, (short)(wp >> 16), PointOf(lp))),
                MsgEntry(WM_CLOSE, 0, 0, (w, m, wp, lp) => { CloseMainFrame((CMainFrame*)w); return 0; }),
                MsgEntry(WM_NCLBUTTONDBLCLK, 0, 0, (w, m, wp, lp) =>
                {
                    tagMSG msg = default(tagMSG);
                    *(int*)((byte*)&msg + 4) = (int)m;
                    return TranslateNcDoubleClick((CMainFrame*)w, &msg);
                }),
                MsgEntry(WM_KEYDOWN, 0, 0, (w, m, wp, lp) =>
                {
                    if (wp == (uint)Keys.Right)
                        StepCineProgressForward((CMainFrame*)w);
                    else if (wp == (uint)Keys.Left)
                        StepCineProgressBackward((CMainFrame*)w);
                    return 0;
                }));
        return frameMap;
    }

    // The other windows' maps route nothing of their own yet.
    private static AFX_MSGMAP* BaseOnlyMap()
    {
        if (baseOnlyMap == null)
            baseOnlyMap = NewMessageMap(GetBaseMessageMap());
        return baseOnlyMap;
    }

    internal static AFX_MSGMAP* GetAppThisMessageMap() { return BaseOnlyMap(); }
    internal static AFX_MSGMAP* GetAboutDialogThisMessageMap() { return BaseOnlyMap(); }
    internal static AFX_MSGMAP* GetDocThisMessageMap() { return BaseOnlyMap(); }
    internal static AFX_MSGMAP* AppAccessGetThisMessageMap() { return BaseOnlyMap(); }

    #endregion

    #region Objects the framework code creates

    internal static CRuntimeClass* GetDocStaticRuntimeClass()
    {
        if (docClass == null)
            docClass = NewRuntimeClass("Document", sizeof(CSeeMoreGPDoc));
        return docClass;
    }

    internal static CRuntimeClass* GetViewStaticRuntimeClass()
    {
        if (viewClass == null)
            viewClass = NewRuntimeClass("View", sizeof(CSeeMoreGPView));
        return viewClass;
    }

    internal static CRuntimeClass* GetChildFrameThisClass()
    {
        if (childFrameClass == null)
            childFrameClass = NewRuntimeClass("ChildFrame", sizeof(CChildFrame));
        return childFrameClass;
    }

    // The native blocks come zeroed from the allocator, which is the objects' initial state.
    internal static CSeeMoreGPDoc* ConstructSeeMoreGPDoc(CSeeMoreGPDoc* document) { return document; }
    internal static CSeeMoreGPView* ConstructSeeMoreGPView(CSeeMoreGPView* view) { return view; }
    internal static CChildFrame* ConstructChildFrame(CChildFrame* frame) { return frame; }

    // Nothing of the program's static objects needs cleaning at exit.
    internal static void OnExitDestroy() { }
    internal static void OnExitDocumentCleanup() { }
    internal static void OnExitViewCleanup() { }
    internal static void OnExitUiCleanup() { }

    internal static void HideSplashScreen(CSplashWnd* splash)
    {
        WndShowWindow((CWnd*)splash, 0);
    }

    /// <summary>Selects a page and shows its dialog; the other pages' dialogs are hidden.</summary>
    internal static void ShowTabPage(CTabCntrlUIPages* pages, int page)
    {
        TabControl tabs = ControlOf(*(int*)((byte*)pages + 32)) as TabControl;
        if (tabs == null || page < 0 || page >= tabs.TabCount)
            return;
        tabs.SelectedIndex = page;
        for (int i = 0; i < tabs.TabCount; i++)
            foreach (Control dialog in tabs.TabPages[i].Controls)
                dialog.Visible = i == page;
    }

    internal static void UpdateAdvancedDialogDisplay(CDlgAdvanced* dialog)
    {
        UpdateDialogData((CWnd*)dialog, 0);
    }

    /// <summary>Moves the Farm dialog's slider (its handle at byte 720).</summary>
    internal static void FarmSetSliderPosition(CDlgFarm* dialog, int position)
    {
        SendMessageW(*(int*)((byte*)dialog + 720), 0x405u, 1u, position);
    }

    internal static void AutoScanDestruct(CDlgAutoScan* dialog)
    {
    }

    internal static int LoadFromFile(CPictureCtrl* picture, RawData* path)
    {
        PictureBox box = ControlOf(*(int*)((byte*)picture + 32)) as PictureBox;
        string file = ATL.RawData.Get(path);
        if (box == null || !System.IO.File.Exists(file))
            return 0;
        box.Image = Image.FromFile(file);
        return 1;
    }

    #endregion

    #region Start and close

    /// <summary>
    /// The Freeze button: freezes a running probe, or runs a frozen one.
    /// </summary>
    internal static void OnFreezeClicked(CUIWindow* ui)
    {
        Control button = ControlOf(*(int*)((byte*)&ui->m_FreezeBtn + 32));
        if (GetScanRunning())
            StopRunningProbe();
        else
            StartRunningProbe();
        if (button != null)
            button.Text = GetScanRunning() ? "Freeze" : "Run";
    }

    /// <summary>
    /// Applies the settings that a page published (SetParamsIndices after SetAutoChange or
    /// SetAdvChange) to the probe and the image, and clears the change flags.
    /// </summary>
    internal static void ApplyParamsIndices()
    {
        if (!GetAutoChange() && !GetAdvChange())
            return;
        tagPARAMSINDICES indices = GetParamsIndices();
        SetProbeIntensity(indices.iIntensity);
        SetProbeContrast(indices.iContrast);
        prbSetHighVoltage((byte)indices.iHighVoltage);
        SetAutoChange(false);
        SetAdvChange(false);
        if (!GetImageAScan())
            RedrawDisplay();
    }

    /// <summary>The Capture button: saves the image on the screen as a file beside the program.</summary>
    internal static void OnCaptureClicked()
    {
        BufferImageForPreview();
        using (Bitmap shot = Image.FromHbitmap(usImage.GetScreenBitmap()))
            shot.Save(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Capture " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".png"));
    }

    internal static void CloseProgram()
    {
        if (GetCineRunning())
            StopPlayingCine();
        if (usImage != null && GetScanRunning())
            StopRunningProbe();
    }

    /// <summary>
    /// Creates the program's objects, finds and selects the probe, opens the main frame with its
    /// view and control panel, and sets up the imaging of the selected probe.
    /// </summary>
    internal static Form InitializeProgram()
    {
        CreateUsbProbe();
        CreateUsbProbeManager();
        CreateMeasurementsGraphics();
        CreateAutoBladderVolume();
        CreateImageEnhancement();
        usImage = new USImage();
        if (InitializeProbes() > 0)
            SelectProbe(0);
        // The filter chosen before, from its parameter file.
        int* filterParams = stackalloc int[ImageEnhancement.ACU_FILTER_PARAMS];
        tagMISCFILTERPARAMS filter;
        ReadAcuFilterParamsFile(filterParams, &filter);

        CMainFrame* frame = (CMainFrame*)calloc(1u, (uint)sizeof(CMainFrame));
        SetWindowFrame(frame);
        Form form = new Form { Text = "Ultrasound scanner", ClientSize = new Size(1240, 520), KeyPreview = true };
        Panel viewPanel = new ViewWindow { Bounds = new Rectangle(0, 0, 640, 520), BackColor = Color.Black };
        Panel uiPanel = CreateControlPanel(new Rectangle(640, 0, 600, 520));
        form.Controls.Add(viewPanel);
        form.Controls.Add(uiPanel);
        RegisterWindow(form, (CWnd*)frame, GetMainFrameThisMessageMap(frame));
        form.Menu = CreateMainMenu();

        pView = (CSeeMoreGPView*)CreateSeeMoreGPView();
        int viewHandle = RegisterWindow(viewPanel, (CWnd*)pView, GetViewMessageMap(pView));
        SetViewHandle((HWND__*)viewHandle);
        SetImageHandle((HWND__*)viewHandle);

        pUiWindow = (CUIWindow*)calloc(1u, (uint)sizeof(CUIWindow));
        RegisterWindow(uiPanel, (CWnd*)pUiWindow, GetUiWindowMessageMap(pUiWindow), (w, dx) => ExchangeUiWindowData((CUIWindow*)w, dx));
        UpdateDialogData((CWnd*)pUiWindow, 0);
        // The cine slider is also the control that shows the cine position.
        pUiWindow->m_wndCineProgressCtrl.m_hWnd = pUiWindow->m_wndCineSlider.m_hWnd;
        RegisterWindow(DialogChild(uiPanel, IDC_VIEW_TAB), &pUiWindow->m_wndViewControlTab);

        usImage.InitializeDisplay(viewPanel.Handle, viewPanel.ClientSize.Width, viewPanel.ClientSize.Height);
        InitializePerProbeSelection();
        ((TrackBar)DialogChild(uiPanel, IDC_CINE_SLIDER)).Maximum = Math.Max(1, GetCineFrames() - 1);
        SetApplicationInitialized(true);
        RegisterDialogTemplates();
        // The control panel hosts the dialogs on its tab pages.
        CTabCntrlUIPages* pages = CreateTabPages((CWnd*)pUiWindow, 1);
        if (pages != null)
            ControlOf(HandleOf((CWnd*)pages)).Location = new Point(195, 10);
        return form;
    }

    /// <summary>
    /// The menus: measuring, the calculations (a type starts them on the exam page, as its reset
    /// does) and their results, the image filter, the image's settings (each turned on and off,
    /// then the image is drawn again), the cine, and Help.
    /// </summary>
    private static MainMenu CreateMainMenu()
    {
        MenuItem Measure(string text, tagMEASUREMENT type) => new MenuItem(text, (s, e) =>
        {
            SetInMeasurementsDialog(type != tagMEASUREMENT.MEAS_DESELECT);
            SetMeasurementType(type);
        });
        MenuItem Calculation(string text, tagCALCULATIONTYPE type) => new MenuItem(text, (s, e) =>
        {
            SetCalculationType(type);
            if (type == tagCALCULATIONTYPE.CALCULATIONS_NONE)
                SetPerformingCalculations(false);
            else
                FarmResetMeasurements(pFarmDialog);
        });
        MenuItem Filter(string text, tagIMAGEFILTERTYPE type) => new MenuItem(text, (s, e) => SelectImageFilter(type));
        // An A-scan has no image to measure, change or play: these menus' items are off for it.
        MenuItem ImageMenu(string text, MenuItem[] items)
        {
            MenuItem menu = new MenuItem(text, items);
            menu.Popup += (s, e) => Array.ForEach(items, item => item.Enabled = !GetImageAScan());
            return menu;
        }
        MenuItem Toggle(string text, Action<bool> set) => new MenuItem(text, (s, e) =>
        {
            MenuItem item = (MenuItem)s;
            item.Checked = !item.Checked;
            set(item.Checked);
            RedrawDisplay();
        });
        return new MainMenu(new[]
        {
            ImageMenu("&Measure", new[]
            {
                Measure("&Distance", tagMEASUREMENT.MEAS_DISTANCE), Measure("&Circle", tagMEASUREMENT.MEAS_CIRCLE),
                Measure("&Angle", tagMEASUREMENT.MEAS_ANGLE), Measure("A&rea", tagMEASUREMENT.MEAS_AREA), Measure("&Off", tagMEASUREMENT.MEAS_DESELECT)
            }),
            ImageMenu("&Calculations", new[]
            {
                Calculation("&Distance", tagCALCULATIONTYPE.CALCULATIONS_DISTANCE),
                Calculation("Distance on &calipers", tagCALCULATIONTYPE.CALCULATIONS_DISTANCE_ON_CALIPERS),
                Calculation("&HC", tagCALCULATIONTYPE.CALCULATIONS_HC), Calculation("&AC", tagCALCULATIONTYPE.CALCULATIONS_AC),
                Calculation("&Leg length", tagCALCULATIONTYPE.CALCULATIONS_LEG_LENGTH),
                Calculation("&Thigh length", tagCALCULATIONTYPE.CALCULATIONS_THIGH_LENGTH),
                Calculation("A&rm length", tagCALCULATIONTYPE.CALCULATIONS_ARM_LENGTH),
                Calculation("&Bladder volume", tagCALCULATIONTYPE.BLADDER_CALCULATION), Calculation("&None", tagCALCULATIONTYPE.CALCULATIONS_NONE),
                new MenuItem("-"),
                new MenuItem("&OB", (s, e) => CalculateOB(GetCalculationType())),
                new MenuItem("&Urology volume", (s, e) => CalculateUrologyVolumes(GetCalculationType())),
                new MenuItem("A&FI", (s, e) => { if (GetNoOfDistanceMeasurements() >= 4) CalculateAmnioticFluidIndex(); })
            }),
            new MenuItem("&Filter", new[]
            {
                Filter("&None", tagIMAGEFILTERTYPE.NO_FILTER), Filter("&Speckle", tagIMAGEFILTERTYPE.ACUIMAGES_DEFAULT_FILTER),
                Filter("S&harpen", tagIMAGEFILTERTYPE.SAPHENIA_DEFAULT_FILTER), Filter("&Median", tagIMAGEFILTERTYPE.CUSTOM_FILTER)
            }),
            ImageMenu("&Image", new[]
            {
                Toggle("&Vertical flip", on => { usImage.SetImageVerticalOrientation(on); RebuildScanConverter(); }),
                Toggle("&Horizontal flip", on => { usImage.SetImageHorizontalOrientation(on); RebuildScanConverter(); }),
                Toggle("&Rotate 180°", on => usImage.RotateImage(on ? 180 : 0)),
                new MenuItem("&Zoom", (s, e) =>
                {
                    // A double click on the image takes the zoom back.
                    if (!GetZoom())
                    {
                        SetZoom(true);
                        usImage.TestZoomImage();
                        RedrawDisplay();
                    }
                }),
                Toggle("&TGC", on => { if (on) usImage.TurnOnTGC(); else usImage.TurnOffTGC(); }),
                Toggle("&Averaging", on => { SetAveraging(on); ApplyAveraging(on); }),
                Toggle("&Grid", on => SetGrid(on ? ConvertPosToGridScale(1) : 0)),
                Toggle("&Centerline", on => SetCenterline(on)), Toggle("&Biopsy guide", on => SetBiopsyGuide(on)),
                Toggle("R&F image", on =>
                {
                    // The frames change size, so a running scan stops first and runs again in the new mode.
                    bool running = GetScanRunning();
                    if (running)
                        StopRunningProbe();
                    usImage.SetImageRF(on);
                    InitializeImageVariables();
                    if (running)
                        StartRunningProbe();
                })
            }),
            ImageMenu("&Cine", new[] { new MenuItem("&Play", (s, e) => StartPlayingCine()), new MenuItem("&Stop", (s, e) => StopPlayingCine()) }),
            new MenuItem("&Help", new[] { new MenuItem("&About", (s, e) => ShowAboutBox(null)) })
        });
    }

    /// <summary>
    /// Sets the filter of the selected probe (off for NO_FILTER) and writes it to the filter
    /// parameter file, which the next start reads.
    /// </summary>
    private static void SelectImageFilter(tagIMAGEFILTERTYPE type)
    {
        ImageEnhancement filters = GetImageEnhancement(prbImgEnhancement);
        filters.SetImageFilterEnabled(GetProbeIndex(), type != tagIMAGEFILTERTYPE.NO_FILTER);
        filters.SetImageFilterType(GetProbeIndex(), (int)type);
        tagMISCFILTERPARAMS parameters = filters.miscParams;
        parameters.iFilterType = (int)type;
        fixed (int* pars = filters.iAcuParams)
            WriteAcuFilterParamsFile(pars, parameters);
    }

    /// <summary>
    /// The control panel: Freeze, screen capture, the cine slider with its step buttons, the TGC
    /// values and the tabs of the view controls; the dialogs' tab pages go beside them.
    /// </summary>
    private static Panel CreateControlPanel(Rectangle bounds)
    {
        Panel panel = new Panel { Bounds = bounds };
        panel.Controls.Add(new Button { Text = "Freeze", Tag = IDC_FREEZE, Bounds = new Rectangle(10, 10, 85, 30) });
        panel.Controls.Add(new Button { Text = "Capture", Tag = IDC_CAPTURE_SCREEN, Bounds = new Rectangle(100, 10, 85, 30) });
        panel.Controls.Add(new TrackBar { Tag = IDC_CINE_SLIDER, Bounds = new Rectangle(10, 50, 175, 45), TickStyle = TickStyle.None });
        panel.Controls.Add(new Button { Text = "<", Tag = IDC_CINE_BACK, Bounds = new Rectangle(10, 100, 85, 30) });
        panel.Controls.Add(new Button { Text = ">", Tag = IDC_CINE_FORWARD, Bounds = new Rectangle(100, 100, 85, 30) });
        panel.Controls.Add(new TextBox { Tag = IDC_TGC_OUT_OF_RANGE, Bounds = new Rectangle(10, 140, 85, 24), Visible = false });
        panel.Controls.Add(new TextBox { Tag = IDC_TGC_FIXED_BRIGHTNESS, Bounds = new Rectangle(100, 140, 85, 24), Visible = false });
        TabControl tabs = new TabControl { Tag = IDC_VIEW_TAB, Bounds = new Rectangle(10, 175, 175, 120) };
        tabs.TabPages.Add("Image");
        tabs.TabPages.Add("TGC");
        panel.Controls.Add(tabs);
        return panel;
    }

    #endregion
}

internal static unsafe class ScannerProgram
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Module1.SetSplashEnabled(1);
        Module1.ShowSplashScreen();
        Form form = Module1.InitializeProgram();
        if (Module1.prbGetNumberAttachedProbes() > 0)
            Module1.StartRunningProbe();
        Application.Run(form);
        Module1.exit(0);
    }
}
