/*
 * Tests the SDK layer beneath the program, namely HWControls, Scan2DClass and ScanConverter,
 * against the simulated probe. Most tests call Sim.SelectProbe first to reach a known selected
 * probe. They then either change settings and read the simulator's registers with Sim.SimRegister,
 * or start an acquisition, pump with Sim.Pump until enough NewImageTick events have arrived, and
 * inspect the frame arrays the scan class fills. State kept in statics or in the simulator is put
 * back in finally blocks so the tests can run in any order. This covers the FPGA version, the
 * probe id and serial number, the 360 acquisition flag and RF mode.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Threading;
using Fenvario.Controls;
using Fenvario.Imaging;
using Xunit;

namespace Scanner.Tests
{
    public class SdkTests
    {
        [Fact]
        public void FindsAndSelectsTheSimulatedProbe()
        {
            // FindAllProbes fills the collection with the names of the attached probes; the
            // simulator has exactly one, and Assert.Single returns it.
            var hw = new HWControls();
            var names = new StringCollection();
            hw.FindAllProbes(ref names);
            Assert.Equal("GP 3.5MHz", Assert.Single(names));

            // FindMyProbe(0) selects that probe and fills the static MyProbe, giving radius 20 and
            // valid depth 100 at index 0.
            hw.FindMyProbe(0);
            Assert.Equal("GP 3.5MHz", HWControls.MyProbe.strName);
            Assert.Equal(20f, HWControls.GetScanRadius());
            Assert.Equal(100, hw.ValidDepth(0));
            // InitializeHardware at the centre frequency: band-pass group and full high voltage.
            Assert.Equal(0, Sim.SimRegister(0x400));
            // 255 here, against 127 for SendHighVoltage(50) below.
            Assert.Equal(255, Sim.SimRegister(0x201));
            Assert.Equal(0, Sim.SimRegister(0x50F));
        }

        [Fact]
        public void ProbeIdentityIsWrittenAndReadWithItsLengthCaps()
        {
            // The current serial is kept so the finally block can write it back.
            Sim.SelectProbe();
            string serial = HWControls.GetProbeSerialNumber();
            try
            {
                // Writes are capped by length: the 12-character serial is stored as its first 9
                // characters and the 40-character filter id as 32, while short ids come back
                // whole.
                Assert.True(HWControls.SetProbeSerialNumber("SN1234567890"));
                Assert.Equal("SN1234567", HWControls.GetProbeSerialNumber());
                Assert.True(HWControls.SetOEMId("OEM"));
                Assert.Equal("OEM", HWControls.GetOEMId());
                Assert.True(HWControls.SetFilterId(new string('F', 40)));
                Assert.Equal(new string('F', 32), HWControls.GetFilterId());
                Assert.True(HWControls.Set3DId("3D-7"));
                Assert.Equal("3D-7", HWControls.Get3DId());

                byte[] window = { 1, 2, 3, 4 };
                // A 4-byte write that starts 2 bytes before the end of the OEM space succeeds but
                // keeps only the 2 bytes that fit. Reading the same window returns 0 for the 2
                // bytes beyond the end.
                Assert.True(HWControls.DoWriteOEMEEPROM(ref window, HWControls.EEOEMSpace - 2, 4));
                byte[] back = new byte[4];
                HWControls.DoReadOEMEEPROM(ref back, HWControls.EEOEMSpace - 2, 4);
                Assert.Equal(new byte[] { 1, 2, 0, 0 }, back);

                // The probe id is the first byte at offset 0; writing the GP 5 MHz id makes
                // GetProbeID report it.
                byte[] id = { HWControls.ID_GP_5_MHz, 0 };
                HWControls.DoWriteEEProbeId(ref id, 0, 2);
                Assert.Equal(HWControls.ID_GP_5_MHz, HWControls.GetProbeID());
            }
            finally
            {
                // Restores the GP 3.5 MHz id and the serial so later tests find the probe
                // unchanged.
                byte[] id = { HWControls.ID_GP_3_5MHz, 0 };
                HWControls.DoWriteEEProbeId(ref id, 0, 2);
                HWControls.SetProbeSerialNumber(serial);
            }
        }

        [Fact]
        public void FpgaVersionHasTheShortFormUpTo15()
        {
            Sim.SelectProbe();
            try
            {
                // The simulator's default version, 0x16, reads in the long form, and 0x15 gives
                // the short form.
                Assert.Equal("5.12.34.N", HWControls.ReadFPGAVersion());
                Sim.SimSetFpgaVersion(0x15);
                Assert.Equal("1.5", HWControls.ReadFPGAVersion());
            }
            finally
            {
                // Back to the default version the other tests expect.
                Sim.SimSetFpgaVersion(0x16);
            }
        }

        [Fact]
        public void SettingsReachTheProbeRegisters()
        {
            Sim.SelectProbe();
            try
            {
                // 3.5 MHz lies between 3.53 and 3.33 MHz: slot 17 of the new table, 15 of the old.
                Assert.True(HWControls.SetFrequency(2, 3500000));
                Assert.Equal(17, Sim.SimRegister(0x100));
                // Register 0x400 becomes 1 here, while the hardware initialization checked in
                // FindsAndSelectsTheSimulatedProbe leaves 0 in it.
                Assert.Equal(1, Sim.SimRegister(0x400));
                // 1.9 MHz lies between the last two entries: the last slot.
                HWControls.SetFrequency(2, 1900000);
                Assert.Equal(31, Sim.SimRegister(0x100));
                // With FPGA version 0x14 the older table applies, and 0x400 reads 0 after the
                // call.
                Sim.SimSetFpgaVersion(0x14);
                HWControls.SetFrequency(0, 3500000);
                Assert.Equal(15, Sim.SimRegister(0x100));
                Assert.Equal(0, Sim.SimRegister(0x400));
            }
            finally
            {
                Sim.SimSetFpgaVersion(0x16);
            }

            // High voltage 50 gives 127, the same value USBProbe.SetHighVoltage(50) writes in
            // ProbeTests.
            HWControls.SendHighVoltage(50);
            Assert.Equal(127, Sim.SimRegister(0x201));
            HWControls.SendDynamic(60);
            Assert.Equal(43, Sim.SimRegister(0x900));
            Assert.Equal(33, Sim.SimRegister(0x901));
            HWControls.SetAPrf(2);
            Assert.Equal(2, Sim.SimRegister(0x005));
            // Each enable writes 1 and each disable 0 to its own register: 0x003 for the RF
            // decimator and 0x004 for full scan.
            HWControls.EnableRFDecimator();
            Assert.Equal(1, Sim.SimRegister(0x003));
            HWControls.DisableRFDecimator();
            Assert.Equal(0, Sim.SimRegister(0x003));
            HWControls.EnableFullScan();
            Assert.Equal(1, Sim.SimRegister(0x004));
            HWControls.DisableFullScan();
            // SetRxTgcInc(-1, TgcSlope8) is accepted and leaves 0xFF in 0x50F, while (5, 9) is
            // refused; the last call sets slot 0 to TgcSlope8.
            Assert.True(HWControls.SetRxTgcInc(-1, HWControls.TgcSlope8));
            Assert.Equal(0xFF, Sim.SimRegister(0x50F));
            Assert.False(HWControls.SetRxTgcInc(5, 9));
            HWControls.SetRxTgcInc(0, HWControls.TgcSlope8);
        }

        [Fact]
        public void BModeFramesArriveAndSixBadFramesRestartAcquisition()
        {
            Sim.SelectProbe();
            var scan = new Scan2DClass();
            // 241 lines of 1024 samples; the scan class fills this array in place for every frame.
            var frame = new byte[241, 1024];
            int frames = 0;
            // Interlocked keeps the count correct even if ticks are raised on another thread.
            scan.NewImageTick += (s, e) => Interlocked.Increment(ref frames);
            Assert.True(HWControls.StartBmode());
            scan.StartReadScan(ref frame);
            try
            {
                Assert.True(Sim.Pump(() => frames >= 3, 5000));
                Assert.Equal(0, frame[0, 0]);
                Assert.True(frame[10, 200] > 0);

                int starts = Sim.SimAcquisitionStarts();
                // Six bad frames make the SDK restart acquisition, which shows as a rise in the
                // simulator's start count.
                Sim.SimSendBadFrames(6);
                Assert.True(Sim.Pump(() => Sim.SimAcquisitionStarts() > starts, 5000));
                // After DisposeScan the scan reports ScanOn as false.
                scan.DisposeScan();
                Assert.False(scan.ScanOn);
            }
            finally
            {
                // StopReadScan and StopAcquisition run even after a failure, so no acquisition
                // outlives the test.
                scan.StopReadScan();
                HWControls.StopAcquisition();
            }
        }

        [Fact]
        public void FrameAveragingHalvesTheChangeBetweenFrames()
        {
            // Runs a fresh B-mode acquisition with FrameAvg on or off and keeps a copy of every
            // frame. It then sums the absolute per-sample difference between the third and fourth
            // copies.
            double Change(bool average)
            {
                Sim.SelectProbe();
                var scan = new Scan2DClass { FrameAvg = average };
                var frame = new byte[241, 1024];
                var frames = new System.Collections.Generic.List<byte[,]>();
                // The frame array is refilled in place, so each tick stores a clone; the lock
                // guards the list between the tick handler and the wait.
                scan.NewImageTick += (s, e) => { lock (frames) frames.Add((byte[,])frame.Clone()); };
                HWControls.StartBmode();
                scan.StartReadScan(ref frame);
                try
                {
                    Assert.True(Sim.Pump(() => frames.Count >= 4, 5000));
                }
                finally
                {
                    scan.StopReadScan();
                    HWControls.StopAcquisition();
                }
                double sum = 0;
                for (int l = 0; l < 241; l++)
                    for (int s = 0; s < 1024; s++)
                        sum += Math.Abs(frames[3][l, s] - frames[2][l, s]);
                return sum;
            }
            // Averaging must cut the frame-to-frame change below 0.75 of the unaveraged value.
            Assert.True(Change(true) < 0.75 * Change(false));
        }

        [Fact]
        public void RfFramesArriveAsSixteenBitSamples()
        {
            Sim.SelectProbe();
            var scan = new Scan2DClass { RFData = true };
            // RF frames use 16-bit samples and twice the length: 241 lines of 2048 samples.
            var frame = new ushort[241, 2048];
            int frames = 0;
            scan.NewImageTick += (s, e) => Interlocked.Increment(ref frames);
            Assert.True(HWControls.StartRFmode());
            scan.StartRFReadScan(ref frame);
            try
            {
                Assert.True(Sim.Pump(() => frames >= 2, 5000));
                Assert.Equal(0x8000, frame[0, 0]);
                Assert.Equal(0x8000, frame[240, 0]);
                Assert.NotEqual(0x8000, frame[100, 501]);
            }
            finally
            {
                scan.StopReadScan();
                // RFData is switched off again before acquisition stops.
                scan.RFData = false;
                HWControls.StopAcquisition();
            }
        }

        [Fact]
        public void ScanConversionGivesTheSectorAndReportsErrors()
        {
            Sim.SelectProbe();
            var converter = new ScanConverter();
            // Sizes are checked first: 1001×800 is over the limits and 10×9 under them.
            // IdleInitScanConverter with probe id 0 returns UNKNOWN_PROBE.
            Assert.Equal(ScanConverter.ScanConverterError.OVER_LIMITS, converter.HardInitScanConverter(100, false, false, 1001, 800));
            Assert.Equal(ScanConverter.ScanConverterError.UNDER_LIMITS, converter.HardInitScanConverter(100, false, false, 10, 9));
            Assert.Equal(ScanConverter.ScanConverterError.UNKNOWN_PROBE, converter.IdleInitScanConverter(100, false, false, 512, 480, 0, 0));
            Assert.Equal(ScanConverter.ScanConverterError.SUCCESS, converter.HardInitScanConverter(100, false, false, 512, 480));
            // Millimetres per pixel is the sector's height over 480 rows, where the height is
            // depth 100 plus radius 20 less 20·cos(π/10). Worked example: 120 − 19.02 = 100.98 mm,
            // and dividing by 480 gives about 0.2104, checked to 4 decimals.
            Assert.Equal((100 + 20 - 20 * Math.Cos(Math.PI / 10)) / 480, converter.MmPerPixel, 4);

            // One row more than the 241 filled lines; the extra row stays 0.
            var raw = new byte[242, 1024];
            for (int l = 0; l < 241; l++)
                for (int s = 0; s < 1024; s++)
                    raw[l, s] = 200;
            var scan = new Scan2DClass();
            Bitmap image = null;
            scan.Build2D(ref image, raw);
            Assert.Equal(new Size(512, 480), image.Size);
            // A uniform 200 shows as 200 at the centre, and as 0 outside the sector at the corner
            // (0, 0) and at the right edge near the top.
            Assert.Equal(200, image.GetPixel(256, 240).R);
            Assert.Equal(0, image.GetPixel(0, 0).R);
            Assert.Equal(0, image.GetPixel(511, 20).R);
            // The marker lines are numbered as the image's lines, from the left.
            int x0 = 0, y0 = 0, x1 = 0, y1 = 0;
            ScanConverterClass.GetBLine(0, ref x0, ref y0, ref x1, ref y1);
            Assert.True(x1 < 256 && y1 > 400);
            ScanConverterClass.GetBLine(240, ref x0, ref y0, ref x1, ref y1);
            Assert.True(x1 > 256);

            // Upside down, the apex is at the bottom.
            converter.HardInitScanConverter(100, true, false, 512, 480);
            scan.Build2D(ref image, raw);
            // Flipped, the sector at the bottom centre reads 200, and (20, 470) beside the apex is
            // 0.
            Assert.Equal(200, image.GetPixel(256, 470).R);
            Assert.Equal(0, image.GetPixel(20, 470).R);
        }

        [Fact]
        public void A360ProbeNeedsASquareImageAndFillsTheCircle()
        {
            var converter = new ScanConverter();
            try
            {
                // The 360 probe refuses 512×480 with WRONG_FORMAT and accepts 512×512.
                Assert.Equal(ScanConverter.ScanConverterError.WRONG_FORMAT,
                    converter.IdleInitScanConverter(40, false, false, 512, 480, HWControls.ID_ER_7_5MHz, 0));
                Assert.Equal(ScanConverter.ScanConverterError.SUCCESS,
                    converter.IdleInitScanConverter(40, false, false, 512, 512, HWControls.ID_ER_7_5MHz, 0));
                var scan = new Scan2DClass();
                var raw = new byte[ScanConverter.HeightAcq + 1, 1024];
                for (int l = 0; l < ScanConverter.HeightAcq; l++)
                    for (int s = 0; s < 1024; s++)
                        raw[l, s] = (byte)(l < 128 ? 100 : 200);
                Bitmap image = null;
                scan.Build2D(ref image, raw);
                Assert.Equal(new Size(512, 512), image.Size);
                // The centre, where the probe sits, is 0. Below it the value is 100, while right,
                // above and left it is 200, so the first 128 lines land below the centre.
                Assert.Equal(0, image.GetPixel(255, 255).R);
                Assert.Equal(100, image.GetPixel(255, 450).R);
                Assert.Equal(200, image.GetPixel(450, 255).R);
                Assert.Equal(200, image.GetPixel(255, 60).R);
                Assert.Equal(200, image.GetPixel(60, 255).R);
            }
            finally
            {
                // b360Acq is static, so it is cleared for the tests that follow.
                Scan2DClass.b360Acq = false;
            }
        }

        [Fact]
        public void HardwareButtonRaisesOneTickPerPress()
        {
            // SelectProbe also returns the HWControls whose HWButtonTick is watched.
            var hw = Sim.SelectProbe();
            int ticks = 0;
            hw.HWButtonTick += (c, e) => ticks++;
            hw.EnableHardButton();
            try
            {
                // Each press sets the input to 0 and then 1, pumping for 300 ms after each change;
                // a condition that is never true makes Pump run for the full time.
                for (int press = 0; press < 2; press++)
                {
                    Sim.SimSetButton(0);
                    Sim.Pump(() => false, 300);
                    Sim.SimSetButton(1);
                    Sim.Pump(() => false, 300);
                }
                // Two presses must give exactly two ticks.
                Assert.Equal(2, ticks);
            }
            finally
            {
                // Turns the button off and leaves its input at 0 for later tests.
                hw.DisableHardButton();
                Sim.SimSetButton(0);
            }
        }
    }
}
