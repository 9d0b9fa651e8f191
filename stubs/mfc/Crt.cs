// Stand-in for the C runtime, C++ and MFC memory functions (malloc, calloc, _recalloc, free,
// operator new/delete, AfxAllocZeroMem, memcpy_s, memmove_s), _vsnwprintf, exit/_atexit_m,
// RaiseException, the ATL and MFC exception throwers, and the Win32 interlocked and
// critical-section functions that the program calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

unsafe internal partial class Module1
{
    // The native heap. The code keeps pointers in int fields, so every block lies in one region
    // reserved below 2 GiB (positive as an int): MAP_32BIT on x86_64, else a fixed low address.
    // A block is a power of two from 16 bytes, with an 8-byte header (requested size, size class)
    // in front of the caller's data; freed blocks go to the free list of their class (the link in
    // their first 4 bytes, the class negated in the header). Blocks come back zeroed.
    [DllImport("libc", EntryPoint = "mmap")] static extern nint afx_mmap(nint addr, nuint length, int prot, int flags, int fd, nint offset);
    [DllImport("libc", EntryPoint = "munmap")] static extern int afx_munmap(nint addr, nuint length);
    [DllImport("libc")] internal static extern void* memset(void* dest, int c, nuint count);

    const int afxHeader = 8;
    static readonly object afxHeapLock = new object();
    static readonly int[] afxFreeLists = new int[32];
    static byte* afxHeapBase, afxHeapNext, afxHeapEnd;

    static void MapHeap()
    {
        const int flags = 0x22 | 0x4000; // MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE
        bool x64 = RuntimeInformation.ProcessArchitecture == Architecture.X64;
        for (long size = 1L << 30; size >= 1L << 26 && afxHeapBase == null; size >>= 1)
        {
            if (x64)
                TryMapHeap(0, size, flags | 0x40); // MAP_32BIT
            for (long hint = 0x10000000; hint + size <= 0x80000000L && afxHeapBase == null; hint += 0x10000000)
                TryMapHeap(hint, size, flags | 0x100000); // MAP_FIXED_NOREPLACE
        }
        if (afxHeapBase == null)
            throw new OutOfMemoryException("No address space below 2 GiB for the native heap.");
    }

    static void TryMapHeap(long hint, long size, int flags)
    {
        long p = afx_mmap((nint)hint, (nuint)size, 3 /* PROT_READ | PROT_WRITE */, flags, -1, 0);
        if (p == -1)
            return;
        if (p == 0 || p + size > 0x80000000L)
        {
            afx_munmap((nint)p, (nuint)size);
            return;
        }
        afxHeapBase = afxHeapNext = (byte*)p;
        afxHeapEnd = (byte*)(p + size);
    }

    static void* HeapAlloc(ulong size)
    {
        if (size > 1UL << 30)
            return null;
        int k = 4;
        while ((1UL << k) < size + afxHeader)
            k++;
        byte* b;
        bool reused;
        lock (afxHeapLock)
        {
            if (afxHeapBase == null)
                MapHeap();
            b = (byte*)(uint)afxFreeLists[k];
            reused = b != null;
            if (reused)
                afxFreeLists[k] = *(int*)(b + afxHeader);
            else if (afxHeapEnd - afxHeapNext >= 1L << k)
            {
                b = afxHeapNext;
                afxHeapNext += 1L << k;
            }
            else
                return null;
            *(uint*)b = (uint)size;
            *(int*)(b + 4) = k;
        }
        if (reused) // fresh pages are already zero
            memset(b + afxHeader, 0, (nuint)((1L << k) - afxHeader));
        return b + afxHeader;
    }

    /// <summary>The header of a live block; anything else is an error, as it would corrupt a C heap.</summary>
    static byte* HeapBlock(void* p)
    {
        byte* b = (byte*)p - afxHeader;
        if (b < afxHeapBase || b >= afxHeapNext || *(int*)(b + 4) < 4 || *(int*)(b + 4) > 31)
            throw new ArgumentException("Not a live block of the native heap.");
        return b;
    }

    internal static void* malloc(uint size) => HeapAlloc(size);

    internal static void* calloc(uint num, uint size)
    {
        ulong n = (ulong)num * size;
        return n > uint.MaxValue ? null : HeapAlloc(n);
    }

    internal static void* _recalloc(void* p, uint num, uint size)
    {
        ulong n = (ulong)num * size;
        if (n > uint.MaxValue)
            return null;
        if (p == null)
            return HeapAlloc(n);
        if (n == 0)
        {
            free(p);
            return null;
        }
        byte* b;
        lock (afxHeapLock)
            b = HeapBlock(p);
        uint old = *(uint*)b;
        if (n + afxHeader <= 1UL << *(int*)(b + 4))
        {
            if (n > old)
                memset((byte*)p + old, 0, (nuint)(n - old));
            *(uint*)b = (uint)n;
            return p;
        }
        void* q = HeapAlloc(n);
        if (q == null)
            return null;
        Buffer.MemoryCopy(p, q, (long)n, old);
        free(p);
        return q;
    }

