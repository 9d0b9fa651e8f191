using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using ATL;

internal partial class Module1
{
	/// <summary>
	/// Array layout used throughout: data pointer at offset 0, element count at 4, capacity at 8,
	/// with 4-byte elements. The destination is zeroed first, so an empty source or a failed calloc
	/// returns a valid empty array.
	/// </summary>
	[SpecialName]
	internal static unsafe PointerList* CopyArray(PointerList* e, PointerList* src)
	{
		*(int*)e = 0;
		*(int*)((byte*)e + 4) = 0;
		*(int*)((byte*)e + 8) = 0;
		int num = *(int*)((byte*)src + 4);
		if (num != 0)
		{
			void* ptr = calloc((uint)num, 4u);
			*(int*)e = (int)ptr;
			if (ptr != null)
			{
				*(int*)((byte*)e + 8) = *(int*)((byte*)src + 4);
				int num2 = 0;
				num = *(int*)((byte*)src + 4);
				if (0 < num)
				{
					do
					{
						// An out-of-range index raises a structured exception and ends the copy,
						// and elements already added stay.
						if (num2 < 0 || num2 >= num)
						{
							RaiseException(3221225612u, 1u, 0u, 0);
							break;
						}
						AddElement(e, (RawData*)(num2 * 4 + *(int*)src));
						num2++;
						// The source count is reread on every pass, so the loop and the bounds
						// check follow its current length.
						num = *(int*)((byte*)src + 4);
					}
					while (num2 < num);
				}
			}
		}
		return e;
	}

