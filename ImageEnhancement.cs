using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// The image filter: for each probe an enable flag and a filter type; the parameters of the two
/// outside filters (the speckle filter's through SetAcuFilterParameters, the sharpening filter's
/// in the misc parameters), and their file. Frames are vectors of samples, one after the other,
/// as USImage stores them.
/// </summary>
internal unsafe class ImageEnhancement {
    /// <summary>How many ints the parameter arrays of Set/Read/WriteAcuFilterParams... hold: the
    /// speckle filter's window radius and grey-level threshold.</summary>
    public const int ACU_FILTER_PARAMS = 2;

    private HashSet<int> enabledProbes = new HashSet<int>();
    private Dictionary<int, int> filterTypes = new Dictionary<int, int>();
    private int iFilterVersion;
    internal int[] iAcuParams = { 1, 32 };
    internal tagMISCFILTERPARAMS miscParams = new tagMISCFILTERPARAMS { iFieldSize = 3, fGain = 1.0f, fThreshold = 4.0f };
    private string sParamsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FilterParams.txt");

    /// <summary>Whether the filter is on for the selected probe.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool GetImageFilterEnabled() { return enabledProbes.Contains(Module1.GetProbeIndex()); }

    public void SetImageFilterEnabled(int probe, [MarshalAs(UnmanagedType.U1)] bool enable) {
        if (enable) enabledProbes.Add(probe);
        else enabledProbes.Remove(probe);
    }

    /// <summary>The tagIMAGEFILTERTYPE of the probe, NO_FILTER until one is set.</summary>
    public int GetImageFilterType(int probe) {
        int type;
        return filterTypes.TryGetValue(probe, out type) ? type : 0;
    }

    public void SetImageFilterType(int probe, int type) { filterTypes[probe] = type; }

    public void SetParamsFile(string path) { sParamsFile = path; }

    /// <summary>The speckle filter on a frame of the image's size, in place. Returns 1.</summary>
    public int AcuImagesImageProcessing(byte* data) {
        SpeckleFilter.Process(data, Module1.usImage.GetSamplesPerVector(), Module1.usImage.GetVectorsPerImage(), iAcuParams[0], iAcuParams[1]);
        return 1;
    }

    /// <summary>
    /// The sharpening filter with the misc parameters (field size, gain, threshold), from dataIn
    /// to dataOut. iWidth is the samples per vector, iHeight the vectors. False for a null frame.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool SapheneiaProcessImage(int iWidth, int iHeight, byte* dataIn, byte* dataOut) {
        if (dataIn == null || dataOut == null) return false;
        SharpenFilter.Process(iWidth, iHeight, dataIn, dataOut, miscParams.iFieldSize, miscParams.fGain, miscParams.fThreshold);
        return true;
    }

    /// <summary>Keeps ACU_FILTER_PARAMS ints of acuParams and the version.</summary>
    public void SetAcuFilterParameters(int version, int* acuParams) {
        iFilterVersion = version;
        for (int i = 0; i < ACU_FILTER_PARAMS; i++) iAcuParams[i] = acuParams[i];
    }

    /// <summary>
    /// Reads the parameter file into acuParams and filterParams and uses them: the speckle
    /// filter's parameters, the misc parameters, and the filter type for the selected probe, on
    /// unless it is NO_FILTER. False if the file is missing, short or not numbers.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool ReadAcuFilterParamsFile(int* acuParams, tagMISCFILTERPARAMS* filterParams) {
        if (!File.Exists(sParamsFile)) return false;
        string[] lines = File.ReadAllLines(sParamsFile);
        if (lines.Length < ACU_FILTER_PARAMS + 4) return false;
        string[] v = Array.ConvertAll(lines, l => l.Substring(l.IndexOf('=') + 1).Trim());
        int[] acu = new int[ACU_FILTER_PARAMS];
        tagMISCFILTERPARAMS misc;
        CultureInfo c = CultureInfo.InvariantCulture;
        try {
            for (int i = 0; i < ACU_FILTER_PARAMS; i++) acu[i] = int.Parse(v[i], c);
            misc.iFilterType = int.Parse(v[ACU_FILTER_PARAMS], c);
            misc.iFieldSize = int.Parse(v[ACU_FILTER_PARAMS + 1], c);
            misc.fGain = float.Parse(v[ACU_FILTER_PARAMS + 2], c);
            misc.fThreshold = float.Parse(v[ACU_FILTER_PARAMS + 3], c);
        }
        catch (FormatException) {
            return false;
        }
        for (int i = 0; i < ACU_FILTER_PARAMS; i++) iAcuParams[i] = acuParams[i] = acu[i];
        *filterParams = miscParams = misc;
        SetImageFilterType(Module1.GetProbeIndex(), misc.iFilterType);
        SetImageFilterEnabled(Module1.GetProbeIndex(), misc.iFilterType != 0);
        return true;
    }

    /// <summary>Writes acuParams and filterParams to the parameter file, one "name=value" a line.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool WriteAcuFilterParamsFile(int* acuParams, tagMISCFILTERPARAMS filterParams) {
        var lines = new List<string>();
        for (int i = 0; i < ACU_FILTER_PARAMS; i++) lines.Add("AcuParam" + i + "=" + acuParams[i]);
        lines.Add("FilterType=" + filterParams.iFilterType);
        lines.Add("FieldSize=" + filterParams.iFieldSize);
        lines.Add("Gain=" + filterParams.fGain.ToString("R", CultureInfo.InvariantCulture));
        lines.Add("Threshold=" + filterParams.fThreshold.ToString("R", CultureInfo.InvariantCulture));
        try {
            File.WriteAllLines(sParamsFile, lines);
            return true;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
            return false;
        }
    }
}
