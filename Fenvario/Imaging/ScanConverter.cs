using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Fenvario.Controls;

namespace Fenvario.Imaging
{
    /// <summary>
    /// Maps probe echo samples to pixels of the screen image. Size and 360-degree state are static,
    /// so every instance shares the last initialized values.
    /// </summary>
    public class ScanConverter
    {
        /// <summary>
        /// Values start at 1 so they match the numeric return codes documented on the init methods.
        /// </summary>
        public enum ScanConverterError { SUCCESS=1, PROBE_NOT_INITIALIZED=2, UNKNOWN_PROBE=3, UNDER_LIMITS=4, OVER_LIMITS=5, WRONG_FORMAT=6,ERROR=7 };
        private const int HEIGHT_SCAN = 512;
        private const int WIDTH_SCAN = 512;
        /// <summary>
        /// maximum number of depth samples in data buffer.
        /// </summary>
        public const int MAX_SAMPLES = 1024;
        /// <summary>
        /// maximum number of vectors/beams in data buffer.
        /// </summary>
        public const int MAX_VECTORS = 241;
        public const int MAX_VECTORS_360 = 512;
        /// <summary>
        /// number of lines of one 360 degree acquisition.
        /// </summary>
        public const int HeightAcq = MAX_VECTORS_360;
        internal const int MAX_VECTORS_A = 1;
        /// <summary>
        /// maximum number of RF samples in data buffer by frame rate. 
        ///   Different for RF data because signal is 2-sided at each beam.
        /// </summary>
        public const int MAX_RFSAMPLES = 2048;
        /// <summary>
        /// count used to evaluate repel or attract echoes. 
        /// No value due to aliasing effects.
        /// </summary>
        public const int RF_SWING = 65535;
        /// <summary>
        /// minimum size of scan converted data buffer.
        /// </summary>
        private const int MIN_SCANCONV_SIZE = 100;
        /// <summary>
        /// maximum area of scan converted data buffer.
        /// </summary>
        private const int MAX_SCANCONV_SIZE = 800000;
        /// <summary>
        /// Starts at 512 x 512 and falls back there whenever a requested area is out of limits.
        /// </summary>
        private static int iHeightScanConv = HEIGHT_SCAN;
        private static int iWidthScanConv = WIDTH_SCAN;
        /// <summary>
        /// Initializes new ScanConverter class.  
        /// Allocates memory.
        /// </summary>
        public ScanConverter()
        {
            // Runs on every construction, so each new instance re-initializes the shared converter
            // state.
            ScanConverterClass.Initialize();
        }

        /// <summary>
        /// Hardware initializes scan converter. Allocates memory.
        /// </summary>
        /// <param name="iDepth">2D depth of acquisition in mm.</param>
        /// <param name="bUpDown">Scan direction. True = down.</param>
        /// <param name="bLeftRight">true = right</param>
        /// <param name="iWidthScan">Width of scan converted region in pixels.  Between MIN_SCANCONV_SIZE and MAX_SCANCONV_SIZE</param>
        /// <param name="iHeightScan">Height of scan converted region in pixels.  Between MIN_SCANCONV_SIZE and MAX_SCANCONV_SIZE</param>
        /// <returns>1=SUCCESS, 2=PROBE_NOT_INITIALIZED, 3=UNKNOWN_PROBE, 4=UNDER_LIMITS, 5=OVER_LIMITS, 6=WRONG_FORMAT, 7=ERROR</returns>
        public ScanConverterError HardInitScanConverter(int iDepth, bool bUpDown, bool bLeftRight,
                                                          int iWidthScan, int iHeightScan)
        {
            if (HWControls.MyProbe != null)
            {
                if (HWControls.ValidProbeID(HWControls.GetProbeID()))
                {
                    iWidthScanConv = iWidthScan;
                    iHeightScanConv = iHeightScan;

                    // Full-circle probes are recognized only by an exact float match with
                    // 2*(float)PI, about 6.2831855. Any other angle takes the sector path.
                    if (HWControls.MyProbe.fltAngle == (2 * (float)(Math.PI)))
                    {
                        Scan2DClass.b360Acq = true;
                    }
                    else
                    {
                        Scan2DClass.b360Acq = false;
                    }

                    // Must follow the b360Acq assignment, because the square-image check reads it.
                    // On an area error the stored size has already been reset to 512 x 512.
                    ScanConverterError VerifyError = VerifyScanConverterSize(iWidthScanConv, iHeightScanConv);
                    if (VerifyError == ScanConverterError.SUCCESS)
                    {
                        // A depth of zero or less skips building the tables but still returns the
                        // size result.
                        if (iDepth > 0)
                        {
                            // The depth picks the frame rate segment, and the probe is set up with
                            // it before the USB and FIFO reset and before the tables are built.
                            int iSegment = HWControls.MyProbe.GetCurrentFrameRateSegment(iDepth);
                            HWControls.MyProbe.InitializeMpid(iSegment);
                            // clear usb 
                            ControlsClass.DoUsbAndFifoReset();

                            if (HWControls.MyProbe.fltAngle == (2 * (float)(Math.PI)))
                            {
                                // Arc runs before the table call, which writes the start and end
                                // bounds into stScanConverter through ref.
                                ScanConverterClass.Arc360(HWControls.MyProbe, iDepth, iWidthScanConv, iHeightScanConv, true);
                                ScanConverterClass.ScanConverterTable360(HWControls.MyProbe, iDepth, ref ScanConverterClass.stScanConverter.iXStart,
                                        ref ScanConverterClass.stScanConverter.iXEnd,
                                        ref ScanConverterClass.stScanConverter.iYStart,
                                        ref ScanConverterClass.stScanConverter.iYEnd,
                                        bUpDown, bLeftRight, iWidthScanConv, iHeightScanConv);
                            }
                            else
                            {
                                ScanConverterClass.Arc(HWControls.MyProbe, iDepth, iWidthScanConv, iHeightScanConv, true);
                                ScanConverterClass.ScanConverterTable(HWControls.MyProbe, iDepth, ref ScanConverterClass.stScanConverter.iXStart,
                                        ref ScanConverterClass.stScanConverter.iXEnd,
                                        ref ScanConverterClass.stScanConverter.iYStart,
                                        ref ScanConverterClass.stScanConverter.iYEnd,
                                        bUpDown, bLeftRight, iWidthScanConv, iHeightScanConv);
                            }

                            return ScanConverterError.SUCCESS;
                        }
                        else
                            return VerifyError;

                    }
                    else  // size error
                    {
                        return VerifyError;

                    }

                } // valid probe ID
                else
                    return ScanConverterError.UNKNOWN_PROBE;

            }
            else // MyProbe is null
                return ScanConverterError.ERROR;
        }

