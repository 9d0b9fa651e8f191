/*
 * Builds the pixel-to-line lookup tables and the per-line drawing geometry for a curved probe
 * image, in a sector form and in a form built from 129-line quarters. ScanConverterTable and
 * ScanConverterTable360 derive millimetres per pixel and the apex offset from probe radius, angle
 * and depth, record them in stScanConverter, then fill x1/fp (and for the quarter form also
 * x1UD/fpUD) through their private helpers. Those helpers interpolate each pixel between two
 * neighbouring lines in 4096-scaled fixed point. Arc and Arc360 compute each line's start and end
 * pixels and a fixed-point per-row step, and can send the receive step to hardware. GetBLine and
 * DrawMModeLine only read what Arc or Arc360 stored.
 */
using System;
using System.Drawing;

using Fenvario.Controls;

namespace Fenvario.Imaging
{
    #region ScanConverterClass
    internal static class ScanConverterClass
    {
        #region Declarations

        /// <summary>
        /// With ACQ_FREQ this sets dblRateOfCos in Arc and Arc360 as SPEED_OF_SOUND * step /
        /// (ACQ_FREQ * 32); a step of 64 gives 98560 / 1.92e9 ≈ 5.1333e-5, the same value those
        /// methods start from.
        /// </summary>
        internal const int SPEED_OF_SOUND = 1540;           // the speed of sound.
        internal const int ACQ_FREQ = 60000000;             // the acquisition frequency

        /// <summary>
        /// CONV_VALUE is 1 &lt;&lt; CONV_SHIFT (8192) and scales iIntStep and iInitStep in the Arc
        /// methods; CONV_MASK (8191) selects the low 13 bits of such a value.
        /// </summary>
        internal const int CONV_VALUE = 8192;
        internal const int CONV_SHIFT = 13;
        internal const int CONV_MASK = CONV_VALUE - 1;

        /// <summary>
        /// FLT_SHIFTVALUE is 1 &lt;&lt; FLT_SHIFT: x positions and slopes in the table builders are
        /// integers times 4096, so column j is compared as j &lt;&lt; 12.
        /// </summary>
        internal const int FLT_SHIFTVALUE = 4096;
        internal const int FLT_SHIFT = 12;
        internal const int FP_SHIFT_EX = 4;
        /// <summary>
        /// Interpolation weights run from 0 up to SHIFT_FP_VALUE (1 &lt;&lt; SHIFT_FP); a weight of
        /// 128 puts a pixel halfway between two lines.
        /// </summary>
        internal const int SHIFT_FP_VALUE = 0x100;                       // 256
        internal const int SHIFT_FP = 8;

        internal const int SHIFT_B_PALETTE = 2;

        internal const float MM_TO_M = 0.001f;			// mm to meter
        internal const float M_TO_MM = 1000.0f;

        /// <summary>
        /// Angular step between neighbouring lines: the quarter path uses I * MOTOR_INC directly,
        /// while Arc and the sector table feed sin(I * MOTOR_INC) into an arctangent.
        /// </summary>
        internal const double MOTOR_INC = 0.012271846644580364;
        /// <summary>
        /// Lines per quarter in the 360 path: indices 0..128 with 64 on the axis, and 129 itself
        /// serves as the outside marker shRawXDummy360.
        /// </summary>
        internal const int VECTORS_PER_QUARTER = 129;

        #endregion Declarations


        #region Data Structures

        /// <summary>
        /// Geometry of the last table build (extent, swing, mm per pixel, apex offset, flip flags);
        /// both table builders overwrite its fields.
        /// </summary>
        internal static structScanConverter stScanConverter;

        #endregion Data Structures

        #region Global Variables

        private static int[] iTable = null;
        #endregion

        #region Public functions
        internal static void Initialize()
        {
            stScanConverter = new structScanConverter(0);
        }

