// Stand-in for the outside image-filter library that ImageEnhancement.AcuImagesImageProcessing
// calls (the first named filter type): a speckle-reducing sigma filter.
using System;
using System.Runtime.InteropServices;

internal static unsafe class SpeckleFilter
{
    /// <summary>
    /// Each sample of the frame (vectors of samples, one after the other) becomes the mean of the
    /// samples of its (2 radius + 1) square window that lie within threshold of it: speckle is
    /// smoothed, while the edge between tissue and fluid stays sharp.
    /// </summary>
    public static void Process(byte* data, int samples, int vectors, int radius, int threshold)
    {
        byte[] a = new byte[samples * vectors];
        Marshal.Copy((IntPtr)data, a, 0, a.Length);
        for (int v = 0; v < vectors; v++)
            for (int s = 0; s < samples; s++)
            {
                int c = a[v * samples + s], sum = 0, n = 0;
                for (int j = Math.Max(0, v - radius); j <= Math.Min(vectors - 1, v + radius); j++)
                    for (int i = Math.Max(0, s - radius); i <= Math.Min(samples - 1, s + radius); i++)
                        if (Math.Abs(a[j * samples + i] - c) <= threshold)
                        {
                            sum += a[j * samples + i];
                            n++;
                        }
                data[v * samples + s] = (byte)((sum + n / 2) / n);
            }
    }
}