        /// <summary>
        /// Initializes the scan converter for a probe given by its id, without hardware access.
        /// </summary>
        /// <param name="iDepth">2D depth of acquisition in mm.</param>
        /// <param name="bUpDown">Scan direction. True = down.</param>
        /// <param name="bLeftRight">true = right</param>
        /// <param name="iWidthScan">Width of scan converted region in pixels.</param>
        /// <param name="iHeightScan">Height of scan converted region in pixels.</param>
        /// <param name="bytSoftId">Probe id.</param>
        /// <param name="fltSoftRadius">Piezo radius; used when greater than 0.</param>
        /// <returns>Result of the size verification, or UNKNOWN_PROBE.</returns>
        public ScanConverterError IdleInitScanConverter(int iDepth, bool bUpDown, bool bLeftRight,
                                                          int iWidthScan, int iHeightScan, Byte bytSoftId, float fltSoftRadius)
        {
            if (HWControls.ValidProbeID(bytSoftId))
            {
                iWidthScanConv = iWidthScan;
                iHeightScanConv = iHeightScan;
                // The probe is built from the id alone, with no attached hardware needed.
                ProbesClass TheSoftProbe = new ProbesClass(bytSoftId, false);

                if (TheSoftProbe.fltAngle == (2 * (float)(Math.PI)))
                {
                    Scan2DClass.b360Acq = true;
                }
                else
                {
                    Scan2DClass.b360Acq = false;
                }

                ScanConverterError VerifyError = VerifyScanConverterSize(iWidthScanConv, iHeightScanConv);
                if (TheSoftProbe != null &&
                    VerifyError == ScanConverterError.SUCCESS)
                {
                    if (iDepth > 0)
                    {
                        // A radius of zero or less keeps the probe's own piezo radius.
                        if (fltSoftRadius > 0)
                            TheSoftProbe.fltPiezoRadius = fltSoftRadius;

                        if (TheSoftProbe.fltAngle == (2 * (float)(Math.PI)))
                        {
                            ScanConverterClass.Arc360(TheSoftProbe, iDepth, iWidthScanConv, iHeightScanConv, false);
                            ScanConverterClass.ScanConverterTable360(TheSoftProbe, iDepth, ref ScanConverterClass.stScanConverter.iXStart,
                                        ref ScanConverterClass.stScanConverter.iXEnd,
                                        ref ScanConverterClass.stScanConverter.iYStart,
                                        ref ScanConverterClass.stScanConverter.iYEnd,
                                        bUpDown, bLeftRight, iWidthScanConv, iHeightScanConv);
                        }
                        else
                        {
                            ScanConverterClass.Arc(TheSoftProbe, iDepth, iWidthScanConv, iHeightScanConv, false);
                            ScanConverterClass.ScanConverterTable(TheSoftProbe, iDepth, ref ScanConverterClass.stScanConverter.iXStart,
                                        ref ScanConverterClass.stScanConverter.iXEnd,
                                        ref ScanConverterClass.stScanConverter.iYStart,
                                        ref ScanConverterClass.stScanConverter.iYEnd,
                                        bUpDown, bLeftRight, iWidthScanConv, iHeightScanConv);
                        }

                        return VerifyError;
                    }
                    else
                        return VerifyError;

                }
                else
                {
                    return VerifyError;

                }

            } // valid probe ID
            else
                return ScanConverterError.UNKNOWN_PROBE;

        }

        
        /// <summary>
        /// Draws the M-mode lines of all vectors over a copy of the image onto the control.
        /// </summary>
        /// <param name="bmpDest">Source image.</param>
        /// <param name="parent">Control to draw on.</param>
        private void DrawLines(ref Bitmap bmpDest, Control parent)
        {
            if (bmpDest == null)
                return;

            Graphics pGraphicsContext;
            int i;

            pGraphicsContext = parent.CreateGraphics();
            Bitmap MyBmp = (Bitmap)bmpDest.Clone();

            Bitmap MyBlank = new Bitmap(MyBmp);
            // Lines go onto a copy, so bmpDest stays unchanged.
            for (i = 0; i < MAX_VECTORS; i++)
            {
                ScanConverterClass.DrawMModeLine(ref MyBlank, i, Color.Red);
            }

            if (MyBlank != null)
            {
                // Drawing through CreateGraphics is not kept, and the next repaint of the control
                // erases it.
                pGraphicsContext.DrawImage(MyBlank, 0, 0);
            }

            MyBlank.Dispose();
            MyBmp.Dispose();
            pGraphicsContext.Dispose();
        }