        /// <summary>
        /// Overwrites the ref bounds with the full scan area (0..iWidthScan, 0..iHeightScan), so
        /// values passed in are ignored. Allocates new x1 and fp of iWidthScan × iHeightScan,
        /// derives the geometry, records it in stScanConverter and hands off to
        /// ScanConverterHorizontal, which fills the left half from 121 lines and mirrors it.
        /// </summary>
        internal static void ScanConverterTable(
            ProbesClass myProbe,
            int iDepth,
            ref int iXStart, ref int iXEnd, ref int iYStart, ref int iYEnd,
            bool bUpDown, bool bLeftRight,
            int iWidthScan, int iHeightScan
            )
        {
            iTable = new int[iWidthScan];

            x1 = new Byte[iWidthScan, iHeightScan];
            fp = new Byte[iWidthScan, iHeightScan];

            int iXOff, iXCen;
            int iSwing;
            int iSwingSample;
            float fltMmPerPixel, fltRadiusOffset, fltHalfOfAngle;
            int iZeroOfYScale;
            float fltXOffset, fltY0;
            // Centre column and swing are both half the width: for a width of 400 the lines meet
            // above column 200 and the left half is columns 0..199.
            iXCen = iWidthScan / 2;
            iSwing = iWidthScan / 2;
            iSwingSample = iSwing;

            Scan2DClass.bytTmpVert = new byte[iHeightScan, 243];
            iXStart = 0;
            iXEnd = iWidthScan;
            iYStart = 0;
            iYEnd = iHeightScan;
            iXOff = iXCen;
            int iTotalHeight = iHeightScan;

            #region  计算矩阵
            //*****************************************************************************
            // 计算矩阵  calc Scan Converter Value
            //*****************************************************************************

            fltHalfOfAngle = myProbe.fltAngle / 2.0f;

            // Distance from the arc centre to the chord across the probe face ends. Example:
            // radius 40 and angle 1.0 give 40·cos 0.5 ≈ 35.10, so the face bulges 4.90 below that
            // chord.
            fltRadiusOffset = myProbe.fltPiezoRadius * (float)Math.Cos(fltHalfOfAngle);

            // The image height covers depth plus that bulge: depth 100 and height 400 give (100 +
            // 4.90) / 400 ≈ 0.2622 mm per pixel.
            fltMmPerPixel = (iDepth + myProbe.fltPiezoRadius - fltRadiusOffset) / iTotalHeight;

            // Bulge in whole pixels, rounded: 4.90 / 0.2622 + 0.5 ≈ 19.19, stored as 19.
            iZeroOfYScale = (int)((myProbe.fltPiezoRadius - fltRadiusOffset) / fltMmPerPixel + 0.5);

            fltXOffset = iXOff;
            // Rows from the point where all lines meet down to the first image row: 35.10 / 0.2622
            // ≈ 133.9.
            fltY0 = fltRadiusOffset / fltMmPerPixel;

            stScanConverter.bLeftRight = bLeftRight;
            stScanConverter.bUpDown = bUpDown;
            #endregion

            #region 填表
            // Horizontal probe
            stScanConverter.iXEnd = iXEnd;
            stScanConverter.iXStart = iXStart;
            stScanConverter.iYEnd = iYEnd;
            stScanConverter.iYStart = iYStart;
            stScanConverter.iSwing = iSwingSample;
            stScanConverter.fltMmPerPixel = fltMmPerPixel;
            stScanConverter.iZeroOfYScale = iZeroOfYScale;
            stScanConverter.fltHalfOfAngle = fltHalfOfAngle;
            stScanConverter.fltXOffset = fltXOffset;
            stScanConverter.fltY0 = fltY0;
            ScanConverterHorizontal(fltHalfOfAngle, iYStart, iYEnd, fltY0, iXStart, iXEnd,
                iSwingSample, fltXOffset, bUpDown, bLeftRight, iWidthScan, iHeightScan);
            #endregion Horizontal probe

        }
        #endregion Public functions

