using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// The automatic bladder volume. On each frame of a bladder scan the B-mode image is split in
/// blocks of Block x Block pixels; the dark blocks below the transducer face that form a region
/// closed on all sides by echoes are the bladder (the black around the sector touches the image
/// border, so it is never taken). The largest such region, or the one under the point the user
/// corrected, is measured: its height H and width W give the ellipsoid volume 0.52 x H x W x W,
/// and how well it fills the ellipse of its extents is its quality. The volume of each cine frame
/// is kept; the largest is the peak that is saved.
/// </summary>
internal unsafe class AutoBladderVol {
    private const int Block = 2;
    private const int DarkLevel = 24;
    private const int MinBlocks = 5;

    private Graphics gGraphics;
    private Bitmap bmpImage;
    private Font font = new Font("Arial", 12);
    private int iXOffset;
    private int iYOffset;
    private bool bShow;
    private bool bCorrected;
    private tagPOINT ptCorrected;
    private int iVolume;
    private int iQuality;
    // Volume and quality of each measured cine frame, by frame index.
    private SortedDictionary<int, int[]> frames = new SortedDictionary<int, int[]>();
    private static readonly Rectangle rcText = new Rectangle(10, 10, 230, 45);

    public void InitializeAutoBladderVolume(Graphics graphics) { gGraphics = graphics; }

    /// <summary>bmp is the image, placed at the offsets on the display.</summary>
    public void InitializeAutoBladderBitmap(Bitmap bmp, int xOffset, int yOffset) {
        bmpImage = bmp;
        iXOffset = xOffset;
        iYOffset = yOffset;
    }

    /// <summary>A new calculation: no volume shown, no frame measured.</summary>
    public void ResetAutoBladderVolumeVars() {
        iVolume = iQuality = 0;
        frames.Clear();
    }

    public void ClearAutoVolumes() {
        ResetAutoBladderVolumeVars();
        bCorrected = false;
    }

    public void ShowAutoBladderVolume([MarshalAs(UnmanagedType.U1)] bool enable) { bShow = enable; }

    public void ClearAutoBladderVolume() {
        iVolume = 0;
        DisplayAutoBladderVolume(0, false);
    }

    /// <summary>Erases the volume text, then writes it again when display and Show are set.</summary>
    public void DisplayAutoBladderVolume(int quality, [MarshalAs(UnmanagedType.U1)] bool display) {
        if (gGraphics == null) return;
        gGraphics.FillRectangle(Brushes.Black, rcText);
        if (display && bShow)
            gGraphics.DrawString(string.Format("Bladder: {0} ml\nQuality: {1}%", iVolume, quality), font, Brushes.Yellow, rcText.X, rcText.Y);
    }

