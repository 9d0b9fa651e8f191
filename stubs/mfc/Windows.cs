// Stand-in for the Win32 user and GDI functions, the GDI+ flat API and the MFC window, dialog,
// data-exchange and message-map machinery that the program calls, on Windows Forms.
//
// Windows. An HWND is a small integer key to a Windows Forms control. A window of the program
// gets its HWND from RegisterWindow(control, window object, message map, DoDataExchange), which
// also stores it in the object's m_hWnd (byte 32). Any other control gets one when the code
// first asks for it; a dialog's child control is found by its id, which is the control's Tag
// (an int). SendMessageW answers the control messages that the code sends (combo box CB_*,
// trackbar or progress bar TBM_GETPOS/TBM_SETPOS, TCM_GETCURSEL) and passes every other message
// to the window's message map. The calls run on the control's own thread.
//
// Message maps. A window class builds its map once with NewMessageMap(base map, MsgEntry(...),
// ...) (the base map being its base class's map, e.g. GetBaseMessageMap()), returns it from its
// Get...ThisMessageMap function and passes it to RegisterWindow. DispatchMessageMap then routes
// to the map's handlers: SendMessageW and WindowProcBase for any message, timers (WM_TIMER), the
// window's own mouse, key, size and close input (WM_LBUTTONDOWN ... WM_MOUSEWHEEL, WM_KEYDOWN,
// WM_CHAR, WM_SIZE, WM_CLOSE), and the events of its child controls that have an id: a button
// click or combo box selection as WM_COMMAND (BN_CLICKED, CBN_SELCHANGE; lParam the child's HWND), a
// trackbar's scroll as WM_HSCROLL/WM_VSCROLL (SB_THUMBTRACK and the position; lParam the child's
// HWND) and a tab change as WM_NOTIFY (TCN_SELCHANGE). A child's command or notification goes to
// the nearest enclosing window with a map, and back to the child's own map (reflection) if that
// one has no entry for it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

unsafe internal partial class Module1
{
    internal const uint TCM_GETCURSEL = 0x130B;

    sealed class AfxWindow
    {
        internal Control Control;
        internal CWnd* Object;
        internal bool OwnsObject;
        internal AFX_MSGMAP* Map;
        internal AfxDdxHandler Ddx;
        internal bool Closing, InClose, Hooked;
        internal Dictionary<uint, Timer> Timers = new Dictionary<uint, Timer>();
    }

    static readonly Dictionary<int, AfxWindow> afxWindows = new Dictionary<int, AfxWindow>();
    static readonly Dictionary<Control, int> afxHandles = new Dictionary<Control, int>();
    static readonly HashSet<Control> afxHooked = new HashSet<Control>();
    static int afxNextHandle = 0x100;

    /// <summary>Makes a control a window of the program: its HWND goes to wnd->m_hWnd, and its
    /// messages, timers and child events go to map; ddx is its DoDataExchange.</summary>
    internal static int RegisterWindow(Control control, CWnd* wnd = null, AFX_MSGMAP* map = null, AfxDdxHandler ddx = null)
    {
        int h = HandleOf(control);
        AfxWindow w = WindowOf(h);
        if (wnd != null)
        {
            if (w.OwnsObject)
                free(w.Object);
            w.Object = wnd;
            w.OwnsObject = false;
            wnd->m_hWnd = (HWND__*)h;
        }
        if (ddx != null)
            w.Ddx = ddx;
        if (map != null)
        {
            w.Map = map;
            HookWindow(h, control);
        }
        return h;
    }

    /// <summary>The HWND of a control, given one on first use; forgotten when it is disposed.</summary>
    internal static int HandleOf(Control control)
    {
        int h;
        lock (afxWindows)
        {
            if (afxHandles.TryGetValue(control, out h))
                return h;
            h = afxNextHandle++;
            afxHandles[control] = h;
            afxWindows[h] = new AfxWindow { Control = control };
        }
        control.Disposed += (s, e) => ForgetWindow(control);
        return h;
    }

