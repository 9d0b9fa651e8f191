using System.Runtime.InteropServices;

/// <summary>
/// Native memory for the blocks that the probe facade hands to the program.
/// </summary>
internal static class NativeModule
{
    internal static unsafe void* Allocate(uint size)
    {
        return (void*)Marshal.AllocHGlobal((int)size);
    }
}