        #region Private functions
        // Horizontal probe
        private static void ScanConverterHorizontal(
            float fltHalfOfAngle, int iYStart, int iYEnd, float fltY0, int iXStart, int iXEnd, int iSwing, float fltXOffset, bool bUpDown, bool bLeftRight,
             int iWidthScan, int iHeightScan)
        {
            int I;
            int j;
            short s;
            float fltTemp;
            int iYOff;
            int iXOff;
            int iZero = 120;
            int k = 2 * iZero - 1;
            fltTemp = -fltHalfOfAngle;
            iYOff = (int)(iYStart + fltY0);
            iXOff = iXStart + iSwing;

            // Apex column in 1/4096 pixel: centre 200 gives 819200.
            int iXFP = (int)(fltXOffset * FLT_SHIFTVALUE);		// 偏移量

            int iWidth = 2 * iSwing;
            int iMirrorColumn;
            int iXShifted;
            int ii = 120;
            double dblAngle = Math.Tan(fltHalfOfAngle);
            short[,] shRawX = new short[iWidthScan, iHeightScan];
            short[,] shRawFP = new short[iWidthScan, iHeightScan];

            // ii counts 120 down to 0, so s = 0 gets the steepest angle
            // atan(-tan(half)·sin(120·MOTOR_INC)) and s = 120 is vertical.
            for (s = 0; s <= 120; s++)
            {
                fltTemp = (float)Math.Atan(-dblAngle * Math.Sin(ii-- * MOTOR_INC));
                // Per-row x advance of line s in 1/4096 pixel; a slope of -0.5 stores -2048.
                iShiftTanTheta[s] = (int)(Math.Tan(fltTemp) * FLT_SHIFTVALUE);
            }

            // x of each line at the first image row, iYOff rows below the apex: with iYOff 133,
            // slope -2048 and iXFP 819200, 133·(-2048) + 819200 = 546816, column 133.5.
            iShiftSample[0] = iYOff * iShiftTanTheta[0] + iXFP;
            for (s = 1; s <= 120; s++)
            {
                iShiftSample[s] = iYOff * iShiftTanTheta[s] + iXFP;
                // iShiftRange[s] is the gap between lines s and s+1 at this row and is the divisor
                // of the weight.
                iShiftRange[s - 1] = iShiftSample[s] - iShiftSample[s - 1];
            }

            for (I = iYStart; I < iYEnd; I++)
            {
                // iMirrorColumn walks inward from the right edge while j walks in from the left,
                // so each step writes a symmetric pair.
                iMirrorColumn = iXStart + iWidth - 1;
                j = iXStart;

                while ((j << FLT_SHIFT) < iShiftSample[0] && j < iXOff)
                {
                    shRawFP[j, I] = 0;
                    shRawX[j, I] = shRawXDummy;
                    shRawFP[iMirrorColumn, I] = 0;
                    shRawX[iMirrorColumn, I] = shRawXDummy;

                    ++j;
                    --iMirrorColumn;
                }

                // s carries over between columns: columns only move right, so the search for the
                // enclosing pair resumes where it stopped and costs one pass per row.
                s = 0;
                while (j < iXOff)
                {
                    // x * FLT_SHIFTVALUE
                    iXShifted = j << FLT_SHIFT;
                    // Advances to the pair with iShiftSample[s] ≤ x < iShiftSample[s + 1].
                    for (; iXShifted >= iShiftSample[s + 1]; s++)
                        ;

                    // Weight toward line s+1, 0 at line s: with sample 546816, range 8192 and
                    // column 135 (552960), (6144·256) / 8192 = 192.
                    shRawFP[j, I] = (short)(((iXShifted - iShiftSample[s]) * SHIFT_FP_VALUE) / iShiftRange[s]);
                    shRawX[j, I] = s;

                    // The right half mirrors the left: the weight is complemented and the line
                    // index reflected about k = 239, so column iMirrorColumn uses lines (239 - s) and
                    // its neighbour.
                    shRawFP[iMirrorColumn, I] = (short)(SHIFT_FP_VALUE - shRawFP[j, I]);
                    shRawX[iMirrorColumn, I] = (short)(-s + k);

                    ++j;
                    --iMirrorColumn;
                }

                // One row down, each line's x grows by its slope, keeping samples and ranges in
                // step with row I + 1.
                iShiftSample[0] += iShiftTanTheta[0];
                for (s = 1; s < 120+1; s++)
                {
                    iShiftSample[s] += iShiftTanTheta[s];
                    iShiftRange[s - 1] = iShiftSample[s] - iShiftSample[s - 1];
                }

            }


            // Flips go through temporary copies because copying in place would overwrite rows or
            // columns before they were read.
            short[,] shTmpRawX = new short[iWidthScan, iHeightScan];
            short[,] shTmpFP = new short[iWidthScan, iHeightScan];
            if (bUpDown)
            {
                // Row iYStart receives row iYEnd - 1 and so on, reversing the image top to bottom.
                int iSourceRow = iYEnd - 1;
                for (I = iYStart; I < iYEnd; I++)
                {
                    for (j = 0; j < iWidthScan; j++)
                    {
                        shTmpRawX[j, I] = shRawX[j, iSourceRow];
                        shTmpFP[j, I] = shRawFP[j, iSourceRow];
                    }
                    iSourceRow--;
                }

                for (I = iYStart; I < iYEnd; I++)
                {
                    for (j = 0; j < iWidthScan; j++)
                    {
                        shRawX[j, I] = shTmpRawX[j, I];
                        shRawFP[j, I] = shTmpFP[j, I];
                    }

                }
            }
            if (bLeftRight)
            {
                // Each row is reversed between iXStart and iXEnd - 1 for a left-right flip.
                int iSourceColumn = iXEnd;
                for (I = iYStart; I < iYEnd; I++)
                {
                    j = iXStart;
                    iSourceColumn = iXEnd - 1;
                    while (j < iXEnd)
                    {
                        shTmpRawX[j, I] = shRawX[iSourceColumn, I];
                        shTmpFP[j, I] = shRawFP[iSourceColumn, I];

                        j++;
                        iSourceColumn--;
                    }
                }

                for (I = iYStart; I < iYEnd; I++)
                {
                    j = iXStart;
                    for (; j < iXEnd; j++)
                    {
                        shRawX[j, I] = shTmpRawX[j, I];
                        shRawFP[j, I] = shTmpFP[j, I];
                    }
                }
            }

            // The byte casts keep only the low 8 bits of each index and weight.
            for (j = 0; j < iWidthScan; j++)
            {
                for (I = 0; I < iHeightScan; I++)
                {
                    x1[j, I] = (Byte)shRawX[j, I];
                    fp[j, I] = (Byte)shRawFP[j, I];
                }
            }
        }