    static void ForgetWindow(Control control)
    {
        AfxWindow w;
        lock (afxWindows)
        {
            if (!afxHandles.TryGetValue(control, out int h))
                return;
            w = afxWindows[h];
            afxWindows.Remove(h);
            afxHandles.Remove(control);
            afxHooked.Remove(control);
        }
        foreach (Timer t in w.Timers.Values)
            t.Dispose();
        if (w.OwnsObject)
            free(w.Object);
    }

    static AfxWindow WindowOf(int h)
    {
        lock (afxWindows)
            return afxWindows.TryGetValue(h, out AfxWindow w) ? w : null;
    }

    /// <summary>The control of an HWND, or null.</summary>
    internal static Control ControlOf(int h) => WindowOf(h)?.Control;

    static int HandleOf(CWnd* wnd) => wnd == null ? 0 : *(int*)((byte*)wnd + 32);

    /// <summary>CWnd::FromHandle: the window object of an HWND (a zeroed CWnd holding just the
    /// handle when the control has no object of the program), or null.</summary>
    internal static CWnd* CWndFromHandle(int h)
    {
        AfxWindow w = WindowOf(h);
        if (w == null)
            return null;
        lock (w)
        {
            if (w.Object == null)
            {
                w.Object = (CWnd*)calloc(1u, (uint)sizeof(CWnd));
                w.Object->m_hWnd = (HWND__*)h;
                w.OwnsObject = true;
            }
            return w.Object;
        }
    }

    static int OnUi(Control c, Func<int> f) => c.InvokeRequired ? (int)c.Invoke(f) : f();

    internal static Control DialogChild(Control dialog, int id)
    {
        if (dialog != null)
            foreach (Control c in dialog.Controls)
            {
                if (c.Tag is int t && t == id)
                    return c;
                Control d = DialogChild(c, id);
                if (d != null)
                    return d;
            }
        return null;
    }

    internal static CWnd* GetDialogItem(CWnd* dialog, int nID)
    {
        Control c = DialogChild(ControlOf(HandleOf(dialog)), nID);
        return c == null ? null : CWndFromHandle(HandleOf(c));
    }

    internal static CWnd* WndGetDlgItem(CWnd* dialog, int nID) => GetDialogItem(dialog, nID);

    internal static int SendMessageW(HWND__* hWnd, uint message, uint wParam, int lParam) => SendMessageW((int)(nint)hWnd, message, wParam, lParam);

    internal static int SendMessageW(int hWnd, uint message, uint wParam, int lParam)
    {
        Control c = ControlOf(hWnd);
        return c == null ? 0 : OnUi(c, () => ControlMessage(hWnd, c, message, wParam, lParam));
    }

