/*
 * Streams ultrasound-style frames from a USB device into a ring of four slot buffers using
 * asynchronous delegate reads, then checks, unpacks and hands each frame on. StartReadScan resets
 * the ring and sets bScanOn, then runs ScanShow, on a dedicated highest-priority thread in RF mode
 * and inline otherwise; ScanShow binds the read delegates and ArmThePump issues two back-to-back
 * reads into consecutive slots. In B-mode and A_RF mode the completion callbacks check frame
 * markers, mark the slot valid or not, move the transfer and slide indexes, reissue a read and
 * call Build when a finished slot is ready; RF mode instead polls from ScanShow's loop. Build
 * copies the unpacked slot into the caller's buffer or renders a bitmap and raises NewImageTick.
 * Repeated marker mismatches or a failed build lead to RestartAcquisition, which resets the
 * device, reallocates the slots and re-arms; most flags and indexes are static, so every instance
 * shares them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using Fenvario.Controls;

namespace Fenvario.Imaging
{
    public partial class Scan2DClass
    {
        /// <summary>
        /// Size of the slot ring; every index step wraps as (MAX_IMAGES + n ± k) % MAX_IMAGES,
        /// where adding MAX_IMAGES keeps the operand non-negative, e.g. iXferNumber 1 minus 2 gives
        /// (4 + 1 - 2) % 4 = 3.
        /// </summary>
        private const int MAX_IMAGES = 4;

        private const int iFirstVectorNb1 = 64;
        private const int iFirstVectorNb2 = 128;
        private const int iLastVectorNb = 128;
        
        /// <summary>
        /// Number of rows Build copies for a raw B-mode frame; ArmThePump resets it to MAX_VECTORS
        /// or HeightAcq on each arm, so it follows Acq360.
        /// </summary>
        private static int iMaxWidth = ScanConverter.MAX_VECTORS;

        /// <summary>
        /// Samples per line; B-mode slot rows have this many bytes, while RF slot rows hold twice
        /// this many ushort samples unpacked from four bytes per sample pair.
        /// </summary>
        private static int iMaxDepth = ScanConverter.MAX_SAMPLES;

        private Bitmap bmpShow;
        private Thread trdScanShow;
        internal static byte[,] bytTmpVert = new byte[ScanConverter.HeightScan, 243];
        internal static byte[,] bytUpDnVert = new byte[ScanConverter.HeightScan, 243];

        /// <summary>
        /// These mode flags are static, so setting them through one instance's properties changes
        /// every instance; bRawData decides in Build whether a B-mode frame is copied into
        /// ReadBuffer or rendered into bmpShow.
        /// </summary>
        internal static bool bFrameAvg = true;
        internal static bool bRawData = true;
        internal static bool bRFData = false;
        internal static bool bA_RFData = false;
        internal static bool b360Acq = false;
        internal static bool bDoFiltering = true;

        /// <summary>
        /// Run through BeginInvoke on a pool thread; index is a ref parameter, so BeginInvoke takes
        /// a copy of the slot number at issue time and EndInvoke hands that slot back to the
        /// callback even after iXferNumber has moved on.
        /// </summary>
        delegate void ReadFromDeviceDelegate(uint bufferLength, ref int index, ref bool success);
        /// <summary>
        /// The RF read has no slot parameter; ReceiveRFData reads the iXferNumber field itself when
        /// it runs.
        /// </summary>
        delegate void RFReadFromDeviceDelegate(uint bufferLength, ref bool success);
        delegate void A_RFReadFromDeviceDelegate(uint bufferLength, ref int index, ref bool success);

        public delegate void NewImageHandler(Scan2DClass Scan2D, EventArgs e);
        /// <summary>
        /// Raised by Build after each delivered frame, only while bScanOn is set, on whichever
        /// thread called Build (a pool callback or the RF scan thread).
        /// </summary>
        public event NewImageHandler NewImageTick;

        private EventArgs eventImage;

        /// <summary>
        /// Static run flag checked by the receive methods, the callbacks and the RF loop;
        /// StopReadScan clears it to wind everything down.
        /// </summary>
        private static bool bScanOn = false;

        private static int iInitXfer = 0;
        /// <summary>
        /// Slot the next read is issued into; the callbacks keep iSlideNumber two slots behind it.
        /// </summary>
        private static int iXferNumber = iInitXfer;
        private static int iInitSlide = 0;
        /// <summary>
        /// Slot Build organizes and delivers next.
        /// </summary>
        private static int iSlideNumber = iInitSlide;
        private static int iPrevSlideNumber = iInitSlide;
        private static int iImageNumber = 0;
        private static object lockObject = new object();
        private static bool bIsBuilding = false;
  

        /// <summary>
        /// Unpacked B-mode lines per slot, with one row more than the acquired line count;
        /// OrganizeData fills it from abytDataToRead.
        /// </summary>
        private byte[][,] abytSlotLines = new byte[MAX_IMAGES][,];
        /// <summary>
        /// Unpacked RF samples per slot, filled by OrganizeRFData or, for A_RF, row 0 only by
        /// OrganizeA_RFData.
        /// </summary>
        private ushort[][,] aushSlotLines = new ushort[MAX_IMAGES][,];
        /// <summary>
        /// Raw bytes from each B-mode bulk read, indexed by the slot the read was issued for.
        /// </summary>
        private byte[][] abytDataToRead = new byte[MAX_IMAGES][];
        /// <summary>
        /// Raw bytes from RF and A_RF bulk reads, shared by both modes.
        /// </summary>
        private byte[][] abytRFDataToRead = new byte[MAX_IMAGES][];
        /// <summary>
        /// True when a slot holds a frame that passed its marker check and has not been built;
        /// Build clears it for the slot it delivered.
        /// </summary>
        private bool[] abValidXfer = new bool[MAX_IMAGES];
        /// <summary>
        /// True while a read into that slot is in flight; new reads are only issued into slots
        /// where this is false.
        /// </summary>
        private bool[] abBusyXfer = new bool[MAX_IMAGES];
       // Note that the 241 constant might not be correct for all modes. Specifically,
       // for 3.0 high frequency, acquisitions are up to 241 lines. The first raw image
       // that comes back only has 128 lines. Subsequent raw images have all 241 lines.

        private byte[,] ReadBuffer = new Byte[ScanConverter.MAX_VECTORS, ScanConverter.MAX_SAMPLES];
        private byte[,] ReadBuffer360 = new Byte[ScanConverter.HeightAcq, ScanConverter.MAX_SAMPLES];
        /// <summary>
        /// Destination for RF and A_RF frames; StartRFReadScan replaces it with the caller's array
        /// and Build copies into it.
        /// </summary>
        private ushort[,] aushRFReadBuffer = new ushort[ScanConverter.MAX_VECTORS, ScanConverter.MAX_RFSAMPLES];
        
        /// <summary>
        /// One byte per sample across MAX_VECTORS lines; ArmThePump copies it into bytesToRead when
        /// Acq360 is off.
        /// </summary>
        private uint bytesBToRead = (uint)(iMaxDepth * ScanConverter.MAX_VECTORS);
        private uint bytesB360ToRead = (uint)(iMaxDepth * ScanConverter.HeightAcq);
        /// <summary>
        /// 987136 is 241 lines of 4096 bytes, consistent with the marker offset 240 * 2048 * 2 that
        /// OrganizeRFData compares against.
        /// </summary>
        private uint bytesRFToRead = 987136u;
        /// <summary>
        /// One A_RF line per read; GetReceivedA_RFData checks markers in its first two and last two
        /// bytes.
        /// </summary>
        private uint bytesA_RFToRead = 4096u;
        /// <summary>
        /// Only the ref argument handed to BeginInvoke; the callbacks read each outcome from
        /// EndInvoke into locals, not from this field.
        /// </summary>
        private bool success;
        private ReadFromDeviceDelegate MyReadFromDeviceDelegate;
        private IAsyncResult ar;
        private AsyncCallback Callback;
        /// <summary>
        /// Serializes Build, which can be entered from several pool callbacks.
        /// </summary>
        private object objBuild = new object();
        /// <summary>
        /// Serializes the callbacks' ring bookkeeping, the reissue of reads and the restart.
        /// </summary>
        private object objGet = new object();
        /// <summary>
        /// Read size chosen by ArmThePump and reused by GetReceivedData whenever it reissues a
        /// B-mode read.
        /// </summary>
        private uint bytesToRead;
        /// <summary>
        /// Set after every completed bulk read and cleared just before each Build, so one
        /// completion allows at most one build.
        /// </summary>
        private bool bTimeToBuild;
        private bool RFsuccess;
        RFReadFromDeviceDelegate MyRFReadFromDeviceDelegate;
        IAsyncResult arRF;
        AsyncCallback RFCallback;
        /// <summary>
        /// Counts consecutive marker mismatches; the sixth in a row sets bRestart and zeroes it,
        /// and any good frame zeroes it too.
        /// </summary>
        private static int iErrorCounter = 0;
        private bool A_RFsuccess;       
        A_RFReadFromDeviceDelegate MyA_RFReadFromDeviceDelegate;
        IAsyncResult arA_RF;
        AsyncCallback A_RFCallback;
        /// <summary>
        /// Set by a callback after repeated mismatches; the callback's finally block consumes it
        /// and calls RestartAcquisition.
        /// </summary>
        private bool bRestart;

        internal static byte[,] bytTmpVertDN = new byte[ScanConverter.HeightScan / 2, 131];
        internal static byte[,] bytTmpVertUP = new byte[ScanConverter.HeightScan / 2, 131];
        internal static byte[,] bytTmpVertRight = new byte[ScanConverter.HeightScan / 2, 131];
        internal static byte[,] bytTmpVertLeft = new byte[ScanConverter.HeightScan / 2, 131];

        public Scan2DClass()
        {
            // Slot sizes depend on b360Acq at construction, so Acq360 should be set before a new
            // instance is built or before a restart reallocates.
            InitScan2D();
        }

        public void InitScan2D()
        {
            // RFData and A_RFData write static flags, so constructing any instance clears the RF
            // modes for all of them.
            ImageProcessing.SetPalette(0.0f, 0, false);
            RFData = false;
            A_RFData = false;
           
           for (int i = 0; i < MAX_IMAGES; i++)
            {
                if (!b360Acq)
                {
                    // Non-360 slots have MAX_VECTORS + 1 rows; RestartAcquisition reallocates with
                    // the same row counts.
                    abytSlotLines[i] = new byte[ScanConverter.MAX_VECTORS + 1, iMaxDepth];
                    abytDataToRead[i] = new byte[246784];
                }
                else
                {
                    abytSlotLines[i] = new byte[ScanConverter.HeightAcq +1, iMaxDepth];
                    abytDataToRead[i] = new byte[ScanConverter.HeightAcq * iMaxDepth];   // 524288
                }
               
                // RF buffers are allocated whatever the mode, so switching to RF later needs no
                // new allocation here.
                aushSlotLines[i] = new ushort[ScanConverter.MAX_VECTORS + 1, iMaxDepth * 2];
                    abytRFDataToRead[i] =   new byte[987136];    
            }
      
        }
        /// <summary>
        /// Reads and writes the same static bRawData that Build checks.
        /// </summary>
        bool XferRawData
        { get { return bRawData; } set { bRawData = value; } }

        // performs frame Avg when xfering Raw data
        public bool FrameAvg { get { return bFrameAvg; } set { bFrameAvg = value; } }

        public double TrueDepth
        {
            // Passes through a static value kept by ScanConverterClass.
            get { return ScanConverterClass.dblTrueDepth; }
        }
       public int GetNumberOfAcqLines
       {
            get
            {
                // A 360 acquisition takes precedence over A_RF; A_RF delivers a single line.
                if (b360Acq)
                    return ScanConverter.HeightAcq;
                else
                 if (bA_RFData)
                    return 1;
                else
                    return ScanConverter.MAX_VECTORS;
            }
        }

        public int GetNumberOfSamples
        {
            get
            {
                // Either RF mode reports MAX_RFSAMPLES, so callers size buffers by the mode flags,
                // not the slot arrays.
                if ((bRFData)|| (bA_RFData))
                    return ScanConverter.MAX_RFSAMPLES;
                else
                    return ScanConverter.MAX_SAMPLES;
            }
        }
        
        public bool RFData
        {
            // StartReadScan checks this to choose the threaded scan loop, and RestartAcquisition
            // checks it to choose the hardware mode.
            get { return bRFData; }
            set { bRFData = value; }
        }
        
        public bool A_RFData
        {
            get { return bA_RFData; }
            set { bA_RFData = value; }
        }
        public bool Acq360
        {
            // Read by InitScan2D and RestartAcquisition to size the slots, by ArmThePump to pick
            // read size and width, and by GetReceivedData to place the marker byte.
            get { return b360Acq; }
            set { b360Acq = value; }
        }
       
        internal bool DoFiltering
        {
            get { return bDoFiltering; }
            set { bDoFiltering = value; }
        }

        public void Build2D(ref Bitmap bmpDest, byte[,] abytRaw)
        {
           // Both renderers take the current extents from ScanConverterClass.stScanConverter, so
           // they must be set before a frame is built.
           if (!Acq360)
               Build2D(ref bmpDest, abytRaw, ScanConverterClass.stScanConverter.iXStart, ScanConverterClass.stScanConverter.iXEnd, ScanConverterClass.stScanConverter.iYStart, ScanConverterClass.stScanConverter.iYEnd);
            else
                Build2D360(ref bmpDest, abytRaw, ScanConverterClass.stScanConverter.iXStart, ScanConverterClass.stScanConverter.iXEnd, ScanConverterClass.stScanConverter.iYStart, ScanConverterClass.stScanConverter.iYEnd);
            
        }

        public bool ScanOn
        {
            get { return bScanOn; }
        }

        internal static int ImageNumber
        {
            get { return iImageNumber; }
        }
           
        /// <summary>
        /// Scan2DClass.DisposeScan
        /// </summary>
        /// <param name="none"></param>
        public void DisposeScan()
        {
            // StopReadScan checks bScanOn as well, so calling this twice is harmless.
            if (bScanOn)
                StopReadScan();
           
        }

        public void AbortScan()
        {
            // Only the RF mode creates this thread; aborting it leaves bScanOn set and skips the
            // device reset, so StartReadScan returns early until StopReadScan runs.
            if(trdScanShow != null)
                trdScanShow.Abort();
        }

        /// <summary>
        /// Scan2DClass.StartReadScan
        /// </summary>
        /// <param name="none"></param>
        private void StartReadScan()
        {
            // Guards against starting a second read chain while one is running.
            if (bScanOn) return;
            // Fresh flag arrays and indexes make the first two reads go to slots 0 and 1 with
            // nothing marked valid or busy.
            abValidXfer = new bool[MAX_IMAGES];
            abBusyXfer = new bool[MAX_IMAGES];
            iSlideNumber = iInitSlide;
            iXferNumber = iInitXfer;
            // Set before ScanShow because ArmThePump, the receive methods and the RF loop all do
            // nothing while it is false.
            bScanOn = true;
            if (RFData)  // This is a multi-therad scan show
            {
                trdScanShow = new Thread(ScanShow);
                trdScanShow.Priority = ThreadPriority.Highest;
                // After Start, the caller spins until the thread reports alive, so StartReadScan
                // returns only once the scan loop is running.
                trdScanShow.Start();
                while (!trdScanShow.IsAlive);
            }
            else
                ScanShow();
        }

        /// <summary>
        /// Scan2DClass.StartReadScan
        /// </summary>
        /// <param name="Bitmap"> the Bmp that should accept the Scan2D image</param>
        private void StartReadScan(ref Bitmap bmp)
        {
            // Build renders into this bitmap only when bRawData is false.
            bmpShow = bmp;
            StartReadScan();
        }

        /// <summary>
        /// Scan2DClass.StartReadScan
        /// </summary>
        /// <param name="Buffer">a buffer that should accept the raw Scan2D data</param>
        public void StartReadScan(ref byte[,] Buffer)
        {
            // Build copies iMaxDepth * iMaxWidth elements row by row into this array, so the
            // caller's buffer must hold at least that many or Array.Copy throws.
            ReadBuffer = Buffer;
            StartReadScan();
        }

        public void StartRFReadScan(ref ushort[,] Buffer)
        {
            // Build copies 493568 elements (241 × 2048) into it for an RF frame, so the caller's
            // buffer must hold at least that many.
            aushRFReadBuffer = Buffer;
            StartReadScan();
        }
        /// <summary>
        /// Scan2DClass.StopReadScan
        /// </summary>
        /// <param name="none"></param>
        public void StopReadScan()
        {
           if(bScanOn)
            {
            // Cleared first so the receive methods, callbacks and RF loop stop issuing reads
            // before the thread is joined.
            bScanOn = false;
           
            if (trdScanShow != null)
                trdScanShow.Join(1000);

            trdScanShow = null;
            ControlsClass.DoUsbAndFifoReset();
 
            }

        }
        
        /// <summary>
        /// Starts two reads so one can be in flight while the other completes; it is called on
        /// start and after every restart.
        /// </summary>
        private void ArmThePump()
        {
            // A restart starts from a clean error count and no pending build.
            iErrorCounter = 0;
            bTimeToBuild = false;

            if (RFData)                                                   /// This is for 5720 RF data
            {
                    RFsuccess = false;
                    arRF = MyRFReadFromDeviceDelegate.BeginInvoke(
                                           bytesRFToRead, ref RFsuccess, RFCallback,
                                           MyRFReadFromDeviceDelegate);

                    RFsuccess = false;
                    // The second RF read is issued after the index moves on, since ReceiveRFData
                    // picks its slot from iXferNumber when it runs.
                    iXferNumber = (MAX_IMAGES + iXferNumber + 1) % MAX_IMAGES;
                    arRF = MyRFReadFromDeviceDelegate.BeginInvoke(
                                           bytesRFToRead, ref RFsuccess, RFCallback,
                                           MyRFReadFromDeviceDelegate);
                    return;
            }
            if (A_RFData)                                                /// This is for 5720 multiline A_RF data
            {
                A_RFsuccess = false;
                // Busy is marked before issuing so the callbacks do not issue a second read into
                // the same slot.
                abBusyXfer[iXferNumber] = true;
                arA_RF = MyA_RFReadFromDeviceDelegate.BeginInvoke(
                                        bytesA_RFToRead, ref iXferNumber, ref A_RFsuccess, A_RFCallback,
                                        MyA_RFReadFromDeviceDelegate);

                A_RFsuccess = false;
                iXferNumber = (MAX_IMAGES + iXferNumber + 1) % MAX_IMAGES;
                abBusyXfer[iXferNumber] = true;
                arA_RF = MyA_RFReadFromDeviceDelegate.BeginInvoke(
                                        bytesA_RFToRead, ref iXferNumber, ref A_RFsuccess, A_RFCallback,
                                        MyA_RFReadFromDeviceDelegate);
                return;
            }
            
             /// This is for 300 B & B360 data
            if (!Acq360)
            {
                // Each arm recomputes read size and copy width from Acq360, so a mode change takes
                // effect on the next start or restart.
                bytesToRead = bytesBToRead;
                iMaxWidth = ScanConverter.MAX_VECTORS;
            }
            else
            {
                bytesToRead = bytesB360ToRead;
                iMaxWidth = ScanConverter.HeightAcq;
            }
            success = false;
            abBusyXfer[iXferNumber] = true;
            // BeginInvoke copies iXferNumber at issue time, so starting from 0 the first read
            // fills slot 0, the second fills slot 1, and the field is left at 1.
            ar = MyReadFromDeviceDelegate.BeginInvoke(
                                            bytesToRead, ref iXferNumber, ref success, Callback,
                                            MyReadFromDeviceDelegate);

            success = false;

            iXferNumber = (MAX_IMAGES + iXferNumber + 1) % MAX_IMAGES;
            abBusyXfer[iXferNumber] = true;
            ar = MyReadFromDeviceDelegate.BeginInvoke(
                                            bytesToRead, ref iXferNumber, ref success, Callback,
                                            MyReadFromDeviceDelegate);
        }
        /// <summary>
        /// Scan2DClass.ScanShow
        /// </summary>
        /// <param name="none"></param>
        private void ScanShow()
        {
            // Delegates and callbacks are rebound on every start; the callbacks fetch their
            // delegate back from AsyncState.
            MyReadFromDeviceDelegate = new ReadFromDeviceDelegate(ReceiveData);
            Callback = new AsyncCallback(GetReceivedData);
            MyRFReadFromDeviceDelegate = new RFReadFromDeviceDelegate(ReceiveRFData);
            RFCallback = new AsyncCallback(GetReceivedRFData);
            MyA_RFReadFromDeviceDelegate = new A_RFReadFromDeviceDelegate(ReceiveA_RFData);
            A_RFCallback = new AsyncCallback(GetReceivedA_RFData);
            

            if (RFData)
            {
                // RF mode is polled: this loop reissues reads and builds frames until StopReadScan
                // clears bScanOn.
                ArmThePump();
                while (bScanOn)
                {
                    // Keeps one read in flight by issuing into the current transfer slot as soon
                    // as it is free.
                    if (!abBusyXfer[iXferNumber])
                    {
                        RFsuccess = false;
                        abBusyXfer[iXferNumber] = true;
                        arRF = MyRFReadFromDeviceDelegate.BeginInvoke(
                                               bytesRFToRead, ref RFsuccess, RFCallback,
                                               MyRFReadFromDeviceDelegate);
                    }

                    // Wait until a buffer is full and ready to be processed.
                    if (abValidXfer[iSlideNumber] == true && (bTimeToBuild) &&
                        (!abBusyXfer[iSlideNumber]))
                    {
                        bTimeToBuild = false;
                        // Build returns false when the RF marker bytes disagree, and the
                        // acquisition is then restarted from scratch.
                        if (!Build())
                            RestartAcquisition();
                    }
                    // Yields between polls so the loop does not hold the CPU at highest priority.
                    Thread.Sleep(1);
                   

                }
            }
            else if(A_RFData)
            {
                // Both remaining modes only arm; GetReceivedData or GetReceivedA_RFData continues
                // the chain, so ScanShow returns at once.
                if (bScanOn)
                    ArmThePump();
            }   
            else
            {
                if (bScanOn)
                   ArmThePump();
            }
        }

        private void RestartAcquisition()
        {
            // Does nothing once scanning has stopped, so a late callback cannot restart the
            // device.
            if (!bScanOn) return;
            // The device is stopped and its USB and FIFO reset before the slots are replaced and
            // the mode is started again.
            HWControls.StopAcquisition();
            ControlsClass.DoUsbAndFifoReset();
     
            // Every slot gets new arrays sized for the current Acq360 and RF flags.
            for (int i = 0; i < MAX_IMAGES; i++)
            {
                if (!Acq360)
                {
                    abytSlotLines[i] = new byte[ScanConverter.MAX_VECTORS + 1, iMaxDepth];
                    abytDataToRead[i] = new byte[bytesBToRead]; 
                }
                else
                {
                    abytSlotLines[i] = new byte[ScanConverter.HeightAcq +1, iMaxDepth];
                    abytDataToRead[i] = new byte[bytesB360ToRead];
                }
                if (RFData)
                {
                    aushSlotLines[i] = new ushort[ScanConverter.MAX_VECTORS + 1, iMaxDepth * 2];
                    abytRFDataToRead[i] = new byte[bytesRFToRead];
                }
                if(A_RFData)
                {
                    aushSlotLines[i] = new ushort[ScanConverter.MAX_VECTORS + 1, iMaxDepth * 2];
                    abytRFDataToRead[i] = new byte[bytesRFToRead];
                }
                
            }
            // The ring flags and indexes are reset as in StartReadScan, so the next two reads go
            // to slots 0 and 1.
            abValidXfer = new Boolean[MAX_IMAGES];
            abBusyXfer = new bool[MAX_IMAGES];
            iSlideNumber = iInitSlide;
            iXferNumber = iInitXfer;
            
            // The hardware mode is restarted before ArmThePump issues reads into it.
            if (RFData)
                HWControls.StartRFmode();
            else if (A_RFData)
                HWControls.StartA_RFmode();
            else
                HWControls.StartBmode();
                
            ArmThePump();
        }

       
        /// <summary>
        /// Scan2DClass.Build
        /// </summary>
        /// <param name="none"></param>
        private bool Build()
        {
            // Build runs from pool callbacks as well as from the RF loop, so the lock keeps two
            // builds from interleaving.
            lock (objBuild)
            {
                // Saved because the RF branch advances iSlideNumber before the slot is marked
                // consumed at the end.
                int iBuiltSlide = iSlideNumber;
                if (RFData)
                {
                    if (!OrganizeRFData(iSlideNumber))
                        return false;
                    // The RF frame is copied as a fixed 493568 ushort elements in row-major order.
                    Array.Copy(aushSlotLines[iSlideNumber], aushRFReadBuffer, 493568);
                    // Only RF advances the slide here; in the other modes the callbacks derive it
                    // from iXferNumber.
                    iSlideNumber = (MAX_IMAGES + iSlideNumber + 1) % MAX_IMAGES;
                }
                else if (A_RFData)
                {
                    if (!OrganizeA_RFData(iSlideNumber))
                        return false;
                    // Row 0 holds the line's 2048 samples.
                    Array.Copy(aushSlotLines[iSlideNumber], aushRFReadBuffer, iMaxDepth * 2);
                }
                else
                {
                    // OrganizeData unpacks abytDataToRead into abytSlotLines; false makes the
                    // caller restart the acquisition.
                    if (false == OrganizeData(iSlideNumber)) return false;
                   
                    if (bRawData != true)
                    {
                        // With no bitmap it returns before NewImageTick and before the slot is
                        // marked consumed.
                        if (bmpShow == null) return true;
                        Build2D(ref bmpShow, abytSlotLines[iSlideNumber],
                           ScanConverterClass.stScanConverter.iXStart, ScanConverterClass.stScanConverter.iXEnd,
                           ScanConverterClass.stScanConverter.iYStart, ScanConverterClass.stScanConverter.iYEnd);
                    
                    }
                    else
                    {
                        // Copies only the first iMaxDepth * iMaxWidth elements in row-major order,
                        // leaving out the slot's spare last row.
                        Array.Copy(abytSlotLines[iSlideNumber], ReadBuffer, iMaxDepth * iMaxWidth);
                    }
                }

                // Listeners run inside the objBuild lock and, from a callback, inside objGet too.
                if (bScanOn && NewImageTick != null)
                    NewImageTick(this, eventImage);
                // The built slot is marked consumed so the same data is not built twice.
                abValidXfer[iBuiltSlide] = false;
            }
            return true;
        }
        private bool OrganizeRFData(int iSlide)
        {
            int i, iByte, iSample;
            int first, second;
            
            first = abytRFDataToRead[iSlide][0];
            second = abytRFDataToRead[iSlide][240 * 2048 * 2];
                
            if (first != second) 
                return false; 

            // The parity of the first byte picks line order: even stores lines in acquisition
            // order, odd stores them reversed.
            if (abytRFDataToRead[iSlide][0] % 2 == 0)
            {
                for (i = 0; i < ScanConverter.MAX_VECTORS; i++)
                {
                    // Each pass reads two bytes and writes one sample; line i starts at byte i *
                    // iMaxDepth * 4.
                    for (iByte = 0, iSample = 0; iByte < iMaxDepth*4; iByte += 2, iSample++)
                    {
                        // Little-endian: the first byte is the low half and the second the high
                        // half, so bytes 0x34, 0x12 give 0x1234.
                        aushSlotLines[iSlide][i, iSample] =
                        (ushort)((abytRFDataToRead[iSlide][i * iMaxDepth * 2 * 2 + iByte] & 0xFF) |
                                (abytRFDataToRead[iSlide][i * iMaxDepth * 2 * 2 + iByte + 1] << 8));
                    }
                }
            }
            else
            {
                // The first acquired line lands in row 240, the next in 239, and so on down.
                int ii = 240;
                for (i = 0; i < ScanConverter.MAX_VECTORS; i++, ii--)
                {
                    for (iByte = 0, iSample = 0; iByte < iMaxDepth * 4; iByte += 2, iSample++)
                    {
                        aushSlotLines[iSlide][ii, iSample] =
                        (ushort)((abytRFDataToRead[iSlide][i * iMaxDepth * 2 * 2 + iByte] & 0xFF) |
                                (abytRFDataToRead[iSlide][i * iMaxDepth * 2 * 2 + iByte + 1] << 8));
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Unpacks the single A_RF line into row 0 as little-endian samples; its markers were
        /// already checked in GetReceivedA_RFData, so it always returns true.
        /// </summary>
        private bool OrganizeA_RFData(int iSlide)
        {
            int i, ii;
            for (i = 0, ii = 0; i < (iMaxDepth * 2) * 2; i += 2, ii++)
            { 
                aushSlotLines[iSlide][0, ii] = (ushort)((abytRFDataToRead[iSlide][i] & 0xFF) | (abytRFDataToRead[iSlide][i + 1] << 8));
            }      
            return true;
        }
        
        /// <summary>
        /// Forwards to an interrupt-transfer receive into the caller's array.
        /// </summary>
        internal void ReceiveData(ref byte[] dataToRead, uint bytesToRead, ref bool success)
        {
            Fenvario.UsbAccess.UsbAccessApi.ReceiveInterrupt(ref dataToRead, bytesToRead, ref success);
        }
        /// <summary>
        /// Body of each B-mode read on a pool thread; when scanning has stopped it returns without
        /// reading, and the callback then sees bScanOn false.
        /// </summary>
        private void ReceiveData(uint bytesToRead, ref int index, ref bool success)
        {
            if (!bScanOn)
            {
                return;
            }                
           
            // The target is the slot number copied at BeginInvoke time, not the current
            // iXferNumber.
            Fenvario.UsbAccess.UsbAccessApi.ReceiveBulk(ref abytDataToRead[index], bytesToRead, ref success);
            // Set even when the bulk read failed; whether a slot may be built is decided by
            // abValidXfer.
            bTimeToBuild = true;
        }
        /// <summary>
        /// Completion callback for B-mode reads: it checks the frame, updates the ring, reissues a
        /// read and may build, all under objGet.
        /// </summary>
        private void GetReceivedData(IAsyncResult ar)
        {
            bool readSuccess = false;
            bool Loopsuccess = false;
            // EndInvoke overwrites this with the slot the finished read used.
            int index = 20;  
            if (ar == null) throw new ArgumentNullException("ar");

            ReadFromDeviceDelegate del = ar.AsyncState as ReadFromDeviceDelegate;

            // EndInvoke returns the ref outputs of ReceiveData and rethrows any exception it
            // raised.
            del.EndInvoke(ref index, ref readSuccess, ar);
            

            if (bScanOn)
            {
                try
                {
                    lock (objGet)
                    {
                        if (readSuccess == true)
                        {
                            readSuccess = false;
                            
                           // The first byte of the frame must match the first byte of its last
                           // line, row HeightAcq - 1 in 360 mode and row 240 otherwise.
                           int first = abytDataToRead[index][0];
                           int second = 0;
                           if(Acq360)
                               second = abytDataToRead[index][(ScanConverter.HeightAcq - 1) * iMaxDepth];
                           else
                               second = abytDataToRead[index][240 * iMaxDepth]; 
                            
                           if ((first != second ))
                           {
                               // A single mismatch only drops the slot; the sixth in a row
                               // requests a restart.
                               iErrorCounter++;
                               if (iErrorCounter > 5)
                               {
                                   bRestart = true; // this will cause us to pick up a "fresh" start
                                   iErrorCounter = 0;
                               }
                               abValidXfer[index] = false;
                           }
                           else
                           {
                               iErrorCounter = 0;
                               abValidXfer[index] = true;
                           }
                           // The transfer index advances unless the finished slot is the one
                           // waiting to be built.
                           if (index != iSlideNumber)
                               iXferNumber = (MAX_IMAGES + iXferNumber + 1) % MAX_IMAGES;

                           // The slide trails the transfer index by two, e.g. iXferNumber 3 gives
                           // slide 1 and iXferNumber 1 gives (4 + 1 - 2) % 4 = 3.
                           iSlideNumber = (MAX_IMAGES + iXferNumber - 2) % MAX_IMAGES;
                        }
                        // A failed transfer releases its slot too, so the pump goes on.
                        abBusyXfer[index] = false;

                    }
                }
                finally
                {
                    // The finally block reissues reads even if the bookkeeping above threw, so the
                    // chain does not stop.
                    lock (objGet)
                    {
                        if (bRestart == true)
                        {
                            bRestart = false;
                            // Runs inside objGet, so no other callback can touch the ring while
                            // the restart reallocates it.
                            RestartAcquisition();
                        }
                        if (!abBusyXfer[iXferNumber])
                        {                                                   

                            // Reissues with the shared bytesToRead; BeginInvoke copies the current
                            // iXferNumber as the slot to fill.
                            ar = del.BeginInvoke(bytesToRead, ref iXferNumber,
                                                        ref Loopsuccess, Callback, del);
                            // Marked busy while still holding objGet, so a concurrent callback
                            // cannot issue into the same slot.
                            abBusyXfer[iXferNumber] = true;
                        }                               
                        // Wait until a buffer is full and has been successfully
                        // transferred before asking USB for the buffer.  Then
                        // set a flag indicating that it is ready for build
                        if (abValidXfer[iSlideNumber] == true && (bTimeToBuild) && (!abBusyXfer[iSlideNumber]))
                        {
                            // Cleared before building so the next completion must come before
                            // another build; a failed build restarts the acquisition.
                            bTimeToBuild = false;
                            
                            if (!Build())
                                RestartAcquisition();
                        }
                    }
                }
            }
        }
 
        /// <summary>
        /// Marks and fills whichever slot iXferNumber names when it runs, then allows a build.
        /// </summary>
        private void ReceiveRFData(uint bytesToRead, ref bool success)
        {
            if (!bScanOn)
                return;
            abBusyXfer[iXferNumber] = true;
            Fenvario.UsbAccess.UsbAccessApi.ReceiveBulk(ref abytRFDataToRead[iXferNumber], bytesToRead, ref success);
            bTimeToBuild = true;
        }

        /// <summary>
        /// RF completion runs without a lock and never builds; the RF loop in ScanShow builds the
        /// frames.
        /// </summary>
        private void GetReceivedRFData(IAsyncResult ar)
        {
            bool readSuccess = false;
            if (ar == null) throw new ArgumentNullException("ar");

            RFReadFromDeviceDelegate del = ar.AsyncState as RFReadFromDeviceDelegate;

            del.EndInvoke(ref readSuccess, ar);
            // On success the slot is marked valid and free and the transfer index moves on; on
            // failure the slot is only freed so the loop can reuse it.
            if (readSuccess == true && bScanOn)
            {
                readSuccess = false;
                abValidXfer[iXferNumber] = true;
                abBusyXfer[iXferNumber] = false;
                iXferNumber = (MAX_IMAGES + iXferNumber + 1) % MAX_IMAGES;
            }
            else
                abBusyXfer[iXferNumber] = false;
        }
        /// <summary>
        /// Same as the B-mode ReceiveData, but fills the RF byte buffer for the slot copied at
        /// issue time.
        /// </summary>
        private void ReceiveA_RFData(uint bytesToRead, ref int index, ref bool success)
        {
            if (!bScanOn)
            {
                return;
            }

            Fenvario.UsbAccess.UsbAccessApi.ReceiveBulk(ref abytRFDataToRead[index], bytesToRead, ref success);
            bTimeToBuild = true;
        }
        /// <summary>
        /// Completion callback for A_RF reads; it follows GetReceivedData step for step, with its
        /// own marker check and read size.
        /// </summary>
        private void GetReceivedA_RFData(IAsyncResult ar)
        {
            bool readSuccess = false;
            bool Loopsuccess = false;
            int index = 0;  
            if (ar == null) throw new ArgumentNullException("ar");

            A_RFReadFromDeviceDelegate del = ar.AsyncState as A_RFReadFromDeviceDelegate;

            del.EndInvoke(ref index, ref readSuccess, ar);
            
            Byte first, second, firstOfLast, secondOfLast;

            if (bScanOn)
            {
                try
                {
                    lock (objGet)
                    {
                        if (readSuccess == true)
                        {
                            readSuccess = false;

                            first = abytRFDataToRead[index][0];
                            second = abytRFDataToRead[index][1];
                            firstOfLast = abytRFDataToRead[index][(iMaxDepth * 2) * 2 - 2];
                            secondOfLast = abytRFDataToRead[index][(iMaxDepth * 2) * 2 - 1];
                            
                            // The frame is kept only if its first two bytes and its last two bytes
                            // are 0 then 128; anything else counts toward the restart threshold.
                            if ((first != 0) || (second != 128) || (firstOfLast != 0) || secondOfLast != 128)
                            {
                                iErrorCounter++;
                                if (iErrorCounter > 5)
                                {
                                    bRestart = true; // this will cause us to pick up a "fresh" start
                                    iErrorCounter = 0;
                                }
                                abValidXfer[index] = false;
                            }
                            else
                            {
                                iErrorCounter = 0;
                                abValidXfer[index] = true;
                            }
                            if (index != iSlideNumber)
                                iXferNumber = (MAX_IMAGES + iXferNumber + 1) % MAX_IMAGES;

                            // Same two-behind rule as in GetReceivedData.
                            iSlideNumber = (MAX_IMAGES + iXferNumber - 2) % MAX_IMAGES;
                        }
                        abBusyXfer[index] = false;

                    }
                }
                finally
                {
                    lock (objGet)
                    {
                        if (bRestart == true)
                        {
                            bRestart = false;
                            RestartAcquisition();
                        }
                        if (!abBusyXfer[iXferNumber])
                        {

                            // Reissues with the A_RF size and callback, copying the current
                            // iXferNumber as the slot to fill.
                            ar = del.BeginInvoke(bytesA_RFToRead, ref iXferNumber,
                                                        ref Loopsuccess, A_RFCallback, del);
                            abBusyXfer[iXferNumber] = true;
                        }
                        // Wait until a buffer is full and has been successfully
                        // transferred before asking USB for the buffer.  Then
                        // set a flag indicating that it is ready for build
                        if (abValidXfer[iSlideNumber] == true && (bTimeToBuild) && (!abBusyXfer[iSlideNumber]))
                        {
                            bTimeToBuild = false;

                            if (!Build())
                                RestartAcquisition();
                        }
                    }
                }
            }
        }
        

        /// <summary>
        /// Applies a 3×3 median filter in place to an 8-bit indexed bitmap, reading windows from a
        /// clone so already-filtered pixels never feed later windows.
        /// </summary>
        static unsafe Bitmap Filter(Bitmap bmp)
        {
            
            Bitmap bmpCopy;
            Rectangle r = new Rectangle(0, 0, bmp.Size.Width, bmp.Size.Height);
            bmpCopy = (Bitmap)bmp.Clone();
            // Both bitmaps are locked as 8 bits per pixel, so one byte is one pixel and stride is
            // the padded row length in bytes.
            BitmapData bd = bmp.LockBits(r, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format8bppIndexed); //getting the Bitmapdata
            BitmapData bdCopy = bmpCopy.LockBits(r, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format8bppIndexed); //bdCopy = the values the window reads
            int stride = bd.Stride;
            int offset = stride * 2;
            byte* p;
            byte* pCopy;
            p = (byte*)bd.Scan0; //getting the pointer to the first pixel of the image in memory
            pCopy = (byte*)bdCopy.Scan0;

            // The outer ring of pixels is left unchanged: a 5×5 image has only its 3×3 interior
            // rewritten.
            int columns = bmp.Width - 2;
            int rows = bmp.Height - 2;
            List<byte> SortList = new List<byte>();
            byte[] abytWindow = new byte[9];

            // Applying median filter
            for (int i = 0; i < rows; i++)
            {
                // Each row's pointers restart from Scan0 plus i * stride, so row padding never
                // shifts the window.
                p = (byte*)bd.Scan0;
                pCopy = (byte*)bdCopy.Scan0;
                p = p + i * stride; //setting the pointer to the first pixel of row i in memory
                pCopy = pCopy + i * stride;

                for (int j = 0; j < columns; j++)
                {
                    // The window covers rows i to i + 2 and columns j to j + 2 of the clone; fill
                    // order does not matter because the values are sorted.
                    abytWindow[0] = *(pCopy); abytWindow[1] = *(pCopy+stride); abytWindow[2] = *(pCopy + offset);
                    abytWindow[3] = *(pCopy+1); abytWindow[4] = *(pCopy + 1 + stride); abytWindow[5] = *(pCopy + 1 + offset);
                    abytWindow[6] = *(pCopy+2); abytWindow[7] = *(pCopy + 2 + stride); abytWindow[8] = *(pCopy + 2 + offset);

                    // After sorting nine values, index 4 holds the median, which is written to the
                    // window's centre pixel at row i + 1, column j + 1.
                    Array.Sort(abytWindow);
                    *(p + stride + 1) = abytWindow[4];//Middle value
                    p = p + 1;
                    pCopy = pCopy + 1;

                }
            }

            // Both bitmaps are unlocked before the clone is disposed; the input bitmap itself is
            // modified and returned.
            bmp.UnlockBits(bd);
            bmpCopy.UnlockBits(bdCopy);
            bmpCopy.Dispose();
            return bmp;
        }
    }
}
