// Stand-in for the MFC, Win32 and GDI+ structures that the program keeps by pointer. Each keeps the
// byte offsets that the code reads (its original 32-bit layout); handles are 32-bit values.
using System.Runtime.InteropServices;

// Win32 handles: opaque, only ever used by pointer (the pointer value is the handle).
internal struct HWND__ { internal int unused; }
internal struct HDC__ { internal int unused; }
internal struct HBITMAP__ { internal int unused; }

internal struct tagPOINT { internal int x; internal int y; }
internal struct CPoint { internal int x; internal int y; }
internal struct tagRECT { internal int left; internal int top; internal int right; internal int bottom; }

/// <summary>MSG: the message id at byte 4, after the window handle.</summary>
[StructLayout(LayoutKind.Explicit, Size = 28)]
internal struct tagMSG
{
    [FieldOffset(0)] internal int hwnd;
    [FieldOffset(4)] internal uint message;
    [FieldOffset(8)] internal uint wParam;
    [FieldOffset(12)] internal int lParam;
    [FieldOffset(16)] internal uint time;
    [FieldOffset(20)] internal tagPOINT pt;
}

/// <summary>NMHDR: the header that WM_NOTIFY's lParam points to.</summary>
internal struct tagNMHDR { internal int hwndFrom; internal uint idFrom; internal uint code; }

[StructLayout(LayoutKind.Explicit, Size = 48)]
internal struct tagCREATESTRUCTW
{
    [FieldOffset(0)] internal int lpCreateParams;
    [FieldOffset(4)] internal int hInstance;
    [FieldOffset(8)] internal int hMenu;
    [FieldOffset(12)] internal int hwndParent;
    [FieldOffset(16)] internal int cy;
    [FieldOffset(20)] internal int cx;
    [FieldOffset(24)] internal int y;
    [FieldOffset(28)] internal int x;
    [FieldOffset(32)] internal int style;
    [FieldOffset(36)] internal int lpszName;
    [FieldOffset(40)] internal int lpszClass;
    [FieldOffset(44)] internal int dwExStyle;
}

/// <summary>CRITICAL_SECTION: 24 bytes, as embedded in the structures; EnterCriticalSection locks
/// on its address.</summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct _RTL_CRITICAL_SECTION { }

// MFC objects. A window object keeps its HWND at byte 32 (8 bytes wide on 64-bit; the code reads
// its low 32 bits). The sizes follow the code's layouts: controls embedded in dialogs are 116
// bytes apart, a dialog's own members start at 148, the frame's state word is read at 200 and the
// child frame's own counter sits at 280.
[StructLayout(LayoutKind.Explicit, Size = 4)] internal struct CObject { [FieldOffset(0)] internal int vptr; }
[StructLayout(LayoutKind.Explicit, Size = 116)] internal unsafe struct CWnd { [FieldOffset(32)] internal HWND__* m_hWnd; }
[StructLayout(LayoutKind.Explicit, Size = 116)] internal unsafe struct CComboBox { [FieldOffset(32)] internal HWND__* m_hWnd; }
[StructLayout(LayoutKind.Explicit, Size = 116)] internal unsafe struct CScrollBar { [FieldOffset(32)] internal HWND__* m_hWnd; }
[StructLayout(LayoutKind.Explicit, Size = 124)] internal unsafe struct CView { [FieldOffset(32)] internal HWND__* m_hWnd; [FieldOffset(116)] internal int m_pDocument; }
[StructLayout(LayoutKind.Explicit, Size = 148)] internal unsafe struct CDialog { [FieldOffset(32)] internal HWND__* m_hWnd; }
[StructLayout(LayoutKind.Explicit, Size = 276)] internal unsafe struct CFrameWnd { [FieldOffset(32)] internal HWND__* m_hWnd; [FieldOffset(200)] internal uint m_nFrameState; }
[StructLayout(LayoutKind.Explicit, Size = 280)] internal unsafe struct CMDIChildWnd { [FieldOffset(32)] internal HWND__* m_hWnd; }
[StructLayout(LayoutKind.Explicit, Size = 284)] internal unsafe struct CMDIFrameWnd { [FieldOffset(32)] internal HWND__* m_hWnd; }

/// <summary>CMenu: its HMENU after the vtable.</summary>
[StructLayout(LayoutKind.Explicit, Size = 8)] internal struct CMenu { [FieldOffset(4)] internal int m_hMenu; }
/// <summary>CDC: its output and attribute HDCs after the vtable.</summary>
[StructLayout(LayoutKind.Explicit, Size = 16)] internal struct CDC { [FieldOffset(4)] internal int m_hDC; [FieldOffset(8)] internal int m_hAttribDC; }

internal unsafe struct CDocument
{
    internal int vptr;
    internal int m_bModified;

    /// <summary>The document's interface adapter: the owning document's address at byte 8.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    internal struct CDocumentAdapter { [FieldOffset(8)] internal void* m_pOwner; }
}

internal struct CWinApp { internal int vptr; internal ushort m_wDocTemplateCloseFrameCount; }

/// <summary>DoDataExchange's context: the direction (nonzero: controls to members) and the dialog.</summary>
internal unsafe struct CDataExchange { internal int m_bSaveAndValidate; internal CWnd* m_pDlgWnd; }

/// <summary>A class's run-time description (RUNTIME_CLASS): its name, object size and base class.</summary>
internal unsafe struct CRuntimeClass
{
    internal sbyte* m_lpszClassName;
    internal int m_nObjectSize;
    internal System.IntPtr m_pfnCreateObject; // a delegate*<CObject*> (Mono cannot have function pointer fields)
    internal CRuntimeClass* m_pBaseClass;
}

// Objects that the code only passes along by pointer.
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CException { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CArchive { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CDumpContext { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CPrintInfo { }

namespace Gdiplus
{
    /// <summary>Gdiplus::Graphics: its native graphics handle at byte 0 (a handle of the GDI table).</summary>
    internal struct Graphics { internal int nativeGraphics; internal int lastResult; }
}

/// <summary>One message-map entry: the message, the notification code and the control id range it
/// answers, and its handler: a static method (a delegate*&lt;CWnd*, uint, uint, int, int&gt;, kept
/// as an IntPtr because Mono cannot have function pointer fields), or else the GCHandle of an
/// AfxMsgHandler.</summary>
internal struct AFX_MSGMAP_ENTRY
{
    internal uint nMessage, nCode, nID, nLastID;
    internal System.IntPtr pfn, handler;
}

/// <summary>A window class's message map: its base class's map and its own entries
/// (see Module1.DispatchMessageMap).</summary>
internal unsafe struct AFX_MSGMAP
{
    internal AFX_MSGMAP* pBaseMap;
    internal AFX_MSGMAP_ENTRY* lpEntries;
    internal int nCount;
}

/// <summary>A message-map handler: the window object, the message and its parameters; what it returns
/// is the message's result.</summary>
internal unsafe delegate int AfxMsgHandler(CWnd* wnd, uint message, uint wParam, int lParam);

/// <summary>A window's DoDataExchange.</summary>
internal unsafe delegate void AfxDdxHandler(CWnd* wnd, CDataExchange* pDX);