        /// <summary>
        /// Computes, for each line from the centre outward, its start pixel on the probe face and
        /// end pixel at the chosen depth, plus a fixed-point per-row step and start offset, writing
        /// each line and its mirror. It also picks the receive step from the depth, stores the
        /// depth that step covers in dblTrueDepth and sends the step to HWControls when bHW is set.
        /// iStartLinePosition and iEndLinePosition end up bracketing the lines that start inside
        /// the image.
        /// </summary>
        internal static void Arc(ProbesClass myProbe, int iDepth, int iWidthScan, int iHeightScan, bool bHW)
        {
            double dblX, dblY, dblMmPerPixel;
            int I;
            int[] iSample = new int[ScanConverter.MAX_VECTORS];

            bool bFMRx = false;
            if (myProbe.iRxHighFrequency == 1)
            {
                bFMRx = true;
            }

            iStartLinePosition = 0;
            iEndLinePosition = 240;

            // Horizontal centre, (W - 1) / 2; dblY holds the same value and later becomes dblX0,
            // the half width used for clipping and mirroring.
            dblX = (iWidthScan - 1) / 2.0;
            dblY = (iWidthScan - 1) / 2.0;
            int iValidLength = iHeightScan;

            double dblTheta, dblRadiusOffset;
            dblTheta = (myProbe.fltAngle / 2.0f);
            dblRadiusOffset = myProbe.fltPiezoRadius * Math.Cos(dblTheta);
            dblMmPerPixel = ((double)iDepth + myProbe.fltPiezoRadius - dblRadiusOffset) / iValidLength;

            int iSampleNumber = ScanConverter.MAX_VECTORS;

            double dblT, dblSinT, dblCosT, dblCX, dblCY, dblR, dblU;

            byte bIntStep;
            double dblWidth, dblTemp;
            double dblRateOfCos = 0.0000513333333333333;
            // The step is chosen so step·rate·16 covers the depth, halved without bFMRx. Depth 100
            // gives 0.1 / 0.00082133 ≈ 121.75, halved to 60.87, rounded to 61.
            dblU = ((double)iDepth * MM_TO_M) / (dblRateOfCos * 16.0);
            if (!bFMRx)
                dblU /= 2.0f;
            bIntStep = (byte)(dblU + 0.5f);

            // Steps below 64 are raised to 64, so the 61 above becomes 64.
            if (bIntStep < 64)
                bIntStep = 64;

            // Depth the chosen step actually covers: 64 · 0.00082133 ≈ 0.05257, doubled without
            // bFMRx to ≈ 0.10514, a little past the 0.1 asked for.
            dblTrueDepth = bIntStep * dblRateOfCos * 16.0f;
            if (!bFMRx)
                dblTrueDepth *= 2.0f;

            if (bHW)
                HWControls.SetRxIntStep(bIntStep);


            // Rate recomputed from the chosen step; SPEED_OF_SOUND * bIntStep is integer
            // arithmetic before the float division.
            dblRateOfCos = SPEED_OF_SOUND * bIntStep / (ACQ_FREQ * 32.0f);
            if (!bFMRx)
                dblRateOfCos *= 2.0f;

            // One pixel height expressed in units of that rate and scaled by CONV_VALUE; dividing
            // by cos t later lengthens it for slanted lines.
            dblWidth = dblMmPerPixel * MM_TO_M;
            dblWidth /= dblRateOfCos;
            dblWidth *= CONV_VALUE;
            double dblX0 = dblY;
            // Pixel coordinates relative to the arc centre: dblYOff is the arc centre's row, so a
            // face point at angle t sits at row dblYOff + R·cos t.
            double dblYOff = -dblRadiusOffset / dblMmPerPixel;
            double dblRadius = myProbe.fltPiezoRadius / dblMmPerPixel;
            double dblDepth = iDepth / dblMmPerPixel;

            double dblTanTheta = Math.Tan(dblTheta);

            int iLine = 120;
            int iMirrorLine = iLine;

            // I = 0 writes the centre line (index 120 for both iLine and iMirrorLine); each later
            // step writes one line with +CX and its mirror with -CX.
            for (I = 0; I <= iSampleNumber / 2; I++)
            {
                // Same angle law as the sector table: atan(tan(half angle)·sin(I·MOTOR_INC)).
                dblT = Math.Atan(dblTanTheta * Math.Sin(I * MOTOR_INC));
                dblSinT = Math.Sin(dblT);
                dblCosT = Math.Cos(dblT);
                // (CX, CY) is the face point at radius R and (R, U) the end point at radius R +
                // depth, both offsets from the arc centre.
                dblCX = dblRadius * dblSinT;
                dblCY = dblRadius * dblCosT;
                dblTemp = dblRadius + dblDepth;
                dblR = dblTemp * dblSinT;
                dblU = dblTemp * dblCosT;

                // A line slanted by t covers 1/cos t of a pixel height per row, so the step grows
                // with the angle.
                double dblV = dblWidth / dblCosT;

                // 确保不相交
                double dblTempX;
                dblTempX = Math.Abs(dblR);
                // If the end falls beyond the half width, it slides back along the line: with
                // slope tan t, removing the excess columns costs excess / tan t rows, ending on
                // the edge.
                if (dblTempX > dblX0)
                {
                    dblTemp = Math.Abs(dblSinT / dblCosT);
                    dblU -= (dblTempX - dblX0) / dblTemp;
                    dblR = dblX0;
                }

                // Line indices grow from left to right, as in the image tables.
                iX0[iLine] = (int)(dblX + dblCX + 0.5);
                // Start rows above the image are clamped to row 0.
                if ((dblYOff + dblCY) < 0)
                    dblCY = -dblYOff;
                iY0[iLine] = (int)(Math.Ceiling(dblYOff + dblCY));
                iX1[iLine] = (int)(dblX + dblR + 0.5);
                iY1[iLine] = (int)(dblYOff + dblU + 0.5);
                iSample[iLine] = 0;

                iIntStep[iLine] = (int)(dblV + 0.5);
                // Fraction of a row between the exact start and the first whole row, times the
                // step: an exact start at row 19.3 begins at row 20 with offset 0.7·V.
                iInitStep[iLine] = (int)((Math.Ceiling(dblYOff + dblCY) - dblYOff - dblCY) * dblV);


                // The mirror line on the left.
                iX0[iMirrorLine] = (int)(dblX0 - dblCX + 0.5);
                iY0[iMirrorLine] = iY0[iLine];
                iX1[iMirrorLine] = (int)(dblX0 - dblR + 0.5);
                iY1[iMirrorLine] = iY1[iLine];
                iSample[iMirrorLine] = 0;

                iIntStep[iMirrorLine] = iIntStep[iLine];
                iInitStep[iMirrorLine] = iInitStep[iLine];

                // The first mirror line starting at or past the left edge sets iStartLinePosition
                // to the next index inward; the end position is its counterpart on the other side.
                if (iX0[iMirrorLine] <= 0 && iStartLinePosition == 0)
                    iStartLinePosition = iMirrorLine + 1;

                iLine++;
                iMirrorLine--;
            }

            iEndLinePosition = (iSampleNumber - 1) - iStartLinePosition;
        }

