// Stand-in for the outside image-filter library that ImageEnhancement.SapheneiaProcessImage calls
// (the second named filter type): unsharp masking, which sharpens edges and detail.
using System;
using System.Runtime.InteropServices;

internal static unsafe class SharpenFilter
{
    /// <summary>
    /// From dataIn to dataOut (they may be the same buffer), iHeight lines of iWidth samples: a
    /// sample that differs from the mean of its field x field window by more than threshold moves
    /// away from it by gain times the difference, clamped to 0..255.
    /// </summary>
    public static void Process(int iWidth, int iHeight, byte* dataIn, byte* dataOut, int field, float gain, float threshold)
    {
        byte[] a = new byte[iWidth * iHeight];
        Marshal.Copy((IntPtr)dataIn, a, 0, a.Length);
        int r = Math.Max(1, field / 2);
        for (int y = 0; y < iHeight; y++)
            for (int x = 0; x < iWidth; x++)
            {
                int sum = 0, n = 0;
                for (int j = Math.Max(0, y - r); j <= Math.Min(iHeight - 1, y + r); j++)
                    for (int i = Math.Max(0, x - r); i <= Math.Min(iWidth - 1, x + r); i++, n++)
                        sum += a[j * iWidth + i];
                float c = a[y * iWidth + x], d = c - (float)sum / n;
                dataOut[y * iWidth + x] = (byte)Math.Max(0, Math.Min(255, Math.Abs(d) > threshold ? c + gain * d + 0.5f : c));
            }
    }
}
