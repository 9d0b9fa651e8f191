internal static unsafe partial class Module1 {
    internal static unsafe int PointerListRemoveAt(PointerList* e, int nIndex) {
        // Element pointers are stored in a 4-byte-stride block at offset 0, with the element count
        // at offset 4; an index outside 0..count-1 removes nothing and returns 0.
        if ((nIndex >= 0) && (nIndex < *(int*)((nint)e + 4))) {
            int o = nIndex * 4;

            // The element is destroyed before the slot is overwritten, so the list owns what it
            // points to and the caller must not free it again.
            RawDataDestroy((RawData*)(o + *(int*)e));

            int count = *(int*)((nint)e + 4);
            if (nIndex != count - 1) {
                // Bytes from the removed slot to the end of the array. With count 5 and nIndex 1
                // this is 16, of which 12 are moved down one slot.
                uint t = (uint)((count - nIndex) * 4);

                int h = *(int*)e + o;
                void* pv = (void*)(h + 4);
                uint size = t - 4;

                // The source is one slot past the destination, so the regions overlap; memmove_s
                // handles that where a plain copy may not.
                int result = memmove_s((void*)h, t, pv, size);

                // A result of 12 is turned into an MFC memory exception and any other non-zero
                // result except 80 into an invalid-argument exception, so a failed shift never
                // reaches the count decrement.
                if (result == 12) {
                    AfxThrowMemoryException();
                } else if (result != 0 && result != 80) {
                    AfxThrowInvalidArgException();
                }
            }

            *(int*)((nint)e + 4) -= 1;
            return 1;
        }

        return 0;
    }

    internal static unsafe RawData* PointerListGetAt(PointerList* e, int nIndex) {
        if (nIndex >= 0 && nIndex < *(int*)((nint)e + 4)) {
            // When the index is out of range an exception is raised instead of returning, so the
            // null return below is only reached if that exception is continued.
            return (RawData*)(nIndex * 4 + *(int*)e);
        }

        RaiseException(0xC000008C, 1, 0, null);

        return null;
    }

    internal static unsafe int ProbeSettingsListAdd(ProbeSettingsList* e, tagPROBESETTINGS* t) {
        // The layout is the data block at offset 0, the used count at offset 4 and the allocated
        // capacity at offset 8; each element is 64 bytes.
        int* size = (int*)((nint)e + 4);
        int* allocSize = (int*)((nint)e + 8);
        int count = *size;
        int allocated = *allocSize;
        // Growth happens only when full. Growing moves the block, so an argument pointing into the
        // current block would be left dangling before the copy.
        if (count == allocated) {
            uint lpablock = (uint)(*(int*)e);
            // This throws when t lies inside the current allocation, that is, between the block
            // start and the block start plus allocated times 64.
            if (!((uint)t < lpablock) && !((uint)t >= (uint)(allocated * 64 + (int)lpablock))) {
                AtlThrow(unchecked((int)0x80004005));
            }

            int newAllocSize;

            if (allocated == 0) {
                // The first allocation holds one element and later ones double: 1, 2, 4, 8 and so
                // on.
                newAllocSize = 1;
            } else {
                newAllocSize = count << 1;

                // This caps capacity so that newAllocSize times 64 stays within 32 bits; on
                // overflow the add fails with 0 and the list is unchanged.
                if (newAllocSize < 0 || (uint)(newAllocSize) > 0x1FFFFFF) {
                    return 0;
                }
            }

            // _recalloc keeps the existing elements and zeroes the new tail. On failure it returns
            // null and leaves the old block in place, so the list stays valid.
            tagPROBESETTINGS* new_block = (tagPROBESETTINGS*)_recalloc(lpablock, (uint)newAllocSize, 64u);

            if (new_block == null) {
                return 0;
            }

            *allocSize = newAllocSize;
            *(int*)e = (int)new_block;
        }

        // Count and capacity are only written after a successful reallocation, so an early return
        // leaves the list consistent.
        int index = *size;

        tagPROBESETTINGS* slot = (tagPROBESETTINGS*)(index * 64 + *(int*)e);
        // The count is incremented only after the copy construct succeeds; if it throws, the
        // finally block runs the placement-delete hook and the new element is never counted.
        bool cy = false;
        try {
            if (slot != null) {
                ProbeSettingsCopyConstruct(slot, t);
            }
            cy = true;
        } finally {
            if (!cy) {
                ProbeSettingsPlacementDelete((void*)slot, (tagPROBESETTINGS*)(*(int*)e + index * 64));
            }
        }

        *size += 1;
        return 1;
    }

    internal static unsafe int ParamsListRemoveAt(ParamsList* e, int nIndex) {
        // This list holds 36-byte elements inline, so removing one frees nothing; it only shifts
        // the later elements down.
        if (nIndex >= 0) {
            int cnt = *(int*)((nint)e + 4);
            if (nIndex < cnt) {
                if (nIndex != (cnt - 1)) {
                    // Overwrite point
                    int overwrite = *(int*)e + nIndex * 36;
                    // New data end
                    void* overwrite_src = (void*)(overwrite + 36);
                    // This is the byte span from the removed element to the end. With count 4 and
                    // nIndex 1 it is 108 bytes, of which 72 are moved.
                    uint bufferSize = (uint)((cnt - nIndex) * 36);
                    uint size = bufferSize - 36;

                    int memmove_r = memmove_s((void*)overwrite, bufferSize, overwrite_src, size);
                    // These memmove_s results are mapped to MFC exceptions in the same way as in
                    // PointerListRemoveAt.
                    if (memmove_r == 12) {
                        AfxThrowMemoryException();
                    } else if (memmove_r != 0 && memmove_r != 80) {
                        AfxThrowInvalidArgException();
                    }
                }

                *(int*)((nint)e + 4) -= 1;
                return 1;
            }
        }
        return 0;
    }

    internal static unsafe void ProbeSettingsListDestruct(ProbeSettingsList* e) {
        ProbeSettingsListRemoveAll(e);
    }

    internal static unsafe void ParamsListDestruct(ParamsList* e) {
        ParamsListRemoveAll(e);
    }

    /// <summary>
    /// These placement-delete hooks do nothing because the storage belongs to the list block, not
    /// to the element.
    /// </summary>
    internal static unsafe void ProbeSettingsPlacementDelete(void* A_0, tagPROBESETTINGS* A_1) {
    }

    internal static unsafe void ProbeParamsPlacementDelete(void* A_0, tagPROBEPARAMS* A_1) {
    }

    internal static unsafe void ParamsListRemoveAll(ParamsList* e) {
        // The block is freed and the pointer zeroed, so a second RemoveAll, or a destruct after
        // RemoveAll, does not free it twice.
        uint lpAddress = (uint)(*(int*)e);
        if (lpAddress != 0) {
            free(lpAddress);
            *(int*)e = 0;
        }

        *(int*)((nint)e + 4) = 0;
        *(int*)((nint)e + 8) = 0;
    }

    internal static unsafe int ComboBoxGetCount(CComboBox* e) {
        // The combo box's HWND sits at offset 32 of the wrapper, and all four helpers send raw
        // CB_* messages to it.
        return SendMessageW(*(HWND__**)((nint)e + 32), 0x146u, 0u, 0);
    }

    internal static unsafe int ComboBoxFindStringExact(CComboBox* e, int nIndexStart, char* lpszFind) {
        return SendMessageW(*(HWND__**)((nint)e + 32), 0x158u, (uint)nIndexStart, (int)lpszFind);
    }

    internal static unsafe int ComboBoxSetCurSel(CComboBox* e, int nSelect) {
        return SendMessageW(*(HWND__**)((nint)e + 32), 0x14Eu, (uint)nSelect, 0);
    }

    internal static unsafe int ComboBoxAddString(CComboBox* e, char* lpszString) {
        return SendMessageW(*(HWND__**)((nint)e + 32), 0x143u, 0u, (int)lpszString);
    }

    internal static unsafe void ObjectDestruct(CObject* e) {
    }

    internal static unsafe CRuntimeClass* AppAccessGetBaseClass() {
        return DialogGetThisClass();
    }

    internal static unsafe void AppAccessDoDataExchange(CDlgAppAccess* e, CDataExchange* pDX) {
        // Data exchange runs in both directions, depending on pDX; this binds one text field.
        DDX_Text(pDX, 1201, (RawData*)((nint)e + 148));
    }

    internal static unsafe AFX_MSGMAP* AppAccessGetMessageMap(CDlgAppAccess* e) {
        return AppAccessGetThisMessageMap();
    }

    internal static unsafe void AutoScanDoDataExchange(
      CDlgAutoScan* e,
      CDataExchange* pDX)
    {
        DDX_Control(pDX, 1038, (CWnd*)((nint)e + 784));
        DDX_Control(pDX, 1039, (CWnd*)((nint)e + 900));
        DDX_Control(pDX, 1003, (CWnd*)((nint)e + 1016));
        DDX_Control(pDX, 1030, (CWnd*)((nint)e + 1132));
        DDX_Control(pDX, 1108, (CWnd*)((nint)e + 1248));
        DDX_Control(pDX, 1109, (CWnd*)((nint)e + 1376));
        DDX_Control(pDX, 1023, (CWnd*)((nint)e + 1620));
        DDX_Control(pDX, 1207, (CWnd*)((nint)e + 1748));
        DDX_Text(pDX, 1208, (RawData*)((nint)e + 1876));
        DDX_Text(pDX, 1214, (RawData*)((nint)e + 1880));
        DDX_Control(pDX, 1213, (CWnd*)((nint)e + 1884));
        DDX_Control(pDX, 1212, (CWnd*)((nint)e + 2012));
        DDX_Text(pDX, 1034, (RawData*)((nint)e + 2140));
        DDX_Text(pDX, 1035, (RawData*)((nint)e + 2144));
        DDX_Text(pDX, 1216, (RawData*)((nint)e + 2148));
        DDX_Text(pDX, 1027, (RawData*)((nint)e + 2152));
        DDX_Text(pDX, 1028, (RawData*)((nint)e + 2156));
        DDX_Text(pDX, 1031, (RawData*)((nint)e + 2160));
        DDX_Text(pDX, 1036, (RawData*)((nint)e + 2164));
        DDX_Text(pDX, 1065, (RawData*)((nint)e + 2168));
        DDX_Text(pDX, 1066, (RawData*)((nint)e + 2172));
        DDX_Control(pDX, 1111, (CWnd*)((nint)e + 2176));
        DDX_Control(pDX, 1110, (CWnd*)((nint)e + 2304));
    }

    internal static unsafe AFX_MSGMAP* AutoScanGetMessageMap(CDlgAutoScan* e) {
        return AutoScanGetThisMessageMap();
    }

    internal static unsafe void AutoScanSetPlayerPicture(CDlgAutoScan* e, tagPLAYER mode) {
        switch (mode) {
            case tagPLAYER.PLAYER_STOP:
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1248), (RawData*)((nint)e + 592));
                break;
            case tagPLAYER.PLAYER_REVERSE:
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1248), (RawData*)((nint)e + 596));
                break;
            case tagPLAYER.PLAYER_FORWARD:
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1248), (RawData*)((nint)e + 600));
                break;
        }
    }

    internal static unsafe void AutoScanSetPlayerPictures(CDlgAutoScan* e, tagPLAYER mode) {
        switch (mode) {
            case tagPLAYER.PLAYER_STOP: {
                    RawData* file = (RawData*)((nint)e + 592);
                    LoadPictureFromFile((CPictureCtrl*)((nint)e + 1376), file);
                    LoadPictureFromFile((CPictureCtrl*)((nint)e + 2304), file);
                }
                break;
            case tagPLAYER.PLAYER_REVERSE: {
                    RawData* file = (RawData*)((nint)e + 596);
                    LoadPictureFromFile((CPictureCtrl*)((nint)e + 1376), file);
                    LoadPictureFromFile((CPictureCtrl*)((nint)e + 2304), file);
                }
                break;
            case tagPLAYER.PLAYER_FORWARD: {
                    RawData* file = (RawData*)((nint)e + 600);
                    LoadPictureFromFile((CPictureCtrl*)((nint)e + 1376), file);
                    LoadPictureFromFile((CPictureCtrl*)((nint)e + 2304), file);
                }
                break;
        }
    }

    internal static unsafe void AutoScanSetStepControls(
      CDlgAutoScan* e,
      bool doChange)
    {
        if (doChange) {
            RawData* enabledFirst = (RawData*)((nint)e + 608);
            LoadPictureFromFile((CPictureCtrl*)((nint)e + 1884), enabledFirst);
            RawData* enabledSecond = (RawData*)((nint)e + 612);
            LoadPictureFromFile((CPictureCtrl*)((nint)e + 2012), enabledSecond);
            // When the image is an A-scan, the first pair of step controls shows the disabled
            // pictures even in the enabled state.
            if (GetImageAScan()) {
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1620), (RawData*)((nint)e + 616));
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1748), (RawData*)((nint)e + 620));
            } else {
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1620), enabledFirst);
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1748), enabledSecond);
            }
        } else {
            RawData* disabledFirst = (RawData*)((nint)e + 616);
            LoadPictureFromFile((CPictureCtrl*)((nint)e + 1884), disabledFirst);
            RawData* disabledSecond = (RawData*)((nint)e + 620);
            LoadPictureFromFile((CPictureCtrl*)((nint)e + 2012), disabledSecond);
            LoadPictureFromFile((CPictureCtrl*)((nint)e + 1620), disabledFirst);
            LoadPictureFromFile((CPictureCtrl*)((nint)e + 1748), disabledSecond);
        }
        WndEnableWindow(WndGetDlgItem((CWnd*)e, 1214), doChange ? 1 : 0);
        WndEnableWindow(WndGetDlgItem((CWnd*)e, 1208), doChange ? 1 : 0);
    }

    internal static unsafe void AutoScanApplyProbeSettings(CDlgAutoScan* e) {
        int val = *(int*)((nint)e + 360);
        *(int*)((nint)e + 208) = val;
        // The stored value is first copied into the current-value field, then the slider at 816 is
        // moved (wParam 1 redraws it), and then the probe receives it. All three steps keep the
        // UI, the state and the hardware in agreement.
        SendMessageW(*(HWND__**)((nint)e + 816), 0x405u, 1u, val);
        SetProbeIntensity(*(int*)((nint)e + 208));

        val = *(int*)((nint)e + 356);
        *(int*)((nint)e + 212) = val;
        SendMessageW(*(HWND__**)((nint)e + 932), 0x405u, 1u, val);
        SetProbeContrast(*(int*)((nint)e + 212));

        // The float is truncated toward zero, then narrowed to a byte for the probe. With 12.9 the
        // probe receives 12; values outside 0..255 wrap.
        int hv = (int)*(float*)((nint)e + 364);
        *(int*)((nint)e + 216) = hv;
        prbSetHighVoltage((byte)hv);
    }

    internal static unsafe void AutoScanSaveParamsIndices(CDlgAutoScan* e) {
        // The current selections of both combo boxes are written into the parameter-indices record
        // at 264, along with the slider positions and the cached values.
        HWND__* file = *(HWND__**)((nint)e + 1164);
        tagPARAMSINDICES* pi = (tagPARAMSINDICES*)((nint)e + 264);
        *(int*)pi = SendMessageW(file, 0x147u, 0u, 0);
        *(int*)((nint)e + 272) = *(int*)((nint)e + 240);
        *(int*)((nint)e + 276) = *(int*)((nint)e + 200);
        HWND__* file2 = *(HWND__**)((nint)e + 1048);
        *(int*)((nint)e + 268) = SendMessageW(file2, 0x147u, 0u, 0);
        HWND__* intensitySlider = *(HWND__**)((nint)e + 816);
        *(int*)((nint)e + 284) = SendMessageW(intensitySlider, 0x400u, 0u, 0);
        HWND__* contrastSlider = *(HWND__**)((nint)e + 932);
        *(int*)((nint)e + 280) = SendMessageW(contrastSlider, 0x400u, 0u, 0);
        *(int*)((nint)e + 288) = *(int*)((nint)e + 220);
        *(int*)((nint)e + 292) = *(int*)((nint)e + 224);
        *(int*)((nint)e + 296) = *(int*)((nint)e + 228);
        *(int*)((nint)e + 300) = *(int*)((nint)e + 216);
        // The auto-change flag is set before the indices are published, so whatever reacts to
        // SetParamsIndices sees it already set.
        SetAutoChange(true);
        SetParamsIndices(*pi);
    }

    internal static unsafe void AutoScanStepCineBackward(CDlgAutoScan* e) {
        // Stepping does nothing until a cine buffer has been loaded.
        if (GetCineBufferLoaded()) {
            SetStepCineProgressCtrl(-1);
        }
    }

    internal static unsafe void AutoScanStepCineForward(CDlgAutoScan* e) {
        if (GetCineBufferLoaded()) {
            SetStepCineProgressCtrl(1);
        }
    }

    internal static unsafe void AutoScanSetDialogState(CDlgAutoScan* e) {
        SetCurrentTab(tagTABTYPE.TABTYPE_NONE);
        SetMeasurements(false);
        SetInMeasurementsDialog(false);
        SetUsingSpaceBarForWriting(false);
        SetInAutoScanDialog(true);
        SetInVBAutoScanDialog(false);
    }

    internal static unsafe void AutoScanIgnoreMessage(CDlgAutoScan* e) {
    }

    internal static unsafe void AutoScanIgnoreCommand(CDlgAutoScan* e) {
    }

    internal static unsafe int AutoScanPreTranslateMessage(CDlgAutoScan* e, tagMSG* pMsg) {
        // Every message is forwarded to the control at 672 before the normal dialog handling, so
        // that control sees keystrokes the dialog would otherwise consume.
        SendMessageW(*(HWND__**)((nint)e + 672), 0x407u, 0u, (int)pMsg);

        return DialogPreTranslateMessage((CDialog*)e, pMsg);
    }

    internal static unsafe void AutoScanRelease(CDlgAutoScan* e) {
        AutoScanDestruct(e);
    }

    internal static unsafe void PassMouseMessageA(
      CWnd* e,
      uint nFlags,
      CPoint point)
    {
        WndDefault(e);
    }

    internal static unsafe void PassMouseMessageB(
      CWnd* e,
      uint nFlags,
      CPoint point)
    {
        WndDefault(e);
    }

    internal static unsafe CRuntimeClass* FarmGetBaseClass() {
        return DialogGetThisClass();
    }

    internal static unsafe void FarmDoDataExchange(
      CDlgFarm* e,
      CDataExchange* pDX)
    {
        DDX_Control(pDX, 1115, (CWnd*)((nint)e + 688));
        DDX_Control(pDX, 1121, (CWnd*)((nint)e + 804));
        DDX_Control(pDX, 1122, (CWnd*)((nint)e + 932));
        DDX_Control(pDX, 1123, (CWnd*)((nint)e + 1060));
        DDX_Control(pDX, 1124, (CWnd*)((nint)e + 1188));
        DDX_Control(pDX, 1120, (CWnd*)((nint)e + 1316));
        DDX_Control(pDX, 1125, (CWnd*)((nint)e + 1444));
        DDX_Text(pDX, 1130, (RawData*)((nint)e + 564));
        DDX_Control(pDX, 1129, (CWnd*)((nint)e + 1700));
        DDX_Control(pDX, 1131, (CWnd*)((nint)e + 1956));
        DDX_Text(pDX, 1133, (RawData*)((nint)e + 2084));
        DDX_Control(pDX, 1136, (CWnd*)((nint)e + 1572));
        DDX_Control(pDX, 1137, (CWnd*)((nint)e + 1828));
        DDX_Control(pDX, 1152, (CWnd*)((nint)e + 2088));
        DDX_Text(pDX, 1153, (RawData*)((nint)e + 2216));
        DDX_Text(pDX, 1138, (RawData*)((nint)e + 2220));
    }

    internal static unsafe AFX_MSGMAP* FarmGetMessageMap(CDlgFarm* e) {
        return FarmGetThisMessageMap();
    }

    internal static unsafe void FarmApplyProbeSettings(CDlgFarm* e) {
        int val = *(int*)((nint)e + 228);
        *(int*)((nint)e + 644) = val;
        // Unlike the auto-scan dialog, contrast here updates only the state and the probe; no
        // slider is moved.
        SendMessageW(*(HWND__**)((nint)e + 720), 0x405u, 1u, val);
        SetProbeIntensity(*(int*)((nint)e + 644));

        val = *(int*)((nint)e + 224);
        *(int*)((nint)e + 648) = val;
        SetProbeContrast(val);

        int hv = (int)*(float*)((nint)e + 232);
        *(int*)((nint)e + 652) = hv;
        prbSetHighVoltage((byte)hv);
    }

    internal static unsafe void FarmShowCineControls(CDlgFarm* e, bool show) {
        if (show) {
            // The show branch leaves control 1140 alone, while the hide branch also hides it, so
            // showing does not undo that part of a hide.
            WndShowWindow(WndGetDlgItem((CWnd*)e, 1129), 5);
            WndShowWindow(WndGetDlgItem((CWnd*)e, 1141), 5);
            WndShowWindow(WndGetDlgItem((CWnd*)e, 1130), 5);
            WndShowWindow(WndGetDlgItem((CWnd*)e, 1123), 5);
            WndShowWindow(WndGetDlgItem((CWnd*)e, 1124), 5);
        } else {
            WndShowWindow(WndGetDlgItem((CWnd*)e, 1140), 0);
            WndShowWindow(WndGetDlgItem((CWnd*)e, 1129), 0);
            WndShowWindow(WndGetDlgItem((CWnd*)e, 1141), 0);
            WndShowWindow(WndGetDlgItem((CWnd*)e, 1130), 0);
            WndShowWindow(WndGetDlgItem((CWnd*)e, 1123), 0);
            WndShowWindow(WndGetDlgItem((CWnd*)e, 1124), 0);
        }
    }

    internal static unsafe void FarmEnableCineButtons(CDlgFarm* e, bool enable) {
        WndEnableWindow(WndGetDlgItem((CWnd*)e, 1123), enable ? 1 : 0);
        WndEnableWindow(WndGetDlgItem((CWnd*)e, 1124), enable ? 1 : 0);
        if (enable) {
            LoadPictureFromFile((CPictureCtrl*)((nint)e + 1060), (RawData*)((nint)e + 520));
            LoadPictureFromFile((CPictureCtrl*)((nint)e + 1188), (RawData*)((nint)e + 524));
        } else {
            LoadPictureFromFile((CPictureCtrl*)((nint)e + 1060), (RawData*)((nint)e + 528));
            LoadPictureFromFile((CPictureCtrl*)((nint)e + 1188), (RawData*)((nint)e + 532));
        }
    }

    internal static unsafe void FarmEnableCalculationControls(CDlgFarm* e, bool enable) {
        if (enable) {
            // While an exam is running, the cine buttons are always disabled and only the
            // calculation controls react to the enable flag.
            if (GetStartExam()) {
                if (GetEnableCalculations()) {
                    WndShowWindow(WndGetDlgItem((CWnd*)e, 1152), 5);
                    WndShowWindow(WndGetDlgItem((CWnd*)e, 1153), 5);
                    WndEnableWindow(WndGetDlgItem((CWnd*)e, 1152), enable ? 1 : 0);
                    WndEnableWindow(WndGetDlgItem((CWnd*)e, 1153), enable ? 1 : 0);
                }
                FarmEnableCineButtons(e, false);
            } else {
                FarmEnableCineButtons(e, true);
            }
        } else if (GetStartExam()) {
            if (GetEnableCalculations()) {
                WndShowWindow(WndGetDlgItem((CWnd*)e, 1152), 5);
                WndShowWindow(WndGetDlgItem((CWnd*)e, 1153), 5);
                WndEnableWindow(WndGetDlgItem((CWnd*)e, 1152), 0);
                WndEnableWindow(WndGetDlgItem((CWnd*)e, 1153), 0);
            }
            FarmEnableCineButtons(e, false);
        } else {
            FarmEnableCineButtons(e, true);
        }
    }

    internal static unsafe void FarmEnableReviewButtons(CDlgFarm* e, bool enable_former) {
        bool enable;
        // While a JPG is displayed, the review buttons are forced off regardless of the request.
        if (GetDisplayJPG()) {
            enable = false;
        } else {
            enable = enable_former;
        }

        // When the count at 608 is zero, review and save are always disabled.
        if (*(int*)((nint)e + 608) > 0) {
            WndEnableWindow(WndGetDlgItem((CWnd*)e, 1136), enable ? 1 : 0);
            WndEnableWindow(WndGetDlgItem((CWnd*)e, 1137), enable ? 1 : 0);
            if (enable) {
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1572), (RawData*)((nint)e + 520));
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1828), (RawData*)((nint)e + 524));
            } else {
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1572), (RawData*)((nint)e + 528));
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1828), (RawData*)((nint)e + 532));
            }
        } else {
            WndEnableWindow(WndGetDlgItem((CWnd*)e, 1136), 0);
            WndEnableWindow(WndGetDlgItem((CWnd*)e, 1137), 0);
            LoadPictureFromFile((CPictureCtrl*)((nint)e + 1572), (RawData*)((nint)e + 528));
            LoadPictureFromFile((CPictureCtrl*)((nint)e + 1828), (RawData*)((nint)e + 532));
        }
    }

    internal static unsafe void FarmEnableSaveButton(CDlgFarm* e, bool enable) {
        if (*(int*)((nint)e + 608) > 0) {
            WndEnableWindow(WndGetDlgItem((CWnd*)e, 1131), enable ? 1 : 0);
            if (enable) {
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1956), (RawData*)((nint)e + 544));
            } else {
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1956), (RawData*)((nint)e + 548));
            }
        } else {
            WndEnableWindow(WndGetDlgItem((CWnd*)e, 1131), 0);
            LoadPictureFromFile((CPictureCtrl*)((nint)e + 1956), (RawData*)((nint)e + 548));
        }
    }

    internal static unsafe void FarmEnableReviewControls(CDlgFarm* e, bool enable) {
        FarmEnableReviewButtons(e, enable);
        FarmEnableSaveButton(e, enable);
    }

    internal static unsafe void FarmSetPlayerPicture(CDlgFarm* e, tagPLAYER mode) {
        switch (mode) {
            case tagPLAYER.PLAYER_STOP:
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1316), (RawData*)((nint)e + 544));
                WndEnableWindow(WndGetDlgItem((CWnd*)e, 1120), 1);
                break;
            case tagPLAYER.PLAYER_REVERSE:
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1316), (RawData*)((nint)e + 548));
                // During reverse playback the matching button is disabled; stop and forward enable
                // it again.
                WndEnableWindow(WndGetDlgItem((CWnd*)e, 1120), 0);
                break;
            case tagPLAYER.PLAYER_FORWARD:
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1316), (RawData*)((nint)e + 552));
                WndEnableWindow(WndGetDlgItem((CWnd*)e, 1120), 1);
                break;
        }
    }

    internal static unsafe void FarmSetSecondPlayerPicture(CDlgFarm* e, tagPLAYER mode) {
        switch (mode) {
            case tagPLAYER.PLAYER_STOP:
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1444), (RawData*)((nint)e + 544));
                WndEnableWindow(WndGetDlgItem((CWnd*)e, 1125), 1);
                break;
            case tagPLAYER.PLAYER_REVERSE:
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1444), (RawData*)((nint)e + 548));
                WndEnableWindow(WndGetDlgItem((CWnd*)e, 1125), 0);
                break;
            case tagPLAYER.PLAYER_FORWARD:
                LoadPictureFromFile((CPictureCtrl*)((nint)e + 1444), (RawData*)((nint)e + 552));
                WndEnableWindow(WndGetDlgItem((CWnd*)e, 1125), 1);
                break;
        }
    }

    internal static unsafe void FarmSaveParamsIndices(CDlgFarm* e) {
        *(int*)((nint)e + 240) = *(int*)((nint)e + 640);
        *(int*)((nint)e + 248) = *(int*)((nint)e + 676);
        *(int*)((nint)e + 244) = *(int*)((nint)e + 668);
        HWND__* file = *(HWND__**)((nint)e + 720);
        *(int*)((nint)e + 256) = SendMessageW(file, 0x400u, 0u, 0);
        *(int*)((nint)e + 252) = *(int*)((nint)e + 648);
        *(int*)((nint)e + 260) = *(int*)((nint)e + 656);
        *(int*)((nint)e + 264) = *(int*)((nint)e + 660);
        *(int*)((nint)e + 268) = *(int*)((nint)e + 664);
        *(int*)((nint)e + 272) = *(int*)((nint)e + 652);
        SetAutoChange(true);
        // The fields written above, starting at offset 240, fill the parameter-indices record that
        // begins at 236, which is then passed by value.
        SetParamsIndices(*(tagPARAMSINDICES*)((nint)e + 236));
    }

    internal static unsafe void FarmStepSliderDown(CDlgFarm* e) {
        HWND__* file = *(HWND__**)((nint)e + 720);
        // Each step moves the slider position by 2 in either direction; FarmSetSliderPosition
        // receives the raw value, even beyond the ends.
        FarmSetSliderPosition(e, SendMessageW(file, 0x400u, 0u, 0) - 2);
    }

    internal static unsafe void FarmStepSliderUp(CDlgFarm* e) {
        HWND__* file = *(HWND__**)((nint)e + 720);
        FarmSetSliderPosition(e, SendMessageW(file, 0x400u, 0u, 0) + 2);
    }

    internal static unsafe tagPATIENTDATA* PatientDataAssign(
      tagPATIENTDATA* e,
      tagPATIENTDATA* A_0)
    {
        // This copies the eleven string fields, four bytes apart, one by one, and returns e so
        // that assignments can be chained.
        RawDataAssign((RawData*)e, (RawData*)A_0);
        RawDataAssign((RawData*)((nint)e + 4), (RawData*)((nint)A_0 + 4));
        RawDataAssign((RawData*)((nint)e + 8), (RawData*)((nint)A_0 + 8));
        RawDataAssign((RawData*)((nint)e + 12), (RawData*)((nint)A_0 + 12));
        RawDataAssign((RawData*)((nint)e + 16), (RawData*)((nint)A_0 + 16));
        RawDataAssign((RawData*)((nint)e + 20), (RawData*)((nint)A_0 + 20));
        RawDataAssign((RawData*)((nint)e + 24), (RawData*)((nint)A_0 + 24));
        RawDataAssign((RawData*)((nint)e + 28), (RawData*)((nint)A_0 + 28));
        RawDataAssign((RawData*)((nint)e + 32), (RawData*)((nint)A_0 + 32));
        RawDataAssign((RawData*)((nint)e + 36), (RawData*)((nint)A_0 + 36));
        RawDataAssign((RawData*)((nint)e + 40), (RawData*)((nint)A_0 + 40));
        return e;
    }

    internal static unsafe void FarmResetMeasurements(CDlgFarm* e) {
        DisplayStillImage();
        ClearCalculationsMeasurements();
        // A redraw happens only when entities were actually removed.
        if (RemoveAllEntities() > 0) {
            RedrawDisplay();
        }

        // Measurements are set up again only after all old entities and calculations have been
        // cleared, so the new state starts empty.
        InitializeMeasurements();
        SetPerformingCalculations(true);

        *(sbyte*)((nint)e + 622) = 0;
        SetMeasurementType(tagMEASUREMENT.MEAS_DESELECT);
        *(sbyte*)((nint)e + 621) = 0;
        ResetCalcIdx();
        SetMeasurementsFinished(false);
    }
}