        /// <summary>
        /// Returns the start and end pixels stored for a line by Arc or Arc360; an index outside
        /// the arrays throws.
        /// </summary>
        internal static void GetBLine(int iLinePosition, ref int iXFrom, ref int iYFrom, ref int iXTo, ref int iYTo)
        {
            iXFrom = iX0[iLinePosition];
            iYFrom = iY0[iLinePosition];
            iXTo = iX1[iLinePosition];
            iYTo = iY1[iLinePosition];
        }
        /// <summary>
        /// Draws that line on the bitmap with a one-pixel pen in the given colour; a null bitmap is
        /// ignored, and the Graphics and Pen are disposed after drawing.
        /// </summary>
        internal static void DrawMModeLine(ref Bitmap bmpDest, int iLinePosition, Color color)
        {
            if (bmpDest == null) return;

            Graphics g = Graphics.FromImage(bmpDest);
            Pen pen = new Pen(color);
            int iXFrom = 0, iYFrom = 0, iXTo = 0, iYTo = 0;
            ScanConverterClass.GetBLine(iLinePosition, ref iXFrom, ref iYFrom, ref iXTo, ref iYTo);
            g.DrawLine(pen, iXFrom, iYFrom, iXTo, iYTo);
            pen.Dispose();
            g.Dispose();
        }

        /// <summary>
        /// Quarter-image variant: the geometry uses an eighth of the probe angle as the half angle
        /// and half the image height, and it allocates four table pairs plus four 131-column
        /// vertical buffers. ScanConverterHorizontal360 fills x1/fp and x1UD/fpUD; the ref bounds
        /// are overwritten with the full area as in ScanConverterTable.
        /// </summary>
        internal static void ScanConverterTable360(
            ProbesClass myProbe,
            int iDepth,
            ref int iXStart, ref int iXEnd, ref int iYStart, ref int iYEnd,
            bool bUpDown, bool bLeftRight,
            int iWidthScan, int iHeightScan
            )
        {
            iTable = new int[iWidthScan];

            x1 = new Byte[iWidthScan, iHeightScan];
            fp = new Byte[iWidthScan, iHeightScan];
            x1UD = new Byte[iWidthScan, iHeightScan];
            fpUD = new Byte[iWidthScan, iHeightScan];
            x1Right = new Byte[iWidthScan, iHeightScan];
            fpRight = new Byte[iWidthScan, iHeightScan];
            x1Left = new Byte[iWidthScan, iHeightScan];
            fpLeft = new Byte[iWidthScan, iHeightScan];


            int iXOff, iXCen;
            int iSwing;
            int iSwingSample;
            float fltMmPerPixel, fltRadiusOffset, fltHalfOfAngle;
            int iZeroOfYScale;
            float fltXOffset, fltY0;
            // The centre here is (W - 1) / 2: for a width of 401 it is column 200, and the mirror
            // of column 0 is column 400.
            iXCen = (iWidthScan - 1) / 2;
            iSwing = (iWidthScan - 1) / 2;					// 计算需要步进的长度
            iSwingSample = iSwing;

            Scan2DClass.bytTmpVertDN = new byte[iHeightScan / 2, 131];
            Scan2DClass.bytTmpVertUP = new byte[iHeightScan / 2, 131];
            Scan2DClass.bytTmpVertRight = new byte[iHeightScan / 2, 131];
            Scan2DClass.bytTmpVertLeft = new byte[iHeightScan / 2, 131];
            iXStart = 0;
            iXEnd = iWidthScan;
            iYStart = 0;
            iYEnd = iHeightScan;
            iXOff = iXCen;
            int iTotalHeight = iHeightScan / 2;

            #region  计算矩阵
            //*****************************************************************************
            // 计算矩阵  calc Scan Converter Value
            //*****************************************************************************

            fltHalfOfAngle = myProbe.fltAngle / 8.0f;

            fltRadiusOffset = myProbe.fltPiezoRadius * (float)Math.Cos(fltHalfOfAngle);

            // Half the image height holds one quarter's depth.
            fltMmPerPixel = (iDepth + myProbe.fltPiezoRadius - fltRadiusOffset) / iTotalHeight;

            // 换算成距离换能器轴心线的距离
            iZeroOfYScale = (int)((myProbe.fltPiezoRadius - fltRadiusOffset) / fltMmPerPixel + 0.5);

            fltXOffset = iXOff;
            fltY0 = fltRadiusOffset / fltMmPerPixel;


            stScanConverter.bLeftRight = bLeftRight;
            stScanConverter.bUpDown = bUpDown;
            #endregion

            #region 填表
            // Horizontal probe
            stScanConverter.iXEnd = iXEnd;
            stScanConverter.iXStart = iXStart;
            stScanConverter.iYEnd = iYEnd;
            stScanConverter.iYStart = iYStart;
            stScanConverter.iSwing = iSwingSample;
            stScanConverter.fltMmPerPixel = fltMmPerPixel;
            stScanConverter.iZeroOfYScale = iZeroOfYScale;
            stScanConverter.fltHalfOfAngle = fltHalfOfAngle;
            stScanConverter.fltXOffset = fltXOffset;
            stScanConverter.fltY0 = fltY0;
            ScanConverterHorizontal360(fltHalfOfAngle, iYStart, iYEnd, fltY0, iXStart, iXEnd,
                iSwingSample, fltXOffset, bUpDown, bLeftRight, iWidthScan, iHeightScan, iTotalHeight);
            #endregion Horizontal probe

        }
        #endregion Public functions




