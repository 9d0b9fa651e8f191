using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// The automatic bladder volume: on each frame the longest dark run down one image column gives the
/// bladder height, the dark run across its middle the width, and the volume is the ellipsoid
/// 0.52 x height x width x width. The result is shown on the overlay Graphics.
/// </summary>
internal unsafe class AutoBladderVol {
    private Graphics gGraphics;
    private Bitmap bmpImage;
    private Font font = new Font("Arial", 12);
    private int iXOffset;
    private int iYOffset;
    private bool bShow;
    private bool bCorrected;
    private tagPOINT ptCorrected;
    private int iVolume;
    private int iPeakVolume;
    private int iQuality;
    private List<int> volumes = new List<int>();
    private static readonly Rectangle rcText = new Rectangle(40, 150, 300, 25);

    public void InitializeAutoBladderVolume(Graphics graphics) { gGraphics = graphics; }

    /// <summary>bmp is the image, placed at the offsets on the display.</summary>
    public void InitializeAutoBladderBitmap(Bitmap bmp, int xOffset, int yOffset) {
        bmpImage = bmp;
        iXOffset = xOffset;
        iYOffset = yOffset;
    }

    public void ResetAutoBladderVolumeVars() {
        iVolume = iPeakVolume = iQuality = 0;
        bCorrected = false;
    }

    public void ClearAutoVolumes() {
        volumes.Clear();
        ResetAutoBladderVolumeVars();
    }

    public void ShowAutoBladderVolume([MarshalAs(UnmanagedType.U1)] bool enable) { bShow = enable; }

    public void ClearAutoBladderVolume() {
        iVolume = 0;
        DisplayAutoBladderVolume(0, false);
    }

    /// <summary>Erases the volume text, then writes it again when display and Show are set.</summary>
    public void DisplayAutoBladderVolume(int quality, [MarshalAs(UnmanagedType.U1)] bool display) {
        if (gGraphics == null) return;
        CompositingMode mode = gGraphics.CompositingMode;
        gGraphics.CompositingMode = CompositingMode.SourceCopy;
        using (Brush clear = new SolidBrush(Color.Transparent)) gGraphics.FillRectangle(clear, rcText);
        gGraphics.CompositingMode = mode;
        if (display && bShow)
            gGraphics.DrawString(string.Format("Auto V: {0} ml  Q: {1}%", iVolume, quality), font, Brushes.Yellow, rcText.X, rcText.Y);
    }

    /// <summary>
    /// Measures the bladder on bmp (the initialized bitmap when null) below row zeroOffset, in the
    /// column of the corrected point or else the middle column. bmpscale is mm per pixel. quality
    /// gets 0-100 (how round the section is); returns the volume in ml.
    /// </summary>
    public int AutomaticBladderVolumeCalculation(Bitmap bmp, int framecounter, float zeroOffset, float bmpscale, [MarshalAs(UnmanagedType.U1)] bool volumedisplayed, int* quality) {
        bmp = bmp ?? bmpImage;
        if (bmp == null || bmp.Width == 0) return 0;
        int x = bCorrected ? ptCorrected.x - iXOffset : bmp.Width / 2;
        if (x < 0 || x >= bmp.Width) x = bmp.Width / 2;
        int top = 0, height = 0;
        for (int y = Math.Max(0, (int)zeroOffset), run = 0; y < bmp.Height; y++) {
            run = Dark(bmp, x, y) ? run + 1 : 0;
            if (run > height) {
                height = run;
                top = y - run + 1;
            }
        }
        int yc = top + height / 2, left = x, right = x;
        while (height > 0 && left > 0 && Dark(bmp, left - 1, yc)) left--;
        while (height > 0 && right < bmp.Width - 1 && Dark(bmp, right + 1, yc)) right++;
        int width = right - left + 1;
        bool found = height >= 5 && width >= 5;
        iQuality = found ? 100 * Math.Min(height, width) / Math.Max(height, width) : 0;
        iVolume = found ? (int)(0.52 * height * width * width * bmpscale * bmpscale * bmpscale / 1000 + 0.5) : 0;
        if (quality != null) *quality = iQuality;
        volumes.Add(iVolume);
        if (iVolume > iPeakVolume) iPeakVolume = iVolume;
        if (!volumedisplayed) DisplayAutoBladderVolume(iQuality, true);
        return iVolume;
    }

    /// <summary>Appends the time and the peak volume to AutoBladderVolume.txt in the calculations folder.</summary>
    public void SaveBladderAutoCalculations() {
        File.AppendAllText(Path.Combine(Folder(), "AutoBladderVolume.txt"), string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} ml{2}", DateTime.Now, iPeakVolume, Environment.NewLine));
    }

    /// <summary>Writes the volume of every measured frame, one a line, to AutoBladderVolumes.txt.</summary>
    public void WriteAutoBladderVolumePROMETHEUS() {
        File.WriteAllLines(Path.Combine(Folder(), "AutoBladderVolumes.txt"), volumes.ConvertAll(v => v.ToString()));
    }

    /// <summary>A display point inside the bladder, set by the user; its column is measured.</summary>
    public void SetCorrectedVBPoint(tagPOINT pt) {
        ptCorrected = pt;
        bCorrected = true;
    }

    private static bool Dark(Bitmap bmp, int x, int y) { return bmp.GetPixel(x, y).GetBrightness() < 0.15f; }

    private static string Folder() {
        string path = Module1.GetCalculationsFolderPath();
        return string.IsNullOrEmpty(path) ? AppDomain.CurrentDomain.BaseDirectory : path;
    }
}
