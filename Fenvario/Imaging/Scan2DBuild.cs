using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Fenvario.Imaging
{
    /// <summary>
    /// Scan2DClass: the raw frame put in line order, and the scan conversion of a
    /// frame into the 8-bit image through the tables that ScanConverterClass builds.
    /// </summary>
    public partial class Scan2DClass
    {
        private const int DummyLine = ScanConverter.MAX_VECTORS;
        private const int DummyLine360 = ScanConverterClass.VECTORS_PER_QUARTER;
        private byte[,] abytLastFrame;

        /// <summary>
        /// Copies the transferred bytes of a slot into its line array, iMaxDepth samples a line.
        /// An odd first byte means the lines came in reverse order. With frame averaging each
        /// sample is the mean of this frame and the previous one.
        /// </summary>
        private bool OrganizeData(int iSlide)
        {
            byte[] abytRaw = abytDataToRead[iSlide];
            byte[,] abytLines = abytSlotLines[iSlide];
            int iLines = iMaxWidth;
            if (abytRaw.Length < iLines * iMaxDepth || abytLines.GetLength(0) < iLines)
                return false;

            if (abytRaw[0] % 2 == 0)
            {
                Buffer.BlockCopy(abytRaw, 0, abytLines, 0, iLines * iMaxDepth);
            }
            else
            {
                for (int i = 0, ii = iLines - 1; i < iLines; i++, ii--)
                    Buffer.BlockCopy(abytRaw, i * iMaxDepth, abytLines, ii * iMaxDepth, iMaxDepth);
            }

            if (bFrameAvg)
            {
                if (abytLastFrame != null && abytLastFrame.Length == abytLines.Length)
                {
                    for (int i = 0; i < iLines; i++)
                        for (int g = 0; g < iMaxDepth; g++)
                            abytLines[i, g] = (byte)((abytLines[i, g] + abytLastFrame[i, g] + 1) >> 1);
                }
                abytLastFrame = (byte[,])abytLines.Clone();
            }
            return true;
        }

        /// <summary>
        /// Echo of a scan line at an image row: the line starts on row iY0 and advances
        /// iIntStep / 8192 samples a row from iInitStep.
        /// </summary>
        private static byte LineSample(byte[,] abytRaw, int iLine, int iRawLine, int iRow)
        {
            if (iRawLine >= abytRaw.GetLength(0) || iRow < ScanConverterClass.iY0[iLine])
                return 0;
            long lSample = ((long)ScanConverterClass.iInitStep[iLine]
                + (long)(iRow - ScanConverterClass.iY0[iLine]) * ScanConverterClass.iIntStep[iLine]) >> ScanConverterClass.CONV_SHIFT;
            return (lSample < abytRaw.GetLength(1)) ? abytRaw[iRawLine, lSample] : (byte)0;
        }

        /// <summary>
        /// The 8-bit bitmap of the scan converted size, made anew when bmpDest has another size or
        /// format.
        /// </summary>
        private static void PrepareBitmap(ref Bitmap bmpDest, int iWidth, int iHeight)
        {
            if (bmpDest == null || bmpDest.Width != iWidth || bmpDest.Height != iHeight
                || bmpDest.PixelFormat != PixelFormat.Format8bppIndexed)
                bmpDest = new Bitmap(iWidth, iHeight, PixelFormat.Format8bppIndexed);
            ImageProcessing.ApplyPalette(bmpDest);
        }

        /// <summary>
        /// Sector scan conversion: each row of the window first takes every line's echo at that
        /// row, then each pixel blends line x1 and x1 + 1 by the weight fp / 256. The dummy line
        /// 241 (outside the sector) is black.
        /// </summary>
        public unsafe void Build2D(ref Bitmap bmpDest, byte[,] abytRaw, int iXStart, int iXEnd, int iYStart, int iYEnd)
        {
            byte[,] x1 = ScanConverterClass.x1, fp = ScanConverterClass.fp;
            if (x1 == null || abytRaw == null)
                return;
            int iWidth = x1.GetLength(0), iHeight = x1.GetLength(1);
            iXEnd = Math.Min(iXEnd, iWidth);
            iYEnd = Math.Min(iYEnd, iHeight);
            if (bytTmpVert.GetLength(0) < iHeight)
                bytTmpVert = new byte[iHeight, DummyLine + 2];
            bool bUpDown = ScanConverterClass.stScanConverter.bUpDown;

            for (int I = iYStart; I < iYEnd; I++)
            {
                // The tables are flipped vertically for an upside-down image; the lines' rows are not.
                int iRow = bUpDown ? iHeight - 1 - I : I;
                for (int s = 0; s < DummyLine; s++)
                    bytTmpVert[I, s] = LineSample(abytRaw, s, s, iRow);
                bytTmpVert[I, DummyLine] = 0;
                bytTmpVert[I, DummyLine + 1] = 0;
            }

            PrepareBitmap(ref bmpDest, iWidth, iHeight);
            BitmapData bd = bmpDest.LockBits(new Rectangle(0, 0, iWidth, iHeight), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            try
            {
                for (int I = iYStart; I < iYEnd; I++)
                {
                    byte* p = (byte*)bd.Scan0 + I * bd.Stride;
                    for (int j = iXStart; j < iXEnd; j++)
                    {
                        int s = x1[j, I], w = fp[j, I];
                        p[j] = (byte)((bytTmpVert[I, s] * (256 - w) + bytTmpVert[I, s + 1] * w) >> 8);
                    }
                }
            }
            finally
            {
                bmpDest.UnlockBits(bd);
            }
        }

        /// <summary>
        /// 360 degree scan conversion: the quadrant table (apex iYOff rows above its first row)
        /// is turned about the image centre for the four quadrants of HeightAcq / 4 lines each,
        /// down, right, up and left in the order of acquisition. Each quadrant has its own row
        /// table; the dummy line 129 is black.
        /// </summary>
        public unsafe void Build2D360(ref Bitmap bmpDest, byte[,] abytRaw, int iXStart, int iXEnd, int iYStart, int iYEnd)
        {
            byte[,] x1 = ScanConverterClass.x1, fp = ScanConverterClass.fp;
            if (x1 == null || abytRaw == null)
                return;
            int iWidth = x1.GetLength(0), iHeight = x1.GetLength(1);
            int iOff = ScanConverterClass.iYOff;
            int iRows = iHeight / 2 - iOff;
            int iQuarter = ScanConverter.HeightAcq / 4;
            int iCentre = (iWidth - 1) / 2;
            iXEnd = Math.Min(iXEnd, iWidth);
            byte[][,] aabytQuadrant = { bytTmpVertDN, bytTmpVertRight, bytTmpVertUP, bytTmpVertLeft };

            for (int q = 0; q < 4; q++)
            {
                if (aabytQuadrant[q].GetLength(0) < iHeight / 2)
                    aabytQuadrant[q] = new byte[iHeight / 2, DummyLine360 + 2];
                for (int b = 0; b < iRows; b++)
                {
                    for (int s = 0; s < DummyLine360; s++)
                        aabytQuadrant[q][b, s] = LineSample(abytRaw, s, (q * iQuarter + s) % ScanConverter.HeightAcq, b);
                    aabytQuadrant[q][b, DummyLine360] = 0;
                    aabytQuadrant[q][b, DummyLine360 + 1] = 0;
                }
            }
            bytTmpVertDN = aabytQuadrant[0];
            bytTmpVertRight = aabytQuadrant[1];
            bytTmpVertUP = aabytQuadrant[2];
            bytTmpVertLeft = aabytQuadrant[3];

            PrepareBitmap(ref bmpDest, iWidth, iHeight);
            BitmapData bd = bmpDest.LockBits(new Rectangle(0, 0, iWidth, iHeight), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            try
            {
                byte* p0 = (byte*)bd.Scan0;
                for (int I = 0; I < iHeight; I++)
                    for (int j = 0; j < iWidth; j++)
                        p0[I * bd.Stride + j] = 0;

                for (int b = 0; b < iRows; b++)
                {
                    for (int j = iXStart; j < iXEnd; j++)
                    {
                        int s = x1[j, b], w = fp[j, b];
                        int dx = j - iCentre, dy = iOff + b;
                        for (int q = 0; q < 4; q++)
                        {
                            int X, Y;
                            switch (q)
                            {
                                case 0: X = iCentre + dx; Y = iCentre + dy; break;
                                case 1: X = iCentre + dy; Y = iCentre - dx; break;
                                case 2: X = iCentre - dx; Y = iCentre - dy; break;
                                default: X = iCentre - dy; Y = iCentre + dx; break;
                            }
                            if (X < 0 || X >= iWidth || Y < 0 || Y >= iHeight)
                                continue;
                            byte[,] abytRow = aabytQuadrant[q];
                            p0[Y * bd.Stride + X] = (byte)((abytRow[b, s] * (256 - w) + abytRow[b, s + 1] * w) >> 8);
                        }
                    }
                }
            }
            finally
            {
                bmpDest.UnlockBits(bd);
            }
        }
    }
}
