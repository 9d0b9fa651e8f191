internal static unsafe partial class Module1 {
    /// <summary>
    /// Removes the entry at nIndex from a list of 4-byte slots. The header holds the block address
    /// at offset 0 and the count at offset 4, and addresses are kept as 32-bit ints. It returns 1
    /// on success and 0, changing nothing, when nIndex is negative or not below the count.
    /// </summary>
    internal static unsafe int PointerListRemoveAt(PointerList* list, int nIndex) {
        if ((nIndex >= 0) && (nIndex < *(int*)((nint)list + 4))) {
            int offset = nIndex * 4;

            // The slot is destroyed before the later slots are moved down over it, so its contents
            // are released while they can still be reached.
            RawDataDestroy((RawData*)(offset + *(int*)list));

            int count = *(int*)((nint)list + 4);
            // Removing the last slot needs no move, because only the count shrinks. Its old bytes
            // stay in the block past the new count.
            if (nIndex != count - 1) {
                // This covers the removed slot and every slot after it. For example, count 5 and
                // nIndex 1 give 16 bytes as the destination size, and the 12 bytes from the next
                // slot onward are moved down by one slot.
                uint bytesToEnd = (uint)((count - nIndex) * 4);

                int slot = *(int*)list + offset;
                void* next = (void*)(slot + 4);
                uint size = bytesToEnd - 4;

                int result = memmove_s((void*)slot, bytesToEnd, next, size);

                // In the CRT errno values, 12 is ENOMEM and 80 is STRUNCATE. Out of memory throws
                // a memory exception, STRUNCATE is treated like success, and any other nonzero
                // code throws an invalid-argument exception.
                if (result == 12) {
                    AfxThrowMemoryException();
                } else if (result != 0 && result != 80) {
                    AfxThrowInvalidArgException();
                }
            }

            *(int*)((nint)list + 4) -= 1;
            // The count is lowered only after the move succeeds, so a thrown exception leaves the
            // count unchanged.
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Returns the address of slot nIndex inside the block, not the value stored in that slot.
    /// </summary>
    internal static unsafe RawData* PointerListGetAt(PointerList* list, int nIndex) {
        if (nIndex >= 0 && nIndex < *(int*)((nint)list + 4)) {
            return (RawData*)(nIndex * 4 + *(int*)list);
        }

        // 0xC000008C is the Windows array-bounds status, raised with the noncontinuable flag, so
        // execution does not resume after this call in the normal way.
        RaiseException(0xC000008C, 1, 0, null);

        return null;
    }

    /// <summary>
    /// Appends a copy of element to a list of 64-byte records, growing the block when it is full.
    /// The header holds the block at offset 0, the count at 4 and the allocated capacity at 8.
    /// Returns 1 on success and 0 when growth is refused or fails, and in both of those cases the
    /// list is left as it was.
    /// </summary>
    internal static unsafe int ProbeSettingsListAdd(ProbeSettingsList* list, tagPROBESETTINGS* element) {
        int* size = (int*)((nint)list + 4);
        int* allocSize = (int*)((nint)list + 8);
        int count = *size;
        int allocated = *allocSize;
        if (count == allocated) {
            uint oldBlock = (uint)(*(int*)list);
            // This throws when element lies inside the current allocation, that is, between the block
            // start and the block start plus allocated times 64.
            if (!((uint)element < oldBlock) && !((uint)element >= (uint)(allocated * 64 + (int)oldBlock))) {
                // _recalloc may move the block and release the old one, which would leave element
                // pointing into freed memory before it is copied. In that case the code throws
                // E_FAIL instead.
                AtlThrow(unchecked((int)0x80004005));
            }

            int newAllocSize;

            // An empty list first gets room for one record, and after that the capacity doubles.
            // Because count equals the capacity here, 4 grows to 8.
            if (allocated == 0) {
                newAllocSize = 1;
            } else {
                // If count is 2^30 or more, the shift overflows and gives a negative number, which
                // the test below rejects.
                newAllocSize = count << 1;

                // 0x1FFFFFF times 64 is 0x7FFFFFC0, so this cap keeps the byte size within a
                // signed 32-bit value. A larger request returns 0 and the list stays unchanged.
                if (newAllocSize < 0 || (uint)(newAllocSize) > 0x1FFFFFF) {
                    return 0;
                }
            }

            // _recalloc keeps the existing records and zero-fills the added space. On failure it
            // returns null and leaves the old block in place, so the header is updated only after
            // the null check.
            tagPROBESETTINGS* newBlock = (tagPROBESETTINGS*)_recalloc(oldBlock, (uint)newAllocSize, 64u);

            if (newBlock == null) {
                return 0;
            }

            *allocSize = newAllocSize;
            *(int*)list = (int)newBlock;
        }

        // After any growth, the count is the index of the first free record.
        int index = *size;

        tagPROBESETTINGS* slot = (tagPROBESETTINGS*)(index * 64 + *(int*)list);
        bool constructed = false;
        // The try/finally pairs the copy-construction with its placement delete. If the copy
        // throws, constructed stays false, the record is handed back, and the count below is never
        // raised, so the list does not count a half-built record.
        try {
            if (slot != null) {
                ProbeSettingsCopyConstruct(slot, element);
            }
            constructed = true;
        } finally {
            if (!constructed) {
                ProbeSettingsPlacementDelete((void*)slot, (tagPROBESETTINGS*)(*(int*)list + index * 64));
            }
        }

        *size += 1;
        return 1;
    }

    /// <summary>
    /// Removes the 36-byte record at nIndex by moving the later records down over it. It runs no
    /// per-record cleanup. Returns 1 when the index is in range and 0 otherwise, with the header
    /// laid out as in the other lists.
    /// </summary>
    internal static unsafe int ParamsListRemoveAt(ParamsList* list, int nIndex) {
        if (nIndex >= 0) {
            int count = *(int*)((nint)list + 4);
            if (nIndex < count) {
                if (nIndex != (count - 1)) {
                    // The removed element, which the later elements are moved over
                    int removed = *(int*)list + nIndex * 36;
                    // The element after it, the start of the bytes moved down
                    void* next = (void*)(removed + 36);
                    // For example, count 3 and nIndex 0 give a 108-byte destination size, and the
                    // 72 bytes of the second and third records are moved into the first record's
                    // place.
                    uint bufferSize = (uint)((count - nIndex) * 36);
                    uint size = bufferSize - 36;

                    int result = memmove_s((void*)removed, bufferSize, next, size);
                    // These error codes are handled the same way as in PointerListRemoveAt.
                    if (result == 12) {
                        AfxThrowMemoryException();
                    } else if (result != 0 && result != 80) {
                        AfxThrowInvalidArgException();
                    }
                }

                *(int*)((nint)list + 4) -= 1;
                return 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// All cleanup goes through RemoveAll.
    /// </summary>
    internal static unsafe void ProbeSettingsListDestruct(ProbeSettingsList* list) {
        ProbeSettingsListRemoveAll(list);
    }

    internal static unsafe void ParamsListDestruct(ParamsList* list) {
        ParamsListRemoveAll(list);
    }

    /// <summary>
    /// Placement-delete counterpart used when a copy-construction fails. It has nothing to release,
    /// because the storage belongs to the list's block.
    /// </summary>
    internal static unsafe void ProbeSettingsPlacementDelete(void* memory, tagPROBESETTINGS* place) {
    }

    internal static unsafe void ProbeParamsPlacementDelete(void* memory, tagPROBEPARAMS* place) {
    }

    /// <summary>
    /// Frees the block and clears the address, count and capacity. A second call finds the address
    /// already zero, so it only rewrites the two zero counts.
    /// </summary>
    internal static unsafe void ParamsListRemoveAll(ParamsList* list) {
        uint block = (uint)(*(int*)list);
        if (block != 0) {
            free(block);
            *(int*)list = 0;
        }

        *(int*)((nint)list + 4) = 0;
        *(int*)((nint)list + 8) = 0;
    }

    /// <summary>
    /// Each combo box helper reads the window handle stored at offset 32 of the control object and
    /// sends a standard combo box message. The pointer arguments are passed as 32-bit ints. 0x146
    /// is CB_GETCOUNT, which returns the number of items, or CB_ERR on error.
    /// </summary>
    internal static unsafe int ComboBoxGetCount(CComboBox* comboBox) {
        return SendMessageW(*(HWND__**)((nint)comboBox + 32), 0x146u, 0u, 0);
    }

    internal static unsafe int ComboBoxFindStringExact(CComboBox* comboBox, int nIndexStart, char* lpszFind) {
        // 0x158 is CB_FINDSTRINGEXACT. It searches after nIndexStart, where -1 searches the whole
        // list, and returns the match's index or CB_ERR.
        return SendMessageW(*(HWND__**)((nint)comboBox + 32), 0x158u, (uint)nIndexStart, (int)lpszFind);
    }

    internal static unsafe int ComboBoxSetCurSel(CComboBox* comboBox, int nSelect) {
        // 0x14E is CB_SETCURSEL, and an nSelect of -1 clears the selection.
        return SendMessageW(*(HWND__**)((nint)comboBox + 32), 0x14Eu, (uint)nSelect, 0);
    }

    internal static unsafe int ComboBoxAddString(CComboBox* comboBox, char* lpszString) {
        // 0x143 is CB_ADDSTRING, which returns the new item's index or an error code.
        return SendMessageW(*(HWND__**)((nint)comboBox + 32), 0x143u, 0u, (int)lpszString);
    }

    /// <summary>
    /// Empty destructor body, so destroying the object runs nothing here.
    /// </summary>
    internal static unsafe void ObjectDestruct(CObject* obj) {
    }

    /// <summary>
    /// Gives the runtime-class chain its base, which is the dialog class.
    /// </summary>
    internal static unsafe CRuntimeClass* AppAccessGetBaseClass() {
        return DialogGetThisClass();
    }

    internal static unsafe void AppAccessDoDataExchange(CDlgAppAccess* dialog, CDataExchange* pDX) {
        // DDX_Text moves text between control 1201 and the field at offset 148. The direction,
        // into the field or into the control, is set by the pDX exchange object.
        DDX_Text(pDX, 1201, (RawData*)((nint)dialog + 148));
    }

    internal static unsafe AFX_MSGMAP* AppAccessGetMessageMap(CDlgAppAccess* dialog) {
        return AppAccessGetThisMessageMap();
    }

    internal static unsafe void AutoScanDoDataExchange(
      CDlgAutoScan* dialog,
      CDataExchange* pDX)
    {
        // Each DDX_Control attaches a dialog item to the member object at the given offset. Later
        // code relies on these offsets. The window handles read at 816, 932, 1048 and 1164 are
        // offset 32 inside the objects bound here for IDs 1038, 1039, 1003 and 1030. The picture
        // controls at 1248, 1376, 1620, 1748, 1884, 2012 and 2304 are the ones the picture-loading
        // methods below target.
        DDX_Control(pDX, 1038, (CWnd*)((nint)dialog + 784));
        DDX_Control(pDX, 1039, (CWnd*)((nint)dialog + 900));
        DDX_Control(pDX, 1003, (CWnd*)((nint)dialog + 1016));
        DDX_Control(pDX, 1030, (CWnd*)((nint)dialog + 1132));
        DDX_Control(pDX, 1108, (CWnd*)((nint)dialog + 1248));
        DDX_Control(pDX, 1109, (CWnd*)((nint)dialog + 1376));
        DDX_Control(pDX, 1023, (CWnd*)((nint)dialog + 1620));
        DDX_Control(pDX, 1207, (CWnd*)((nint)dialog + 1748));
        DDX_Text(pDX, 1208, (RawData*)((nint)dialog + 1876));
        DDX_Text(pDX, 1214, (RawData*)((nint)dialog + 1880));
        DDX_Control(pDX, 1213, (CWnd*)((nint)dialog + 1884));
        DDX_Control(pDX, 1212, (CWnd*)((nint)dialog + 2012));
        DDX_Text(pDX, 1034, (RawData*)((nint)dialog + 2140));
        DDX_Text(pDX, 1035, (RawData*)((nint)dialog + 2144));
        DDX_Text(pDX, 1216, (RawData*)((nint)dialog + 2148));
        DDX_Text(pDX, 1027, (RawData*)((nint)dialog + 2152));
        DDX_Text(pDX, 1028, (RawData*)((nint)dialog + 2156));
        DDX_Text(pDX, 1031, (RawData*)((nint)dialog + 2160));
        DDX_Text(pDX, 1036, (RawData*)((nint)dialog + 2164));
        DDX_Text(pDX, 1065, (RawData*)((nint)dialog + 2168));
        DDX_Text(pDX, 1066, (RawData*)((nint)dialog + 2172));
        DDX_Control(pDX, 1111, (CWnd*)((nint)dialog + 2176));
        DDX_Control(pDX, 1110, (CWnd*)((nint)dialog + 2304));
    }

    internal static unsafe AFX_MSGMAP* AutoScanGetMessageMap(CDlgAutoScan* dialog) {
        return AutoScanGetThisMessageMap();
    }

    internal static unsafe void AutoScanSetPlayerPicture(CDlgAutoScan* dialog, tagPLAYER mode) {
        // Loads one of three image paths, stored at 592, 596 and 600, into the picture control
        // bound to ID 1108. Any other mode value leaves the picture unchanged.
        switch (mode) {
            case tagPLAYER.PLAYER_STOP:
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1248), (RawData*)((nint)dialog + 592));
                break;
            case tagPLAYER.PLAYER_REVERSE:
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1248), (RawData*)((nint)dialog + 596));
                break;
            case tagPLAYER.PLAYER_FORWARD:
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1248), (RawData*)((nint)dialog + 600));
                break;
        }
    }

    internal static unsafe void AutoScanSetPlayerPictures(CDlgAutoScan* dialog, tagPLAYER mode) {
        switch (mode) {
            // Each mode loads the same path into both picture controls, those bound to IDs 1109
            // and 1110, so the two always match.
            case tagPLAYER.PLAYER_STOP: {
                    RawData* file = (RawData*)((nint)dialog + 592);
                    LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1376), file);
                    LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 2304), file);
                }
                break;
            case tagPLAYER.PLAYER_REVERSE: {
                    RawData* file = (RawData*)((nint)dialog + 596);
                    LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1376), file);
                    LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 2304), file);
                }
                break;
            case tagPLAYER.PLAYER_FORWARD: {
                    RawData* file = (RawData*)((nint)dialog + 600);
                    LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1376), file);
                    LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 2304), file);
                }
                break;
        }
    }

    internal static unsafe void AutoScanSetStepControls(
      CDlgAutoScan* dialog,
      bool doChange)
    {
        // When doChange is true, the controls at 1884 and 2012 get the paths at 608 and 612. The
        // controls at 1620 and 1748 get 616 and 620 if GetImageAScan is set, and otherwise the
        // same 608 and 612. When it is false, all four get 616 and 620.
        if (doChange) {
            RawData* enabledFirst = (RawData*)((nint)dialog + 608);
            LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1884), enabledFirst);
            RawData* enabledSecond = (RawData*)((nint)dialog + 612);
            LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 2012), enabledSecond);
            if (GetImageAScan()) {
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1620), (RawData*)((nint)dialog + 616));
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1748), (RawData*)((nint)dialog + 620));
            } else {
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1620), enabledFirst);
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1748), enabledSecond);
            }
        } else {
            RawData* disabledFirst = (RawData*)((nint)dialog + 616);
            LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1884), disabledFirst);
            RawData* disabledSecond = (RawData*)((nint)dialog + 620);
            LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 2012), disabledSecond);
            LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1620), disabledFirst);
            LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1748), disabledSecond);
        }
        // IDs 1214 and 1208 are the edit fields bound by DDX_Text to 1880 and 1876. They are
        // enabled exactly when doChange is true.
        WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1214), doChange ? 1 : 0);
        WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1208), doChange ? 1 : 0);
    }

    internal static unsafe void AutoScanApplyProbeSettings(CDlgAutoScan* dialog) {
        // Copies the stored intensity into the working field at 208 and moves the slider at 816 to
        // it. 0x405 is a control-specific WM_USER-range message, sent with wParam 1. The value is
        // then passed on, read back from the working field, so the field has to be written first.
        int val = *(int*)((nint)dialog + 360);
        *(int*)((nint)dialog + 208) = val;
        SendMessageW(*(HWND__**)((nint)dialog + 816), 0x405u, 1u, val);
        SetProbeIntensity(*(int*)((nint)dialog + 208));

        val = *(int*)((nint)dialog + 356);
        *(int*)((nint)dialog + 212) = val;
        // Contrast follows the same path as intensity, from 356 into 212 and then to the slider at
        // 932.
        SendMessageW(*(HWND__**)((nint)dialog + 932), 0x405u, 1u, val);
        SetProbeContrast(*(int*)((nint)dialog + 212));

        // The float at 364 is truncated toward zero, so 37.9 becomes 37, and stored as an int. The
        // device call then receives only the low eight bits of that int.
        int highVoltage = (int)*(float*)((nint)dialog + 364);
        *(int*)((nint)dialog + 216) = highVoltage;
        prbSetHighVoltage((byte)highVoltage);
    }

    /// <summary>
    /// Fills the ten-int structure at 264 from the current controls and working fields, then hands
    /// a copy of it on. 0x147 is CB_GETCURSEL, which gives CB_ERR (-1) when nothing is selected.
    /// The two slider positions are read with message 0x400. The value at 300 is the high voltage
    /// that AutoScanApplyProbeSettings stored at 216.
    /// </summary>
    internal static unsafe void AutoScanSaveParamsIndices(CDlgAutoScan* dialog) {
        HWND__* firstComboBox = *(HWND__**)((nint)dialog + 1164);
        tagPARAMSINDICES* indices = (tagPARAMSINDICES*)((nint)dialog + 264);
        *(int*)indices = SendMessageW(firstComboBox, 0x147u, 0u, 0);
        *(int*)((nint)dialog + 272) = *(int*)((nint)dialog + 240);
        *(int*)((nint)dialog + 276) = *(int*)((nint)dialog + 200);
        HWND__* secondComboBox = *(HWND__**)((nint)dialog + 1048);
        *(int*)((nint)dialog + 268) = SendMessageW(secondComboBox, 0x147u, 0u, 0);
        HWND__* intensitySlider = *(HWND__**)((nint)dialog + 816);
        *(int*)((nint)dialog + 284) = SendMessageW(intensitySlider, 0x400u, 0u, 0);
        HWND__* contrastSlider = *(HWND__**)((nint)dialog + 932);
        *(int*)((nint)dialog + 280) = SendMessageW(contrastSlider, 0x400u, 0u, 0);
        *(int*)((nint)dialog + 288) = *(int*)((nint)dialog + 220);
        *(int*)((nint)dialog + 292) = *(int*)((nint)dialog + 224);
        *(int*)((nint)dialog + 296) = *(int*)((nint)dialog + 228);
        *(int*)((nint)dialog + 300) = *(int*)((nint)dialog + 216);
        // The auto-change flag is set before the indices are handed over. The structure is passed
        // by value, so later edits to the dialog fields do not change the copy that was passed.
        SetAutoChange(true);
        SetParamsIndices(*indices);
    }

    internal static unsafe void AutoScanStepCineBackward(CDlgAutoScan* dialog) {
        // Stepping happens only when a cine buffer is loaded, moving one frame back here and one
        // frame forward in the next method. The dialog argument is not used.
        if (GetCineBufferLoaded()) {
            SetStepCineProgressCtrl(-1);
        }
    }

    internal static unsafe void AutoScanStepCineForward(CDlgAutoScan* dialog) {
        if (GetCineBufferLoaded()) {
            SetStepCineProgressCtrl(1);
        }
    }

    internal static unsafe void AutoScanSetDialogState(CDlgAutoScan* dialog) {
        // Marks the auto-scan dialog as the active one and clears the tab, measurement, space-bar
        // and VB auto-scan flags, so that other code reading these globals sees one consistent
        // mode.
        SetCurrentTab(tagTABTYPE.TABTYPE_NONE);
        SetMeasurements(false);
        SetInMeasurementsDialog(false);
        SetUsingSpaceBarForWriting(false);
        SetInAutoScanDialog(true);
        SetInVBAutoScanDialog(false);
    }

    /// <summary>
    /// Empty bodies, so any message or command routed to these gets no processing.
    /// </summary>
    internal static unsafe void AutoScanIgnoreMessage(CDlgAutoScan* dialog) {
    }

    internal static unsafe void AutoScanIgnoreCommand(CDlgAutoScan* dialog) {
    }

    internal static unsafe int AutoScanPreTranslateMessage(CDlgAutoScan* dialog, tagMSG* pMsg) {
        // Every message is first sent, as a pointer passed in an int, to the window whose handle
        // is stored at 672 with message 0x407. The base dialog's result then decides whether the
        // message counts as handled.
        SendMessageW(*(HWND__**)((nint)dialog + 672), 0x407u, 0u, (int)pMsg);

        return DialogPreTranslateMessage((CDialog*)dialog, pMsg);
    }

    internal static unsafe void AutoScanRelease(CDlgAutoScan* dialog) {
        AutoScanDestruct(dialog);
    }

    internal static unsafe void PassMouseMessageA(
      CWnd* wnd,
      uint nFlags,
      CPoint point)
    {
        // nFlags and point are ignored. WndDefault passes the message that is being processed to
        // the window's default handling.
        WndDefault(wnd);
    }

    internal static unsafe void PassMouseMessageB(
      CWnd* wnd,
      uint nFlags,
      CPoint point)
    {
        WndDefault(wnd);
    }

    internal static unsafe CRuntimeClass* FarmGetBaseClass() {
        return DialogGetThisClass();
    }

    internal static unsafe void FarmDoDataExchange(
      CDlgFarm* dialog,
      CDataExchange* pDX)
    {
        // As in the auto-scan dialog, these offsets are used later. The slider handle at 720 lies
        // inside the object bound to ID 1115. The picture members at 1060, 1188, 1316, 1444, 1572,
        // 1828 and 1956 belong to IDs 1123, 1124, 1120, 1125, 1136, 1137 and 1131, which are the
        // IDs the enable methods below switch together with their pictures.
        DDX_Control(pDX, 1115, (CWnd*)((nint)dialog + 688));
        DDX_Control(pDX, 1121, (CWnd*)((nint)dialog + 804));
        DDX_Control(pDX, 1122, (CWnd*)((nint)dialog + 932));
        DDX_Control(pDX, 1123, (CWnd*)((nint)dialog + 1060));
        DDX_Control(pDX, 1124, (CWnd*)((nint)dialog + 1188));
        DDX_Control(pDX, 1120, (CWnd*)((nint)dialog + 1316));
        DDX_Control(pDX, 1125, (CWnd*)((nint)dialog + 1444));
        DDX_Text(pDX, 1130, (RawData*)((nint)dialog + 564));
        DDX_Control(pDX, 1129, (CWnd*)((nint)dialog + 1700));
        DDX_Control(pDX, 1131, (CWnd*)((nint)dialog + 1956));
        DDX_Text(pDX, 1133, (RawData*)((nint)dialog + 2084));
        DDX_Control(pDX, 1136, (CWnd*)((nint)dialog + 1572));
        DDX_Control(pDX, 1137, (CWnd*)((nint)dialog + 1828));
        DDX_Control(pDX, 1152, (CWnd*)((nint)dialog + 2088));
        DDX_Text(pDX, 1153, (RawData*)((nint)dialog + 2216));
        DDX_Text(pDX, 1138, (RawData*)((nint)dialog + 2220));
    }

    internal static unsafe AFX_MSGMAP* FarmGetMessageMap(CDlgFarm* dialog) {
        return FarmGetThisMessageMap();
    }

    internal static unsafe void FarmApplyProbeSettings(CDlgFarm* dialog) {
        // Follows the same steps as AutoScanApplyProbeSettings, with different offsets: 228 into
        // 644 for intensity, 224 into 648 for contrast and the float at 232 into 652 for high
        // voltage. Contrast is not pushed to any slider here.
        int val = *(int*)((nint)dialog + 228);
        *(int*)((nint)dialog + 644) = val;
        SendMessageW(*(HWND__**)((nint)dialog + 720), 0x405u, 1u, val);
        SetProbeIntensity(*(int*)((nint)dialog + 644));

        val = *(int*)((nint)dialog + 224);
        *(int*)((nint)dialog + 648) = val;
        SetProbeContrast(val);

        int highVoltage = (int)*(float*)((nint)dialog + 232);
        *(int*)((nint)dialog + 652) = highVoltage;
        prbSetHighVoltage((byte)highVoltage);
    }

    internal static unsafe void FarmShowCineControls(CDlgFarm* dialog, bool show) {
        if (show) {
            // In ShowWindow terms, 5 is SW_SHOW and 0 is SW_HIDE. The hide branch also hides ID
            // 1140, which the show branch does not touch, so 1140 stays hidden after a later show.
            WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1129), 5);
            WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1141), 5);
            WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1130), 5);
            WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1123), 5);
            WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1124), 5);
        } else {
            WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1140), 0);
            WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1129), 0);
            WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1141), 0);
            WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1130), 0);
            WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1123), 0);
            WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1124), 0);
        }
    }

    internal static unsafe void FarmEnableCineButtons(CDlgFarm* dialog, bool enable) {
        // Each button's enabled state and its picture change together. The paths at 520 and 524 go
        // with enabled, and 528 and 532 with disabled.
        WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1123), enable ? 1 : 0);
        WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1124), enable ? 1 : 0);
        if (enable) {
            LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1060), (RawData*)((nint)dialog + 520));
            LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1188), (RawData*)((nint)dialog + 524));
        } else {
            LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1060), (RawData*)((nint)dialog + 528));
            LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1188), (RawData*)((nint)dialog + 532));
        }
    }

    internal static unsafe void FarmEnableCalculationControls(CDlgFarm* dialog, bool enable) {
        // Outcome by case. When an exam is started, the calculation controls 1152 and 1153 are
        // shown if calculations are enabled, and are enabled or disabled according to enable,
        // while the cine buttons are disabled. When no exam is started, the cine buttons are
        // enabled whatever enable is, and 1152 and 1153 are left alone.
        if (enable) {
            if (GetStartExam()) {
                if (GetEnableCalculations()) {
                    WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1152), 5);
                    WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1153), 5);
                    WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1152), enable ? 1 : 0);
                    WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1153), enable ? 1 : 0);
                }
                FarmEnableCineButtons(dialog, false);
            } else {
                FarmEnableCineButtons(dialog, true);
            }
        } else if (GetStartExam()) {
            if (GetEnableCalculations()) {
                WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1152), 5);
                WndShowWindow(WndGetDlgItem((CWnd*)dialog, 1153), 5);
                WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1152), 0);
                WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1153), 0);
            }
            FarmEnableCineButtons(dialog, false);
        } else {
            FarmEnableCineButtons(dialog, true);
        }
    }

    internal static unsafe void FarmEnableReviewButtons(CDlgFarm* dialog, bool enableRequested) {
        bool enable;
        // Displaying a JPG forces the review buttons off, whatever was requested.
        if (GetDisplayJPG()) {
            enable = false;
        } else {
            enable = enableRequested;
        }

        // The int at 608 gates the buttons. At zero or below they are always disabled with the
        // disabled pictures. For example, with no JPG displayed, 608 equal to 3 and a request of
        // true, both are enabled and show 520 and 524.
        if (*(int*)((nint)dialog + 608) > 0) {
            WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1136), enable ? 1 : 0);
            WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1137), enable ? 1 : 0);
            if (enable) {
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1572), (RawData*)((nint)dialog + 520));
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1828), (RawData*)((nint)dialog + 524));
            } else {
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1572), (RawData*)((nint)dialog + 528));
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1828), (RawData*)((nint)dialog + 532));
            }
        } else {
            WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1136), 0);
            WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1137), 0);
            LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1572), (RawData*)((nint)dialog + 528));
            LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1828), (RawData*)((nint)dialog + 532));
        }
    }

    internal static unsafe void FarmEnableSaveButton(CDlgFarm* dialog, bool enable) {
        // Uses the same 608 gate as the review buttons but ignores GetDisplayJPG. The paths at 544
        // and 548 are the enabled and disabled pictures for button 1131.
        if (*(int*)((nint)dialog + 608) > 0) {
            WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1131), enable ? 1 : 0);
            if (enable) {
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1956), (RawData*)((nint)dialog + 544));
            } else {
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1956), (RawData*)((nint)dialog + 548));
            }
        } else {
            WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1131), 0);
            LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1956), (RawData*)((nint)dialog + 548));
        }
    }

    internal static unsafe void FarmEnableReviewControls(CDlgFarm* dialog, bool enable) {
        // Both helpers get the same flag, but only the review buttons are forced off while a JPG
        // is displayed.
        FarmEnableReviewButtons(dialog, enable);
        FarmEnableSaveButton(dialog, enable);
    }

    internal static unsafe void FarmSetPlayerPicture(CDlgFarm* dialog, tagPLAYER mode) {
        // Reverse mode shows the path at 548 and disables button 1120. Stop and forward show 544
        // and 552 and enable it. Any other value changes nothing. The same path fields are used
        // for the save button.
        switch (mode) {
            case tagPLAYER.PLAYER_STOP:
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1316), (RawData*)((nint)dialog + 544));
                WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1120), 1);
                break;
            case tagPLAYER.PLAYER_REVERSE:
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1316), (RawData*)((nint)dialog + 548));
                WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1120), 0);
                break;
            case tagPLAYER.PLAYER_FORWARD:
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1316), (RawData*)((nint)dialog + 552));
                WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1120), 1);
                break;
        }
    }

    internal static unsafe void FarmSetSecondPlayerPicture(CDlgFarm* dialog, tagPLAYER mode) {
        // Has the same mapping as FarmSetPlayerPicture, applied to the second player control at
        // 1444 and button 1125.
        switch (mode) {
            case tagPLAYER.PLAYER_STOP:
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1444), (RawData*)((nint)dialog + 544));
                WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1125), 1);
                break;
            case tagPLAYER.PLAYER_REVERSE:
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1444), (RawData*)((nint)dialog + 548));
                WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1125), 0);
                break;
            case tagPLAYER.PLAYER_FORWARD:
                LoadPictureFromFile((CPictureCtrl*)((nint)dialog + 1444), (RawData*)((nint)dialog + 552));
                WndEnableWindow(WndGetDlgItem((CWnd*)dialog, 1125), 1);
                break;
        }
    }

    /// <summary>
    /// Fills the structure that starts at 236 and passes a copy of it on. The ints from 240 to 272
    /// are written here, while the first field at 236 keeps whatever value it already had. The
    /// contrast comes from 648 and the high voltage from 652, both stored by
    /// FarmApplyProbeSettings. Only the intensity is read live from the slider.
    /// </summary>
    internal static unsafe void FarmSaveParamsIndices(CDlgFarm* dialog) {
        *(int*)((nint)dialog + 240) = *(int*)((nint)dialog + 640);
        *(int*)((nint)dialog + 248) = *(int*)((nint)dialog + 676);
        *(int*)((nint)dialog + 244) = *(int*)((nint)dialog + 668);
        HWND__* intensitySlider = *(HWND__**)((nint)dialog + 720);
        *(int*)((nint)dialog + 256) = SendMessageW(intensitySlider, 0x400u, 0u, 0);
        *(int*)((nint)dialog + 252) = *(int*)((nint)dialog + 648);
        *(int*)((nint)dialog + 260) = *(int*)((nint)dialog + 656);
        *(int*)((nint)dialog + 264) = *(int*)((nint)dialog + 660);
        *(int*)((nint)dialog + 268) = *(int*)((nint)dialog + 664);
        *(int*)((nint)dialog + 272) = *(int*)((nint)dialog + 652);
        SetAutoChange(true);
        SetParamsIndices(*(tagPARAMSINDICES*)((nint)dialog + 236));
    }

    internal static unsafe void FarmStepSliderDown(CDlgFarm* dialog) {
        HWND__* intensitySlider = *(HWND__**)((nint)dialog + 720);
        // Reads the slider's current position and asks for two steps lower, so 50 becomes 48. Any
        // limit on the result is left to FarmSetSliderPosition.
        FarmSetSliderPosition(dialog, SendMessageW(intensitySlider, 0x400u, 0u, 0) - 2);
    }

    internal static unsafe void FarmStepSliderUp(CDlgFarm* dialog) {
        HWND__* intensitySlider = *(HWND__**)((nint)dialog + 720);
        // Asks for two steps higher, so 50 becomes 52.
        FarmSetSliderPosition(dialog, SendMessageW(intensitySlider, 0x400u, 0u, 0) + 2);
    }

    internal static unsafe tagPATIENTDATA* PatientDataAssign(
      tagPATIENTDATA* data,
      tagPATIENTDATA* source)
    {
        // This copies the eleven string fields, four bytes apart, one by one, and returns data so
        // that assignments can be chained.
        RawDataAssign((RawData*)data, (RawData*)source);
        RawDataAssign((RawData*)((nint)data + 4), (RawData*)((nint)source + 4));
        RawDataAssign((RawData*)((nint)data + 8), (RawData*)((nint)source + 8));
        RawDataAssign((RawData*)((nint)data + 12), (RawData*)((nint)source + 12));
        RawDataAssign((RawData*)((nint)data + 16), (RawData*)((nint)source + 16));
        RawDataAssign((RawData*)((nint)data + 20), (RawData*)((nint)source + 20));
        RawDataAssign((RawData*)((nint)data + 24), (RawData*)((nint)source + 24));
        RawDataAssign((RawData*)((nint)data + 28), (RawData*)((nint)source + 28));
        RawDataAssign((RawData*)((nint)data + 32), (RawData*)((nint)source + 32));
        RawDataAssign((RawData*)((nint)data + 36), (RawData*)((nint)source + 36));
        RawDataAssign((RawData*)((nint)data + 40), (RawData*)((nint)source + 40));
        return data;
    }

    internal static unsafe void FarmResetMeasurements(CDlgFarm* dialog) {
        // The still image is shown and the stored calculations are cleared before the drawn
        // entities are removed. A redraw happens only when at least one entity was actually
        // removed.
        DisplayStillImage();
        ClearCalculationsMeasurements();
        if (RemoveAllEntities() > 0) {
            RedrawDisplay();
        }

        // After the measurements are reinitialized, the flag bytes at 622 and 621 are cleared
        // around deselecting the measurement type, and the calculation index and finished flag are
        // reset, so the next measurement starts from an empty state.
        InitializeMeasurements();
        SetPerformingCalculations(true);

        *(sbyte*)((nint)dialog + 622) = 0;
        SetMeasurementType(tagMEASUREMENT.MEAS_DESELECT);
        *(sbyte*)((nint)dialog + 621) = 0;
        ResetCalcIdx();
        SetMeasurementsFinished(false);
    }
}