        // Horizontal probe
        private static void ScanConverterHorizontal360(
            float fltHalfOfAngle, int iYStart, int iYEnd, float fltY0, int iXStart, int iXEnd, int iSwing, float fltXOffset, bool bUpDown, bool bLeftRight,
             int iWidthScan, int iHeightScan, int iHeightImage)
        {
            iYOff = (int)(iYStart + fltY0);

            int I;
            int j;
            short s;
            float fltTemp;

            int iXMax = iWidthScan - 1;
            int iXFP = (int)(fltXOffset * FLT_SHIFTVALUE);		// 偏移量

            int iWidth = 2 * iSwing;
            int iMirrorColumn;
            int ik = VECTORS_PER_QUARTER / 2;
            int iXShifted = 0;
            short[,] shRawX = new short[iWidthScan, iHeightImage];
            short[,] shRawFP = new short[iWidthScan, iHeightImage];

            for (s = 0; s < VECTORS_PER_QUARTER; s++)
            {
                // ik runs 64 down to -64, so s = 0 gets -64·MOTOR_INC, s = 64 the axis and s = 128
                // +64·MOTOR_INC.
                fltTemp = (float)((ik--) * MOTOR_INC* (-1.0));
                iShiftTanTheta[s] = (int)(Math.Tan(fltTemp) * FLT_SHIFTVALUE);
            }



            iShiftSample[0] = iYOff * iShiftTanTheta[0] + iXFP;
            for (s = 1; s < VECTORS_PER_QUARTER; s++)
            {
                iShiftSample[s] = iYOff * iShiftTanTheta[s] + iXFP;
                iShiftRange[s - 1] = iShiftSample[s] - iShiftSample[s - 1];
            }
            // Range 128 repeats range 127, so a pixel past the last line, where s stops at 128,
            // still has a divisor.
            iShiftRange[128] = iShiftSample[128] - iShiftSample[127];

            // Rows stop at iHeightImage - iYOff; later rows keep index 0 and weight 0 from the new
            // arrays, apart from the last column set below.
            for (I = iYStart; I < iHeightImage - iYOff; I++)
            {
                j = 0;
                // With iXStart 0 the mirror starts at column 2·iSwing, which is the last column
                // for an odd width.
                iMirrorColumn = -iXStart + iWidth;
                while ((j << FLT_SHIFT) < iShiftSample[0] && j < iXMax + 1)
                {
                    shRawFP[j, I] = 0;
                    shRawX[j, I] = shRawXDummy360;

                    shRawFP[iMirrorColumn, I] = 0;
                    shRawX[iMirrorColumn, I] = shRawXDummy360;

                    ++j; --iMirrorColumn;
                }
                s = 0;
                // The loop stops before iXMax - 1, so columns iXMax - 1 and iXMax get no weight
                // from it.
                for (; j < iXMax - 1; j++)
                {
                    // x * FLT_SHIFTVALUE
                    iXShifted = j << FLT_SHIFT;
                    for (; s < 128 && iXShifted >= iShiftSample[s + 1]; s++)
                        ;


                    shRawFP[j, I] = (short)(((iXShifted - iShiftSample[s]) * SHIFT_FP_VALUE) / iShiftRange[s]);
                    // Cells already marked outside by the mirror padding keep the marker; only
                    // their weight is overwritten.
                    if (shRawX[j, I] != shRawXDummy360)
                        shRawX[j, I] = s;
                }

                iShiftSample[0] += iShiftTanTheta[0];
                for (s = 1; s < VECTORS_PER_QUARTER; s++)
                {
                    iShiftSample[s] += iShiftTanTheta[s];
                    iShiftRange[s - 1] = iShiftSample[s] - iShiftSample[s - 1];
                }
                iShiftRange[128] = iShiftSample[128] - iShiftSample[127];
            }

            for (I = 0; I < iHeightImage; I++)
            {
                shRawX[iWidthScan - 1, I] = shRawXDummy360;
                shRawFP[iWidthScan - 1, I] = 0;
            }

            for (j = 0; j < iWidthScan; j++)
            {
                for (I = 0; I < iHeightImage; I++)
                {
                    x1[j, I] = (Byte)shRawX[j, I];
                    fp[j, I] = (Byte)shRawFP[j, I];
                }
            }

            int iIndex = iHeightImage - 1;
            int iSourceColumn = iXEnd;
            for (I = iYStart; I < iHeightImage; I++)
            {
                j = iXStart;
                iSourceColumn = iXEnd - 1;
                while (j < iXEnd)
                {
                    x1UD[j, I] = (Byte)shRawX[iSourceColumn, iIndex];
                    fpUD[j, I] = (Byte)shRawFP[iSourceColumn, iIndex];
                    j++; iSourceColumn--;
                }
                iIndex--;
            }
        }