    static int ControlMessage(int h, Control c, uint message, uint wParam, int lParam)
    {
        string text() => lParam == 0 ? "" : new string((char*)(uint)lParam);
        int index = (int)wParam;
        if (c is ComboBox combo)
            switch (message)
            {
                case 0x143: return combo.Items.Add(text());                        // CB_ADDSTRING
                case 0x146: return combo.Items.Count;                            // CB_GETCOUNT
                case 0x147: return combo.SelectedIndex;                          // CB_GETCURSEL
                case 0x14E:                                                      // CB_SETCURSEL
                    if (index < -1 || index >= combo.Items.Count)
                        return -1;
                    combo.SelectedIndex = index;
                    return index;
                case 0x158:                                                      // CB_FINDSTRINGEXACT
                    return combo.FindStringExact(text(), index < combo.Items.Count ? index : -1);
            }
        if (message == 0x400 || message == 0x405)                                // TBM_GETPOS, TBM_SETPOS
        {
            if (c is TrackBar bar)
            {
                if (message == 0x405)
                    bar.Value = Math.Max(bar.Minimum, Math.Min(bar.Maximum, lParam));
                return bar.Value;
            }
            if (c is ProgressBar progress)
            {
                if (message == 0x405)
                    progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, lParam));
                return progress.Value;
            }
        }
        if (message == TCM_GETCURSEL && c is TabControl tab)
            return tab.SelectedIndex;
        DispatchTo(h, message, wParam, lParam, out int result);
        return result;
    }

    /// <summary>Passes a message to the map of the window h; false when it has no entry for it.</summary>
    static bool DispatchTo(int h, uint message, uint wParam, int lParam, out int result)
    {
        AfxWindow w = WindowOf(h);
        int r = 0;
        bool handled = w != null && w.Map != null && DispatchMessageMap(w.Map, CWndFromHandle(h), message, wParam, lParam, &r);
        result = r;
        return handled;
    }

    /// <summary>Makes a map entry whose handler is a managed delegate (kept by a GCHandle).</summary>
    internal static AFX_MSGMAP_ENTRY MsgEntry(uint message, int code, int id, AfxMsgHandler handler) =>
        new AFX_MSGMAP_ENTRY { nMessage = message, nCode = (uint)code, nID = (uint)id, nLastID = (uint)id, handler = GCHandle.ToIntPtr(GCHandle.Alloc(handler)) };

    /// <summary>Makes a map entry whose handler is a static method.</summary>
    internal static AFX_MSGMAP_ENTRY MsgEntry(uint message, int code, int id, delegate*<CWnd*, uint, uint, int, int> handler) =>
        new AFX_MSGMAP_ENTRY { nMessage = message, nCode = (uint)code, nID = (uint)id, nLastID = (uint)id, pfn = (IntPtr)handler };

    /// <summary>Builds a message map in native memory; it lives as long as the program.</summary>
    internal static AFX_MSGMAP* NewMessageMap(AFX_MSGMAP* baseMap, params AFX_MSGMAP_ENTRY[] entries)
    {
        var map = (AFX_MSGMAP*)calloc(1u, (uint)sizeof(AFX_MSGMAP));
        map->pBaseMap = baseMap;
        map->nCount = entries.Length;
        map->lpEntries = (AFX_MSGMAP_ENTRY*)calloc((uint)entries.Length, (uint)sizeof(AFX_MSGMAP_ENTRY));
        for (int i = 0; i < entries.Length; i++)
            map->lpEntries[i] = entries[i];
        return map;
    }

    /// <summary>
    /// Routes a message for the window object wnd through map and then its base maps, and calls the
    /// first entry that matches it: for WM_COMMAND (0x111) the notification code is HIWORD(wParam)
    /// and the id LOWORD(wParam); for WM_NOTIFY (0x4E) both come from the tagNMHDR that lParam
    /// points to; an entry matches when its message is the same and, for those two, its code is
    /// the same and the id lies in nID..nLastID. The handler gets (wnd, message, wParam, lParam);
    /// its result goes to *pResult. Returns false when no entry matches.
    /// </summary>
    internal static bool DispatchMessageMap(AFX_MSGMAP* map, CWnd* wnd, uint message, uint wParam, int lParam, int* pResult)
    {
        uint code = 0, id = 0;
        bool byId = message == 0x111 || message == 0x4E;
        if (message == 0x111)
        {
            code = wParam >> 16;
            id = wParam & 0xFFFF;
        }
        else if (message == 0x4E && lParam != 0)
        {
            code = ((tagNMHDR*)(uint)lParam)->code;
            id = ((tagNMHDR*)(uint)lParam)->idFrom;
        }
        for (; map != null; map = map->pBaseMap)
            for (int i = 0; i < map->nCount; i++)
            {
                AFX_MSGMAP_ENTRY* e = &map->lpEntries[i];
                if (e->nMessage != message || byId && (e->nCode != code || id < e->nID || id > e->nLastID))
                    continue;
                int r = e->pfn != IntPtr.Zero ? ((delegate*<CWnd*, uint, uint, int, int>)e->pfn)(wnd, message, wParam, lParam)
                    : ((AfxMsgHandler)GCHandle.FromIntPtr(e->handler).Target)(wnd, message, wParam, lParam);
                if (pResult != null)
                    *pResult = r;
                return true;
            }
        return false;
    }

    static void HookWindow(int h, Control c)
    {
        MouseEventHandler mouse(uint left, uint right) => (s, e) =>
            DispatchTo(h, e.Button == MouseButtons.Right ? right : left, MouseKeys(e.Button), e.Y << 16 | e.X & 0xFFFF, out _);
        AfxWindow w = WindowOf(h);
        if (w.Hooked)
            return;
        w.Hooked = true;
        c.MouseDown += mouse(0x201, 0x204);
        c.MouseUp += mouse(0x202, 0x205);
        c.MouseDoubleClick += mouse(0x203, 0x206);
        c.MouseMove += mouse(0x200, 0x200);
        c.MouseWheel += (s, e) =>
        {
            Point p = c.PointToScreen(e.Location);
            DispatchTo(h, 0x20A, (uint)(e.Delta << 16) | MouseKeys(e.Button), p.Y << 16 | p.X & 0xFFFF, out _);
        };
        c.KeyDown += (s, e) => DispatchTo(h, 0x100, (uint)e.KeyValue, 1, out _);
        if (!(c is Form))
            c.KeyPress += (s, e) => DispatchTo(h, 0x102, e.KeyChar, 1, out _);
        c.Resize += (s, e) => DispatchTo(h, 5, 0, c.ClientSize.Height << 16 | c.ClientSize.Width & 0xFFFF, out _);
        if (c is Form form)
            form.FormClosing += (s, e) =>
            {
                if (w.Closing)
                    return;
                w.InClose = true;
                try
                {
                    // The map's OnClose closes the window by calling base_OnClose.
                    e.Cancel = DispatchTo(h, 0x10, 0, 0, out _) && !w.Closing;
                }
                finally
                {
                    w.InClose = false;
                }
            };
        HookControl(c); // its own events, reflected to it when its parent has no entry for them
        foreach (Control child in c.Controls)
            HookTree(child);
    }

    /// <summary>A view's window: a panel that a click gives the keyboard focus, as a view takes it,
    /// and that paints the program's display again where it was covered (by a menu, say).</summary>
    internal sealed class ViewWindow : Panel
    {
        public ViewWindow() { SetStyle(ControlStyles.Selectable, true); }

        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (usImage != null)
                RefreshTheDisplay();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }
    }

    static void HookTree(Control c)
    {
        if (c.Tag is int)
            HookControl(c);
        foreach (Control child in c.Controls)
            HookTree(child);
    }

    /// <summary>Turns a control's events into the command and notification messages of Windows.</summary>
    static void HookControl(Control c)
    {
        lock (afxWindows)
            if (!afxHooked.Add(c))
                return;
        int h = HandleOf(c), id = c.Tag is int t ? t : 0;
        uint command(int code) => (uint)(code << 16 | id & 0xFFFF);
        if (c is ButtonBase)
            c.Click += (s, e) => Notify(c, 0x111, command(0), h);
        else if (c is ComboBox combo)
            combo.SelectedIndexChanged += (s, e) => Notify(c, 0x111, command(1), h);
        else if (c is TrackBar bar)
            bar.Scroll += (s, e) => Notify(c, bar.Orientation == Orientation.Horizontal ? 0x114u : 0x115u, (uint)(bar.Value << 16 | 5), h);
        else if (c is TabControl tab)
            tab.SelectedIndexChanged += (s, e) =>
            {
                var n = (tagNMHDR*)calloc(1u, (uint)sizeof(tagNMHDR));
                n->hwndFrom = h;
                n->idFrom = (uint)id;
                n->code = unchecked((uint)-551); // TCN_SELCHANGE
                try { Notify(c, 0x4E, (uint)id, (int)n); }
                finally { free(n); }
            };
    }

    static void Notify(Control c, uint message, uint wParam, int lParam)
    {
        for (Control p = c.Parent; p != null; p = p.Parent)
        {
            AfxWindow w;
            int ph;
            lock (afxWindows)
                w = afxHandles.TryGetValue(p, out ph) ? afxWindows[ph] : null;
            if (w != null && w.Map != null)
            {
                if (DispatchTo(ph, message, wParam, lParam, out _))
                    return;
                break;
            }
        }
        DispatchTo(HandleOf(c), message, wParam, lParam, out _);
    }

    static uint MouseKeys(MouseButtons b) =>
        ((b & MouseButtons.Left) != 0 ? 1u : 0) | ((b & MouseButtons.Right) != 0 ? 2u : 0) | ((b & MouseButtons.Middle) != 0 ? 0x10u : 0) |
        ((Control.ModifierKeys & Keys.Shift) != 0 ? 4u : 0) | ((Control.ModifierKeys & Keys.Control) != 0 ? 8u : 0);

    // Window state.
    internal static int EnableWindow(int hWnd, int bEnable)
    {
        Control c = ControlOf(hWnd);
        return c == null ? 0 : OnUi(c, () =>
        {
            int wasDisabled = c.Enabled ? 0 : 1;
            c.Enabled = bEnable != 0;
            return wasDisabled;
        });
    }

    internal static int WndEnableWindow(CWnd* wnd, int bEnable) => EnableWindow(HandleOf(wnd), bEnable);
    internal static int SetControlState(CWnd* wnd, int bEnable) => EnableWindow(HandleOf(wnd), bEnable);

    /// <summary>ShowWindow: 0 hides; 2, 6 and 7 minimize, 3 maximizes, 1 and 9 restore a form; any
    /// other value just shows.</summary>
    internal static int ShowWindow(int hWnd, int nCmdShow)
    {
        Control c = ControlOf(hWnd);
        return c == null ? 0 : OnUi(c, () =>
        {
            int wasVisible = c.Visible ? 1 : 0;
            if (c is Form form && nCmdShow != 0)
                form.WindowState = nCmdShow == 3 ? FormWindowState.Maximized
                    : nCmdShow == 2 || nCmdShow == 6 || nCmdShow == 7 ? FormWindowState.Minimized
                    : nCmdShow == 1 || nCmdShow == 9 ? FormWindowState.Normal : form.WindowState;
            c.Visible = nCmdShow != 0;
            return wasVisible;
        });
    }

    internal static int WndShowWindow(CWnd* wnd, int nCmdShow) => ShowWindow(HandleOf(wnd), nCmdShow);
    internal static int ShowHideWindow(CWnd* wnd, int nCmdShow) => ShowWindow(HandleOf(wnd), nCmdShow);

    /// <summary>Centers a window on alternateOwner, else on its parent or owner, else on the screen.</summary>
    internal static void CenterWindow(CWnd* wnd, CWnd* alternateOwner)
    {
        Control c = ControlOf(HandleOf(wnd));
        if (c == null)
            return;
        OnUi(c, () =>
        {
            Control on = ControlOf(HandleOf(alternateOwner)) ?? c.Parent ?? (c as Form)?.Owner;
            Rectangle r = on != null ? on.RectangleToScreen(on.ClientRectangle) : Screen.FromControl(c).WorkingArea;
            var p = new Point(r.X + (r.Width - c.Width) / 2, r.Y + (r.Height - c.Height) / 2);
            if (c is Form form)
                form.StartPosition = FormStartPosition.Manual;
            c.Location = c.Parent != null ? c.Parent.PointToClient(p) : p;
            return 0;
        });
    }

    /// <summary>A timer that sends WM_TIMER (0x113, wParam the id) to the window's map; the same
    /// id replaces the earlier timer. It ends with the window.</summary>
    internal static uint SetTimer(HWND__* hWnd, uint nIDEvent, uint uElapse, void* lpTimerFunc)
    {
        int h = (int)(nint)hWnd;
        AfxWindow w = WindowOf(h);
        return w == null ? 0 : (uint)OnUi(w.Control, () =>
        {
            if (w.Timers.TryGetValue(nIDEvent, out Timer old))
                old.Dispose();
            var t = new Timer { Interval = (int)Math.Max(1u, Math.Min(uElapse, int.MaxValue)) };
            t.Tick += (s, e) => DispatchTo(h, 0x113, nIDEvent, 0, out _);
            w.Timers[nIDEvent] = t;
            t.Start();
            return (int)nIDEvent;
        });
    }

    // Default processing: Windows Forms has already done it, so these only answer.
    internal static int WndDefault(CWnd* wnd) => 0;
    internal static int CallDefault(CWnd* wnd) => 0;
    internal static int CallDefaultWindowProc(CWnd* wnd) => 0;
    internal static int base_OnMouseWheel(CWnd* wnd) => 0;
    internal static void base_OnLButtonDown(CWnd* wnd) { }
    internal static void BaseHScroll(CWnd* wnd, uint nSBCode, uint nPos, CScrollBar* pScrollBar) { }
    internal static int base_PreTranslateMessage(CMDIFrameWnd* frame, tagMSG* pMsg) => 0;
    internal static int DialogPreTranslateMessage(CDialog* dialog, tagMSG* pMsg) => 0;
    internal static int ViewPreCreateWindow(CView* view, tagCREATESTRUCTW* cs) => 1;
    internal static int PreCreateMdiChildWindow(CMDIChildWnd* frame, tagCREATESTRUCTW* cs) => 1;
    internal static void OnMdiChildSize(CMDIChildWnd* frame, uint nType, int cx, int cy) { }
    internal static void OnDestroy(CFrameWnd* frame) { }

    /// <summary>CWnd::WindowProc: the message goes through the window's map.</summary>
    internal static int WindowProcBase(CWnd* wnd, uint message, uint wParam, int lParam)
    {
        DispatchTo(HandleOf(wnd), message, wParam, lParam, out int result);
        return result;
    }

    internal static int base_PostMessageW(CWnd* wnd, uint message, uint wParam, uint lParam)
    {
        int h = HandleOf(wnd);
        Control c = ControlOf(h);
        if (c == null || !c.IsHandleCreated)
            return 0;
        c.BeginInvoke((Action)(() => SendMessageW(h, message, wParam, (int)lParam)));
        return 1;
    }

    internal static void ActivateMdiChildFrame(CMDIChildWnd* frame, int nCmdShow)
    {
        int h = HandleOf((CWnd*)frame);
        ShowWindow(h, nCmdShow == -1 ? 5 : nCmdShow);
        Control c = ControlOf(h);
        if (c != null)
            OnUi(c, () =>
            {
                c.BringToFront();
                (c as Form)?.Activate();
                return 0;
            });
    }

    /// <summary>CFrameWnd::OnClose: closes the frame's window.</summary>
    internal static void base_OnClose(CFrameWnd* frame)
    {
        AfxWindow w = WindowOf(HandleOf((CWnd*)frame));
        if (w == null)
            return;
        w.Closing = true;
        if (!w.InClose)
            OnUi(w.Control, () =>
            {
                if (w.Control is Form form)
                    form.Close();
                else
                    w.Control.Dispose();
                return 0;
            });
    }

    /// <summary>~CFrameWnd: destroys the window if it still exists.</summary>
    internal static void DestructFrameWindow(CFrameWnd* frame)
    {
        Control c = ControlOf(HandleOf((CWnd*)frame));
        if (c != null)
            OnUi(c, () =>
            {
                c.Dispose();
                return 0;
            });
    }

    // Dialogs. A template id is made by a builder that the program registers; CDialog::Create
    // builds the controls, registers them for the dialog object, puts them in the parent, fills
    // them from the members (UpdateData(FALSE)) and sends WM_INITDIALOG.
    static readonly Dictionary<int, (Func<Control> build, IntPtr map, AfxDdxHandler ddx)> afxTemplates = new Dictionary<int, (Func<Control>, IntPtr, AfxDdxHandler)>();

    internal static void RegisterDialogTemplate(int nIDTemplate, Func<Control> build, AFX_MSGMAP* map = null, AfxDdxHandler ddx = null)
    {
        lock (afxTemplates)
            afxTemplates[nIDTemplate] = (build, (IntPtr)map, ddx);
    }

    internal static int CreateDialogFromTemplateName(CDialog* dialog, ushort nIDTemplate, CWnd* pParentWnd)
    {
        (Func<Control> build, IntPtr map, AfxDdxHandler ddx) t;
        lock (afxTemplates)
            if (!afxTemplates.TryGetValue(nIDTemplate, out t))
                return 0;
        Control parent = ControlOf(HandleOf(pParentWnd));
        Func<int> create = () =>
        {
            Control c = t.build();
            RegisterWindow(c, (CWnd*)dialog, (AFX_MSGMAP*)t.map, t.ddx);
            if (parent != null)
            {
                if (c is Form form)
                {
                    form.TopLevel = false;
                    form.FormBorderStyle = FormBorderStyle.None;
                }
                parent.Controls.Add(c);
            }
            c.Show();
            UpdateDialogData((CWnd*)dialog, 0);
            DispatchTo(HandleOf(c), 0x110, 0, 0, out _); // WM_INITDIALOG
            return 1;
        };
        return parent != null ? OnUi(parent, create) : create();
    }

    static CRuntimeClass* afxDialogClass, afxFrameClass;
    static AFX_MSGMAP* afxBaseMap;

    /// <summary>Builds a run-time class description in native memory; it lives as long as the program.</summary>
    internal static CRuntimeClass* NewRuntimeClass(string name, int size, CRuntimeClass* baseClass = null)
    {
        var rc = (CRuntimeClass*)calloc(1u, (uint)sizeof(CRuntimeClass));
        rc->m_lpszClassName = (sbyte*)calloc((uint)name.Length + 1, 1u);
        for (int i = 0; i < name.Length; i++)
            rc->m_lpszClassName[i] = (sbyte)name[i];
        rc->m_nObjectSize = size;
        rc->m_pBaseClass = baseClass;
        return rc;
    }

    internal static CRuntimeClass* DialogGetThisClass()
    {
        lock (afxTemplates)
            return afxDialogClass != null ? afxDialogClass : afxDialogClass = NewRuntimeClass("CDialog", sizeof(CDialog));
    }

    internal static CRuntimeClass* GetDialogThisClass() => DialogGetThisClass();

    /// <summary>The run-time class of the main frame's base, CMDIFrameWnd.</summary>
    internal static CRuntimeClass* GetBaseRuntimeClass()
    {
        lock (afxTemplates)
            return afxFrameClass != null ? afxFrameClass : afxFrameClass = NewRuntimeClass("CMDIFrameWnd", sizeof(CMDIFrameWnd));
    }

    /// <summary>The base window classes' message map: no entries, Windows Forms does the default work.</summary>
    internal static AFX_MSGMAP* GetBaseMessageMap()
    {
        lock (afxTemplates)
            return afxBaseMap != null ? afxBaseMap : afxBaseMap = NewMessageMap(null);
    }

    // Dialog data exchange: nonzero m_bSaveAndValidate reads the controls into the members, zero
    // writes the members to the controls. A missing control is an error, as in MFC.
    static Control ExchangeControl(CDataExchange* pDX, int nIDC) =>
        DialogChild(ControlOf(HandleOf(pDX->m_pDlgWnd)), nIDC) ?? throw new NotSupportedException("The dialog has no control " + nIDC + ".");

    /// <summary>CWnd::UpdateData: runs the window's DoDataExchange; 0 when a value does not parse.</summary>
    internal static int UpdateDialogData(CWnd* wnd, int bSaveAndValidate)
    {
        AfxWindow w = WindowOf(HandleOf(wnd));
        if (w == null || w.Ddx == null)
            return 1;
        return OnUi(w.Control, () =>
        {
            CDataExchange dx;
            dx.m_bSaveAndValidate = bSaveAndValidate;
            dx.m_pDlgWnd = wnd;
            try
            {
                w.Ddx(wnd, &dx);
                return 1;
            }
            catch (FormatException)
            {
                return 0;
            }
        });
    }

    /// <summary>Binds a member window object to the dialog's control with that id.</summary>
    internal static void DDX_Control(CDataExchange* pDX, int nIDC, CWnd* rControl)
    {
        if (ControlOf(HandleOf(rControl)) == null)
            RegisterWindow(ExchangeControl(pDX, nIDC), rControl);
    }

    internal static void DDX_Text(CDataExchange* pDX, int nIDC, int* value)
    {
        Control c = ExchangeControl(pDX, nIDC);
        if (pDX->m_bSaveAndValidate == 0)
            c.Text = value->ToString(CultureInfo.InvariantCulture);
        else if (int.TryParse(c.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
            *value = v;
        else
            throw new FormatException("Enter an integer.");
    }

    internal static void DDX_Text(CDataExchange* pDX, int nIDC, float* value)
    {
        Control c = ExchangeControl(pDX, nIDC);
        if (pDX->m_bSaveAndValidate == 0)
            c.Text = value->ToString(CultureInfo.InvariantCulture);
        else if (float.TryParse(c.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            *value = v;
        else
            throw new FormatException("Enter a number.");
    }

    internal static void DDX_Text(CDataExchange* pDX, int nIDC, ATL.RawData* value)
    {
        Control c = ExchangeControl(pDX, nIDC);
        if (pDX->m_bSaveAndValidate == 0)
            c.Text = ATL.RawData.Get(value);
        else
            ATL.RawData.Set(value, c.Text);
    }

    /// <summary>The program's strings have the 4-byte CString layout of ATL.RawData.</summary>
    internal static void DDX_Text(CDataExchange* pDX, int nIDC, RawData* value) => DDX_Text(pDX, nIDC, (ATL.RawData*)value);

    internal static void DDX_Check(CDataExchange* pDX, int nIDC, int* value)
    {
        Control c = ExchangeControl(pDX, nIDC);
        if (c is CheckBox box)
        {
            if (pDX->m_bSaveAndValidate == 0)
                box.CheckState = (CheckState)Math.Max(0, Math.Min(2, *value));
            else
                *value = (int)box.CheckState;
        }
        else if (c is RadioButton radio)
        {
            if (pDX->m_bSaveAndValidate == 0)
                radio.Checked = *value != 0;
            else
                *value = radio.Checked ? 1 : 0;
        }
    }

    /// <summary>A combo box's text; writing selects the first item that starts with the string.</summary>
    internal static void DDX_CBString(CDataExchange* pDX, int nIDC, RawData* value)
    {
        Control c = ExchangeControl(pDX, nIDC);
        if (pDX->m_bSaveAndValidate != 0)
        {
            ATL.RawData.Set(value, c.Text);
            return;
        }
        string s = ATL.RawData.Get(value);
        int i = c is ComboBox combo ? combo.FindString(s) : -1;
        if (i >= 0)
            ((ComboBox)c).SelectedIndex = i;
        else
            c.Text = s;
    }

    internal static int IsDocumentModified(CDocument* document) => document->m_bModified;

    // Menus: there are no resources, so a menu resource is an empty menu strip for the program to fill.
    internal static int AfxFindResourceHandle(ushort nID, int type) => 1;
    internal static int LoadMenuW(int hInstance, ushort nID) => HandleOf(new MenuStrip { Name = "Menu" + nID });

    internal static int _LoadMenu(CMenu* menu, int hMenu)
    {
        menu->m_hMenu = hMenu;
        return hMenu != 0 ? 1 : 0;
    }

    // GDI and GDI+ objects: a handle is a key to a System.Drawing object.
    static readonly Dictionary<int, IDisposable> afxGdiObjects = new Dictionary<int, IDisposable>();
    static int afxNextGdiHandle = 0x10000;

    /// <summary>Keeps a System.Drawing object under a new handle (e.g. a Gdiplus.Graphics's).</summary>
    internal static int NewGdiHandle(IDisposable o)
    {
        lock (afxGdiObjects)
        {
            afxGdiObjects[afxNextGdiHandle] = o;
            return afxNextGdiHandle++;
        }
    }

    static bool DeleteGdiObject(int h)
    {
        IDisposable o;
        lock (afxGdiObjects)
            if (!afxGdiObjects.TryGetValue(h, out o) || !afxGdiObjects.Remove(h))
                return false;
        o.Dispose();
        return true;
    }

    /// <summary>A memory DC: a Graphics over a 1x1 bitmap.</summary>
    internal static HDC__* CreateCompatibleDC(HDC__* hdc) => (HDC__*)NewGdiHandle(Graphics.FromImage(new Bitmap(1, 1)));
    internal static int DeleteDC(HDC__* hdc) => DeleteGdiObject((int)(nint)hdc) ? 1 : 0;
    internal static int GdipDeleteGraphics(int graphics) => DeleteGdiObject(graphics) ? 0 : 2; // Ok, InvalidParameter
    internal static void GdipFree(void* p) => free(p);
    internal static void GdiplusShutdown(uint token) { }

    internal static int MessageBeep(uint uType)
    {
        Console.Beep();
        return 1;
    }
}
