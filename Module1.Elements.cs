/*
 * Provides element operations for native records and arrays: releasing and assigning string
 * fields, copy-constructing records into raw slots, and appending, removing and clearing array
 * elements. The arrays keep a data block at offset 0 and a used count at offset 4, with a capacity
 * at offset 8 where one is tracked. Copy constructors zero a slot before assigning into it. The
 * in-place appends assume the caller has already made room.
 */
using System;

/// <summary>
/// Module1: the element helpers of the program's native records and arrays. A
/// RawData is a string field laid out as ATL.RawData.
/// </summary>
internal unsafe partial class Module1
{
    internal static void Clear(RawData* data)
    {
        ATL.RawData.Free(data);
    }

    internal static void RawDataDestroy(RawData* data) { Clear(data); }
    internal static void DestroyRawData(RawData* data) { Clear(data); }

    internal static RawData* RawDataAssign(RawData* data, RawData* source)
    {
        if (data != source)
            ATL.RawData.Set(data, ATL.RawData.Get(source));
        return data;
    }

    internal static RawData* AssignRawData(RawData* data, RawData* source) { return RawDataAssign(data, source); }
    internal static ATL.RawData* AssignRawData(ATL.RawData* data, ATL.RawData* source) { return (ATL.RawData*)RawDataAssign((RawData*)data, (RawData*)source); }

    internal static void ConstructRawDataCopy(RawData* data, RawData* source)
    {
        *(int*)data = 0;
        // The first four bytes are zeroed so the new slot holds no leftover bytes when the
        // assignment writes into it.
        RawDataAssign(data, source);
    }

    internal static int RemoveElementAt(PointerList* list, int index) { return PointerListRemoveAt(list, index); }

    internal static tagPATIENTDATA* AssignPatientData(tagPATIENTDATA* data, tagPATIENTDATA* source) { return PatientDataAssign(data, source); }

    internal static void ConstructPatientData(tagPATIENTDATA* data, tagPATIENTDATA* source)
    {
        // The whole record is zeroed four bytes at a time, and then PatientDataAssign copies each
        // string field.
        for (int i = 0; i < sizeof(tagPATIENTDATA); i += 4)
            *(int*)((byte*)data + i) = 0;
        PatientDataAssign(data, source);
    }

    internal static void ProbeSettingsCopyConstruct(tagPROBESETTINGS* data, tagPROBESETTINGS* source)
    {
        *data = *source;
    }

    internal static void ProbeSettingsListRemoveAll(ProbeSettingsList* list)
    {
        // Because the block pointer and both counts are reset after freeing, a second call frees
        // nothing.
        if (*(int*)list != 0)
            free((void*)*(int*)list);
        *(int*)list = 0;
        *(int*)((byte*)list + 4) = 0;
        *(int*)((byte*)list + 8) = 0;
    }

    /// <summary>Appends a point to an array whose block already has room for it.</summary>
    internal static void CopyPointElement(PointArray* array, tagPOINT* point)
    {
        // Points are 8 bytes apart, so with count 3 the point goes at byte 24 and the count
        // becomes 4.
        int count = *(int*)((byte*)array + 4);
        *(tagPOINT*)(*(int*)array + count * 8) = *point;
        *(int*)((byte*)array + 4) = count + 1;
    }

    /// <summary>Appends an entity record (value, string, value) to a block with room for it.</summary>
    internal static void CopyEntityDataElement(NativeBlock* array, tagENTITYDATA* entity)
    {
        int count = *(int*)((byte*)array + 4);
        byte* record = (byte*)(*(int*)array + count * 12);
        *(int*)record = *(int*)entity;
        // The string is copied through ConstructRawDataCopy, which zeroes the slot and then
        // assigns.
        ConstructRawDataCopy((RawData*)(record + 4), (RawData*)((byte*)entity + 4));
        *(int*)(record + 8) = *(int*)((byte*)entity + 8);
        *(int*)((byte*)array + 4) = count + 1;
    }

    internal static int AddPoint(ATL.PointArray* array, tagPOINT* point)
    {
        if (array->m_nSize == array->m_nAllocSize)
        {
            // Capacity starts at 1 and doubles when full: 1, 2, 4, 8. If _recalloc fails, 0 is
            // returned and the block, size and capacity stay as they were.
            int capacity = array->m_nAllocSize == 0 ? 1 : array->m_nAllocSize * 2;
            tagPOINT* block = (tagPOINT*)_recalloc(array->m_aT, (uint)capacity, 8u);
            if (block == null)
                return 0;
            array->m_aT = block;
            array->m_nAllocSize = capacity;
        }
        array->m_aT[array->m_nSize++] = *point;
        return 1;
    }

    internal static int RemovePointAt(ATL.PointArray* array, int index)
    {
        if (index < 0 || index >= array->m_nSize)
            return 0;
        // Later points move down one slot and keep their order. With size 4 and index 1, points 2
        // and 3 shift to slots 1 and 2.
        for (int i = index; i < array->m_nSize - 1; i++)
            array->m_aT[i] = array->m_aT[i + 1];
        array->m_nSize--;
        return 1;
    }

    internal static void RemoveAllPoints(ATL.PointArray* array)
    {
        if (array->m_aT != null)
            free(array->m_aT);
        // After the reset, the next AddPoint allocates from capacity 1 again.
        array->m_aT = null;
        array->m_nSize = 0;
        array->m_nAllocSize = 0;
    }
}