    internal static void* _recalloc(uint p, uint num, uint size) => _recalloc((void*)p, num, size);

    internal static void free(void* p)
    {
        if (p == null)
            return;
        lock (afxHeapLock)
        {
            byte* b = HeapBlock(p);
            int k = *(int*)(b + 4);
            *(int*)(b + 4) = -k;
            *(int*)p = afxFreeLists[k];
            afxFreeLists[k] = (int)b;
        }
    }

    internal static void free(int p) => free((void*)(uint)p);
    internal static void free(uint p) => free((void*)p);

    // C++ operator new (which throws when out of memory) and delete.
    internal static void* @new(uint size)
    {
        void* p = HeapAlloc(size);
        if (p == null)
            throw new OutOfMemoryException();
        return p;
    }

    internal static void delete(void* p) => free(p);
    internal static void FreeAllocation(void* p) => free(p);
    internal static void* AfxAllocZeroMem(uint size) => calloc(1u, size);

    // memcpy_s and memmove_s return an errno: 0, EINVAL (22) or ERANGE (34).
    internal static int memcpy_s(void* dest, uint destSize, void* src, uint count)
    {
        if (count == 0)
            return 0;
        if (dest == null)
            return 22;
        if (src == null || destSize < count)
        {
            memset(dest, 0, destSize);
            return src == null ? 22 : 34;
        }
        Buffer.MemoryCopy(src, dest, destSize, count);
        return 0;
    }

    internal static int memmove_s(void* dest, uint destSize, void* src, uint count)
    {
        if (count == 0)
            return 0;
        if (dest == null || src == null)
            return 22;
        if (destSize < count)
            return 34;
        Buffer.MemoryCopy(src, dest, destSize, count); // copes with overlapping regions
        return 0;
    }

    // Structured exceptions, HRESULTs and MFC exceptions become .NET exceptions.
    internal static void RaiseException(uint code, uint flags, uint nArgs, uint* args) =>
        throw new ExternalException(string.Format("Exception 0x{0:X8} raised.", code), (int)code);

    internal static void RaiseException(uint code, uint flags, uint nArgs, uint args) => RaiseException(code, flags, nArgs, null);

    static Exception HResultException(int hr) =>
        hr == unchecked((int)0x8007000E) ? new OutOfMemoryException() :
        hr == unchecked((int)0x80070057) ? new ArgumentException() : (Exception)new COMException(null, hr);

    internal static void AtlThrow(int hr) => throw HResultException(hr);
    internal static void ThrowHResult(int hr) => throw HResultException(hr);
    internal static void AfxThrowMemoryException() => throw new OutOfMemoryException();
    internal static void AfxThrowInvalidArgException() => throw new ArgumentException();
    internal static void AfxThrowOleException(int sc) => throw new COMException(null, sc);

    internal static int InterlockedExchange(int* target, int value) => Interlocked.Exchange(ref *target, value);
    internal static int InterlockedIncrement(int* addend) => Interlocked.Increment(ref *addend);

    // A critical section is the monitor of an object kept for its address (re-entrant, as on Windows).
    static readonly ConcurrentDictionary<nint, object> afxCriticalSections = new ConcurrentDictionary<nint, object>();
    internal static void EnterCriticalSection(_RTL_CRITICAL_SECTION* cs) => Monitor.Enter(afxCriticalSections.GetOrAdd((nint)cs, _ => new object()));
    internal static void LeaveCriticalSection(_RTL_CRITICAL_SECTION* cs) => Monitor.Exit(afxCriticalSections[(nint)cs]);

    // exit and _atexit_m: the registered functions run once, last first, at exit() or when the
    // process ends.
    static readonly List<IntPtr> afxAtExit = new List<IntPtr>();

    internal static int _atexit_m(delegate*<void> func)
    {
        lock (afxAtExit)
        {
            if (afxAtExit.Count == 0)
                AppDomain.CurrentDomain.ProcessExit += (s, e) => RunAtExit();
            afxAtExit.Add((IntPtr)func);
        }
        return 0;
    }

    static void RunAtExit()
    {
        IntPtr[] funcs;
        lock (afxAtExit)
        {
            funcs = afxAtExit.ToArray();
            afxAtExit.Clear();
        }
        for (int i = funcs.Length - 1; i >= 0; i--)
            ((delegate*<void>)funcs[i])();
    }

    internal static void exit(int code)
    {
        RunAtExit();
        Environment.Exit(code);
    }

    // The exit-time destructors of the program's static native objects. Nothing of theirs needs
    // releasing here: their memory goes with the process.
    internal static void terminator() { }
    internal static void terminator2() { }
    internal static void terminator_deleter() { }