        internal static void Arc360(ProbesClass myProbe, int iDepth, int iWidthScan, int iHeightScan, bool bHW)
        {
            double dblX, dblY, dblMmPerPixel;
            int I;
            int[] iSample = new int[VECTORS_PER_QUARTER];

            bool bFMRx = false;
            if (myProbe.iRxHighFrequency == 1)
            {
                bFMRx = true;
            }

            iStartLinePosition = 0;
            iEndLinePosition = (VECTORS_PER_QUARTER - 1);


            // Centre and clipping half width are both iWidthScan here.
            dblX = (iWidthScan);
            dblY = (iWidthScan);
            int iValidLength = iHeightScan / 2;

            double dblTheta, dblRadiusOffset;
            dblTheta = (myProbe.fltAngle / 8.0f);
            dblRadiusOffset = myProbe.fltPiezoRadius * Math.Cos(dblTheta);

            dblMmPerPixel = ((double)iDepth + myProbe.fltPiezoRadius - dblRadiusOffset) / iValidLength;

            int iSampleNumber = (VECTORS_PER_QUARTER - 1) * 1 + 1;

            double dblT, dblSinT, dblCosT, dblCX, dblCY, dblR, dblU;

            byte bIntStep;
            double dblWidth, dblTemp;
            double dblRateOfCos = 0.0000513333333333333;
            dblU = ((double)iDepth * MM_TO_M) / (dblRateOfCos * 16.0);
            if (!bFMRx)
                dblU /= 2.0f;
            bIntStep = (byte)(dblU + 0.5f);

            if (bIntStep < 64)
                bIntStep = 64;

            dblTrueDepth = bIntStep * dblRateOfCos * 16.0f;
            if (!bFMRx)
                dblTrueDepth *= 2.0f;

            if (bHW)
                HWControls.SetRxIntStep(bIntStep);


            dblRateOfCos = SPEED_OF_SOUND * bIntStep / (ACQ_FREQ * 32.0f);
            if (!bFMRx)
                dblRateOfCos *= 2.0f;

            dblWidth = dblMmPerPixel * MM_TO_M;
            dblWidth /= dblRateOfCos;
            dblWidth *= CONV_VALUE;
            double dblX0 = dblY;
            double dblYOff = -dblRadiusOffset / dblMmPerPixel;
            double dblRadius = myProbe.fltPiezoRadius / dblMmPerPixel;
            double dblDepth = iDepth / dblMmPerPixel;

            int iLine = VECTORS_PER_QUARTER / 2;
            int iMirrorLine = iLine;
            for (I = 0; I <= iSampleNumber / 2; I++)
            {
                // t is 0 or negative, so sin t ≤ 0: iLine entries use dblX - CX and lie right of
                // the centre, their mirrors dblX0 + CX to the left.
                dblT = I * MOTOR_INC* (-1.0);
                dblSinT = Math.Sin(dblT);
                dblCosT = Math.Cos(dblT);
                dblCX = dblRadius * dblSinT;
                dblCY = dblRadius * dblCosT;
                dblTemp = dblRadius + dblDepth;
                dblR = dblTemp * dblSinT;
                dblU = dblTemp * dblCosT;

                double dblV = dblWidth / dblCosT;

                // 确保不相交
                double dblTempX;
                dblTempX = Math.Abs(dblR);
                // Clipping sets R to -dblX0, so a clipped end lands at column dblX + dblX0.
                if (dblTempX > dblX0)
                {
                    dblTemp = Math.Abs(dblSinT / dblCosT);
                    dblU -= (dblTempX - dblX0) / dblTemp;
                    dblR = -dblX0;
                }

                iX0[iLine] = (int)(dblX - dblCX + 0.5);
                if ((dblYOff + dblCY) < 0)
                    dblCY = -dblYOff;
                iY0[iLine] = (int)(Math.Ceiling(dblYOff + dblCY));
                iX1[iLine] = (int)(dblX - dblR + 0.5);
                iY1[iLine] = (int)(dblYOff + dblU + 0.5);
                iSample[iLine] = 0;

                iIntStep[iLine] = (int)(dblV + 0.5);
                iInitStep[iLine] = (int)((Math.Ceiling(dblYOff + dblCY) - dblYOff - dblCY) * dblV);

                if (iMirrorLine >= 0)
                {
                    iX0[iMirrorLine] = (int)(dblX0 + dblCX + 0.5);
                    iY0[iMirrorLine] = iY0[iLine];
                    iX1[iMirrorLine] = (int)(dblX0 + dblR + 0.5);
                    iY1[iMirrorLine] = iY1[iLine];
                    iSample[iMirrorLine] = 0;
                    iIntStep[iMirrorLine] = iIntStep[iLine];
                    iInitStep[iMirrorLine] = iInitStep[iLine];
                    if (iX0[iMirrorLine] <= 0 && iStartLinePosition == 0)
                        iStartLinePosition = iMirrorLine + 1;
                }

                iLine++;
                iMirrorLine--;
            }

            iEndLinePosition = (VECTORS_PER_QUARTER - 1) - iStartLinePosition;
        }


