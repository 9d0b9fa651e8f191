internal unsafe partial class Module1
{
    /// <summary>
    /// Decides whether measurement controls are enabled. Traced through both returns, the result
    /// equals the measurements-dialog flag whenever calculations are not running. While
    /// calculations run, it is the dialog flag only when the calculation type is not distance.
    /// </summary>
    internal static bool EnableMeasurements()
    {
        // When calculations are idle and the customer/package pairing with distance calculations
        // is not in effect, the answer is simply whether the measurements dialog is open.
        if (!GetPerformingCalculations() &&
            !(((GetCustomer() == tagCUSTOMERTYPE.CUSTOMER_MEDICAL_E &&
                GetPackageType() == tagPACKAGETYPE.PKG_MULTILINGUAL) ||
               (GetCustomer() == tagCUSTOMERTYPE.CUSTOMER_MEDICAL_UCM &&
                GetPackageType() == tagPACKAGETYPE.PKG_EYE_CUP_1_PLUS_8)) &&
              GetCalculationType() == tagCALCULATIONTYPE.CALCULATIONS_DISTANCE))
        {
            return GetInMeasurementsDialog();
        }

        // Reached while calculations run, or for the idle customer/package/distance case. In the
        // idle case the first term still yields the dialog flag. During calculations, distance
        // mode returns false even with the dialog open.
        return (GetInMeasurementsDialog() && !GetPerformingCalculations()) ||
               (GetInMeasurementsDialog() && GetPerformingCalculations() && GetCalculationType() != tagCALCULATIONTYPE.CALCULATIONS_DISTANCE);
    }

    internal static void SetPaintHandle(
        HDC__* handle)
    {
        hdcHandle = handle;
    }

    internal static void SetRunningStreaming(
        bool streaming)
    {
        bRunningStreaming = streaming;
    }

    internal static bool GetRunningStreaming()
    {
        return bRunningStreaming;
    }

    internal static tagPOINT GetCursorLocation()
    {
        return ptCursorPoint;
    }

    internal static void SetInDrawingProcess(
        bool drawing)
    {
        bInDrawingProcess = drawing;
    }

    internal static void SetFieldSize(
        int size)
    {
        iFieldSize = size;
    }

    /// <summary>
    /// Returns the smallest byte among the first size entries and overwrites that entry with 0xFF,
    /// so the next call finds the next smallest. Size must be at least 1 because element 0 is read
    /// unconditionally. Example: {5,3,3} returns 3 and becomes {5,255,3}, and a second call returns
    /// the 3 at index 2.
    /// </summary>
    internal static byte FindMin(
        byte* vector,
        int size)
    {
        int index;
        byte min;
        byte value;

        // Position stays 0 when the first element is already the minimum, so that slot is the one
        // marked.
        int pos = 0;

        /* Get min from vector */
        min = *vector;
        index = 1;
        // With size 1 the loop is skipped, and element 0 is both returned and marked.
        if (1 < size)
        {
            do
            {
                value = vector[index];
                // Strict comparison keeps the earliest of equal values, so duplicates are consumed
                // left to right.
                if (value < min)
                {
                    min = value;
                    pos = index;
                }
                ++index;
            } while (index < size);
        }

        /* -1 indicates that the value has been used */
        vector[pos] = 0xFF;
        // A genuine 255 in the data looks the same as a used slot. Once every entry is 255,
        // further calls return 255.
        return min;
    }

    /// <summary>
    /// Find median value based upon a sorting algorithm
    /// </summary>
    /// <remarks>
    /// Caution. This method modifies the contents of vector.
    /// </remarks>
    internal static byte GetMedianValue(
        byte* vector,
        int size,
        int halfsize)
    {
        // Stays 0 when halfsize is not positive, since the loop is then skipped.
        byte median = 0;
        int index;

        if (0 < halfsize)
        {
            //halfsize includes the median value
            //e.g. if size = 9, then halfsize = 5
            index = halfsize;
            // Each pass removes the current smallest through FindMin, so the value from the last
            // pass is the halfsize-th smallest. Example: nine values 9 down to 1 with halfsize 5
            // return 5, leaving five entries set to 0xFF.
            do
            {
                median = FindMin(vector, size);
                --index;
            } while (0 != index);
        }
        return median;
    }

    /// <summary>
    /// Average values in the moving window of length size
    /// </summary>
    internal static byte GetAverageValue(
        byte* vector,
        int size)
    {
        int index;
        int even=0, odd=0, leftover=0;

        /* Sum odd/even values seperately */
        index = 0;
        // Example with size 5 {1,2,3,4,5}: the first pass adds 1 and 2, the second adds 3 and 4,
        // then index 4 is not below lastIndex 4, so the loop stops with 5 left over.
        if (2 <= size)
        {
            int lastIndex = size - 1;
            // The condition index < lastIndex keeps index + 1 in range. An even size ends with
            // index == size, and an odd size ends with index == size - 1.
            do
            {
                even += vector[index];
                odd += vector[1 + index];
                index += 2;
            } while (index < lastIndex);
        }

        /* Take care of the last leftover one */
        if (index < size)
        {
            // Only odd sizes reach here; size 1 skips the pair loop and takes element 0.
            leftover = vector[index];
        }

        // Adding 0.5 before truncation rounds to nearest with halves going up. {1,2,3,4,5} gives
        // 3.0 + 0.5, stored as 3, and {1,2} gives 1.5 + 0.5, stored as 2. An average of bytes
        // never exceeds 255, so the mask keeps the value.
        return (byte)((uint)((double)(odd + even + leftover) / (double)(size) + 0.5) & 0xFF);
    }

    /// <summary>
    /// Copies size bytes from input to output in order, advancing both pointers, and copies nothing
    /// for a size of zero or less. The size comes first, then the source, then the destination.
    /// </summary>
    internal static void CopyVector(
        int size,
        byte* input,
        byte* output)
    {
        int index;

        if (0 < size)
        {
            index = size;
            do
            {
                *output++ = *input++;
                --index;
            } while (0 != index);
        }
    }


    internal static void SetVBCorrected(
        bool set)
    {
        bVBCorrected = set;
    }

    internal static bool GetVBCorrected()
    {
        return bVBCorrected;
    }

    /// <returns>
    /// Returns 1 if the entity was copied into this collection, else returns 0.
    /// </returns>
    internal static int AddPatientRecord(
        ATL.PatientDataList *list,
        tagPATIENTDATA *pEntity)
    {
        int newSize;
        tagPATIENTDATA *pTNewData;

        // Growth happens only when the list is full. Capacity 0 becomes 1, then doubles (2, 4, 8,
        // ...), with 44 bytes per record as passed to _recalloc.
        int nAllocSize = list->m_nAllocSize;
        if (list->m_nSize == nAllocSize)
        {
            tagPATIENTDATA *pOldData = list->m_aT;
            // The check spans nAllocSize * 44 bytes from the start of the block and runs only when
            // the block may move. When the list is not full nothing moves, so pEntity may point
            // inside it.
            if ((byte *)pEntity >= (byte *)pOldData &&
                (byte *)pEntity < (byte *)pOldData + nAllocSize * 44)
            {
                /* The entity must not live inside the buffer that is reallocated */
                ThrowHResult(unchecked((int)0x80004005));
            }

            if (nAllocSize == 0)
            {
                newSize = 1;
            }
            else
            {
                newSize = nAllocSize * 2;
                // A negative result catches wraparound from doubling, and the upper bound keeps
                // newSize * 44 within int range. Either case returns 0 with the list untouched.
                if (newSize < 0 || newSize > int.MaxValue / 44)
                {
                    return 0;
                }
            }

            // _recalloc keeps the existing records and zeroes the added tail. On failure it
            // returns null and the old block is left in place, so returning 0 leaves the list
            // valid.
            pTNewData = (tagPATIENTDATA *)_recalloc(pOldData, (uint)newSize, 44u);
            if (pTNewData == null)
            {
                return 0;
            }

            /* Reallocation successful */
            list->m_nAllocSize = newSize;
            list->m_aT = pTNewData;
        }

        // The new record goes at index m_nSize, which is now below m_nAllocSize.
        int nCurIndex = list->m_nSize;
        tagPATIENTDATA *pCurMemLoc = &list->m_aT[nCurIndex];
        bool ifCompletedProperly = false;

        try
        {
            if (pCurMemLoc != null)
            {
                ConstructPatientData(pCurMemLoc, pEntity);
            }

            ifCompletedProperly = true;
        }
        finally
        {
            // If building the record throws, the slot is passed to ReleasePatientRecord and the
            // exception propagates. m_nSize is not increased, so the next add reuses the slot.
            if (!ifCompletedProperly)
            {
                ReleasePatientRecord(pCurMemLoc, &list->m_aT[list->m_nSize]);
            }
        }

        // Counting the record only after construction succeeds keeps m_nSize covering fully built
        // records.
        list->m_nSize++;

        return 1;
    }

    /// <summary>
    /// Data at offset 4 inside the buffer is its inline fixed storage, which EnsureStringCapacity
    /// switches to for short strings; only a heap pointer is passed to free.
    /// </summary>
    internal static void FreeStringBuffer(
        ATL.StringBuffer *buffer)
    {
        char *pData = buffer->m_pszData;
        if (pData != (char *)((byte *)buffer + 4))
        {
            free(pData);
        }
    }

    /// <summary>
    /// Copies a null-terminated two-byte-character string, terminator included, into the buffer.
    /// EnsureStringCapacity grows the buffer as needed, with the inline storage at offset 4 holding
    /// up to 128 characters. A null psz only sets the data pointer to null.
    /// </summary>
    internal static void CopyStringBuffer(
        ATL.StringBuffer *buffer,
        char *psz)
    {
        if (psz == null)
        {
            buffer->m_pszData = null;
        }
        else
        {
            char *pEnd = psz;
            while (*pEnd != '\0')
            {
                ++pEnd;
            }

            // Example: "abc" gives pEnd - psz = 3, then 4 with the terminator, and bytesCount = 8
            // since each char is two bytes.
            int cchLength = (int)(pEnd - psz);
            ++cchLength; /* account for null */

            // After this call m_pszData points to at least cchLength characters, either the inline
            // storage or a heap block. On allocation failure the call throws rather than
            // returning.
            EnsureStringCapacity(&buffer->m_pszData, cchLength, (char *)((byte *)buffer + 4), 128);
            uint bytesCount = (uint)(2 * cchLength);

            // Destination size and copy size are the same byte count, matching the capacity just
            // ensured.
            int copyResult = memcpy_s((void *)buffer->m_pszData, bytesCount, (void *)psz, bytesCount);
            // A result of 12 is raised as a memory exception.
            if (copyResult == 12)
            {
                AfxThrowMemoryException();
            }

            // Results 0 and 80 return normally; any other nonzero result becomes an
            // invalid-argument exception.
            if (copyResult != 0 && copyResult != 80)
            {
                AfxThrowInvalidArgException();
            }
        }
    }

    /// <summary>
    /// AddPatientRecord calls this when building a record throws; its body does nothing with the
    /// range.
    /// </summary>
    internal static void ReleasePatientRecord(
        void *first,
        tagPATIENTDATA *end)
    {
    }

    /// <summary>
    /// Makes *ppBuff hold at least nLength characters, using either the caller's fixed buffer of
    /// nFixedBufferLength characters or a heap block of two bytes per character. A null ppBuff, a
    /// negative length or a null fixed buffer throws before anything changes.
    /// </summary>
    internal static void EnsureStringCapacity(
        char **ppBuff,
        int nLength,
        char *pszFixedBuffer,
        int nFixedBufferLength)
    {
        if (ppBuff == null)
        {
            ThrowHResult(unchecked((int)0x80070057));
        }
        if (nLength < 0)
        {
            ThrowHResult(unchecked((int)0x80070057));
        }
        if (pszFixedBuffer == null)
        {
            ThrowHResult(unchecked((int)0x80070057));
        }

        char *pCurrent = *ppBuff;

        if (pCurrent != pszFixedBuffer)
        {
            // The pointer is currently a heap block or null, and the string is too long for the
            // fixed buffer, so the block is resized and its contents kept. On failure *ppBuff is
            // left as it was and an exception is thrown.
            if (nLength > nFixedBufferLength)
            {
                char *pNew = (char *)_recalloc(pCurrent, (uint)nLength, 2u);
                if (pNew == null)
                {
                    ThrowHResult(unchecked((int)0x8007000E));
                }
                *ppBuff = pNew;
            }
            else
            {
                // The string fits, so the heap block is released and the pointer switches back to
                // the fixed buffer, which receives none of the heap contents.
                free(pCurrent);
                *ppBuff = pszFixedBuffer;
            }
        }
        else if (nLength > nFixedBufferLength)
        {
            *ppBuff = (char *)calloc((uint)nLength, 2u);
        }
        else
        {
            *ppBuff = pszFixedBuffer;
        }

        // This catches the calloc path. Moving from the fixed buffer to the heap with nLength 200
        // and a fixed size of 128 allocates 400 zeroed bytes without copying the fixed contents,
        // and a null result throws here.
        if (*ppBuff == null)
        {
            ThrowHResult(unchecked((int)0x8007000E));
        }
    }

    /// <summary>
    /// Adds two unsigned values, throwing instead of wrapping. 0xFFFFFFFF - tLeft is the headroom
    /// above tLeft: for tLeft 0xFFFFFFF0 and tRight 0x20 the headroom is 0xF, too small, so the
    /// call throws. A sum of exactly 0xFFFFFFFF is allowed.
    /// </summary>
    internal static uint CheckedAdd(
        uint tLeft,
        uint tRight)
    {
        uint result = 0;
        if (0xFFFFFFFF - tLeft >= tRight)
        {
            result = tLeft + tRight;
        }
        else
        {
            ThrowHResult(unchecked((int)0x80070216));
        }

        return result;
    }

    /// <summary>
    /// Allocates nRequestedSize bytes plus an 8-byte node header and returns the address of the
    /// node's data area, or null when malloc fails. A size that would overflow when 8 is added
    /// throws in CheckedAdd instead.
    /// </summary>
    internal static void *AllocateSafeBuffer(
        ATL._ATL_SAFE_ALLOCA_IMPL.SafeAllocaBuffer *buffer,
        uint nRequestedSize)
    {
        ATL._ATL_SAFE_ALLOCA_IMPL.SafeAllocaBuffer.CAtlSafeAllocBufferNode *pNode = 
            (ATL._ATL_SAFE_ALLOCA_IMPL.SafeAllocaBuffer.CAtlSafeAllocBufferNode *)malloc(CheckedAdd(nRequestedSize, 8u));
        if (pNode != null)
        {
            // Pushing the node on the front of the list means following m_pNode and pNext reaches
            // every block allocated here, newest first, without the caller tracking nodes.
            pNode->pNext = buffer->m_pNode;
            buffer->m_pNode = pNode;
            return &pNode->data;
        }

        return null;
    }

    internal static AFX_MSGMAP *GetAppMessageMap(
        CSeeMoreGPApp *app)
    {
        return GetAppThisMessageMap();
    }

    /// <summary>
    /// Binds dialog control 1155 to m_PackageMessage as a window, and the text of item 1232 to
    /// m_strVersion. As with MFC DDX, pDX decides whether values flow to or from the controls.
    /// </summary>
    internal static void ExchangeAboutDialogData(
        CAboutDlg* _this,
        CDataExchange* pDX)
    {
        DDX_Control(pDX, 1155, (CWnd*)&_this->m_PackageMessage);
        DDX_Text(pDX, 1232, (ATL.RawData*)&_this->m_strVersion);
    }
    
    internal static AFX_MSGMAP* GetAboutDialogMessageMap(
        CAboutDlg* dialog)
    {
        return GetAboutDialogThisMessageMap();
    }

    internal static uint GetDefaultTimeout(
        CWinApp* app)
    {
        return 5000;
    }

    internal static void *GetUnusedAppPointer(
        CWinApp* app)
    {
        return null;
    }

    internal static uint GetAppReservedValue(
        CWinApp* app)
    {
        return 0;
    }

    /// <summary>
    /// Each of these helpers returns the masked bit, not 0 or 1: with 0x20 set this returns 32, so
    /// callers should test for nonzero. The six masks cover the low six bits of
    /// m_wDocTemplateCloseFrameCount.
    /// </summary>
    internal static int GetAppFlagBit32(
        CWinApp* app)
    {
        return app->m_wDocTemplateCloseFrameCount & 0x20;
    }

    internal static int GetAppFlagBit16(
        CWinApp* app)
    {
        return app->m_wDocTemplateCloseFrameCount & 0x10;
    }

    internal static int GetAppFlagBit8(
        CWinApp* app)
    {
        return app->m_wDocTemplateCloseFrameCount & 8;
    }

    internal static int GetAppFlagBit4(
        CWinApp* app)
    {
        return app->m_wDocTemplateCloseFrameCount & 4;
    }

    internal static int GetAppFlagBit2(
        CWinApp* app)
    {
        return app->m_wDocTemplateCloseFrameCount & 2;
    }

    internal static int GetAppFlagBit1(
        CWinApp* app)
    {
        return app->m_wDocTemplateCloseFrameCount & 1;
    }

    /// <summary>
    /// Allocates a 220-byte block and constructs the document in it. If the constructor throws,
    /// bCompleted is still false, and the finally block frees the raw block before the exception
    /// propagates. A failed allocation returns null without constructing.
    /// </summary>
    internal static CObject* CreateSeeMoreGPDoc()
    {
        bool bCompleted = false;
        CSeeMoreGPDoc *document = (CSeeMoreGPDoc *)@new(220u);
        CObject *result;

        try
        {
            if (document != null)
            {
                result = (CObject *)ConstructSeeMoreGPDoc(document);
            }
            else
            {
                result = null;
            }
            bCompleted = true;
        }
        finally
        {
            if (!bCompleted)
            {
                FreeAllocation((void *)document);
            }
        }

        return result;
    }

    internal static CRuntimeClass *GetDocRuntimeClass()
    {
        return GetDocStaticRuntimeClass();
    }

    internal static AFX_MSGMAP *GetDocMessageMap(
        CSeeMoreGPDoc *document)
    {
        return GetDocThisMessageMap();
    }

    /// <summary>
    /// Normalizes the modified flag to exactly 1 or 0, so any nonzero value from IsDocumentModified
    /// becomes 1.
    /// </summary>
    internal static int HasDocumentChanges(
        CSeeMoreGPDoc *document)
    {
        int changed;

        if (IsDocumentModified((CDocument *)document) != 0)
        {
            changed = 1;
        }
        else
        {
            changed = 0;
        }

        return changed;
    }

    internal static void SerializeDocument(
        CSeeMoreGPDoc *document,
        CArchive *ar)
    {
    }

    internal static void ResetDocumentState(
        CDocument *document)
    {
    }

    internal static void OnDocumentClose(
        CDocument* document)
    {
    }

    internal static void OnDocumentOpen(
        CDocument* document)
    {
    }

    internal static void OnDocumentSave(
        CDocument *document)
    {
    }

    internal static void OnDocumentChanged(
        CDocument *document)
    {
    }

    /// <summary>
    /// Writes the flag straight into the document. GetDocumentModified returns it unchanged, so
    /// values other than 0 and 1 pass through as given.
    /// </summary>
    internal static void SetDocumentModified(
        CDocument* document,
        int bModified)
    {
        document->m_bModified = bModified;
    }

    internal static int GetDocumentModified(
        CDocument *document)
    {
        return document->m_bModified;
    }

    internal static void OnDocumentUpdate(
        CDocument *document)
    {
    }

    /// <summary>
    /// Reads the pointer stored 8 bytes into the adapter.
    /// </summary>
    internal static void *GetAdapterOwner(
        CDocument.CDocumentAdapter *adapter)
    {
        return *(void **)((byte *)adapter + 8);
    }

    /// <summary>
    /// Uses an atomic increment, so concurrent callers each get a distinct count; the return value
    /// is the count after the increment.
    /// </summary>
    internal static int IncrementDocumentRef(
        ATL.IDocument *document)
    {
        return InterlockedIncrement(&document->RefCount);
    }

    /// <summary>
    /// Follows the same pattern as CreateSeeMoreGPDoc with a 524-byte block. bCompleted is set
    /// before each return, so the finally block frees the block only when the constructor throws.
    /// </summary>
    internal static CObject* CreateSeeMoreGPView()
    {
        bool bCompleted = false;
        CSeeMoreGPView* view = (CSeeMoreGPView*)@new(524u);

        try
        {
            if (view != null)
            {
                CObject* result = (CObject*)ConstructSeeMoreGPView(view);
                bCompleted = true;
                return result;
            }
            else
            {
                bCompleted = true;
                return null;
            }
        }
        finally
        {
            if (!bCompleted)
            {
                FreeAllocation((void*)view);
            }
        }
    }

    internal static CRuntimeClass* GetViewRuntimeClass()
    {
        return GetViewStaticRuntimeClass();
    }

    internal static AFX_MSGMAP *GetViewMessageMap(
        CSeeMoreGPView *view)
    {
        return GetViewThisMessageMap();
    }
    
    /// <summary>
    /// Clears bits 22 and 23 (mask 0x00C00000) of the requested style while keeping every other
    /// bit, and resets bShowTabPanes to 0. Only then does the base PreCreateWindow see cs, and its
    /// result is returned as is.
    /// </summary>
    internal static int PreCreateView(
        CSeeMoreGPView *view,
        tagCREATESTRUCTW *cs)
    {
        *(uint *)&cs->style = *(uint *)&cs->style & 0xFF3FFFFF;
        view->bShowTabPanes = 0;
        return ViewPreCreateWindow((CView *)view, cs);
    }


    internal static void OnPrintView(
        CSeeMoreGPView *view,
        CDC *pDC,
        CPrintInfo *pInfo)
    {
    }

    internal static void OnEndPrinting(
        CSeeMoreGPView *view,
        CDC *pDC,
        CPrintInfo *pInfo)
    {
    }

    /// <summary>
    /// Passes the message straight to the base window procedure and returns its result.
    /// </summary>
    internal static int ForwardWindowMessage(
        CSeeMoreGPView *view,
        uint message,
        uint wParam,
        int lParam)
    {
        return WindowProcBase((CWnd *)view, message, wParam, lParam);
    }
    
    /// <summary>
    /// Decides whether a measurement may be taken. The number of distance measurements required
    /// depends on the calculation type, and the answer can be true only inside the VB auto-scan
    /// dialog with the multilingual package.
    /// </summary>
    internal static bool IsMeasurementAllowed(
        CSeeMoreGPView *_this)
    {
        int requiredMeasurements;

        tagCALCULATIONTYPE calculationType = GetCalculationType();
        // Required counts: HC needs 4; calipers, thigh and arm need 3; leg length and AC need 2;
        // every other type, including none, needs 1.
        switch (calculationType)
        {
        case tagCALCULATIONTYPE.CALCULATIONS_HC:
            requiredMeasurements = 4;
            break;

        case tagCALCULATIONTYPE.CALCULATIONS_DISTANCE_ON_CALIPERS:
        case tagCALCULATIONTYPE.CALCULATIONS_THIGH_LENGTH:
        case tagCALCULATIONTYPE.CALCULATIONS_ARM_LENGTH:
            requiredMeasurements = 3;
            break;

        case tagCALCULATIONTYPE.CALCULATIONS_LEG_LENGTH:
        case tagCALCULATIONTYPE.CALCULATIONS_AC:
            requiredMeasurements = 2;
            break;

        default:
            requiredMeasurements = 1;
            break;
        }

        GetNoOfDistanceMeasurements();
        GetInVBAutoScanDialog();
        GetEnableCalculations();
        GetPerformingCalculations();
        GetStartExam();

        // Any other dialog or package gives false regardless of counts.
        if (GetInVBAutoScanDialog() && GetPackageType() == tagPACKAGETYPE.PKG_MULTILINGUAL)
        {
            // A started exam with calculations disabled blocks measurement.
            if (GetStartExam() && !GetEnableCalculations())
            {
                return false;
            }

            // Example: AC with 1 measurement returns false and with 2 returns true. With no
            // calculation type the count is never checked.
            if (GetNoOfDistanceMeasurements() < requiredMeasurements && calculationType != tagCALCULATIONTYPE.CALCULATIONS_NONE)
            {
                return false;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Leaves zoom only when some image source is active (live scan, cine, an image or cine from
    /// file, or a loaded cine buffer) and zoom is on; otherwise nothing changes.
    /// </summary>
    internal static void ResetZoomState(
        CSeeMoreGPView* view)
    {
        if (GetScanRunning() ||
            GetCineRunning() ||
            GetImageFromFile() ||
            GetCineFromFile() ||
            GetCineBufferLoaded())
        {
            if (GetZoom())
            {
                // Clears the status text, flags that only the zoom message was shown and restarts
                // the view's timer count. It then turns zoom off, marks zoom as uninitialized and
                // restores the unzoomed image.
                SetStatusMessage("");
                view->bZoomMessageOnly = 1;
                view->timerCount = 0;

                SetZoom(false);
                view->isZoomInit = 0;
                ResetZoomImage();
            }

            return;
        }
    }

    /// <summary>
    /// Finishes a left click in one of three modes, then always hands the message to the default
    /// handler.
    /// </summary>
    internal static void HandleLeftButtonUp(
        CSeeMoreGPView *view,
        uint nFlags,
        CPoint point)
    {
        tagCALCULATIONTYPE calculationType;
        int measurementsRequired = 3;

        // In the measurements dialog, the click only ends dragging, undo-drag, imaging, measure
        // mode and annotation.
        if (GetInMeasurementsDialog())
        {
            view->bDisableUndo = 0;
            view->bUndoDrag = 0;
            view->bIsImaging = 0;
            view->bMeasurementMode = 0;
            SetInAnnotation(false);
            view->bDragging = 0;
        }
        else
        {
            // While calculations run, the click removes the last measurement. The required count
            // defaults to 3 and is 2 for leg length.
            if (GetPerformingCalculations())
            {
                SetRemovedMeasurement(true);
                GetCalculationType();

                calculationType = GetCalculationType();
                if (calculationType == tagCALCULATIONTYPE.CALCULATIONS_LEG_LENGTH)
                {
                    measurementsRequired = 2;

                    // For leg length with one measurement, the set is marked unfinished, so the
                    // redraw branch below handles it.
                    if (GetNoOfDistanceMeasurements() == 1)
                    {
                        SetMeasurementsFinished(false);
                    }
                }

                calculationType = GetCalculationType();
                if (calculationType == tagCALCULATIONTYPE.CALCULATIONS_DISTANCE_ON_CALIPERS)
                {
                    measurementsRequired = 3;
                }

                // A complete, finished set: the count drops by one and calculations are switched
                // off while entities are removed. Example: leg length with 2 finished measurements
                // comes here, while with 1 it goes to the else branch.
                if (GetNoOfDistanceMeasurements() == measurementsRequired && GetMeasurementsFinished())
                {
                    DecreaseDistanceMeasurement();
                    SetPerformingCalculations(false);

                    // The flag is restored only when something was removed: before the redraw for
                    // calipers and after it for leg length. Other types stay with calculations
                    // off.
                    if (0 < RemoveEntities())
                    {
                        calculationType = GetCalculationType();
                        if (calculationType == tagCALCULATIONTYPE.CALCULATIONS_DISTANCE_ON_CALIPERS)
                        {
                            SetPerformingCalculations(true);
                        }

                        RedrawDisplay();

                        calculationType = GetCalculationType();
                        if (calculationType == tagCALCULATIONTYPE.CALCULATIONS_LEG_LENGTH)
                        {
                            SetPerformingCalculations(true);
                        }
                    }
                }
                else
                {
                    GetMeasurementsFinished();
                    GetNoOfDistanceMeasurements();

                    // An incomplete set is redrawn with calculations off. The flag is set back on
                    // only if RedrawEntities reports redrawn entities.
                    if (GetNoOfDistanceMeasurements() <= measurementsRequired - 1 && !GetMeasurementsFinished())
                    {
                        SetPerformingCalculations(false);

                        if (0 < RedrawEntities())
                        {
                            SetPerformingCalculations(true);
                        }
                    }
                }
            }
            else
            {
                // Outside calculations, the entity count is taken as one less than the total.
                view->nMeasureEntityCount = GetNoOfMeasurementEntities() - 1;

                GetZoom();
                if (GetZoom())
                {
                    // The hint depends on whether measurement entities remain.
                    if (0 < view->nMeasureEntityCount)
                    {
                        SetStatusMessage("Double right click to return to full view");
                    }
                    else
                    {
                        SetStatusMessage("Double click to return to full view");
                    }
                }

                // With no entities left, measurements are turned off.
                if (0 == view->nMeasureEntityCount)
                {
                    SetMeasurements(false);
                }

                // When nothing was redrawn and the image is zoomed, zoom is reset as well.
                if (RedrawEntities() <= 0 && GetZoomScale() > 1f)
                {
                    ResetZoomState(view);
                }

                view->bUndoDrag = 0;
                view->bIsImaging = 0;
            }
        }

        CallDefault((CWnd*)view);
        return;
    }

    /// <summary>
    /// A double click resets zoom if zoomed in, and removes all entities, redrawing only when some
    /// were removed. It then calls the default handler.
    /// </summary>
    internal static void HandleLeftButtonDblClk(
        CSeeMoreGPView *view,
        uint nFlags,
        CPoint point)
    {
        if (GetZoomScale() > 1f)
        {
            ResetZoomState(view);
        }
        if (RemoveAllEntities() > 0)
        {
            RedrawDisplay();
        }
        CallDefault((CWnd*)view);
    }

    internal static void HandleKeyDown(
        CSeeMoreGPView *view,
        uint nChar,
        uint nRepCnt,
        uint nFlags)
    {
        CallDefault((CWnd*)view);
        return;
    }

    internal static void OnViewInitialUpdate(
        CSeeMoreGPView *view)
    {
    }

    /// <summary>
    /// Returns the address of the point at nIndex inside the array's storage, so writes through it
    /// change the array. An index below 0, or not below m_nSize, raises a structured exception
    /// rather than yielding a pointer outside the array.
    /// </summary>
    internal static tagPOINT *GetPointAt(
        ATL.PointArray* points,
        int nIndex)
    {
        if (nIndex >= 0 && nIndex < points->m_nSize)
        {
            return &points->m_aT[nIndex];
        }

        RaiseException(0xC000008Cu, 1u, 0, null);

        return null;
    }

    internal static AFX_MSGMAP *GetSplashMessageMap(CSplashWnd *splash)
    {
        return GetSplashThisMessageMap();
    }

    internal static void SetSplashEnabled(int bEnable)
    {
        bSplashEnabled = bEnable;
    }

    /// <summary>
    /// Returns -1 when default creation fails. Otherwise it centers the splash and starts timer 1
    /// with a 1000 ms period; the first tick reaches OnSplashTimer, which hides the splash, so it
    /// shows for about one second.
    /// </summary>
    internal static int OnSplashCreate(
        CSplashWnd *splash,
        tagCREATESTRUCTW *lpCreateStruct)
    {
        if (CallDefault((CWnd *)splash) == -1)
        {
            return -1;
        }
        else
        {
            CenterWindow((CWnd *)splash, null);
            SetTimer(((CWnd *)splash)->m_hWnd, 1u, 1000u, null);
            return 0;
        }
    }

    internal static void OnSplashTimer(
        CSplashWnd *splash,
        uint nIDEvent)
    {
        HideSplashScreen(splash);
    }

    /// <summary>
    /// Registers OnExitDestroy with _atexit_m so it runs when the module exits; the
    /// Register*Cleanup methods below do the same for their own handlers.
    /// </summary>
    internal static void RegisterDestroyHandler()
    {
        _atexit_m(&OnExitDestroy);
    }

    internal static AFX_MSGMAP *GetTabPagesMessageMap(CTabCntrlUIPages *pages)
    {
        return GetTabPagesThisMessageMap();
    }

    /// <summary>
    /// Shows the newly selected tab page, except that tab 2 is skipped while bShowTabPanes is 0.
    /// Example: selecting 2 with bShowTabPanes 0 leaves the page unchanged, while selecting 1 shows
    /// page 1. *pResult is always set to 0.
    /// </summary>
    internal static void OnTabSelChange(CTabCntrlUIPages *pages, tagNMHDR *pNMHDR, int *pResult)
    {
        int currentSelection = SendMessageW(((CWnd *)pages)->m_hWnd, TCM_GETCURSEL, 0u, 0);
        if (pages->bShowTabPanes != 0 || currentSelection != 2)
        {
            ShowTabPage(pages, currentSelection);
        }

        *pResult = 0;
    }

    /// <summary>
    /// Copies at most cchToCopy characters from pszSrc into pszDest, whose capacity cchDest counts
    /// the terminator. It returns 0, or the insufficient-buffer code when capacity cut the copy
    /// short. pcchNewDestLength, if given, receives the number of characters kept.
    /// </summary>
    internal static int SafeStringCopy(char *pszDest, uint cchDest, uint *pcchNewDestLength, char *pszSrc, uint cchToCopy)
    {
        uint charCount = 0;
        int hr = 0;

        if (0 != cchDest)
        {
            // The loop stops at the source terminator, after cchToCopy characters, or when the
            // destination is full. A limit from cchToCopy alone ends the copy without error.
            uint cchMaxPrefix = cchToCopy;
            /* 
             * Copy as many characters as will fit 
             */
            while (0 != cchMaxPrefix && '\0' != pszSrc[charCount])
            {
                *pszDest++ = pszSrc[charCount];
                --cchDest;
                --cchMaxPrefix;
                ++charCount;

                if (0 == cchDest)
                {
                    break;
                }
            }
        }

        // Example: cchDest 4 with "hello" fills h, e, l, l, so the last l is stepped back over and
        // replaced by the terminator, giving "hel", a count of 3 and the error code. With cchDest
        // 10 and "abc", the result is "abc", 3 and 0.
        if (0 == cchDest)
        {
            /* No room is left for the null terminator. */
            pszDest--;
            charCount--;
            hr = unchecked((int)0x8007007A); /* STRSAFE_E_INSUFFICIENT_BUFFER */
        }

        *pszDest = '\0';

        if (pcchNewDestLength != null)
        {
            *pcchNewDestLength = charCount;
        }
        
        return hr;
    }

    /// <summary>
    /// Binds the freeze and capture buttons and the cine slider as controls, and the two TGC values
    /// through DDX_Text; pDX decides the direction.
    /// </summary>
    internal static void ExchangeUiWindowData(CUIWindow* ui, CDataExchange* pDX)
    {
        DDX_Control(pDX, IDC_FREEZE, (CWnd*)&ui->m_FreezeBtn);
        DDX_Control(pDX, IDC_CAPTURE_SCREEN, (CWnd*)&ui->m_CaptureScreenBtn);
        DDX_Text(pDX, IDC_TGC_FIXED_BRIGHTNESS, (ATL.RawData*)&ui->m_nTGC_FIXED_BRIGHTNESS);
        DDX_Text(pDX, IDC_TGC_OUT_OF_RANGE, (ATL.RawData*)&ui->m_nTGC_OUT_OF_RANGE);
        DDX_Control(pDX, IDC_CINE_SLIDER, (CWnd*)&ui->m_wndCineSlider);
    }

    internal static AFX_MSGMAP *GetUiWindowMessageMap(CUIWindow *ui)
    {
        return GetUiWindowThisMessageMap();
    }

    /// <summary>
    /// Only the inch-vet, multilingual and VB-list packages have these controls toggled; other
    /// packages leave them as they are. The same six item IDs are shown with command 5 or hidden
    /// with 0.
    /// </summary>
    internal static void SetPackageControlsVisible(CUIWindow *_this, bool show)
    {
        if (GetPackageType() == tagPACKAGETYPE.PKG_INCH_VET ||
            GetPackageType() == tagPACKAGETYPE.PKG_MULTILINGUAL ||
            GetPackageType() == tagPACKAGETYPE.PKG_VB_LIST)
        {
            if (show)
            {
                ShowHideWindow(GetDialogItem((CWnd*)_this, 1018), 5);
                ShowHideWindow(GetDialogItem((CWnd*)_this, 1019), 5);
                ShowHideWindow(GetDialogItem((CWnd*)_this, 1042), 5);
                ShowHideWindow(GetDialogItem((CWnd*)_this, 1016), 5);
                ShowHideWindow(GetDialogItem((CWnd*)_this, 1043), 5);
                ShowHideWindow(GetDialogItem((CWnd*)_this, 1017), 5);
            }
            else
            {
                ShowHideWindow(GetDialogItem((CWnd*)_this, 1018), 0);
                ShowHideWindow(GetDialogItem((CWnd*)_this, 1019), 0);
                ShowHideWindow(GetDialogItem((CWnd*)_this, 1042), 0);
                ShowHideWindow(GetDialogItem((CWnd*)_this, 1016), 0);
                ShowHideWindow(GetDialogItem((CWnd*)_this, 1043), 0);
                ShowHideWindow(GetDialogItem((CWnd*)_this, 1017), 0);
            }
        }
    }

    /// <summary>
    /// The base scroll handling runs first; the rest applies only when the scroll came from the
    /// cine slider.
    /// </summary>
    internal static void OnCineScroll(
        CUIWindow *ui,
        uint nSBCode,
        uint nPos,
        CScrollBar *pScrollBar)
    {
        BaseHScroll((CWnd*)ui, nSBCode, nPos, pScrollBar);

        if (pScrollBar == (CScrollBar*)&ui->m_wndCineSlider)
        {
            // Moving through cine frames discards calculations, measurements and drawn entities,
            // redrawing only if something was removed.
            ClearCalculationsMeasurements();
            if (RemoveAllEntities() > 0)
            {
                RedrawDisplay();
            }

            // Message 1024 reads a value from the progress control. When that value is above
            // GetTotalScans() and the cine is not from a file, message 1029 is sent with 1 and the
            // scan total.
            if (SendMessageW(ui->m_wndCineProgressCtrl.m_hWnd, 1024u, 0u, 0) > GetTotalScans() && !GetCineFromFile())
            {
                int totalScans = GetTotalScans();
                SendMessageW(ui->m_wndCineProgressCtrl.m_hWnd, 1029u, 1u, totalScans);
            }

            // The slider-used flag is set only around DrawCineFrame, which draws the frame
            // numbered by the progress control's reply to message 1024.
            SetCineSliderUsed(true);
            SendMessageW(ui->m_wndCineProgressCtrl.m_hWnd, 1024u, 0u, 0);
            DrawCineFrame(SendMessageW(ui->m_wndCineProgressCtrl.m_hWnd, 1024u, 0u, 0));
            SetCineSliderUsed(false);
        }
    }

    /// <summary>
    /// Steps the cine progress forward one frame, and only when a cine buffer is loaded;
    /// DecrementCineProgress steps back one under the same rule.
    /// </summary>
    internal static void IncrementCineProgress(CUIWindow *ui)
    {
        if (GetCineBufferLoaded())
        {
            SetStepCineProgressCtrl(1);
        }
    }

    internal static void DecrementCineProgress(CUIWindow *ui)
    {
        if (GetCineBufferLoaded())
        {
            SetStepCineProgressCtrl(-1);
        }
    }

    internal static void OnUiWindowInit(CUIWindow *ui)
    {
        return;
    }

    internal static void OnUiWindowResize(CUIWindow *ui)
    {
        return;
    }

    internal static void OnUiWindowDestroy(CUIWindow *ui)
    {
        return;
    }

    /// <summary>
    /// Records the selected tab index. Tab 0 hides the package controls and any other tab shows
    /// them, subject to the package check in SetPackageControlsVisible.
    /// </summary>
    internal static void OnTabChanged(
        CUIWindow *_this,
        tagNMHDR *pNMHDR,
        int *pResult)
    {
        SetTabIndex(SendMessageW(_this->m_wndViewControlTab.m_hWnd, TCM_GETCURSEL, 0u, 0));
        if (0 == SendMessageW(_this->m_wndViewControlTab.m_hWnd, TCM_GETCURSEL, 0u, 0))
        {
            SetPackageControlsVisible(_this, false);
        }
        else
        {
            SetPackageControlsVisible(_this, true);
        }

        *pResult = 0;
    }

    /// <summary>
    /// One wheel notch of 120 steps one frame; integer division gives 240 → 2, -120 → -1 and 60 →
    /// 0. Stepping happens only while neither scanning nor cine playback runs and a buffer is
    /// loaded. The default handler's result is returned either way.
    /// </summary>
    internal static int OnUiMouseWheel(
        CUIWindow *ui,
        uint nFlags,
        short zDelta,
        CPoint pt)
    {
        if (!GetScanRunning() && !GetCineRunning() && GetCineBufferLoaded())
            SetStepCineProgressCtrl(zDelta / 120);

        return CallDefault((CWnd*)ui);
    }

    /// <summary>
    /// Allocates a 4-byte native holder and stores in it a GCHandle to a new managed
    /// USBProbeManager. The handle keeps the managed object alive and lets native code reach it
    /// through usbProbeCntrlMgr, which every probe wrapper below depends on.
    /// </summary>
    internal static void CreateUsbProbeManager()
    {
        USBProbeControlManager* holder = (USBProbeControlManager *)@new(4u);

        bool bCompleted = false;
        USBProbeControlManager* result;

        try
        {
            if (holder != null)
            {
                System.IntPtr managerHandle = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(new USBProbeManager());
                holder->instanceHandle = managerHandle.ToPointer();
                result = holder;
            }
            else
            {
                result = null;
            }
            bCompleted = true;
        }
        finally
        {
            // If creating the manager or its handle throws, only the raw holder is released, and
            // usbProbeCntrlMgr keeps its previous value. A failed allocation stores null.
            if (!bCompleted)
            {
                delete((void*)holder); /* Deallocate only */
            }
        }

        usbProbeCntrlMgr = result;
    }

    /// <summary>
    /// Each probe method resolves the managed manager through GetUsbProbeManager and forwards to
    /// it, so CreateUsbProbeManager must have stored a holder first.
    /// </summary>
    internal static int GetProbeIndex()
    {
        return GetUsbProbeManager((UsbProbeHandle *)usbProbeCntrlMgr).iProbeIndex;
    }

    internal static int InitializeProbes()
    {
        return GetUsbProbeManager((UsbProbeHandle *)usbProbeCntrlMgr).InitializeProbes();
    }

    internal static int CheckProbeAttached()
    {
        return GetUsbProbeManager((UsbProbeHandle *)usbProbeCntrlMgr).CheckProbeAttached();
    }

    internal static int GetNumberOfProbes()
    {
        return GetUsbProbeManager((UsbProbeHandle *)usbProbeCntrlMgr).GetNumberOfProbes();
    }

    internal static void SetGains(tagTGCGAINS gains)
    {
        GetUsbProbeManager((UsbProbeHandle *)usbProbeCntrlMgr).SetGains(gains);
    }

    internal static void DownloadProbeSettings(int index, tagDOWNLOADSETTINGS dwnSetting)
    {
    }

    internal static void SelectProbe(int index)
    {
        GetUsbProbeManager((UsbProbeHandle *)usbProbeCntrlMgr).SelectProbe(index);
    }

    internal static int GetDepthResolution(int index)
    {
        return GetUsbProbeManager((UsbProbeHandle *)usbProbeCntrlMgr).GetDepthResolution(index);
    }

    internal static void SetProbeSector(int sector)
    {
        GetUsbProbeManager((UsbProbeHandle *)usbProbeCntrlMgr).SetProbeSector(sector);
    }

    internal static float GetProbeImageAspectRatio()
    {
        return GetUsbProbeManager((UsbProbeHandle *)usbProbeCntrlMgr).GetProbeImageAspectRatio();
    }

    /// <summary>
    /// Reads the first 4 bytes of the holder as the handle value written by CreateUsbProbeManager,
    /// turns it back into a GCHandle and returns its target. The handle must still be allocated.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    internal static USBProbeManager GetUsbProbeManager(UsbProbeHandle *holder)
    {
        System.IntPtr address = new System.IntPtr(*(int *)holder);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)address;
        return (USBProbeManager)(handle.Target);
    }

    /// <summary>
    /// Copies field by field rather than as one block: a 4-byte value at offset 0 and a float at
    /// offset 4 as raw bits, then the members at offsets 8 and 12 through their own assignment
    /// helpers. Returns target so calls can be chained.
    /// </summary>
    internal static tagDISPLAYDATA* CopyDisplayData(tagDISPLAYDATA *target, tagDISPLAYDATA *source)
    {
        *(uint *)target = *(uint *)source;
        *((float *)target + 1) = *((float *)source + 1);
        AssignRawData((ATL.RawData *)((byte *)target + 8), (ATL.RawData *)((byte *)source + 8));
        AssignPatientData((tagPATIENTDATA *)((byte *)target + 12), (tagPATIENTDATA *)((byte *)source + 12));
        return target;
    }

    internal static void RegisterDocumentCleanup()
    {
        _atexit_m(&OnExitDocumentCleanup);
    }

    internal static void RegisterViewCleanup()
    {
        _atexit_m(&OnExitViewCleanup);
    }

    internal static void RegisterUiCleanup()
    {
        _atexit_m(&OnExitUiCleanup);
    }

    /// <summary>
    /// Makes points hold copies of src's points in the same order, and returns points.
    /// </summary>
    internal static ATL.PointArray* CopyPointArray2(ATL.PointArray* points, ATL.PointArray* src)
    {
        int size;
        int index;
        int remaining;
        int srcSize;
        void* newmem;

        size = points->m_nSize;
        // With different sizes, all points are removed and a fresh zeroed block sized for src's
        // count (8 bytes per point) is installed. The allocated size is recorded only if calloc
        // succeeded.
        if (size != src->m_nSize)
        {
            RemoveAllPoints(points);
            newmem = calloc((uint)src->m_nSize, 8u);
            points->m_aT = (tagPOINT*)newmem;
            if (newmem != null)
            {
                points->m_nAllocSize = src->m_nSize;
            }
        }
        else
        {
            // With equal sizes, points are removed one at a time from the last index down, leaving
            // the array empty.
            remaining = size;
            if (remaining > 0)
            {
                do
                {
                    index = remaining - 1;
                    RemovePointAt(points, index);
                    remaining = index;
                } while (remaining > 0);
            }
        }
        
        index = 0;
        srcSize = src->m_nSize;
        if (0 < srcSize)
        {
            // Each src point is appended through AddPoint, and src's size is re-read on every
            // pass; an out-of-range index raises a structured exception and stops the copy.
            // Example: 3 points copied over a 3-point array are removed at 2, 1 and 0, then
            // appended at 0, 1 and 2.
            do
            {
                if (index < 0 || index >= srcSize)
                {
                    RaiseException(0xC000008Cu, 1u, 0, null);
                    break;
                }
                else
                {
                    AddPoint(points, &src->m_aT[index]);
                    ++index;
                    srcSize = src->m_nSize;
                }
            } while (index < srcSize);
        }
        return points;
    }
}
