/*
 * Provides native-memory helpers plus window, frame and dialog handlers built on MFC-style types.
 * A small pointer array is built by CopyArray and AssignNativeArray and emptied by DestroyArray;
 * it keeps its buffer at offset 0, the element count at 4 and the capacity at 8, with four-byte
 * elements, and both builders append through AddElement. One AutoBladderVol object sits behind a
 * GCHandle kept in the static autoBladderVolume, so CreateAutoBladderVolume must run before any
 * wrapper that resolves it through GetAutoBladderVolume. The dialog handlers read and write fields
 * at fixed byte offsets inside native dialog objects, bind them to control IDs through DDX calls,
 * and pass their values on to the imaging and probe functions.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using ATL;

internal partial class Module1
{
	/// <summary>
	/// Builds list as a copy of src: list is first zeroed to an empty array, then given a zeroed
	/// buffer sized to src's count with capacity set to match, so the AddElement calls below never
	/// have to grow it. If src is empty or calloc returns null, list is returned with a null
	/// buffer, count 0 and capacity 0.
	/// </summary>
	[SpecialName]
	internal static unsafe PointerList* CopyArray(PointerList* list, PointerList* src)
	{
		*(int*)list = 0;
		*(int*)((byte*)list + 4) = 0;
		*(int*)((byte*)list + 8) = 0;
		// Offset 4 holds the element count; offset 0 holds the buffer address.
		int count = *(int*)((byte*)src + 4);
		if (count != 0)
		{
			void* buffer = calloc((uint)count, 4u);
			*(int*)list = (int)buffer;
			if (buffer != null)
			{
				*(int*)((byte*)list + 8) = *(int*)((byte*)src + 4);
				int index = 0;
				count = *(int*)((byte*)src + 4);
				if (0 < count)
				{
					do
					{
						// The count is read again after each append, so this guard catches an
						// index that falls outside it; it raises the exception and stops copying
						// instead of reading past the buffer.
						if (index < 0 || index >= count)
						{
							RaiseException(3221225612u, 1u, 0u, 0);
							break;
						}
						// Each source slot is four bytes wide, so element i sits at buffer + i *
						// 4; for example i = 3 is read at buffer + 12.
						AddElement(list, (RawData*)(index * 4 + *(int*)src));
						index++;
						count = *(int*)((byte*)src + 4);
					}
					while (index < count);
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Appends a copy of element at index count, growing the buffer first when count equals
	/// capacity. It returns 1 on success. It returns 0, leaving the list unchanged, when the
	/// doubled capacity would overflow or reallocation fails.
	/// </summary>
	internal unsafe static int AddElement(PointerList* list, RawData* element)
	{
		byte* capacityField = (byte*)list + 8;
		byte* countField = (byte*)list + 4;
		if (*(int*)countField == *(int*)capacityField)
		{
			uint oldBuffer = *(uint*)list;
			// If element points into the current buffer, the add is refused with an HRESULT throw,
			// because reallocating would move the buffer and leave element pointing at freed memory.
			if ((uint)element >= oldBuffer && (uint)element < (uint)((int)oldBuffer + *(int*)capacityField * 4))
			{
				ThrowForHResult(-2147467259);
			}
			// Growth starts at 1 from an empty array and otherwise doubles the count, which equals
			// the capacity here: 1, 2, 4, 8 and so on.
			int newCapacity;
			if (*(int*)capacityField == 0)
			{
				newCapacity = 1;
			}
			else
			{
				newCapacity = *(int*)countField << 1;
				// The cap keeps newCapacity * 4 bytes within 32 bits; a count of 0x10000000
				// doubles to 0x20000000, which is over the limit, so the add fails and returns 0.
				if (newCapacity < 0 || (uint)newCapacity > 536870911u)
				{
					return 0;
				}
			}
			// _recalloc keeps the existing elements and zeroes the added tail; on failure the old
			// buffer and capacity stay in place.
			void* newBuffer = _recalloc(oldBuffer, (uint)newCapacity, 4u);
			if (newBuffer == null)
			{
				return 0;
			}
			*(int*)capacityField = newCapacity;
			*(int*)list = (int)newBuffer;
		}
		int index = *(int*)countField;
		// The slot address is computed after any reallocation, so it points into the current
		// buffer.
		RawData* slot = (RawData*)(index * 4 + *(int*)list);
		bool constructed = false;
		try
		{
			if (slot != null)
			{
				ConstructRawDataCopy(slot, element);
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				CleanupFailedAdd(slot, (RawData*)(*(int*)list + index * 4));
			}
		}
		*(int*)countField = *(int*)countField + 1;
		return 1;
	}

	internal unsafe static void ReleaseArray(PointerList* list)
	{
		DestroyArray(list);
	}

	internal unsafe static void ReleaseBuffer(PointArray* array)
	{
		FreeBuffer(array);
	}

	/// <summary>
	/// Has an empty body, so the finally block in AddElement does nothing extra when the element
	/// copy throws; the exception still propagates.
	/// </summary>
	internal unsafe static void CleanupFailedAdd(void* memory, RawData* place)
	{
	}

	/// <summary>
	/// Destroys each of the count elements in index order, frees the buffer and clears the pointer.
	/// Count and capacity are reset to 0 even when there was no buffer, so the list is always left
	/// empty and can be reused.
	/// </summary>
	internal unsafe static void DestroyArray(PointerList* list)
	{
		if (*(int*)list != 0)
		{
			int index = 0;
			if (0 < *(int*)((byte*)list + 4))
			{
				do
				{
					DestroyRawData((RawData*)(index * 4 + *(int*)list));
					index++;
				}
				while (index < *(int*)((byte*)list + 4));
			}
			free(*(int*)list);
			*(int*)list = 0;
		}
		*(int*)((byte*)list + 4) = 0;
		*(int*)((byte*)list + 8) = 0;
	}

	/// <summary>
	/// Releases a PointArray buffer without destroying individual elements, then zeroes the same
	/// three header words that DestroyArray resets.
	/// </summary>
	internal unsafe static void FreeBuffer(PointArray* array)
	{
		uint buffer = (uint)(*(int*)array);
		if (buffer != 0)
		{
			free(buffer);
			*(int*)array = 0;
		}
		*(int*)((byte*)array + 4) = 0;
		*(int*)((byte*)array + 8) = 0;
	}

	/// <summary>
	/// The one code compared here goes to AfxThrowMemoryException; any other code, including the
	/// one AddElement passes, goes to AfxThrowOleException.
	/// </summary>
	internal static void ThrowForHResult(int hr)
	{
		if (hr == -2147024882)
		{
			AfxThrowMemoryException();
		}
		AfxThrowOleException(hr);
	}

	internal unsafe static void CreateAutoBladderVolume()
	{
		AutoBladderVolIntf* holder = (AutoBladderVolIntf*)@new(4u);
		AutoBladderVolIntf* value;
		bool constructed = false;
		try
		{
			if (holder != null)
			{
				IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(new AutoBladderVol()));
				*(int*)holder = (int)handle.ToPointer();
				value = holder;
			}
			else
			{
				value = null;
			}
			constructed = true;
		}
		finally
		{
			// Runs only if GCHandle.Alloc or the AutoBladderVol constructor throws, so the native
			// holder is not leaked; autoBladderVolume keeps its previous value in that case.
			if (!constructed)
			{
				delete(holder);
			}
		}
		autoBladderVolume = value;
	}

	/// <summary>
	/// Like the other wrappers below, this resolves the managed object through the holder, so it
	/// depends on CreateAutoBladderVolume having produced a non-null holder.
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
	internal unsafe static AutoBladderVol GetAutoBladderVolume(VolumeHandle* holder)
	{
		// Turns the int stored in the holder back into the GCHandle and casts its target; this
		// works only on a holder filled by CreateAutoBladderVolume.
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(int*)holder));
		return (AutoBladderVol)handle.Target;
	}

	/// <summary>
	/// Allocates 284 bytes and constructs a CChildFrame in them, freeing the memory through
	/// DeleteNativeObject if the constructor throws. The frame is returned as a CObject pointer, or
	/// null when allocation fails.
	/// </summary>
	internal unsafe static CObject* CreateChildFrame()
	{
		CChildFrame* memory = (CChildFrame*)@new(284u);
		CChildFrame* frame;
		bool constructed = false;
		try
		{
			if (memory != null)
			{
				frame = ConstructChildFrame(memory);
			}
			else
			{
				frame = null;
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				DeleteNativeObject(memory);
			}
		}
		return (CObject*)frame;
	}

	internal unsafe static CRuntimeClass* GetChildFrameRuntimeClass()
	{
		return GetChildFrameThisClass();
	}

	internal unsafe static AFX_MSGMAP* GetChildFrameMessageMap(CChildFrame* frame)
	{
		return GetChildFrameThisMessageMap();
	}

	internal unsafe static void ReleaseChildFrame(CMDIChildWnd* frame)
	{
		DestructFrameWindow((CFrameWnd*)frame);
	}

	internal unsafe static int OnChildFrameCreate(CChildFrame* frame, tagCREATESTRUCTW* cs)
	{
		return PreCreateMdiChildWindow((CMDIChildWnd*)frame, cs) != 0 ? 1 : 0;
	}

	internal unsafe static void ActivateChildFrame(CChildFrame* frame, int nCmdShow)
	{
		ActivateMdiChildFrame((CMDIChildWnd*)frame, nCmdShow);
	}

	internal unsafe static void OnChildFrameSize(CChildFrame* frame, uint nType, int cx, int cy)
	{
		OnMdiChildSize((CMDIChildWnd*)frame, nType, cx, cy);
	}

	/// <summary>
	/// The int at offset 280, the last word of the 284-byte frame, counts power-broadcast messages.
	/// The first message goes to the default window procedure; the second makes the count equal 2,
	/// and the process exits with code 0.
	/// </summary>
	internal unsafe static uint OnPowerBroadcast(CChildFrame* frame, uint nPowerEvent, uint nEventData)
	{
		*(int*)((byte*)frame + 280) = *(int*)((byte*)frame + 280) + 1;
		if (*(int*)((byte*)frame + 280) == 2)
		{
			exit(0);
		}
		return (uint)CallDefaultWindowProc((CWnd*)frame);
	}

	internal unsafe static int QueryChildFrameState(CMDIChildWnd* frame)
	{
		// Always returns 0 whatever the frame state.
		return 0;
	}

	internal unsafe static void ExchangeEmptyData(CWnd* wnd, CDataExchange* pDX)
	{
	}

	internal unsafe static void DumpStateNone(CObject* obj, CDumpContext* dc)
	{
	}

	internal unsafe static void ValidateNothing(CObject* obj)
	{
	}

	internal unsafe static void SerializeNothing(CObject* obj, CArchive* ar)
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
	/// Binds dialog control IDs to member fields: check boxes and text values to four-byte fields,
	/// and control objects to blocks spaced 116 bytes apart, starting at 156. The check at 2748 and
	/// the floats at 2868, 2872, 2900 and 2904 are the values later read by ApplyImageEnhancement
	/// and ToggleImageCompensation.
	/// </summary>
	internal unsafe static void ExchangeImageEnhancementFields(CDlgAcuImageEnhancement* dialog, CDataExchange* pDX)
	{
		DDX_Check(pDX, 1179, (int*)((byte*)dialog + 148));
		DDX_Text(pDX, 1180, (int*)((byte*)dialog + 152));
		DDX_Control(pDX, 1170, (CWnd*)((byte*)dialog + 156));
		DDX_Control(pDX, 1173, (CWnd*)((byte*)dialog + 272));
		DDX_Control(pDX, 1172, (CWnd*)((byte*)dialog + 388));
		DDX_Control(pDX, 1171, (CWnd*)((byte*)dialog + 504));
		DDX_Control(pDX, 1174, (CWnd*)((byte*)dialog + 620));
		DDX_Control(pDX, 1175, (CWnd*)((byte*)dialog + 736));
		DDX_Control(pDX, 1176, (CWnd*)((byte*)dialog + 852));
		DDX_Control(pDX, 1177, (CWnd*)((byte*)dialog + 968));
		DDX_Control(pDX, 1178, (CWnd*)((byte*)dialog + 1084));
		DDX_Control(pDX, 1182, (CWnd*)((byte*)dialog + 1200));
		DDX_Control(pDX, 1183, (CWnd*)((byte*)dialog + 1316));
		DDX_Control(pDX, 1184, (CWnd*)((byte*)dialog + 1432));
		DDX_Control(pDX, 1185, (CWnd*)((byte*)dialog + 1548));
		DDX_Control(pDX, 1186, (CWnd*)((byte*)dialog + 1664));
		DDX_Text(pDX, 1187, (RawData*)((byte*)dialog + 2004));
		DDX_Text(pDX, 1188, (RawData*)((byte*)dialog + 2008));
		DDX_Text(pDX, 1189, (RawData*)((byte*)dialog + 2012));
		DDX_Text(pDX, 1190, (RawData*)((byte*)dialog + 2016));
		DDX_Text(pDX, 1191, (RawData*)((byte*)dialog + 2020));
		DDX_Text(pDX, 1192, (RawData*)((byte*)dialog + 2024));
		DDX_Text(pDX, 1193, (RawData*)((byte*)dialog + 2028));
		DDX_Text(pDX, 1194, (RawData*)((byte*)dialog + 2032));
		DDX_Text(pDX, 1195, (RawData*)((byte*)dialog + 2036));
		DDX_Text(pDX, 1196, (RawData*)((byte*)dialog + 2040));
		DDX_Text(pDX, 1200, (RawData*)((byte*)dialog + 2044));
		DDX_Control(pDX, 1215, (CWnd*)((byte*)dialog + 2048));
		DDX_Control(pDX, 1216, (CWnd*)((byte*)dialog + 2164));
		DDX_Control(pDX, 1217, (CWnd*)((byte*)dialog + 2280));
		DDX_Control(pDX, 1218, (CWnd*)((byte*)dialog + 2396));
		DDX_Control(pDX, 1219, (CWnd*)((byte*)dialog + 2512));
		DDX_Text(pDX, 1221, (RawData*)((byte*)dialog + 2628));
		DDX_Control(pDX, 1222, (CWnd*)((byte*)dialog + 2632));
		DDX_Check(pDX, 1224, (int*)((byte*)dialog + 2748));
		DDX_Control(pDX, 1225, (CWnd*)((byte*)dialog + 2752));
		DDX_Text(pDX, 1226, (float*)((byte*)dialog + 2868));
		DDX_Text(pDX, 1228, (float*)((byte*)dialog + 2872));
		DDX_Text(pDX, 1214, (float*)((byte*)dialog + 2900));
		DDX_Text(pDX, 1227, (float*)((byte*)dialog + 2904));
	}

	internal unsafe static AFX_MSGMAP* GetImageEnhancementMessageMap(CDlgAcuImageEnhancement* dialog)
	{
		return GetImageEnhancementThisMessageMap();
	}

	/// <summary>
	/// Runs UpdateDialogData with 1 before reading the bound fields, then sends the field size and
	/// a correction record built from three of those floats to the imaging code.
	/// </summary>
	internal unsafe static void ApplyImageEnhancement(CDlgAcuImageEnhancement* dialog)
	{
		UpdateDialogData((CWnd*)dialog, 1);
		// The float is truncated toward zero, so 12.7 becomes field size 12.
		SetFieldSize((int)*(float*)((byte*)dialog + 2872));
		*(float*)((byte*)dialog + 2892) = *(float*)((byte*)dialog + 2900);
		// The correction record starts at offset 2888 and is filled as 2888 from 2904, 2892 from
		// 2900 and 2896 from 2868; it is then passed by value, so later changes to the dialog do
		// not reach the imaging code.
		tagCORRECTIONPARAMS* correction = (tagCORRECTIONPARAMS*)((byte*)dialog + 2888);
		*(float*)correction = *(float*)((byte*)dialog + 2904);
		*(float*)((byte*)dialog + 2896) = *(float*)((byte*)dialog + 2868);
		ImageCompensation(*correction);
		// A still frame is redrawn only when neither a scan nor a cine is running.
		if (!GetScanRunning() && !GetCineRunning())
		{
			DisplayStillImage();
		}
	}

	/// <summary>
	/// Flips the compensation check stored at offset 2748, where 0 becomes 1 and any nonzero value
	/// becomes 0, and tells SetImageCompensation the new state. When compensation is off, the
	/// imaging code gets the fixed values 0, 0 and 1.01f; when it is on, it gets the same dialog
	/// values ApplyImageEnhancement uses.
	/// </summary>
	internal unsafe static void ToggleImageCompensation(CDlgAcuImageEnhancement* dialog)
	{
		bool enable = *(int*)((byte*)dialog + 2748) == 0;
		*(int*)((byte*)dialog + 2748) = enable ? 1 : 0;
		SetImageCompensation(enable);
		if (*(int*)((byte*)dialog + 2748) == 0)
		{
			*(float*)((byte*)dialog + 2892) = 0f;
			tagCORRECTIONPARAMS* correction = (tagCORRECTIONPARAMS*)((byte*)dialog + 2888);
			*(float*)correction = 0f;
			*(float*)((byte*)dialog + 2896) = 1.01f;
			ImageCompensation(*correction);
		}
		else
		{
			*(float*)((byte*)dialog + 2892) = *(float*)((byte*)dialog + 2900);
			tagCORRECTIONPARAMS* correction = (tagCORRECTIONPARAMS*)((byte*)dialog + 2888);
			*(float*)correction = *(float*)((byte*)dialog + 2904);
			*(float*)((byte*)dialog + 2896) = *(float*)((byte*)dialog + 2868);
			ImageCompensation(*correction);
		}
		if (!GetScanRunning() && !GetCineRunning())
		{
			DisplayStillImage();
		}
	}

	internal unsafe static int CreateDialogByResourceId(CDialog* dialog, uint nIDTemplate, CWnd* pParentWnd)
	{
		// The template ID is cut to 16 bits, so an ID of 65541 is passed as 5.
		return CreateDialogFromTemplateName(dialog, (ushort)nIDTemplate, pParentWnd);
	}

	internal unsafe static void DisableWindowControl(CWnd* wnd)
	{
		// The int at offset 32 of the CWnd is used as the window handle passed to EnableWindow;
		// the other handlers rely on the same layout when they read a control object's offset plus
		// 32.
		EnableWindow(*(int*)((byte*)wnd + 32), 0);
	}

	internal unsafe static void EnableWindowControl(CWnd* wnd)
	{
		EnableWindow(*(int*)((byte*)wnd + 32), 1);
	}

	/// <summary>
	/// Binds the Advanced dialog's controls and fields. Control 1034 is bound twice: once as a
	/// control object at 608 and once as combo-box text at 604. The picture controls from 1572
	/// onward are spaced 128 bytes apart, while the earlier controls are spaced 116.
	/// </summary>
	internal unsafe static void ExchangeAdvancedDialogFields(CDlgAdvanced* dialog, CDataExchange* pDX)
	{
		DDX_Control(pDX, 1050, (CWnd*)((byte*)dialog + 760));
		DDX_Control(pDX, 1051, (CWnd*)((byte*)dialog + 876));
		DDX_Control(pDX, 1052, (CWnd*)((byte*)dialog + 992));
		DDX_Control(pDX, 1058, (CWnd*)((byte*)dialog + 1108));
		DDX_Control(pDX, 1060, (CWnd*)((byte*)dialog + 1224));
		DDX_Control(pDX, 1061, (CWnd*)((byte*)dialog + 1340));
		DDX_Control(pDX, 1004, (CWnd*)((byte*)dialog + 1456));
		DDX_Control(pDX, 1034, (CWnd*)((byte*)dialog + 608));
		DDX_CBString(pDX, 1034, (RawData*)((byte*)dialog + 604));
		DDX_Control(pDX, 1110, (CWnd*)((byte*)dialog + 1572));
		DDX_Control(pDX, 1111, (CWnd*)((byte*)dialog + 1700));
		DDX_Control(pDX, 1204, (CWnd*)((byte*)dialog + 1944));
		DDX_Control(pDX, 1205, (CWnd*)((byte*)dialog + 2072));
		DDX_Control(pDX, 1209, (CWnd*)((byte*)dialog + 2200));
		DDX_Control(pDX, 1210, (CWnd*)((byte*)dialog + 2328));
		DDX_Text(pDX, 1211, (RawData*)((byte*)dialog + 2456));
		DDX_Text(pDX, 1206, (RawData*)((byte*)dialog + 2460));
		DDX_Text(pDX, 1046, (RawData*)((byte*)dialog + 2464));
		DDX_Text(pDX, 1047, (RawData*)((byte*)dialog + 2468));
		DDX_Text(pDX, 1048, (RawData*)((byte*)dialog + 2472));
		DDX_Text(pDX, 1055, (RawData*)((byte*)dialog + 2476));
		DDX_Text(pDX, 1059, (RawData*)((byte*)dialog + 2480));
		DDX_Text(pDX, 1056, (RawData*)((byte*)dialog + 2484));
		DDX_Text(pDX, 1032, (RawData*)((byte*)dialog + 2488));
		DDX_Text(pDX, 1033, (RawData*)((byte*)dialog + 2492));
		DDX_Text(pDX, 1038, (RawData*)((byte*)dialog + 2496));
		DDX_Text(pDX, 1057, (RawData*)((byte*)dialog + 2500));
		DDX_Text(pDX, 1063, (RawData*)((byte*)dialog + 2504));
		DDX_Text(pDX, 1064, (RawData*)((byte*)dialog + 2508));
		DDX_Control(pDX, 1113, (CWnd*)((byte*)dialog + 2524));
		DDX_Control(pDX, 1112, (CWnd*)((byte*)dialog + 2652));
	}

	internal unsafe static AFX_MSGMAP* GetAdvancedMessageMap(CDlgAdvanced* dialog)
	{
		return GetAdvancedThisMessageMap();
	}

	/// <summary>
	/// Copies each preferences member one by one: the arrays at 0 and 16 through AssignNativeArray,
	/// string-like fields through AssignRawData, and the remaining ints, floats and bytes directly.
	/// It returns the destination so calls can be chained.
	/// </summary>
	internal unsafe static tagPREFERENCES* CopyPreferences(tagPREFERENCES* preferences, tagPREFERENCES* source)
	{
		AssignNativeArray((PointerList*)preferences, (PointerList*)source);
		*(int*)((byte*)preferences + 12) = *(int*)((byte*)source + 12);
		AssignNativeArray((PointerList*)((byte*)preferences + 16), (PointerList*)((byte*)source + 16));
		*(int*)((byte*)preferences + 28) = *(int*)((byte*)source + 28);
		*(int*)((byte*)preferences + 32) = *(int*)((byte*)source + 32);
		AssignRawData((RawData*)((byte*)preferences + 36), (RawData*)((byte*)source + 36));
		*(int*)((byte*)preferences + 40) = *(int*)((byte*)source + 40);
		*(int*)((byte*)preferences + 44) = *(int*)((byte*)source + 44);
		*(int*)((byte*)preferences + 48) = *(int*)((byte*)source + 48);
		*(int*)((byte*)preferences + 52) = *(int*)((byte*)source + 52);
		*((byte*)preferences + 56) = *((byte*)source + 56);
		*((byte*)preferences + 57) = *((byte*)source + 57);
		*((byte*)preferences + 58) = *((byte*)source + 58);
		*((byte*)preferences + 59) = *((byte*)source + 59);
		*((byte*)preferences + 60) = *((byte*)source + 60);
		*((byte*)preferences + 61) = *((byte*)source + 61);
		AssignRawData((RawData*)((byte*)preferences + 64), (RawData*)((byte*)source + 64));
		AssignRawData((RawData*)((byte*)preferences + 68), (RawData*)((byte*)source + 68));
		AssignRawData((RawData*)((byte*)preferences + 72), (RawData*)((byte*)source + 72));
		AssignRawData((RawData*)((byte*)preferences + 76), (RawData*)((byte*)source + 76));
		AssignRawData((RawData*)((byte*)preferences + 80), (RawData*)((byte*)source + 80));
		AssignRawData((RawData*)((byte*)preferences + 84), (RawData*)((byte*)source + 84));
		*(int*)((byte*)preferences + 88) = *(int*)((byte*)source + 88);
		*((byte*)preferences + 92) = *((byte*)source + 92);
		*((byte*)preferences + 93) = *((byte*)source + 93);
		*((byte*)preferences + 94) = *((byte*)source + 94);
		AssignRawData((RawData*)((byte*)preferences + 96), (RawData*)((byte*)source + 96));
		*((byte*)preferences + 100) = *((byte*)source + 100);
		*(int*)((byte*)preferences + 104) = *(int*)((byte*)source + 104);
		*(int*)((byte*)preferences + 108) = *(int*)((byte*)source + 108);
		*(int*)((byte*)preferences + 112) = *(int*)((byte*)source + 112);
		AssignRawData((RawData*)((byte*)preferences + 116), (RawData*)((byte*)source + 116));
		AssignRawData((RawData*)((byte*)preferences + 120), (RawData*)((byte*)source + 120));
		*(float*)((byte*)preferences + 124) = *(float*)((byte*)source + 124);
		AssignRawData((RawData*)((byte*)preferences + 128), (RawData*)((byte*)source + 128));
		*((byte*)preferences + 132) = *((byte*)source + 132);
		*((byte*)preferences + 133) = *((byte*)source + 133);
		AssignRawData((RawData*)((byte*)preferences + 136), (RawData*)((byte*)source + 136));
		*(int*)((byte*)preferences + 140) = *(int*)((byte*)source + 140);
		*((byte*)preferences + 144) = *((byte*)source + 144);
		*((byte*)preferences + 145) = *((byte*)source + 145);
		AssignRawData((RawData*)((byte*)preferences + 148), (RawData*)((byte*)source + 148));
		*((byte*)preferences + 152) = *((byte*)source + 152);
		*((byte*)preferences + 153) = *((byte*)source + 153);
		AssignRawData((RawData*)((byte*)preferences + 156), (RawData*)((byte*)source + 156));
		*((byte*)preferences + 160) = *((byte*)source + 160);
		AssignRawData((RawData*)((byte*)preferences + 164), (RawData*)((byte*)source + 164));
		AssignRawData((RawData*)((byte*)preferences + 168), (RawData*)((byte*)source + 168));
		AssignRawData((RawData*)((byte*)preferences + 172), (RawData*)((byte*)source + 172));
		*(int*)((byte*)preferences + 176) = *(int*)((byte*)source + 176);
		*(int*)((byte*)preferences + 180) = *(int*)((byte*)source + 180);
		*(int*)((byte*)preferences + 184) = *(int*)((byte*)source + 184);
		*(int*)((byte*)preferences + 188) = *(int*)((byte*)source + 188);
		*(int*)((byte*)preferences + 192) = *(int*)((byte*)source + 192);
		*(int*)((byte*)preferences + 196) = *(int*)((byte*)source + 196);
		*(int*)((byte*)preferences + 200) = *(int*)((byte*)source + 200);
		*(int*)((byte*)preferences + 204) = *(int*)((byte*)source + 204);
		*(int*)((byte*)preferences + 208) = *(int*)((byte*)source + 208);
		return preferences;
	}

	/// <summary>
	/// Loads one picture control, at 1572, from the path field chosen by mode: 572 for Stopped, 580
	/// for Playing and 576 for Paused. Any other mode leaves the picture as it is.
	/// </summary>
	internal unsafe static void ShowPlayerPicture(CDlgAdvanced* dialog, tagPLAYER mode)
	{
		switch (mode)
		{
		case tagPLAYER.Stopped:
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 1572), (RawData*)((byte*)dialog + 572));
			break;
		case tagPLAYER.Playing:
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 1572), (RawData*)((byte*)dialog + 580));
			break;
		case tagPLAYER.Paused:
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 1572), (RawData*)((byte*)dialog + 576));
			break;
		}
	}

	/// <summary>
	/// Applies the same mode-to-path choice as ShowPlayerPicture to the two picture controls at
	/// 1700 and 2652.
	/// </summary>
	internal unsafe static void ShowPlayerPictures(CDlgAdvanced* dialog, tagPLAYER mode)
	{
		switch (mode)
		{
		case tagPLAYER.Stopped:
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 1700), (RawData*)((byte*)dialog + 572));
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 2652), (RawData*)((byte*)dialog + 572));
			break;
		case tagPLAYER.Playing:
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 1700), (RawData*)((byte*)dialog + 580));
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 2652), (RawData*)((byte*)dialog + 580));
			break;
		case tagPLAYER.Paused:
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 1700), (RawData*)((byte*)dialog + 576));
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 2652), (RawData*)((byte*)dialog + 576));
			break;
		}
	}

	/// <summary>
	/// When set is true, the controls at 2200 and 2328 show the images at 588 and 592, and the pair
	/// at 1944 and 2072 shows either 596 and 600 or 588 and 592 depending on GetImageAScan. When
	/// set is false, all four controls show 596 and 600.
	/// </summary>
	internal unsafe static void UpdatePictureLayout(CDlgAdvanced* dialog, [MarshalAs(UnmanagedType.U1)] bool @set)
	{
		if (@set)
		{
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 2200), (RawData*)((byte*)dialog + 588));
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 2328), (RawData*)((byte*)dialog + 592));
			if (GetImageAScan())
			{
				LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 1944), (RawData*)((byte*)dialog + 596));
				LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 2072), (RawData*)((byte*)dialog + 600));
			}
			else
			{
				LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 1944), (RawData*)((byte*)dialog + 588));
				LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 2072), (RawData*)((byte*)dialog + 592));
			}
		}
		else
		{
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 2200), (RawData*)((byte*)dialog + 596));
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 2328), (RawData*)((byte*)dialog + 600));
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 1944), (RawData*)((byte*)dialog + 596));
			LoadPictureFromFile((CPictureCtrl*)((byte*)dialog + 2072), (RawData*)((byte*)dialog + 600));
		}
		// Items 1211 and 1206, the text fields bound at 2456 and 2460, follow the same flag, with
		// 1 passed for true.
		SetControlState(GetDialogItem((CWnd*)dialog, 1211), @set ? 1 : 0);
		SetControlState(GetDialogItem((CWnd*)dialog, 1206), @set ? 1 : 0);
	}

	/// <summary>
	/// For each of three values, copies it to its applied field, sends it to its control's window
	/// handle (the control offset plus 32) and then passes it to the probe. The high-voltage float
	/// is truncated to an int and then to a byte: 120.9 becomes 120, and 300 would become 44.
	/// </summary>
	internal unsafe static void ApplyProbeSettings(CDlgAdvanced* dialog)
	{
		int intensity = *(int*)((byte*)dialog + 300);
		*(int*)((byte*)dialog + 204) = intensity;
		SendMessageW(*(int*)((byte*)dialog + 1140), 1029u, 1u, intensity);
		SetProbeIntensity(*(int*)((byte*)dialog + 204));
		int contrast = *(int*)((byte*)dialog + 296);
		*(int*)((byte*)dialog + 208) = contrast;
		SendMessageW(*(int*)((byte*)dialog + 1256), 1029u, 1u, contrast);
		SetProbeContrast(*(int*)((byte*)dialog + 208));
		int highVoltage = (int)*(float*)((byte*)dialog + 304);
		*(int*)((byte*)dialog + 212) = highVoltage;
		SendMessageW(*(int*)((byte*)dialog + 1372), 1029u, 1u, highVoltage);
		prbSetHighVoltage((byte)(*(int*)((byte*)dialog + 212)));
	}

	/// <summary>
	/// Fills ten consecutive ints from 532 through 568 with values returned by the controls plus
	/// two copied fields, marks the advanced settings as changed, then passes the whole block by
	/// value to SetParamsIndices. The block must be filled before that call.
	/// </summary>
	internal unsafe static void InitializeAdvancedControls(CDlgAdvanced* dialog)
	{
		*(int*)((byte*)dialog + 532) = SendMessageW(*(int*)((byte*)dialog + 640), 327u, 0u, 0);
		*(int*)((byte*)dialog + 540) = *(int*)((byte*)dialog + 236);
		*(int*)((byte*)dialog + 544) = *(int*)((byte*)dialog + 200);
		*(int*)((byte*)dialog + 536) = SendMessageW(*(int*)((byte*)dialog + 1488), 327u, 0u, 0);
		*(int*)((byte*)dialog + 552) = SendMessageW(*(int*)((byte*)dialog + 1140), 1024u, 0u, 0);
		*(int*)((byte*)dialog + 548) = SendMessageW(*(int*)((byte*)dialog + 1256), 1024u, 0u, 0);
		*(int*)((byte*)dialog + 556) = SendMessageW(*(int*)((byte*)dialog + 792), 1024u, 0u, 0);
		*(int*)((byte*)dialog + 560) = SendMessageW(*(int*)((byte*)dialog + 908), 1024u, 0u, 0);
		*(int*)((byte*)dialog + 564) = SendMessageW(*(int*)((byte*)dialog + 1024), 1024u, 0u, 0);
		*(int*)((byte*)dialog + 568) = SendMessageW(*(int*)((byte*)dialog + 1372), 1024u, 0u, 0);
		SetAdvChange(true);
		SetParamsIndices(*(tagPARAMSINDICES*)((byte*)dialog + 532));
	}

	/// <summary>
	/// Passes 1 for each of items 1050 to 1052 when disable is true, and 0 when it is false.
	/// </summary>
	internal unsafe static void SetAdvancedControlsEnabledState(CDlgAdvanced* dialog, [MarshalAs(UnmanagedType.U1)] bool disable)
	{
		SetControlState(GetDialogItem((CWnd*)dialog, 1050), disable ? 1 : 0);
		SetControlState(GetDialogItem((CWnd*)dialog, 1051), disable ? 1 : 0);
		SetControlState(GetDialogItem((CWnd*)dialog, 1052), disable ? 1 : 0);
	}

	/// <summary>
	/// Steps the cine progress control back by one frame; nothing happens until a cine buffer is
	/// loaded. StepCineProgressForward uses the same check with +1.
	/// </summary>
	internal unsafe static void StepCineProgressBack(CDlgAdvanced* dialog)
	{
		if (GetCineBufferLoaded())
		{
			SetStepCineProgressCtrl(-1);
		}
	}

	internal unsafe static void StepCineProgressForward(CDlgAdvanced* dialog)
	{
		if (GetCineBufferLoaded())
		{
			SetStepCineProgressCtrl(1);
		}
	}

	/// <summary>
	/// Makes Advanced the current tab and clears the measurement, space-bar writing and auto-scan
	/// mode flags.
	/// </summary>
	internal unsafe static void ResetAdvancedDialogState(CDlgAdvanced* dialog)
	{
		SetCurrentTab(tagTABTYPE.Advanced);
		SetMeasurements(false);
		SetInMeasurementsDialog(false);
		SetUsingSpaceBarForWriting(false);
		SetInAutoScanDialog(false);
		SetInVBAutoScanDialog(false);
	}

	internal unsafe static void OnAdvancedDialogActivate(CDlgAdvanced* dialog)
	{
	}

	internal unsafe static void OnAdvancedDialogDeactivate(CDlgAdvanced* dialog)
	{
	}

	internal unsafe static void EnableSpaceBarWriting(CDlgAdvanced* dialog)
	{
		SetUsingSpaceBarForWriting(true);
	}

	internal unsafe static void RefreshAdvancedDialog(CDlgAdvanced* dialog)
	{
		UpdateAdvancedDialogDisplay(dialog);
	}

	/// <summary>
	/// Replaces list's contents with copies of src's elements. When the counts differ, the list is
	/// destroyed and given a fresh zeroed buffer sized to src's count. When they match, the
	/// elements are removed from last to first, which keeps the buffer and capacity for reuse.
	/// </summary>
	internal unsafe static PointerList* AssignNativeArray(PointerList* list, PointerList* src)
	{
		int count = *(int*)((byte*)list + 4);
		void* buffer;
		if (count != *(int*)((byte*)src + 4))
		{
			DestroyArray(list);
			buffer = calloc((uint)(*(int*)((byte*)src + 4)), 4u);
			*(int*)list = (int)buffer;
			// If calloc fails, capacity stays 0 after DestroyArray, so the AddElement calls below
			// grow the buffer from capacity 1 upward.
			if (buffer != null)
			{
				*(int*)((byte*)list + 8) = *(int*)((byte*)src + 4);
			}
		}
		else
		{
			int remaining;
			int last;
			if ((remaining = count) > 0)
			{
				do
				{
					last = remaining - 1;
					RemoveElementAt(list, last);
					remaining = last;
				}
				while (remaining > 0);
			}
		}
		int index = 0;
		// The source count is read again after each append, and the bounds check stops the copy if
		// an index falls outside it, as in CopyArray.
		int sourceCount = *(int*)((byte*)src + 4);
		if (0 < sourceCount)
		{
			do
			{
				if (index < 0 || index >= sourceCount)
				{
					RaiseException(3221225612u, 1u, 0u, 0);
					break;
				}
				AddElement(list, (RawData*)(index * 4 + *(int*)src));
				index++;
				sourceCount = *(int*)((byte*)src + 4);
			}
			while (index < sourceCount);
		}
		return list;
	}
}