    /// <summary>
    /// Formats into buffer at most count characters, reading the arguments from a 32-bit va_list
    /// (4-byte slots; 8 for doubles and 64-bit integers). Handles the flags -+ 0, width and
    /// precision (also *), the sizes h l ll I64 and the conversions d i u x X o c s S p f e g and %%.
    /// Returns the length, or -1 when it does not fit; the terminator is written only if it fits.
    /// </summary>
    internal static int _vsnwprintf(char* buffer, uint count, char* format, sbyte* argList)
    {
        var sb = new StringBuilder();
        byte* a = (byte*)argList;
        for (char* f = format; *f != 0; f++)
        {
            if (*f != '%' || *++f == '%')
            {
                sb.Append(*f);
                continue;
            }
            string flags = "";
            for (; *f != 0 && "-+ 0#".IndexOf(*f) >= 0; f++)
                flags += *f;
            int width = PrintfNumber(ref f, ref a), prec = -1;
            if (width < 0)
            {
                flags += '-';
                width = -width;
            }
            if (*f == '.')
            {
                f++;
                prec = Math.Max(0, PrintfNumber(ref f, ref a));
            }
            bool big = false, narrow = false;
            for (; ; f++)
            {
                if (*f == 'I' && f[1] == '6' && f[2] == '4') { big = true; f += 2; }
                else if (*f == 'l' && f[1] == 'l') { big = true; f++; }
                else if (*f == 'h') narrow = true;
                else if (*f != 'l' && *f != 'w' && *f != 'L') break;
            }
            string s, sign = "";
            bool number = true, signed = false, neg = false;
            switch (*f)
            {
                case 'd': case 'i':
                    {
                        long v = big ? *(long*)a : *(int*)a;
                        a += big ? 8 : 4;
                        neg = v < 0;
                        signed = true;
                        s = ((ulong)(neg ? -v : v)).ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                case 'u': case 'x': case 'X': case 'o':
                    {
                        ulong v = big ? *(ulong*)a : *(uint*)a;
                        a += big ? 8 : 4;
                        s = *f == 'u' ? v.ToString(CultureInfo.InvariantCulture) : *f == 'o' ? Convert.ToString((long)v, 8) : v.ToString(*f == 'x' ? "x" : "X");
                        break;
                    }
                case 'c':
                    s = ((char)*(int*)a).ToString();
                    a += 4;
                    number = false;
                    break;
                case 's': case 'S':
                    {
                        uint p = *(uint*)a;
                        a += 4;
                        s = p == 0 ? "(null)" : *f == 'S' || narrow ? new string((sbyte*)p) : new string((char*)p);
                        if (prec >= 0 && prec < s.Length)
                            s = s.Substring(0, prec);
                        prec = -1;
                        number = false;
                        break;
                    }
                case 'p':
                    s = (*(uint*)a).ToString("X8");
                    a += 4;
                    number = false;
                    break;
                case 'f': case 'F': case 'e': case 'E': case 'g': case 'G':
                    {
                        double v = *(double*)a;
                        a += 8;
                        neg = v < 0;
                        signed = true;
                        int digits = prec < 0 ? 6 : prec;
                        v = Math.Abs(v);
                        s = *f == 'f' || *f == 'F' ? v.ToString("F" + digits, CultureInfo.InvariantCulture)
                          : *f == 'e' || *f == 'E' ? v.ToString((digits > 0 ? "0." + new string('0', digits) : "0") + *f + "+000", CultureInfo.InvariantCulture)
                          : v.ToString("G" + Math.Max(digits, 1), CultureInfo.InvariantCulture);
                        if (*f == 'g')
                            s = s.ToLowerInvariant();
                        prec = -1;
                        break;
                    }
                default:
                    return -1;
            }
            if (prec >= 0)
                s = s.PadLeft(prec, '0');
            if (signed)
                sign = neg ? "-" : flags.IndexOf('+') >= 0 ? "+" : flags.IndexOf(' ') >= 0 ? " " : "";
            if (flags.IndexOf('-') >= 0)
                s = (sign + s).PadRight(width);
            else if (flags.IndexOf('0') >= 0 && number)
                s = sign + s.PadLeft(Math.Max(0, width - sign.Length), '0');
            else
                s = (sign + s).PadLeft(width);
            sb.Append(s);
        }
        int len = sb.Length;
        for (int i = 0; i < len && i < count; i++)
            buffer[i] = sb[i];
        if (len < count)
            buffer[len] = '\0';
        return len <= count ? len : -1;
    }

    static int PrintfNumber(ref char* f, ref byte* a)
    {
        if (*f == '*')
        {
            f++;
            a += 4;
            return *(int*)(a - 4);
        }
        int n = 0;
        while (*f >= '0' && *f <= '9')
            n = n * 10 + *f++ - '0';
        return n;
    }
}