        /// <summary>
        /// The height of the scan-converted image in pixels
        /// </summary>
        public static int HeightScan
        {
            get
            {
                return iHeightScanConv;
            }
        }

        /// <summary>
        /// The width of the scan-converted image in pixels
        /// </summary>
        public static int WidthScan
        {
            get
            {
                return iWidthScanConv;
            }
        }

        /// <summary>
        /// The conversion of millimeters to pixels
        /// </summary>
        public float MmPerPixel
        {
            get
            {
                // Read from the shared converter state and set by the last successful init.
                return (ScanConverterClass.stScanConverter.fltMmPerPixel);
            }
        }

        /// <summary>
        /// The zero point of the y-axis for M-mode
        /// </summary>
        public int ZeroOfYScale
        {
            get
            {
                return (ScanConverterClass.stScanConverter.iZeroOfYScale);
            }
        }


        /// <summary>
        /// Verify that the requested scan converter size, in pixels, 
        /// is within the allowed area and, for 360 degree acquisition, square.
        /// </summary>
        /// <param name="iWidth">Width of scan converter in pixels.  Between MIN_SCANCONV_SIZE and MAX_SCANCONV_SIZE.</param>
        /// <param name="iHeight">Height of scan converter in pixels. Between MIN_SCANCONV_SIZE and MAX_SCANCONV_SIZE.</param>
        /// <returns>UNDER_LIMITS or OVER_LIMITS or WRONG_FORMAT or SUCCESS</returns>
        private ScanConverterError VerifyScanConverterSize(int iWidth, int iHeight)
        {
            // Limits apply to the area, not to each side. 1000 x 800 = 800000 passes, 1001 x 800
            // is over, and 10 x 9 = 90 is under.
            int iArea = iWidth * iHeight;
            if (iArea > MAX_SCANCONV_SIZE)
            {
                iHeightScanConv = HEIGHT_SCAN;
                iWidthScanConv = WIDTH_SCAN;
                return ScanConverterError.OVER_LIMITS;
            }
            else if (iArea < MIN_SCANCONV_SIZE)
            {
                iHeightScanConv = HEIGHT_SCAN;
                iWidthScanConv = WIDTH_SCAN;
                return ScanConverterError.UNDER_LIMITS;
            }
            else
            {
                // A 360-degree image must be square. WRONG_FORMAT keeps the requested size stored,
                // unlike the area errors.
                if (Scan2DClass.b360Acq)
                {
                    if (iWidth != iHeight)
                        return ScanConverterError.WRONG_FORMAT;
                    else
                        return ScanConverterError.SUCCESS;
                }
                else
                    return ScanConverterError.SUCCESS;
            }


        }



    }



}
