using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// The image filter: an enable flag, a filter type and the filter parameters, and a smoothing
/// filter on a frame of vectors x samples bytes (vector after vector, as USImage stores it).
/// </summary>
internal unsafe class ImageEnhancement {
    /// <summary>How many ints the parameter arrays of Set/Read/WriteAcuFilterParams... hold.</summary>
    public const int ACU_FILTER_PARAMS = 8;

    private bool bFilterEnabled;
    private int iFilterType;
    private int iFilterVersion;
    private int[] iAcuParams = new int[ACU_FILTER_PARAMS];
    private int iSamples = 1024;
    private int iVectors = 241;
    private string sParamsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AcuFilterParams.txt");

    [return: MarshalAs(UnmanagedType.U1)]
    public bool GetImageFilterEnabled() { return bFilterEnabled; }

    public void SetImageFilterEnabled([MarshalAs(UnmanagedType.U1)] bool enable) { bFilterEnabled = enable; }

    public int GetImageFilterType() { return iFilterType; }

    public void SetImageFilterType(int type) { iFilterType = type; }

    public void SetParamsFile(string path) { sParamsFile = path; }

    /// <summary>The frame size that AcuImagesImageProcessing works on.</summary>
    public void SetImageSize(int samples, int vectors) {
        iSamples = samples;
        iVectors = vectors;
    }

    /// <summary>Smooths the frame in place. Returns 1, or 0 for a null frame.</summary>
    public int AcuImagesImageProcessing(byte* data) {
        return SapheneiaProcessImage(iSamples, iVectors, data, data) ? 1 : 0;
    }

    /// <summary>
    /// A [1 2 1]/4 smoothing along each vector and then across the vectors, from dataIn to dataOut
    /// (they may be the same buffer). iWidth is the samples per vector, iHeight the vectors.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool SapheneiaProcessImage(int iWidth, int iHeight, byte* dataIn, byte* dataOut) {
        if (dataIn == null || dataOut == null || iWidth < 1 || iHeight < 1) return false;
        int size = iWidth * iHeight;
        byte[] a = new byte[size];
        Marshal.Copy((IntPtr)dataIn, a, 0, size);
        byte[] b = new byte[size];
        for (int v = 0; v < iHeight; v++)
            for (int s = 0; s < iWidth; s++) {
                int i = v * iWidth + s;
                b[i] = (byte)((a[s > 0 ? i - 1 : i] + 2 * a[i] + a[s < iWidth - 1 ? i + 1 : i] + 2) / 4);
            }
        for (int v = 0; v < iHeight; v++)
            for (int s = 0; s < iWidth; s++) {
                int i = v * iWidth + s;
                a[i] = (byte)((b[v > 0 ? i - iWidth : i] + 2 * b[i] + b[v < iHeight - 1 ? i + iWidth : i] + 2) / 4);
            }
        Marshal.Copy(a, 0, (IntPtr)dataOut, size);
        return true;
    }

    /// <summary>Keeps ACU_FILTER_PARAMS ints of paras and the version.</summary>
    public void SetAcuFilterParameters(int ver, int* paras) {
        iFilterVersion = ver;
        for (int i = 0; i < ACU_FILTER_PARAMS; i++) iAcuParams[i] = paras[i];
    }

    /// <summary>
    /// Reads the parameter file: one int a line, first the ACU_FILTER_PARAMS parameters, then the
    /// misc parameters as the ints of their struct. False if the file is missing or short.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool ReadAcuFilterParamsFile(int* pars, tagMISCFILTERPARAMS* fltrPrms) {
        int misc = sizeof(tagMISCFILTERPARAMS) / 4;
        if (!File.Exists(sParamsFile)) return false;
        string[] lines = File.ReadAllLines(sParamsFile);
        if (lines.Length < ACU_FILTER_PARAMS + misc) return false;
        int[] values = new int[ACU_FILTER_PARAMS + misc];
        for (int i = 0; i < values.Length; i++)
            if (!int.TryParse(lines[i].Trim(), out values[i])) return false;
        for (int i = 0; i < ACU_FILTER_PARAMS; i++) iAcuParams[i] = pars[i] = values[i];
        for (int i = 0; i < misc; i++) ((int*)fltrPrms)[i] = values[ACU_FILTER_PARAMS + i];
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool WriteAcuFilterParamsFile(int* pars, tagMISCFILTERPARAMS fltrPrms) {
        int misc = sizeof(tagMISCFILTERPARAMS) / 4;
        string[] lines = new string[ACU_FILTER_PARAMS + misc];
        for (int i = 0; i < ACU_FILTER_PARAMS; i++) lines[i] = (iAcuParams[i] = pars[i]).ToString();
        for (int i = 0; i < misc; i++) lines[ACU_FILTER_PARAMS + i] = ((int*)&fltrPrms)[i].ToString();
        try {
            File.WriteAllLines(sParamsFile, lines);
            return true;
        }
        catch (Exception) {
            return false;
        }
    }
}
