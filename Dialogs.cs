/*
 * Builds the program's dialogs from text templates and wires each one to a cached message map and
 * a data exchange. RegisterDialogTemplates pairs every dialog id with a factory that turns a
 * layout string into WinForms controls tagged with their ids. The Create functions then allocate a
 * zeroed dialog object, write picture file paths into it at fixed byte offsets, and create its
 * window by id from the registered template. A picture click becomes a WM_COMMAND that carries the
 * picture's id, and the message maps route it to a step handler. Slider moves arrive as
 * WM_HSCROLL, and the shared Apply button arrives as IDC_APPLY_SETTINGS.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Module1, the dialogs: their templates (the controls with the ids that their data exchange
/// binds, in the plainest layout), the dialog and window objects with their message maps, and the
/// blank pictures that their player and step pictures load.
/// </summary>
internal unsafe partial class Module1
{
    internal const int IDD_ABOUTBOX = 100, IDD_ADVANCED = 130, IDD_AUTOSCAN = 131, IDD_FARM = 132;
    internal const int IDD_IMAGE_ENHANCEMENT = 133, IDD_APP_ACCESS = 134, IDD_TAB_PAGES = 135;
    /// <summary>
    /// IDC_TAB_PAGES is the Tag of the tab control in the tab-pages template. IDC_APPLY_SETTINGS
    /// matches the B1245 button that ends every editable layout, so one id reaches each dialog's
    /// Apply handler.
    /// </summary>
    internal const int IDC_TAB_PAGES = 1241, IDC_APPLY_SETTINGS = 1245;

    private const uint WM_CREATE = 1, WM_SIZE = 5, WM_INITDIALOG = 0x110, WM_TIMER = 0x113, WM_POWERBROADCAST = 0x218;

    /// <summary>
    /// Each map is built on the first request by its Get...ThisMessageMap function and kept here,
    /// so later calls return the same map; null means the map is not built yet.
    /// </summary>
    private static AFX_MSGMAP* advancedMap, autoScanMap, farmMap, enhancementMap, splashMap, tabPagesMap, childFrameMap;

    // The templates: a caption, then the controls, each a kind and an id: T slider, C combo box,
    // P picture (it reports its clicks), E edit box, X check box, L static text, B the Apply button.
    private const string AdvancedLayout = "Advanced|T1050 T1051 T1052 T1058 T1060 T1061 C1004 C1034 P1110 P1111 P1112 P1113 P1204 P1205 P1209 P1210 " +
        "E1211 E1206 E1046 E1047 E1048 E1055 E1059 E1056 E1032 E1033 E1038 E1057 E1063 E1064 B1245";
    private const string AutoScanLayout = "Automatic scan|T1038 T1039 C1003 C1030 P1108 P1109 P1110 P1111 P1023 P1207 P1213 P1212 " +
        "E1208 E1214 E1034 E1035 E1216 E1027 E1028 E1031 E1036 E1065 E1066 B1245";
    private const string FarmLayout = "Exam|T1115 P1120 P1121 P1122 P1123 P1124 P1125 P1129 P1131 P1136 P1137 P1152 E1130 E1133 E1153 E1138 L1140 L1141 B1245";
    private const string EnhancementLayout = "Image enhancement|X1179 E1180 L1170 L1173 L1172 L1171 L1174 L1175 L1176 L1177 L1178 L1182 L1183 L1184 L1185 L1186 " +
        "E1187 E1188 E1189 E1190 E1191 E1192 E1193 E1194 E1195 E1196 E1200 L1215 L1216 L1217 L1218 L1219 E1221 L1222 X1224 L1225 E1226 E1228 E1214 E1227 B1245";

    // The pictures that each dialog's handlers load, by the offset of the member holding the path.
    private static readonly string[] pictureNames = { "stop", "pause", "play", "back", "forward", "back-off", "forward-off" };

    /// <summary>Registers the dialog templates with their maps and data exchange.</summary>
    internal static void RegisterDialogTemplates()
    {
        // Each registration ties a dialog id to three things: a factory for its controls, its
        // message map, and a data exchange delegate that casts the generic window pointer to that
        // dialog's own type. The cast is right only because the same id is used when an object of
        // that type is created.
        RegisterDialogTemplate(IDD_ADVANCED, () => BuildDialog(AdvancedLayout), GetAdvancedMessageMap(null), (w, dx) => ExchangeAdvancedDialogFields((CDlgAdvanced*)w, dx));
        RegisterDialogTemplate(IDD_AUTOSCAN, () => BuildDialog(AutoScanLayout), AutoScanGetMessageMap(null), (w, dx) => AutoScanDoDataExchange((CDlgAutoScan*)w, dx));
        RegisterDialogTemplate(IDD_FARM, () => BuildDialog(FarmLayout), FarmGetMessageMap(null), (w, dx) => FarmDoDataExchange((CDlgFarm*)w, dx));
        RegisterDialogTemplate(IDD_IMAGE_ENHANCEMENT, () => BuildDialog(EnhancementLayout), GetImageEnhancementMessageMap(null),
            (w, dx) => ExchangeImageEnhancementFields((CDlgAcuImageEnhancement*)w, dx));
        RegisterDialogTemplate(IDD_APP_ACCESS, () => BuildDialog("Access|E1201"), AppAccessGetMessageMap(null), (w, dx) => AppAccessDoDataExchange((CDlgAppAccess*)w, dx));
        RegisterDialogTemplate(IDD_ABOUTBOX, () => BuildDialog("About|L1155 L1232"), GetAboutDialogMessageMap(null), (w, dx) => ExchangeAboutDialogData((CAboutDlg*)w, dx));
        // The tab-pages template has no data exchange, and its root is a TabControl rather than a
        // form. CreateTabPages relies on this when it casts the control it finds from the window's
        // handle.
        RegisterDialogTemplate(IDD_TAB_PAGES, () =>
        {
            TabControl tabs = new TabControl { Tag = IDC_TAB_PAGES, Size = new Size(400, 380) };
            // The page order here fixes the indexes that CreateTabPages uses: 0 Automatic, 1
            // Advanced, 2 Exam, 3 Enhancement.
            tabs.TabPages.Add("Automatic");
            tabs.TabPages.Add("Advanced");
            tabs.TabPages.Add("Exam");
            tabs.TabPages.Add("Enhancement");
            return tabs;
        }, GetTabPagesMessageMap(null));
    }

    /// <summary>
    /// The layout must contain a '|', and its items must be separated by single spaces, because an
    /// empty item would fail on item[0]. For "About|L1155 L1232" the result is a 390 x 360 form
    /// captioned "About", holding two labels tagged 1155 and 1232 in a scrolling flow panel.
    /// </summary>
    private static Control BuildDialog(string layout)
    {
        string[] parts = layout.Split('|');
        Form form = new Form { Text = parts[0], ClientSize = new Size(390, 360), ShowInTaskbar = false };
        FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
        foreach (string item in parts[1].Split(' '))
            flow.Controls.Add(DialogControl(item[0], int.Parse(item.Substring(1))));
        form.Controls.Add(flow);
        return form;
    }

    /// <summary>
    /// Any letter other than T, C, P, X, L or B, including E, yields a 60-pixel text box.
    /// </summary>
    private static Control DialogControl(char kind, int id)
    {
        Control control;
        switch (kind)
        {
            case 'T':
                // Intensity and contrast run -100..100; the high voltage slider 0..255.
                control = new TrackBar { Minimum = id == 1061 ? 0 : -100, Maximum = id == 1061 ? 255 : 100, TickStyle = TickStyle.None, Width = 120 };
                break;
            case 'C': control = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 }; break;
            case 'P':
                // A notifying picture: its click is a command, as a button's.
                control = new PictureBox { Size = new Size(24, 24) };
                // The id goes in as wParam with a zero notification code, in the WM_COMMAND
                // layout. So clicking picture 1204 in the Advanced dialog matches the map entry
                // for 1204 and runs StepCineProgressBack.
                control.Click += (s, e) => Notify(control, WM_COMMAND, (uint)id, HandleOf(control));
                break;
            case 'X': control = new CheckBox { Text = id == 1224 ? "Compensation" : "", AutoSize = true }; break;
            case 'L': control = new Label { AutoSize = true }; break;
            case 'B': control = new Button { Text = "Apply" }; break;
            default: control = new TextBox { Width = 60 }; break;
        }
        // Every control built here carries its template id in Tag, just as the tab control carries
        // IDC_TAB_PAGES.
        control.Tag = id;
        return control;
    }

    /// <summary>The file of a blank placeholder picture, made on first use; each is one pixel
    /// wider than the one before it in pictureNames, so a picture can be told by its size.</summary>
    internal static string PicturePath(string name)
    {
        // Pictures live in a "pictures" folder beside the program; an existing file is returned as
        // it is and never rewritten.
        string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pictures"), file = Path.Combine(dir, name + ".png");
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(dir);
            // The width is 16 plus the name's index in pictureNames, so "stop" is 16 x 16 and
            // "play" is 18 x 16. A name missing from the list has index -1 and gives a picture 15
            // pixels wide.
            using (Bitmap blank = new Bitmap(16 + Array.IndexOf(pictureNames, name), 16))
                blank.Save(file, ImageFormat.Png);
        }
        return file;
    }

    /// <summary>
    /// Makes a dialog object, sets the picture paths ("offset name ..."), and creates its window
    /// from the template.
    /// </summary>
    private static CDialog* CreateDialogObject(uint id, int size, CWnd* parent, string pictures = "")
    {
        // calloc zeroes the whole object, so every member that is not set below starts at zero or
        // null.
        byte* dialog = (byte*)calloc(1u, (uint)size);
        // The words come in pairs: a byte offset into the object, then a picture name. "572 stop"
        // writes PicturePath("stop") into the member 572 bytes from the start, and an odd count of
        // words would make words[i + 1] run past the array.
        string[] words = pictures.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i += 2)
            ATL.RawData.Set(dialog + int.Parse(words[i]), PicturePath(words[i + 1]));
        // The paths are written before the window is created, so they are already in the object
        // when creation runs the handlers. On failure the object is freed and null is returned, so
        // callers must check for null.
        if (CreateDialogByResourceId((CDialog*)dialog, id, parent) == 0)
        {
            free(dialog);
            return null;
        }
        return (CDialog*)dialog;
    }

    /// <summary>
    /// These offsets must match the layout of CDlgAdvanced; AutoScan and Farm list their own
    /// offsets for the same pictures.
    /// </summary>
    internal static CDlgAdvanced* CreateAdvancedDialog(CWnd* parent) => (CDlgAdvanced*)CreateDialogObject(IDD_ADVANCED, sizeof(CDlgAdvanced), parent,
        "572 stop 576 pause 580 play 588 back 592 forward 596 back-off 600 forward-off");

    internal static CDlgAutoScan* CreateAutoScanDialog(CWnd* parent) => (CDlgAutoScan*)CreateDialogObject(IDD_AUTOSCAN, sizeof(CDlgAutoScan), parent,
        "592 stop 596 pause 600 play 608 back 612 forward 616 back-off 620 forward-off");

    internal static CDlgFarm* CreateFarmDialog(CWnd* parent) => (CDlgFarm*)CreateDialogObject(IDD_FARM, sizeof(CDlgFarm), parent,
        "520 back 524 forward 528 back-off 532 forward-off 544 stop 548 pause 552 play");

    internal static CDlgAcuImageEnhancement* CreateImageEnhancementDialog(CWnd* parent) =>
        (CDlgAcuImageEnhancement*)CreateDialogObject(IDD_IMAGE_ENHANCEMENT, sizeof(CDlgAcuImageEnhancement), parent);

    /// <summary>The About box, showing the program's version.</summary>
    internal static CAboutDlg* ShowAboutBox(CWnd* parent)
    {
        CAboutDlg* about = (CAboutDlg*)calloc(1u, (uint)sizeof(CAboutDlg));
        // Like the picture paths, the version string is set before creation; it is the version of
        // the assembly holding Module1.
        ATL.RawData.Set(&about->m_strVersion, "Version " + typeof(Module1).Assembly.GetName().Version);
        if (CreateDialogByResourceId((CDialog*)about, IDD_ABOUTBOX, parent) != 0)
            return about;
        free(about);
        return null;
    }

    /// <summary>The tab pages: the automatic, advanced, exam and image-enhancement dialogs, one on
    /// each page; the first page is shown.</summary>
    internal static CTabCntrlUIPages* CreateTabPages(CWnd* parent, int showTabPanes)
    {
        CTabCntrlUIPages* pages = (CTabCntrlUIPages*)calloc(1u, (uint)sizeof(CTabCntrlUIPages));
        pages->bShowTabPanes = showTabPanes;
        if (CreateDialogByResourceId((CDialog*)pages, IDD_TAB_PAGES, parent) == 0)
        {
            free(pages);
            return null;
        }
        // The window's root control is the TabControl built by the IDD_TAB_PAGES factory, and each
        // page's handle is wrapped as the parent window for one dialog.
        TabControl tabs = (TabControl)ControlOf(HandleOf((CWnd*)pages));
        CWnd* Page(int i) => CWndFromHandle(HandleOf(tabs.TabPages[i]));
        CreateAutoScanDialog(Page(0));
        CreateAdvancedDialog(Page(1));
        // Only the exam dialog's pointer is kept, in pFarmDialog; the pointers to the other three
        // dialogs are not stored.
        pFarmDialog = CreateFarmDialog(Page(2));
        CreateImageEnhancementDialog(Page(3));
        ShowTabPage(pages, 0);
        return pages;
    }

    /// <summary>The splash window, while the splash is enabled; its timer hides it.</summary>
    internal static CSplashWnd* ShowSplashScreen()
    {
        if (bSplashEnabled == 0)
            return null;
        CSplashWnd* splash = (CSplashWnd*)calloc(1u, (uint)sizeof(CSplashWnd));
        Form form = new Form { FormBorderStyle = FormBorderStyle.None, ClientSize = new Size(320, 120), ShowInTaskbar = false };
        form.Controls.Add(new Label { Text = "Ultrasound scanner", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        // The form is registered with the zeroed splash object and its map before it is shown, and
        // WM_CREATE is then sent directly. Its lParam is 0, so OnSplashCreate receives a null
        // create structure.
        int splashHandle = RegisterWindow(form, (CWnd*)splash, GetSplashMessageMap(splash));
        form.Show();
        SendMessageW(splashHandle, WM_CREATE, 0u, 0);
        return splash;
    }

    #region Message maps

    /// <summary>
    /// In the Advanced map, WM_INITDIALOG returns 1, while the Apply button and pictures 1204 and
    /// 1205 arrive as WM_COMMAND. A slider move first refreshes the controls and then applies the
    /// parameter indices.
    /// </summary>
    internal static AFX_MSGMAP* GetAdvancedThisMessageMap()
    {
        if (advancedMap == null)
            advancedMap = NewMessageMap(GetBaseMessageMap(),
                MsgEntry(WM_INITDIALOG, 0, 0, (w, m, wp, lp) => { ResetAdvancedDialogState((CDlgAdvanced*)w); return 1; }),
                MsgEntry(WM_COMMAND, 0, IDC_APPLY_SETTINGS, (w, m, wp, lp) => { ApplyProbeSettings((CDlgAdvanced*)w); return 0; }),
                MsgEntry(WM_COMMAND, 0, 1204, (w, m, wp, lp) => { StepCineProgressBack((CDlgAdvanced*)w); return 0; }),
                MsgEntry(WM_COMMAND, 0, 1205, (w, m, wp, lp) => { StepCineProgressForward((CDlgAdvanced*)w); return 0; }),
                MsgEntry(WM_HSCROLL, 0, 0, (w, m, wp, lp) => { InitializeAdvancedControls((CDlgAdvanced*)w); ApplyParamsIndices(); return 0; }));
        return advancedMap;
    }

    /// <summary>
    /// This map has the same shape as the Advanced one. Pictures 1023 and 1207 step the cine, and a
    /// slider move saves the parameter indices before ApplyParamsIndices runs.
    /// </summary>
    internal static AFX_MSGMAP* AutoScanGetThisMessageMap()
    {
        if (autoScanMap == null)
            autoScanMap = NewMessageMap(GetBaseMessageMap(),
                MsgEntry(WM_INITDIALOG, 0, 0, (w, m, wp, lp) => { AutoScanSetDialogState((CDlgAutoScan*)w); return 1; }),
                MsgEntry(WM_COMMAND, 0, IDC_APPLY_SETTINGS, (w, m, wp, lp) => { AutoScanApplyProbeSettings((CDlgAutoScan*)w); return 0; }),
                MsgEntry(WM_COMMAND, 0, 1023, (w, m, wp, lp) => { AutoScanStepCineBackward((CDlgAutoScan*)w); return 0; }),
                MsgEntry(WM_COMMAND, 0, 1207, (w, m, wp, lp) => { AutoScanStepCineForward((CDlgAutoScan*)w); return 0; }),
                MsgEntry(WM_HSCROLL, 0, 0, (w, m, wp, lp) => { AutoScanSaveParamsIndices((CDlgAutoScan*)w); ApplyParamsIndices(); return 0; }));
        return autoScanMap;
    }

    /// <summary>
    /// The exam map has no WM_INITDIALOG entry; pictures 1121 and 1122 step the slider down and up.
    /// </summary>
    internal static AFX_MSGMAP* FarmGetThisMessageMap()
    {
        if (farmMap == null)
            farmMap = NewMessageMap(GetBaseMessageMap(),
                MsgEntry(WM_COMMAND, 0, IDC_APPLY_SETTINGS, (w, m, wp, lp) => { FarmApplyProbeSettings((CDlgFarm*)w); return 0; }),
                MsgEntry(WM_COMMAND, 0, 1121, (w, m, wp, lp) => { FarmStepSliderDown((CDlgFarm*)w); return 0; }),
                MsgEntry(WM_COMMAND, 0, 1122, (w, m, wp, lp) => { FarmStepSliderUp((CDlgFarm*)w); return 0; }),
                MsgEntry(WM_HSCROLL, 0, 0, (w, m, wp, lp) => { FarmSaveParamsIndices((CDlgFarm*)w); ApplyParamsIndices(); return 0; }));
        return farmMap;
    }

    /// <summary>
    /// 1224 is the Compensation check box of the enhancement template, the only check box that the
    /// template captions.
    /// </summary>
    internal static AFX_MSGMAP* GetImageEnhancementThisMessageMap()
    {
        if (enhancementMap == null)
            enhancementMap = NewMessageMap(GetBaseMessageMap(),
                MsgEntry(WM_COMMAND, 0, IDC_APPLY_SETTINGS, (w, m, wp, lp) => { ApplyImageEnhancement((CDlgAcuImageEnhancement*)w); return 0; }),
                MsgEntry(WM_COMMAND, 0, 1224, (w, m, wp, lp) => { ToggleImageCompensation((CDlgAcuImageEnhancement*)w); return 0; }));
        return enhancementMap;
    }

    internal static AFX_MSGMAP* GetSplashThisMessageMap()
    {
        if (splashMap == null)
            splashMap = NewMessageMap(GetBaseMessageMap(),
                MsgEntry(WM_CREATE, 0, 0, (w, m, wp, lp) => OnSplashCreate((CSplashWnd*)w, (tagCREATESTRUCTW*)lp)),
                MsgEntry(WM_TIMER, 0, 0, (w, m, wp, lp) => { OnSplashTimer((CSplashWnd*)w, wp); return 0; }));
        return splashMap;
    }

    internal static AFX_MSGMAP* GetTabPagesThisMessageMap()
    {
        if (tabPagesMap == null)
            tabPagesMap = NewMessageMap(GetBaseMessageMap(),
                MsgEntry(WM_NOTIFY, TCN_SELCHANGE, IDC_TAB_PAGES, (w, m, wp, lp) => { int result; OnTabSelChange((CTabCntrlUIPages*)w, (tagNMHDR*)lp, &result); return result; }));
        return tabPagesMap;
    }

    internal static AFX_MSGMAP* GetChildFrameThisMessageMap()
    {
        if (childFrameMap == null)
            childFrameMap = NewMessageMap(GetBaseMessageMap(),
                MsgEntry(WM_POWERBROADCAST, 0, 0, (w, m, wp, lp) => (int)OnPowerBroadcast((CChildFrame*)w, wp, (uint)lp)),
                MsgEntry(WM_SIZE, 0, 0, (w, m, wp, lp) => { OnChildFrameSize((CChildFrame*)w, wp, lp & 0xFFFF, lp >> 16); return 0; }));
        return childFrameMap;
    }

    #endregion
}