    /// <summary>
    /// Measures the bladder on bmp (the initialized bitmap when null) below row zeroOffset;
    /// bmpscale is mm per pixel. quality gets 0-100; returns the volume in ml, 0 when no bladder
    /// is found. The result is kept for the frame framecounter and shown; a frame without a
    /// bladder keeps the last volume shown when volumedisplayed is set.
    /// </summary>
    public int AutomaticBladderVolumeCalculation(Bitmap bmp, int framecounter, float zeroOffset, float bmpscale, [MarshalAs(UnmanagedType.U1)] bool volumedisplayed, int* quality) {
        bmp = bmp ?? bmpImage;
        if (bmp == null) return 0;
        int w = bmp.Width / Block, h = bmp.Height / Block, top = Math.Max(0, (int)zeroOffset / Block);
        bool[,] dark = DarkBlocks(bmp, w, h);
        int[,] label = new int[w, h];
        int bestArea = 0, x0 = 0, x1 = 0, y0 = 0, y1 = 0, seed = 0;
        if (bCorrected) {
            int cx = (ptCorrected.x - iXOffset) / Block, cy = (ptCorrected.y - iYOffset) / Block;
            if (cx >= 0 && cx < w && cy >= top && cy < h) seed = cx * h + cy;
        }
        var stack = new Stack<int>();
        for (int i = 0, n = 0; i < w * h; i++) {
            if (!dark[i / h, i % h] || label[i / h, i % h] != 0 || i % h < top) continue;
            int area = 0, rx0 = w, rx1 = 0, ry0 = h, ry1 = 0;
            bool closed = true;
            label[i / h, i % h] = ++n;
            stack.Push(i);
            while (stack.Count > 0) {
                int p = stack.Pop(), x = p / h, y = p % h;
                area++;
                rx0 = Math.Min(rx0, x); rx1 = Math.Max(rx1, x); ry0 = Math.Min(ry0, y); ry1 = Math.Max(ry1, y);
                closed &= x > 0 && x < w - 1 && y > top && y < h - 1;
                for (int k = 0; k < 4; k++) {
                    int qx = x + (k - 1) % 2, qy = y + (k - 2) % 2;
                    if (qx >= 0 && qx < w && qy >= top && qy < h && dark[qx, qy] && label[qx, qy] == 0) {
                        label[qx, qy] = n;
                        stack.Push(qx * h + qy);
                    }
                }
            }
            bool chosen = seed != 0 ? label[seed / h, seed % h] == n : area > bestArea;
            if (closed && chosen && rx1 - rx0 >= MinBlocks && ry1 - ry0 >= MinBlocks) {
                bestArea = area;
                x0 = rx0; x1 = rx1; y0 = ry0; y1 = ry1;
            }
        }
        int q = 0, volume = 0;
        if (bestArea != 0) {
            double height = (y1 - y0 + 1) * Block * bmpscale, width = (x1 - x0 + 1) * Block * bmpscale;
            double fill = bestArea / (Math.PI / 4 * (x1 - x0 + 1) * (y1 - y0 + 1));
            q = (int)(100 * Math.Min(fill, 1 / fill));
            volume = (int)(0.52 * height * width * width / 1000 + 0.5);
        }
        if (quality != null) *quality = q;
        frames[framecounter] = new[] { volume, q };
        if (volume > 0 || !volumedisplayed) {
            iVolume = volume;
            iQuality = q;
        }
        DisplayAutoBladderVolume(iQuality, iVolume > 0);
        return volume;
    }

    /// <summary>The cine frame of the largest volume, -2 when none was found.</summary>
    public int GetPeakVolumeFrame() {
        int peak = -2, max = 0;
        foreach (var f in frames)
            if (f.Value[0] > max) {
                max = f.Value[0];
                peak = f.Key;
            }
        return peak;
    }

    /// <summary>
    /// Appends the peak to AutoBladderVolume.txt in the calculations folder: date and time, volume
    /// in ml, quality in %, cine frame.
    /// </summary>
    public void SaveBladderAutoCalculations() {
        int peak = GetPeakVolumeFrame();
        int[] result = peak < -1 ? new int[2] : frames[peak];
        File.AppendAllText(Path.Combine(Folder(), "AutoBladderVolume.txt"), string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} ml {2}% frame {3}{4}", DateTime.Now, result[0], result[1], peak, Environment.NewLine));
    }

    /// <summary>Writes each measured frame, one a line, to AutoBladderVolumes.txt: frame, volume in ml, quality in %.</summary>
    public void WriteAutoBladderVolumePROMETHEUS() {
        var lines = new List<string>();
        foreach (var f in frames)
            lines.Add(string.Format("{0} {1} {2}", f.Key, f.Value[0], f.Value[1]));
        File.WriteAllLines(Path.Combine(Folder(), "AutoBladderVolumes.txt"), lines);
    }

    /// <summary>A display point inside the bladder, set by the user: the region under it is measured.</summary>
    public void SetCorrectedVBPoint(tagPOINT pt) {
        ptCorrected = pt;
        bCorrected = true;
    }

    /// <summary>The blocks whose mean grey level is below DarkLevel.</summary>
    private static bool[,] DarkBlocks(Bitmap bmp, int w, int h) {
        var dark = new bool[w, h];
        BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try {
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++) {
                    int sum = 0;
                    for (int j = 0; j < Block; j++) {
                        byte* row = (byte*)data.Scan0 + (y * Block + j) * data.Stride + x * Block * 4;
                        for (int i = 0; i < Block; i++) sum += row[4 * i + 1];
                    }
                    dark[x, y] = sum < DarkLevel * Block * Block;
                }
        }
        finally {
            bmp.UnlockBits(data);
        }
        return dark;
    }

    private static string Folder() {
        string path = Module1.GetCalculationsFolderPath();
        return string.IsNullOrEmpty(path) ? AppDomain.CurrentDomain.BaseDirectory : path;
    }
}