        /// <summary>
        /// Per-line start (iX0, iY0) and end (iX1, iY1) pixels indexed by line number, written by
        /// Arc or Arc360 and read by GetBLine.
        /// </summary>
        private static int[] iX0 = new int[ScanConverter.MAX_VECTORS];
        internal static int[] iY0 = new int[ScanConverter.MAX_VECTORS];
        private static int[] iX1 = new int[ScanConverter.MAX_VECTORS];
        private static int[] iY1 = new int[ScanConverter.MAX_VECTORS];
        /// <summary>
        /// iIntStep is the per-row step along a line in CONV_VALUE-scaled rate units; iInitStep is
        /// the offset into the first whole row.
        /// </summary>
        internal static int[] iIntStep = new int[ScanConverter.MAX_VECTORS];
        internal static int[] iInitStep = new int[ScanConverter.MAX_VECTORS];

        /// <summary>
        /// Depth covered by the last chosen step, in metres, since it is derived from depth *
        /// MM_TO_M.
        /// </summary>
        internal static double dblTrueDepth = 0;
        /// <summary>
        /// Index range of lines whose start lies inside the image, set by Arc or Arc360.
        /// </summary>
        private static int iStartLinePosition = 0;
        private static int iEndLinePosition = 240;

        // focus arc
        private static float[] fltSample = new float[ScanConverter.MAX_VECTORS];
        /// <summary>
        /// iShiftSample[s] is line s's x at the current row in 1/4096 pixel and iShiftRange[s] the
        /// gap to line s+1; both table builders refill them at each call.
        /// </summary>
        private static int[] iShiftSample = new int[ScanConverter.MAX_VECTORS];

        private static float[] fltRange = new float[ScanConverter.MAX_VECTORS];
        private static int[] iShiftRange = new int[ScanConverter.MAX_VECTORS];

        // Horizontal probe
        private static float[] fltTanTheta = new float[ScanConverter.MAX_VECTORS];
        /// <summary>
        /// Per-row x advance of each line in 1/4096 pixel.
        /// </summary>
        private static int[] iShiftTanTheta = new int[ScanConverter.MAX_VECTORS];

        private static float[] fltThetaSector = new float[ScanConverter.MAX_VECTORS];

        /// <summary>
        /// Index stored for pixels outside the sector in the 121-line table.
        /// </summary>
        private static short shRawXDummy = ScanConverter.MAX_VECTORS;
        private static short shRawXDummy360 = VECTORS_PER_QUARTER;
        /// <summary>
        /// x1[col, row] holds each pixel's lower line index and fp its weight toward the next line;
        /// each table call replaces them.
        /// </summary>
        internal static byte[,] x1 = null;
        internal static byte[,] fp = null;

        internal static byte[,] x1UD = null;
        internal static byte[,] fpUD = null;
        internal static byte[,] x1Right = null;
        internal static byte[,] fpRight = null;
        internal static byte[,] x1Left = null;
        internal static byte[,] fpLeft = null;

        /// <summary>
        /// Rows from the lines' meeting point to the first image row, set by
        /// ScanConverterHorizontal360.
        /// </summary>
        internal static int iYOff;

    }
    #endregion ScanConverterClass
}
