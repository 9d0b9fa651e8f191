// Stand-in for the ATL classes that the program uses by pointer (CSimpleArray, CString, the safe
// alloca buffer, CImage and its GDI+ helpers), with their 32-bit layouts: an element block's
// address is kept in an int field, so it comes from the native heap (Module1.calloc).
using System.Runtime.InteropServices;

namespace ATL
{
    /// <summary>CSimpleArray&lt;POINT&gt;: block at 0, count at 4, capacity at 8.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal unsafe struct PointArray
    {
        private int aT;
        internal int m_nSize;
        internal int m_nAllocSize;
        internal tagPOINT* m_aT { get { return (tagPOINT*)(uint)aT; } set { aT = (int)value; } }
    }

    /// <summary>CSimpleArray of 44-byte patient records: block at 0, count at 4, capacity at 8.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal unsafe struct PatientDataList
    {
        private int aT;
        internal int m_nSize;
        internal int m_nAllocSize;
        internal tagPATIENTDATA* m_aT { get { return (tagPATIENTDATA*)(uint)aT; } set { aT = (int)value; } }
    }

    /// <summary>A string buffer with 128 inline characters at byte 4. On 64-bit the 8-byte
    /// m_pszData overlaps the first inline characters (the code fixes the inline buffer at 4).</summary>
    [StructLayout(LayoutKind.Explicit, Size = 260)]
    internal unsafe struct StringBuffer { [FieldOffset(0)] internal char* m_pszData; }

    internal static class _ATL_SAFE_ALLOCA_IMPL
    {
        /// <summary>The list of heap blocks that a safe alloca handed out.</summary>
        internal unsafe struct SafeAllocaBuffer
        {
            private int node;
            internal CAtlSafeAllocBufferNode* m_pNode { get { return (CAtlSafeAllocBufferNode*)(uint)node; } set { node = (int)value; } }

            /// <summary>One block: the next block at 0, the caller's data after the 8-byte header.</summary>
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            internal struct CAtlSafeAllocBufferNode
            {
                [FieldOffset(0)] private int next;
                [FieldOffset(8)] internal byte data;
                internal CAtlSafeAllocBufferNode* pNext { get { return (CAtlSafeAllocBufferNode*)(uint)next; } set { next = (int)value; } }
            }
        }
    }

    /// <summary>A reference-counted document interface: its count after the vtable.</summary>
    internal struct IDocument { internal int lpVtbl; internal int RefCount; }

    /// <summary>CImage: the bitmap handle at 4, then size, pitch and bits-per-pixel, two flags at
    /// 28 and 29 and the transparent color and index at 32 and 36.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    internal struct CImage
    {
        [FieldOffset(4)] internal int m_hBitmap;

        /// <summary>The GDI+ start-up token at 0, its lock at 4, the count of images using it at 28.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        internal struct CInitGDIPlus
        {
            [FieldOffset(0)] internal uint m_dwToken;
            [FieldOffset(4)] internal _RTL_CRITICAL_SECTION m_sect;
            [FieldOffset(28)] internal int m_nCImageObjects;
        }

        /// <summary>Four cached memory DC handles.</summary>
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        internal struct CDCCache { }
    }

    /// <summary>CString: 4 bytes holding the address of its zero-terminated UTF-16 characters in the
    /// native heap (0 when empty), with the character count in the 4 bytes before them.
    /// Get and Set read and write any 4-byte string field of this layout.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal unsafe struct RawData
    {
        internal int m_pszData;

        internal static string Get(void* s)
        {
            char* p = (char*)(uint)*(int*)s;
            return p == null ? "" : new string(p);
        }

        internal static void Set(void* s, string value)
        {
            Free(s);
            if (string.IsNullOrEmpty(value))
                return;
            int* block = (int*)Module1.calloc(1u, (uint)(4 + 2 * (value.Length + 1)));
            if (block == null)
                throw new System.OutOfMemoryException();
            *block = value.Length;
            char* p = (char*)(block + 1);
            for (int i = 0; i < value.Length; i++)
                p[i] = value[i];
            *(int*)s = (int)p;
        }

        internal static void Free(void* s)
        {
            int p = *(int*)s;
            if (p != 0)
                Module1.free((byte*)(uint)p - 4);
            *(int*)s = 0;
        }
    }
}