	internal unsafe static int AddElement(PointerList* e, RawData* t)
	{
		byte* ptr = (byte*)e + 8;
		byte* valindirect = (byte*)e + 4;
		if (*(int*)valindirect == *(int*)ptr)
		{
			uint num2 = *(uint*)e;
			// If t points into the current buffer, the add is refused with an HRESULT throw,
			// because reallocating would move the buffer and leave t pointing at freed memory.
			if ((uint)t >= num2 && (uint)t < (uint)((int)num2 + *(int*)ptr * 4))
			{
				ThrowForHResult(-2147467259);
			}
			int num;
			if (*(int*)ptr == 0)
			{
				num = 1;
			}
			else
			{
				// Capacity doubles from the current count (4 becomes 8) and starts at 1 when
				// empty. The cap of 536870911 keeps capacity * 4 within 32 bits. On overflow this
				// returns 0 and leaves the array unchanged.
				num = *(int*)valindirect << 1;
				if (num < 0 || (uint)num > 536870911u)
				{
					return 0;
				}
			}
			// Capacity and data pointer are written only after _recalloc succeeds, so a failed
			// growth returns 0 and leaves the old buffer and count valid.
			void* ptr2 = _recalloc(num2, (uint)num, 4u);
			if (ptr2 == null)
			{
				return 0;
			}
			*(int*)ptr = num;
			*(int*)e = (int)ptr2;
		}
		int num4 = *(int*)valindirect;
		RawData* ptr3 = (RawData*)(num4 * 4 + *(int*)e);
		// The count is raised only after the element is constructed, so an element whose
		// construction throws is never counted.
		bool flag = false;
		try
		{
			if (ptr3 != null)
			{
				ConstructRawDataCopy(ptr3, t);
			}
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				CleanupFailedAdd(ptr3, (RawData*)(*(int*)e + num4 * 4));
			}
		}
		*(int*)valindirect = *(int*)valindirect + 1;
		return 1;
	}

	internal unsafe static void ReleaseArray(PointerList* e)
	{
		DestroyArray(e);
	}

	internal unsafe static void ReleaseBuffer(PointArray* e)
	{
		FreeBuffer(e);
	}

	internal unsafe static void CleanupFailedAdd(void* A_0, RawData* A_1)
	{
	}

	internal unsafe static void DestroyArray(PointerList* e)
	{
		// With no buffer, only count and capacity are reset. Otherwise each counted element is
		// destroyed before the buffer is freed.
		if (*(int*)e != 0)
		{
			int num = 0;
			if (0 < *(int*)((byte*)e + 4))
			{
				do
				{
					DestroyRawData((RawData*)(num * 4 + *(int*)e));
					num++;
				}
				while (num < *(int*)((byte*)e + 4));
			}
			free(*(int*)e);
			*(int*)e = 0;
		}
		*(int*)((byte*)e + 4) = 0;
		*(int*)((byte*)e + 8) = 0;
	}

	internal unsafe static void FreeBuffer(PointArray* e)
	{
		// Frees the buffer without destroying any elements.
		uint num = (uint)(*(int*)e);
		if (num != 0)
		{
			free(num);
			*(int*)e = 0;
		}
		*(int*)((byte*)e + 4) = 0;
		*(int*)((byte*)e + 8) = 0;
	}

	internal static void ThrowForHResult(int hr)
	{
		// This one HRESULT becomes a memory exception and any other becomes an OLE exception.
		if (hr == -2147024882)
		{
			AfxThrowMemoryException();
		}
		AfxThrowOleException(hr);
	}

	internal unsafe static void CreateAutoBladderVolume()
	{
		// The 4-byte native holder stores a GCHandle value, not an object address. The handle
		// keeps the AutoBladderVol alive and is not freed here. If the constructor throws, the
		// holder is deleted and autoBladderVolume keeps its previous value. If @new returns null,
		// autoBladderVolume becomes null.
		AutoBladderVolIntf* valindirect2 = (AutoBladderVolIntf*)@new(4u);
		AutoBladderVolIntf* value;
		bool flag = false;
		try
		{
			if (valindirect2 != null)
			{
				IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(new AutoBladderVol()));
				*(int*)valindirect2 = (int)handle.ToPointer();
				value = valindirect2;
			}
			else
			{
				value = null;
			}
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				delete(valindirect2);
			}
		}
		autoBladderVolume = value;
	}

	/// <summary>
	/// Like every wrapper below, this dereferences autoBladderVolume without a null check, so
	/// CreateAutoBladderVolume must have stored a non-null holder first.
	/// </summary>
	internal unsafe static void InitializeAutoBladderVolume(Graphics graphics)
	{
		GetAutoBladderVolume((VolumeHandle*)autoBladderVolume).InitializeAutoBladderVolume(graphics);
	}

	internal unsafe static void InitializeAutoBladderBitmap(Bitmap bmp, int iXOffset, int iYOffset)
	{
		GetAutoBladderVolume((VolumeHandle*)autoBladderVolume).InitializeAutoBladderBitmap(bmp, iXOffset, iYOffset);
	}

	internal unsafe static void ResetAutoBladderVolumeVars()
	{
		GetAutoBladderVolume((VolumeHandle*)autoBladderVolume).ResetAutoBladderVolumeVars();
	}

	internal unsafe static void ClearAutoVolumes()
	{
		GetAutoBladderVolume((VolumeHandle*)autoBladderVolume).ClearAutoVolumes();
	}

	internal unsafe static void SaveBladderAutoCalculations()
	{
		GetAutoBladderVolume((VolumeHandle*)autoBladderVolume).SaveBladderAutoCalculations();
	}

	internal unsafe static void ShowAutoBladderVolume([MarshalAs(UnmanagedType.U1)] bool enable)
	{
		GetAutoBladderVolume((VolumeHandle*)autoBladderVolume).ShowAutoBladderVolume(enable);
	}

	internal unsafe static void ClearAutoBladderVolume()
	{
		GetAutoBladderVolume((VolumeHandle*)autoBladderVolume).ClearAutoBladderVolume();
	}

	internal unsafe static void DisplayAutoBladderVolume(int quality, [MarshalAs(UnmanagedType.U1)] bool display)
	{
		GetAutoBladderVolume((VolumeHandle*)autoBladderVolume).DisplayAutoBladderVolume(quality, display);
	}

	internal unsafe static int AutomaticBladderVolumeCalculation(Bitmap bmp, int framecounter, float zeroOffset, float bmpscale, [MarshalAs(UnmanagedType.U1)] bool volumedisplayed, int* quality)
	{
		return GetAutoBladderVolume((VolumeHandle*)autoBladderVolume).AutomaticBladderVolumeCalculation(bmp, framecounter, zeroOffset, bmpscale, volumedisplayed, quality);
	}

	internal unsafe static void WriteAutoBladderVolumePROMETHEUS()
	{
		GetAutoBladderVolume((VolumeHandle*)autoBladderVolume).WriteAutoBladderVolumePROMETHEUS();
	}

	internal unsafe static void SetCorrectedVBPoint(tagPOINT pt)
	{
		GetAutoBladderVolume((VolumeHandle*)autoBladderVolume).SetCorrectedVBPoint(pt);
	}

	[SecuritySafeCritical]
	internal unsafe static AutoBladderVol GetAutoBladderVolume(VolumeHandle* e)
	{
		// The int at offset 0 is the GCHandle value written by CreateAutoBladderVolume.
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)e));
		return (AutoBladderVol)handle.Target;
	}

	internal unsafe static CObject* CreateChildFrame()
	{
		// 284 bytes for the native frame, including the power-broadcast counter at offset 280.
		CChildFrame* valindirect = (CChildFrame*)@new(284u);
		CChildFrame* valindirect2;
		bool flag = false;
		try
		{
			if (valindirect != null)
			{
				valindirect2 = ConstructChildFrame(valindirect);
			}
			else
			{
				valindirect2 = null;
			}
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				DeleteNativeObject(valindirect);
			}
		}
		return (CObject*)valindirect2;
	}

	internal unsafe static CRuntimeClass* GetChildFrameRuntimeClass()
	{
		return GetChildFrameThisClass();
	}

	internal unsafe static AFX_MSGMAP* GetChildFrameMessageMap(CChildFrame* e)
	{
		return GetChildFrameThisMessageMap();
	}

	internal unsafe static void ReleaseChildFrame(CMDIChildWnd* e)
	{
		DestructFrameWindow((CFrameWnd*)e);
	}

	internal unsafe static int OnChildFrameCreate(CChildFrame* e, tagCREATESTRUCTW* cs)
	{
		// Any nonzero result is normalised to 1.
		return PreCreateMdiChildWindow((CMDIChildWnd*)e, cs) != 0 ? 1 : 0;
	}

	internal unsafe static void ActivateChildFrame(CChildFrame* e, int nCmdShow)
	{
		ActivateMdiChildFrame((CMDIChildWnd*)e, nCmdShow);
	}

	internal unsafe static void OnChildFrameSize(CChildFrame* e, uint nType, int cx, int cy)
	{
		OnMdiChildSize((CMDIChildWnd*)e, nType, cx, cy);
	}

	/// <summary>
	/// The counter at offset 280 sits in the last four bytes of the 284-byte frame. Every power
	/// broadcast counts, whatever the event, and the one that brings it to 2 ends the process with
	/// exit code 0.
	/// </summary>
	internal unsafe static uint OnPowerBroadcast(CChildFrame* e, uint nPowerEvent, uint nEventData)
	{
		*(int*)((byte*)e + 280) = *(int*)((byte*)e + 280) + 1;
		if (*(int*)((byte*)e + 280) == 2)
		{
			exit(0);
		}
		return (uint)CallDefaultWindowProc((CWnd*)e);
	}

	internal unsafe static int QueryChildFrameState(CMDIChildWnd* e)
	{
		return 0;
	}

	internal unsafe static void ExchangeEmptyData(CWnd* e, CDataExchange* pDX)
	{
	}

	internal unsafe static void DumpStateNone(CObject* e, CDumpContext* dc)
	{
	}

	internal unsafe static void ValidateNothing(CObject* e)
	{
	}

	internal unsafe static void SerializeNothing(CObject* e, CArchive* ar)
	{
	}

	internal unsafe static void DeleteNativeObject(void* p)
	{
		delete(p);
	}

	internal unsafe static CRuntimeClass* GetDialogRuntimeClass()
	{
		return GetDialogThisClass();
	}

	/// <summary>
	/// Offsets must match the native dialog layout. Control members sit 116 bytes apart, and text
	/// and check members are 4 bytes each.
	/// </summary>
	internal unsafe static void ExchangeImageEnhancementFields(CDlgAcuImageEnhancement* e, CDataExchange* pDX)
	{
		DDX_Check(pDX, 1179, (int*)((byte*)e + 148));
		DDX_Text(pDX, 1180, (int*)((byte*)e + 152));
		DDX_Control(pDX, 1170, (CWnd*)((byte*)e + 156));
		DDX_Control(pDX, 1173, (CWnd*)((byte*)e + 272));
		DDX_Control(pDX, 1172, (CWnd*)((byte*)e + 388));
		DDX_Control(pDX, 1171, (CWnd*)((byte*)e + 504));
		DDX_Control(pDX, 1174, (CWnd*)((byte*)e + 620));
		DDX_Control(pDX, 1175, (CWnd*)((byte*)e + 736));
		DDX_Control(pDX, 1176, (CWnd*)((byte*)e + 852));
		DDX_Control(pDX, 1177, (CWnd*)((byte*)e + 968));
		DDX_Control(pDX, 1178, (CWnd*)((byte*)e + 1084));
		DDX_Control(pDX, 1182, (CWnd*)((byte*)e + 1200));
		DDX_Control(pDX, 1183, (CWnd*)((byte*)e + 1316));
		DDX_Control(pDX, 1184, (CWnd*)((byte*)e + 1432));
		DDX_Control(pDX, 1185, (CWnd*)((byte*)e + 1548));
		DDX_Control(pDX, 1186, (CWnd*)((byte*)e + 1664));
		DDX_Text(pDX, 1187, (RawData*)((byte*)e + 2004));
		DDX_Text(pDX, 1188, (RawData*)((byte*)e + 2008));
		DDX_Text(pDX, 1189, (RawData*)((byte*)e + 2012));
		DDX_Text(pDX, 1190, (RawData*)((byte*)e + 2016));
		DDX_Text(pDX, 1191, (RawData*)((byte*)e + 2020));
		DDX_Text(pDX, 1192, (RawData*)((byte*)e + 2024));
		DDX_Text(pDX, 1193, (RawData*)((byte*)e + 2028));
		DDX_Text(pDX, 1194, (RawData*)((byte*)e + 2032));
		DDX_Text(pDX, 1195, (RawData*)((byte*)e + 2036));
		DDX_Text(pDX, 1196, (RawData*)((byte*)e + 2040));
		DDX_Text(pDX, 1200, (RawData*)((byte*)e + 2044));
		DDX_Control(pDX, 1215, (CWnd*)((byte*)e + 2048));
		DDX_Control(pDX, 1216, (CWnd*)((byte*)e + 2164));
		DDX_Control(pDX, 1217, (CWnd*)((byte*)e + 2280));
		DDX_Control(pDX, 1218, (CWnd*)((byte*)e + 2396));
		DDX_Control(pDX, 1219, (CWnd*)((byte*)e + 2512));
		DDX_Text(pDX, 1221, (RawData*)((byte*)e + 2628));
		DDX_Control(pDX, 1222, (CWnd*)((byte*)e + 2632));
		DDX_Check(pDX, 1224, (int*)((byte*)e + 2748));
		DDX_Control(pDX, 1225, (CWnd*)((byte*)e + 2752));
		DDX_Text(pDX, 1226, (float*)((byte*)e + 2868));
		DDX_Text(pDX, 1228, (float*)((byte*)e + 2872));
		DDX_Text(pDX, 1214, (float*)((byte*)e + 2900));
		DDX_Text(pDX, 1227, (float*)((byte*)e + 2904));
	}

	internal unsafe static AFX_MSGMAP* GetImageEnhancementMessageMap(CDlgAcuImageEnhancement* e)
	{
		return GetImageEnhancementThisMessageMap();
	}

	internal unsafe static void ApplyImageEnhancement(CDlgAcuImageEnhancement* e)
	{
		// Pulls control values into the members first, so the reads below see what the user
		// entered.
		UpdateDialogData((CWnd*)e, 1);
		// The field size is truncated toward zero, so 12.9 becomes 12.
		SetFieldSize((int)(double)(*(float*)((byte*)e + 2872)));
		*(float*)((byte*)e + 2892) = *(float*)((byte*)e + 2900);
		// Offsets 2888, 2892 and 2896 form the correction parameters passed by value below. They
		// are filled from the members bound to controls 1227, 1214 and 1226.
		CDlgAcuImageEnhancement* ptr = (CDlgAcuImageEnhancement*)((byte*)e + 2888);
		*(float*)ptr = *(float*)((byte*)e + 2904);
		*(float*)((byte*)e + 2896) = *(float*)((byte*)e + 2868);
		ImageCompensation(*(tagCORRECTIONPARAMS*)ptr);
		// The still image is redrawn here only when neither a scan nor cine playback is running.
		if (!GetScanRunning() && !GetCineRunning())
		{
			DisplayStillImage();
		}
	}

	/// <summary>
	/// Flips the compensation check box member without exchanging dialog data, so turning it on
	/// reuses the last exchanged values.
	/// </summary>
	internal unsafe static void ToggleImageCompensation(CDlgAcuImageEnhancement* e)
	{
		bool flag = *(int*)((byte*)e + 2748) == 0;
		*(int*)((byte*)e + 2748) = flag ? 1 : 0;
		SetImageCompensation(flag);
		// When turned off, the parameters become 0, 0 and 1.01 instead of the user's values.
		if (*(int*)((byte*)e + 2748) == 0)
		{
			*(float*)((byte*)e + 2892) = 0f;
			CDlgAcuImageEnhancement* ptr = (CDlgAcuImageEnhancement*)((byte*)e + 2888);
			*(float*)ptr = 0f;
			*(float*)((byte*)e + 2896) = 1.01f;
			ImageCompensation(*(tagCORRECTIONPARAMS*)ptr);
		}
		else
		{
			*(float*)((byte*)e + 2892) = *(float*)((byte*)e + 2900);
			CDlgAcuImageEnhancement* ptr = (CDlgAcuImageEnhancement*)((byte*)e + 2888);
			*(float*)ptr = *(float*)((byte*)e + 2904);
			*(float*)((byte*)e + 2896) = *(float*)((byte*)e + 2868);
			ImageCompensation(*(tagCORRECTIONPARAMS*)ptr);
		}
		if (!GetScanRunning() && !GetCineRunning())
		{
			DisplayStillImage();
		}
	}

	internal unsafe static int CreateDialogByResourceId(CDialog* e, uint nIDTemplate, CWnd* pParentWnd)
	{
		// The resource ID is cut to 16 bits, so IDs above 65535 wrap.
		return CreateDialogFromTemplateName(e, (ushort)nIDTemplate, pParentWnd);
	}

	internal unsafe static void DisableWindowControl(CWnd* e)
	{
		// The window handle is read from offset 32 of the CWnd.
		EnableWindow(*(int*)((byte*)e + 32), 0);
	}

	internal unsafe static void EnableWindowControl(CWnd* e)
	{
		EnableWindow(*(int*)((byte*)e + 32), 1);
	}

	internal unsafe static void ExchangeAdvancedDialogFields(CDlgAdvanced* e, CDataExchange* pDX)
	{
		DDX_Control(pDX, 1050, (CWnd*)((byte*)e + 760));
		DDX_Control(pDX, 1051, (CWnd*)((byte*)e + 876));
		DDX_Control(pDX, 1052, (CWnd*)((byte*)e + 992));
		DDX_Control(pDX, 1058, (CWnd*)((byte*)e + 1108));
		DDX_Control(pDX, 1060, (CWnd*)((byte*)e + 1224));
		DDX_Control(pDX, 1061, (CWnd*)((byte*)e + 1340));
		DDX_Control(pDX, 1004, (CWnd*)((byte*)e + 1456));
		DDX_Control(pDX, 1034, (CWnd*)((byte*)e + 608));
		// Control 1034 is bound twice: as a control wrapper at 608 and as its selected string at
		// 604.
		DDX_CBString(pDX, 1034, (RawData*)((byte*)e + 604));
		DDX_Control(pDX, 1110, (CWnd*)((byte*)e + 1572));
		DDX_Control(pDX, 1111, (CWnd*)((byte*)e + 1700));
		DDX_Control(pDX, 1204, (CWnd*)((byte*)e + 1944));
		DDX_Control(pDX, 1205, (CWnd*)((byte*)e + 2072));
		DDX_Control(pDX, 1209, (CWnd*)((byte*)e + 2200));
		DDX_Control(pDX, 1210, (CWnd*)((byte*)e + 2328));
		DDX_Text(pDX, 1211, (RawData*)((byte*)e + 2456));
		DDX_Text(pDX, 1206, (RawData*)((byte*)e + 2460));
		DDX_Text(pDX, 1046, (RawData*)((byte*)e + 2464));
		DDX_Text(pDX, 1047, (RawData*)((byte*)e + 2468));
		DDX_Text(pDX, 1048, (RawData*)((byte*)e + 2472));
		DDX_Text(pDX, 1055, (RawData*)((byte*)e + 2476));
		DDX_Text(pDX, 1059, (RawData*)((byte*)e + 2480));
		DDX_Text(pDX, 1056, (RawData*)((byte*)e + 2484));
		DDX_Text(pDX, 1032, (RawData*)((byte*)e + 2488));
		DDX_Text(pDX, 1033, (RawData*)((byte*)e + 2492));
		DDX_Text(pDX, 1038, (RawData*)((byte*)e + 2496));
		DDX_Text(pDX, 1057, (RawData*)((byte*)e + 2500));
		DDX_Text(pDX, 1063, (RawData*)((byte*)e + 2504));
		DDX_Text(pDX, 1064, (RawData*)((byte*)e + 2508));
		DDX_Control(pDX, 1113, (CWnd*)((byte*)e + 2524));
		DDX_Control(pDX, 1112, (CWnd*)((byte*)e + 2652));
	}

	internal unsafe static AFX_MSGMAP* GetAdvancedMessageMap(CDlgAdvanced* e)
	{
		return GetAdvancedThisMessageMap();
	}

	/// <summary>
	/// Member-wise copy. Arrays and RawData fields go through their assign helpers, and every other
	/// field is copied as raw bytes. Offsets not named here are not copied.
	/// </summary>
	internal unsafe static tagPREFERENCES* CopyPreferences(tagPREFERENCES* e, tagPREFERENCES* A_0)
	{
		AssignNativeArray((PointerList*)e, (PointerList*)A_0);
		*(int*)((byte*)e + 12) = *(int*)((byte*)A_0 + 12);
		AssignNativeArray((PointerList*)((byte*)e + 16), (PointerList*)((byte*)A_0 + 16));
		*(int*)((byte*)e + 28) = *(int*)((byte*)A_0 + 28);
		*(int*)((byte*)e + 32) = *(int*)((byte*)A_0 + 32);
		AssignRawData((RawData*)((byte*)e + 36), (RawData*)((byte*)A_0 + 36));
		*(int*)((byte*)e + 40) = *(int*)((byte*)A_0 + 40);
		*(int*)((byte*)e + 44) = *(int*)((byte*)A_0 + 44);
		*(int*)((byte*)e + 48) = *(int*)((byte*)A_0 + 48);
		*(int*)((byte*)e + 52) = *(int*)((byte*)A_0 + 52);
		*((byte*)e + 56) = *((byte*)A_0 + 56);
		*((byte*)e + 57) = *((byte*)A_0 + 57);
		*((byte*)e + 58) = *((byte*)A_0 + 58);
		*((byte*)e + 59) = *((byte*)A_0 + 59);
		*((byte*)e + 60) = *((byte*)A_0 + 60);
		*((byte*)e + 61) = *((byte*)A_0 + 61);
		AssignRawData((RawData*)((byte*)e + 64), (RawData*)((byte*)A_0 + 64));
		AssignRawData((RawData*)((byte*)e + 68), (RawData*)((byte*)A_0 + 68));
		AssignRawData((RawData*)((byte*)e + 72), (RawData*)((byte*)A_0 + 72));
		AssignRawData((RawData*)((byte*)e + 76), (RawData*)((byte*)A_0 + 76));
		AssignRawData((RawData*)((byte*)e + 80), (RawData*)((byte*)A_0 + 80));
		AssignRawData((RawData*)((byte*)e + 84), (RawData*)((byte*)A_0 + 84));
		*(int*)((byte*)e + 88) = *(int*)((byte*)A_0 + 88);
		*((byte*)e + 92) = *((byte*)A_0 + 92);
		*((byte*)e + 93) = *((byte*)A_0 + 93);
		*((byte*)e + 94) = *((byte*)A_0 + 94);
		AssignRawData((RawData*)((byte*)e + 96), (RawData*)((byte*)A_0 + 96));
		*((byte*)e + 100) = *((byte*)A_0 + 100);
		*(int*)((byte*)e + 104) = *(int*)((byte*)A_0 + 104);
		*(int*)((byte*)e + 108) = *(int*)((byte*)A_0 + 108);
		*(int*)((byte*)e + 112) = *(int*)((byte*)A_0 + 112);
		AssignRawData((RawData*)((byte*)e + 116), (RawData*)((byte*)A_0 + 116));
		AssignRawData((RawData*)((byte*)e + 120), (RawData*)((byte*)A_0 + 120));
		*(float*)((byte*)e + 124) = *(float*)((byte*)A_0 + 124);
		AssignRawData((RawData*)((byte*)e + 128), (RawData*)((byte*)A_0 + 128));
		*((byte*)e + 132) = *((byte*)A_0 + 132);
		*((byte*)e + 133) = *((byte*)A_0 + 133);
		AssignRawData((RawData*)((byte*)e + 136), (RawData*)((byte*)A_0 + 136));
		*(int*)((byte*)e + 140) = *(int*)((byte*)A_0 + 140);
		*((byte*)e + 144) = *((byte*)A_0 + 144);
		*((byte*)e + 145) = *((byte*)A_0 + 145);
		AssignRawData((RawData*)((byte*)e + 148), (RawData*)((byte*)A_0 + 148));
		*((byte*)e + 152) = *((byte*)A_0 + 152);
		*((byte*)e + 153) = *((byte*)A_0 + 153);
		AssignRawData((RawData*)((byte*)e + 156), (RawData*)((byte*)A_0 + 156));
		*((byte*)e + 160) = *((byte*)A_0 + 160);
		AssignRawData((RawData*)((byte*)e + 164), (RawData*)((byte*)A_0 + 164));
		AssignRawData((RawData*)((byte*)e + 168), (RawData*)((byte*)A_0 + 168));
		AssignRawData((RawData*)((byte*)e + 172), (RawData*)((byte*)A_0 + 172));
		*(int*)((byte*)e + 176) = *(int*)((byte*)A_0 + 176);
		*(int*)((byte*)e + 180) = *(int*)((byte*)A_0 + 180);
		*(int*)((byte*)e + 184) = *(int*)((byte*)A_0 + 184);
		*(int*)((byte*)e + 188) = *(int*)((byte*)A_0 + 188);
		*(int*)((byte*)e + 192) = *(int*)((byte*)A_0 + 192);
		*(int*)((byte*)e + 196) = *(int*)((byte*)A_0 + 196);
		*(int*)((byte*)e + 200) = *(int*)((byte*)A_0 + 200);
		*(int*)((byte*)e + 204) = *(int*)((byte*)A_0 + 204);
		*(int*)((byte*)e + 208) = *(int*)((byte*)A_0 + 208);
		return e;
	}

	/// <summary>
	/// Stopped, playing and paused map to the paths at 572, 580 and 576. Any other mode leaves the
	/// picture unchanged.
	/// </summary>
	internal unsafe static void ShowPlayerPicture(CDlgAdvanced* e, tagPLAYER mode)
	{
		switch (mode)
		{
		case tagPLAYER.Stopped:
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 1572), (RawData*)((byte*)e + 572));
			break;
		case tagPLAYER.Playing:
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 1572), (RawData*)((byte*)e + 580));
			break;
		case tagPLAYER.Paused:
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 1572), (RawData*)((byte*)e + 576));
			break;
		}
	}

	internal unsafe static void ShowPlayerPictures(CDlgAdvanced* e, tagPLAYER mode)
	{
		switch (mode)
		{
		case tagPLAYER.Stopped:
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 1700), (RawData*)((byte*)e + 572));
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 2652), (RawData*)((byte*)e + 572));
			break;
		case tagPLAYER.Playing:
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 1700), (RawData*)((byte*)e + 580));
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 2652), (RawData*)((byte*)e + 580));
			break;
		case tagPLAYER.Paused:
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 1700), (RawData*)((byte*)e + 576));
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 2652), (RawData*)((byte*)e + 576));
			break;
		}
	}

	/// <summary>
	/// With set, the pictures at 2200 and 2328 use paths 588 and 592, and 1944 and 2072 follow them
	/// unless A-scan imaging is on. Without set, all four use 596 and 600.
	/// </summary>
	internal unsafe static void UpdatePictureLayout(CDlgAdvanced* e, [MarshalAs(UnmanagedType.U1)] bool @set)
	{
		if (@set)
		{
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 2200), (RawData*)((byte*)e + 588));
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 2328), (RawData*)((byte*)e + 592));
			if (GetImageAScan())
			{
				LoadPictureFromFile((CPictureCtrl*)((byte*)e + 1944), (RawData*)((byte*)e + 596));
				LoadPictureFromFile((CPictureCtrl*)((byte*)e + 2072), (RawData*)((byte*)e + 600));
			}
			else
			{
				LoadPictureFromFile((CPictureCtrl*)((byte*)e + 1944), (RawData*)((byte*)e + 588));
				LoadPictureFromFile((CPictureCtrl*)((byte*)e + 2072), (RawData*)((byte*)e + 592));
			}
		}
		else
		{
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 2200), (RawData*)((byte*)e + 596));
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 2328), (RawData*)((byte*)e + 600));
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 1944), (RawData*)((byte*)e + 596));
			LoadPictureFromFile((CPictureCtrl*)((byte*)e + 2072), (RawData*)((byte*)e + 600));
		}
		SetControlState(GetDialogItem((CWnd*)e, 1211), @set ? 1 : 0);
		SetControlState(GetDialogItem((CWnd*)e, 1206), @set ? 1 : 0);
	}

	internal unsafe static void ApplyProbeSettings(CDlgAdvanced* e)
	{
		// Each setting is copied from its stored value into the current member and pushed to its
		// control with wParam 1. The probe is then set from that current member.
		int num = *(int*)((byte*)e + 300);
		*(int*)((byte*)e + 204) = num;
		SendMessageW(*(int*)((byte*)e + 1140), 1029u, 1u, num);
		SetProbeIntensity(*(int*)((byte*)e + 204));
		int num2 = *(int*)((byte*)e + 296);
		*(int*)((byte*)e + 208) = num2;
		SendMessageW(*(int*)((byte*)e + 1256), 1029u, 1u, num2);
		SetProbeContrast(*(int*)((byte*)e + 208));
		int num3 = (int)(double)(*(float*)((byte*)e + 304));
		*(int*)((byte*)e + 212) = num3;
		SendMessageW(*(int*)((byte*)e + 1372), 1029u, 1u, num3);
		// The voltage is truncated to an int and then to a byte, so values outside 0..255 wrap;
		// 300 becomes 44.
		prbSetHighVoltage((byte)(*(int*)((byte*)e + 212)));
	}

	/// <summary>
	/// Fills the block from offset 532 to 571 with control positions and stored values, then passes
	/// it by value as one structure. The offsets must stay contiguous and in this order.
	/// </summary>
	internal unsafe static void InitializeAdvancedControls(CDlgAdvanced* e)
	{
		*(int*)((byte*)e + 532) = SendMessageW(*(int*)((byte*)e + 640), 327u, 0u, 0);
		*(int*)((byte*)e + 540) = *(int*)((byte*)e + 236);
		*(int*)((byte*)e + 544) = *(int*)((byte*)e + 200);
		*(int*)((byte*)e + 536) = SendMessageW(*(int*)((byte*)e + 1488), 327u, 0u, 0);
		*(int*)((byte*)e + 552) = SendMessageW(*(int*)((byte*)e + 1140), 1024u, 0u, 0);
		*(int*)((byte*)e + 548) = SendMessageW(*(int*)((byte*)e + 1256), 1024u, 0u, 0);
		*(int*)((byte*)e + 556) = SendMessageW(*(int*)((byte*)e + 792), 1024u, 0u, 0);
		*(int*)((byte*)e + 560) = SendMessageW(*(int*)((byte*)e + 908), 1024u, 0u, 0);
		*(int*)((byte*)e + 564) = SendMessageW(*(int*)((byte*)e + 1024), 1024u, 0u, 0);
		*(int*)((byte*)e + 568) = SendMessageW(*(int*)((byte*)e + 1372), 1024u, 0u, 0);
		SetAdvChange(true);
		SetParamsIndices(*(tagPARAMSINDICES*)((byte*)e + 532));
	}

	internal unsafe static void SetAdvancedControlsEnabledState(CDlgAdvanced* e, [MarshalAs(UnmanagedType.U1)] bool disable)
	{
		SetControlState(GetDialogItem((CWnd*)e, 1050), disable ? 1 : 0);
		SetControlState(GetDialogItem((CWnd*)e, 1051), disable ? 1 : 0);
		SetControlState(GetDialogItem((CWnd*)e, 1052), disable ? 1 : 0);
	}

	internal unsafe static void StepCineProgressBack(CDlgAdvanced* e)
	{
		// Stepping does nothing until a cine buffer is loaded.
		if (GetCineBufferLoaded())
		{
			SetStepCineProgressCtrl(-1);
		}
	}

	internal unsafe static void StepCineProgressForward(CDlgAdvanced* e)
	{
		if (GetCineBufferLoaded())
		{
			SetStepCineProgressCtrl(1);
		}
	}

	internal unsafe static void ResetAdvancedDialogState(CDlgAdvanced* e)
	{
		SetCurrentTab(tagTABTYPE.Advanced);
		SetMeasurements(false);
		SetInMeasurementsDialog(false);
		SetUsingSpaceBarForWriting(false);
		SetInAutoScanDialog(false);
		SetInVBAutoScanDialog(false);
	}

	internal unsafe static void OnAdvancedDialogActivate(CDlgAdvanced* e)
	{
	}

	internal unsafe static void OnAdvancedDialogDeactivate(CDlgAdvanced* e)
	{
	}

	internal unsafe static void EnableSpaceBarWriting(CDlgAdvanced* e)
	{
		SetUsingSpaceBarForWriting(true);
	}

	internal unsafe static void RefreshAdvancedDialog(CDlgAdvanced* e)
	{
		UpdateAdvancedDialogDisplay(e);
	}

	/// <summary>
	/// When the counts differ, the array is destroyed and reallocated to exactly the source count.
	/// When they are equal, elements are removed from last to first, and the buffer and capacity
	/// are kept. Either way the source elements are then appended.
	/// </summary>
	internal unsafe static PointerList* AssignNativeArray(PointerList* e, PointerList* src)
	{
		int num = *(int*)((byte*)e + 4);
		void* ptr;
		if (num != *(int*)((byte*)src + 4))
		{
			DestroyArray(e);
			ptr = calloc((uint)(*(int*)((byte*)src + 4)), 4u);
			*(int*)e = (int)ptr;
			// If calloc fails, capacity stays 0 and the first AddElement grows the array from 1.
			if (ptr != null)
			{
				*(int*)((byte*)e + 8) = *(int*)((byte*)src + 4);
			}
		}
		else
		{
			int num2;
			int num3;
			if ((num2 = num) > 0)
			{
				do
				{
					num3 = num2 - 1;
					RemoveElementAt(e, num3);
					num2 = num3;
				}
				while (num2 > 0);
			}
		}
		int num4 = 0;
		int num5 = *(int*)((byte*)src + 4);
		if (0 < num5)
		{
			do
			{
				if (num4 < 0 || num4 >= num5)
				{
					RaiseException(3221225612u, 1u, 0u, 0);
					break;
				}
				AddElement(e, (RawData*)(num4 * 4 + *(int*)src));
				num4++;
				num5 = *(int*)((byte*)src + 4);
			}
			while (num4 < num5);
		}
		return e;
	}
}
