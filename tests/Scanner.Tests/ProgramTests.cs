/*
 * Drives the whole scanner program end to end. ProgramFixture starts it once on its own STA thread
 * and waits until the form is shown; every test then runs each program call on that thread through
 * Ui, because the form and the display belong to it. Tests run the probe for a few frames with
 * ScanThenFreeze and act through the same buttons, menus and window messages a user would produce.
 * They judge the result from screenshots averaged over small squares by Mean. All tests share one
 * running program and one simulated probe, so tests that switch the probe or RF mode switch them
 * back in finally blocks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Fenvario.Controls;
using Xunit;

namespace Scanner.Tests
{
    /// <summary>The program started as Main starts it, on its own UI thread, running the probe.</summary>
    public class ProgramFixture
    {
        /// <summary>
        /// Set on the UI thread and read by every helper; once it is non-null the program is
        /// running, and a second construction returns at once.
        /// </summary>
        public static Form Form;

        public ProgramFixture()
        {
            if (Form != null)
                return;
            // Signalled from the form's Shown event, so the constructor returns only after the
            // window is up and the probe has been started.
            var shown = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                // Runs the same steps as program start: build the form, hook Shown before Run can
                // raise it, start the probe, then run the message loop until the test process
                // ends.
                Form = Module1.InitializeProgram();
                Form.Shown += (s, e) => shown.Set();
                Module1.StartRunningProbe();
                Application.Run(Form);
            });
            // Windows Forms needs a single-threaded apartment, and as a background thread the loop
            // does not keep the test process alive.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            shown.WaitOne();
        }

        /// <summary>
        /// Form.Invoke runs the delegate on the UI thread and blocks until it returns; the Func
        /// overload hands back its result.
        /// </summary>
        public static T Ui<T>(Func<T> f) => (T)Form.Invoke(f);
        public static void Ui(Action a) => Form.Invoke(a);

        public static bool WaitFor(Func<bool> done, int ms = 5000)
        {
            // Polls every 20 ms until done is true or about ms milliseconds have passed, then
            // checks once more so that a condition met at the last moment still counts.
            for (int t = 0; t < ms && !Ui(done); t += 20)
                Thread.Sleep(20);
            return Ui(done);
        }

        /// <summary>The view as displayed.</summary>
        public static Bitmap Shot()
        {
            return Ui(() =>
            {
                // Buffers the current view first, so the screen bitmap holds what is displayed at
                // this moment.
                Module1.BufferImageForPreview();
                return Image.FromHbitmap(Module1.usImage.GetScreenBitmap());
            });
        }

        /// <summary>
        /// Averages the green channel over the size×size square whose top-left corner is (x, y);
        /// with the default size of 20 that is the 400 pixels from (x, y) to (x+19, y+19). A result
        /// of 0 means every pixel in the square has no green.
        /// </summary>
        public static double Mean(Bitmap b, int x, int y, int size = 20)
        {
            double sum = 0;
            for (int i = x; i < x + size; i++)
                for (int j = y; j < y + size; j++)
                    sum += b.GetPixel(i, j).G;
            return sum / (size * size);
        }

        /// <summary>Runs the probe for some frames, then freezes it.</summary>
        public static void ScanThenFreeze(int frames = 4)
        {
            // The transfers that an earlier scan left pending end first.
            Thread.Sleep(300);
            // Starts the probe only if it is stopped, then waits until the total reaches frames
            // scans. The finally stops the probe even when the wait times out, so the next test
            // always begins with a stopped probe.
            if (!Ui(() => Module1.GetScanRunning()))
                Ui(() => Module1.StartRunningProbe());
            try
            {
                Assert.True(WaitFor(() => Module1.GetTotalScans() >= frames));
            }
            finally
            {
                Ui(() => Module1.StopRunningProbe());
            }
        }

        public static void Click(int id)
        {
            // Finds the control with the dialog id, goes to its window handle and back to the
            // Button, and clicks it on the UI thread.
            Ui(() => ((Button)Module1.ControlOf(Module1.HandleOf(FindById(Form, id)))).PerformClick());
        }

        public static Control FindById(Control parent, int id) => Module1.DialogChild(parent, id);

        /// <summary>Clicks an item of the main window's menus, each named without its '&'.</summary>
        public static void Menu(string menu, string item)
        {
            // Matches menu text with '&' removed; First throws if no item has that text, so a
            // renamed item fails the test.
            MenuItem Named(Menu m, string text) => m.MenuItems.Cast<MenuItem>().First(i => i.Text.Replace("&", "") == text);
            Ui(() => Named(Named(Form.Menu, menu), item).PerformClick());
        }
    }

    /// <summary>
    /// Every class in the Program collection shares one ProgramFixture, and xUnit runs them one
    /// after another rather than in parallel.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }

    [Collection("Program")]
    public class ProgramTests
    {
        /// <summary>
        /// The window that holds the Freeze button; the mouse-wheel and scroll messages are sent to
        /// it.
        /// </summary>
        static int UiHandle => ProgramFixture.Ui(() => Module1.HandleOf(ProgramFixture.FindById(ProgramFixture.Form, Module1.IDC_FREEZE).Parent));

        [Fact]
        public void StartsWithTheProbeSelectedAndALiveSectorImage()
        {
            // Starts the probe if an earlier test left it stopped, then waits for three more scans
            // so the shot shows a live frame.
            ProgramFixture.Ui(() => { if (!Module1.GetScanRunning()) Module1.StartRunningProbe(); });
            Assert.Equal(1, ProgramFixture.Ui(() => Module1.GetNumberOfProbes()));
            int start = ProgramFixture.Ui(() => Module1.GetTotalScans());
            Assert.True(ProgramFixture.WaitFor(() => Module1.GetTotalScans() >= start + 3));
            Bitmap view = ProgramFixture.Shot();
            // The square near the top centre, inside the sector, is bright, while the lower-left
            // square outside the sector is black.
            Assert.True(ProgramFixture.Mean(view, 310, 50) > 20);
            Assert.Equal(0, ProgramFixture.Mean(view, 10, 400));
            // Register 0x800 is 1 while the program runs the probe, as StartProbe sets it in
            // ProbeTests.
            Assert.Equal(1, Sim.SimRegister(0x800));
            ProgramFixture.Ui(() => Module1.StopRunningProbe());
            // The main window must be no wider than 1280 pixels.
            Assert.True(ProgramFixture.Ui(() => ProgramFixture.Form.Width) <= 1280);
        }

        [Fact]
        public void FreezeStopsTheProbeAndKeepsTheFrameRunClearsTheCine()
        {
            // ScanThenFreeze leaves the probe stopped, so the first Freeze click runs it again and
            // the second stops it. After that both probe registers are 0 and the cine buffer holds
            // the recorded frames.
            ProgramFixture.ScanThenFreeze();
            ProgramFixture.Click(Module1.IDC_FREEZE);
            Assert.True(ProgramFixture.WaitFor(() => Module1.GetTotalScans() >= 3));
            ProgramFixture.Click(Module1.IDC_FREEZE);
            Assert.False(ProgramFixture.Ui(() => Module1.GetScanRunning()));
            Assert.Equal(0, Sim.SimRegister(0x800));
            Assert.Equal(0, Sim.SimRegister(0x200));
            Assert.True(ProgramFixture.Ui(() => Module1.GetCineBufferLoaded()));
            // Two shots taken 200 ms apart match over a 60×60 patch, so the frozen display no
            // longer changes.
            Bitmap first = ProgramFixture.Shot();
            Thread.Sleep(200);
            Bitmap second = ProgramFixture.Shot();
            Assert.True(ProgramFixture.Mean(first, 310, 50) > 20);
            Assert.Equal(ProgramFixture.Mean(first, 300, 60, 60), ProgramFixture.Mean(second, 300, 60, 60));
            // The overlay chosen again is still the display's graphics, which goes on drawing.
            ProgramFixture.Ui(() => { Module1.usImage.UseOverlay(true); Module1.RedrawDisplay(); });
            Assert.True(ProgramFixture.Mean(ProgramFixture.Shot(), 310, 50) > 20);

            // Starting the probe again discards the cine: the frame number drops to 0 or below and
            // the buffer is no longer loaded.
            ProgramFixture.Ui(() =>
            {
                Module1.StartRunningProbe();
                Assert.True(Module1.GetCineFrameNumber() <= 0);
                Assert.False(Module1.GetCineBufferLoaded());
                Module1.StopRunningProbe();
            });
        }

        [Fact]
        public void CineStepsByWheelAndSliderAndPlays()
        {
            // Six frames are recorded, which leaves room to step backward and to play.
            ProgramFixture.ScanThenFreeze(6);
            int frame = ProgramFixture.Ui(() => Module1.GetCineFrameNumber());
            // WM_MOUSEWHEEL (0x20A) carries a delta of -120 in the high word of wParam, one notch
            // toward the user, and steps the cine back by exactly one frame.
            ProgramFixture.Ui(() => Module1.SendMessageW(UiHandle, 0x20A, unchecked((uint)(-120 << 16)), 0));
            Assert.Equal(frame - 1, ProgramFixture.Ui(() => Module1.GetCineFrameNumber()));
            // WM_KEYDOWN (0x100) for the Right arrow, with a repeat count of 1 in lParam, is sent
            // to the main form; the slider step that follows sets the frame explicitly afterward.
            ProgramFixture.Ui(() => Module1.SendMessageW(ProgramFixture.Ui(() => Module1.HandleOf(ProgramFixture.Form)), 0x100, (uint)Keys.Right, 1));

            // The slider's scroll draws the frame at its position.
            int slider = ProgramFixture.Ui(() => Module1.HandleOf(ProgramFixture.FindById(ProgramFixture.Form, Module1.IDC_CINE_SLIDER)));
            ProgramFixture.Ui(() =>
            {
                // TBM_SETPOS (0x405) moves the slider to 2 with redraw. WM_HSCROLL (0x114) then
                // reports the move to the parent: its wParam is 5 | 2 << 16, which is 0x20005
                // because << binds tighter, meaning SB_THUMBTRACK in the low word and position 2
                // in the high word. The slider's handle goes in lParam.
                Module1.SendMessageW(slider, 0x405, 1, 2);
                Module1.SendMessageW(UiHandle, 0x114, 5 | 2 << 16, slider);
            });
            Assert.Equal(2, ProgramFixture.Ui(() => Module1.GetCineFrameNumber()));

            // Play must advance the frame within WaitFor's 5 s, and after Stop the frame must stay
            // the same for 200 ms.
            ProgramFixture.Menu("Cine", "Play");
            int before = ProgramFixture.Ui(() => Module1.GetCineFrameNumber());
            Assert.True(ProgramFixture.WaitFor(() => Module1.GetCineFrameNumber() != before));
            ProgramFixture.Menu("Cine", "Stop");
            int stopped = ProgramFixture.Ui(() => Module1.GetCineFrameNumber());
            Thread.Sleep(200);
            Assert.Equal(stopped, ProgramFixture.Ui(() => Module1.GetCineFrameNumber()));
        }

        [Fact]
        public unsafe void CineBufferIsReorderedOldestFirstAfterAWrap()
        {
            // Runs first so the program is stopped before frames are fed in by hand.
            ProgramFixture.ScanThenFreeze();
            ProgramFixture.Ui(() =>
            {
                USImage image = Module1.usImage;
                int size = image.GetImageBufferSize();
                // A 32-frame cine receives 35 frames, each filled with its index k, through
                // DrawUSImage while the image is marked as scanning.
                Module1.SetCineBuffer(32);
                // A native buffer the size of one frame, from @new, released with delete after the
                // loop.
                byte* frame = (byte*)Module1.@new((uint)size);
                image.SetScanRunning(true);
                for (int k = 0; k < 35; k++)
                {
                    for (int i = 0; i < size; i++)
                        frame[i] = (byte)k;
                    image.DrawUSImage(frame);
                }
                Module1.delete(frame);
                // After 35 writes, slots that held frames 0 to 2 have been overwritten by 32 to
                // 34. Once the scan stops the buffer reads oldest first, so slot i holds frame i +
                // 3: slot 0 holds 3 and slot 31 holds 34.
                image.StopImageScan();
                for (int i = 0; i < 32; i++)
                    Assert.Equal(i + 3, image.GetCineFramePtr(i)[100]);
                // Puts back the default cine length for the tests that follow.
                Module1.SetCineBuffer(Module1.iDefaultCineFrames);
            });
        }

        [Fact]
        public void CaptureSavesTheShownImageBesideTheProgram()
        {
            ProgramFixture.ScanThenFreeze();
            // Listing the captures before the click lets Single pick out exactly the new file; it
            // throws if the click saved none or several.
            string[] before = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "Capture*.png");
            ProgramFixture.Click(Module1.IDC_CAPTURE_SCREEN);
            string file = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "Capture*.png").Except(before).Single();
            try
            {
                Bitmap shown = ProgramFixture.Shot();
                using (Bitmap saved = new Bitmap(file))
                {
                    Assert.Equal(shown.Size, saved.Size);
                    // Every 7th pixel in both directions of the saved file must match the current
                    // shot exactly in ARGB.
                    for (int x = 0; x < shown.Width; x += 7)
                        for (int y = 0; y < shown.Height; y += 7)
                            Assert.Equal(shown.GetPixel(x, y).ToArgb(), saved.GetPixel(x, y).ToArgb());
                }
            }
            finally
            {
                // The capture is deleted even when the comparison fails, so the next run starts
                // without it.
                File.Delete(file);
            }
        }

        [Fact]
        public void GammaAndTgcChangeTheImage()
        {
            ProgramFixture.ScanThenFreeze();
            // Mean over a 40×40 patch inside the sector.
            double Patch() => ProgramFixture.Mean(ProgramFixture.Shot(), 300, 60, 40);
            double plain = Patch();
            tagCORRECTIONPARAMS gamma = new tagCORRECTIONPARAMS { fGamma = 2.0f };
            // Gamma 2.0 must darken the patch by more than 5; RedrawDisplay applies it to the
            // frozen frame.
            ProgramFixture.Ui(() => { Module1.ImageCompensation(gamma); Module1.RedrawDisplay(); });
            Assert.True(Patch() < plain - 5);
            // Gamma is set back close to 1 before TGC is turned on and off, so the last check can
            // expect the plain level within 3. TGC on must brighten the patch by more than 10.
            gamma.fGamma = 1.01f;
            ProgramFixture.Ui(() => Module1.ImageCompensation(gamma));
            ProgramFixture.Menu("Image", "TGC");
            Assert.True(Patch() > plain + 10);
            ProgramFixture.Menu("Image", "TGC");
            Assert.InRange(Patch(), plain - 3, plain + 3);
        }

        [Fact]
        public void OrientationRotationAndTheDepthScale()
        {
            ProgramFixture.ScanThenFreeze();
            ProgramFixture.Menu("Image", "Vertical flip");
            // Upside down, the apex is at the bottom: the bottom corners of the sector are dark.
            Bitmap flipped = ProgramFixture.Shot();
            // Flipped, the square at (250, 480) beside the apex at the bottom stays black, while
            // (310, 460) inside the sector is bright.
            Assert.Equal(0, ProgramFixture.Mean(flipped, 250, 480, 10));
            Assert.True(ProgramFixture.Mean(flipped, 310, 460) > 20);
            ProgramFixture.Menu("Image", "Vertical flip");
            // Rotating by 180° also darkens that bottom square, and rotating again restores the
            // upright sector, which covers it.
            ProgramFixture.Menu("Image", "Rotate 180°");
            Assert.Equal(0, ProgramFixture.Mean(ProgramFixture.Shot(), 250, 480, 10));
            ProgramFixture.Menu("Image", "Rotate 180°");
            Assert.True(ProgramFixture.Mean(ProgramFixture.Shot(), 250, 480, 10) > 20);

            // With the grid on, the depth scale at the left edge brightens the 9×9 square at (0,
            // 26) compared with the same view without the grid.
            ProgramFixture.Menu("Image", "Grid");
            Bitmap scale = ProgramFixture.Shot();
            ProgramFixture.Menu("Image", "Grid");
            Assert.True(ProgramFixture.Mean(scale, 0, 26, 9) > ProgramFixture.Mean(ProgramFixture.Shot(), 0, 26, 9));
        }

        [Fact]
        public void AScanDrawsTheWaveformAndRfIsCompressedIntoTheImage()
        {
            // Counts clearly green pixels (G above 150 and R below 150), sampling every second
            // pixel of the 640×520 view; the count is the measure of the waveform's trace.
            int Green(Bitmap b)
            {
                int green = 0;
                for (int x = 0; x < 640; x += 2)
                    for (int y = 0; y < 520; y += 2)
                        if (b.GetPixel(x, y).G > 150 && b.GetPixel(x, y).R < 150)
                            green++;
                return green;
            }
            try
            {
                // The A probe (no sector angle) scans in A-RF mode, and Freeze holds its waveform.
                Sim.StartWithProbe(HWControls.ID_A_PROBE);
                // Switching to the A probe makes the program use A-scan display.
                Assert.True(ProgramFixture.Ui(() => Module1.GetImageAScan()));
                ProgramFixture.ScanThenFreeze(3);
                int waveform = Green(ProgramFixture.Shot());
                // More than 50 green samples mean a waveform was drawn; the count must be
                // unchanged 200 ms later, so the frozen trace holds still.
                Assert.True(waveform > 50);
                Thread.Sleep(200);
                Assert.Equal(waveform, Green(ProgramFixture.Shot()));

                Sim.StartWithProbe(HWControls.ID_GP_3_5MHz);
                // The RF image menu item toggles the static Scan2DClass.bRFData, and an RF scan
                // must still produce a bright sector.
                ProgramFixture.Menu("Image", "RF image");
                Assert.True(Fenvario.Imaging.Scan2DClass.bRFData);
                ProgramFixture.ScanThenFreeze(3);
                Assert.True(ProgramFixture.Mean(ProgramFixture.Shot(), 310, 50) > 20);
                ProgramFixture.Menu("Image", "RF image");
                Assert.False(Fenvario.Imaging.Scan2DClass.bRFData);
            }
            finally
            {
                // Whatever failed, RF is turned off and the GP 3.5 MHz probe comes back, since
                // later tests in the collection expect that probe.
                ProgramFixture.Ui(() => Module1.usImage.SetImageRF(false));
                Sim.StartWithProbe(HWControls.ID_GP_3_5MHz);
            }
        }

        [Fact]
        public void AnErProbeShowsTheRound360ImageAndItsDepth()
        {
            try
            {
                Sim.StartWithProbe(HWControls.ID_ER_12_MHz);
                // An ER probe switches the image to 360° mode with a depth of 40.
                Assert.True(ProgramFixture.Ui(() => Module1.usImage.GetProbe360()));
                Assert.Equal(40, ProgramFixture.Ui(() => Module1.prbGetDepth()));
                ProgramFixture.ScanThenFreeze(3);
                // The square image (x 60 to 580): the probe at its centre and the corners are
                // dark, echoes lie around the probe on all four sides.
                Bitmap view = ProgramFixture.Shot();
                // Each Mean square starts at its top-left corner, so (310, 250) with size 20
                // covers the middle of the square image, where the probe sits; the two 10×10
                // corner squares are black too.
                Assert.Equal(0, ProgramFixture.Mean(view, 310, 250));
                Assert.Equal(0, ProgramFixture.Mean(view, 62, 2, 10));
                Assert.Equal(0, ProgramFixture.Mean(view, 568, 508, 10));
                // Four squares about 200 pixels left, right, above and below the middle must all
                // show echoes.
                foreach (var p in new[] { new Point(110, 250), new Point(510, 250), new Point(310, 50), new Point(310, 450) })
                    Assert.True(ProgramFixture.Mean(view, p.X, p.Y) > 20);
            }
            finally
            {
                // Returns to the GP 3.5 MHz probe even after a failure.
                Sim.StartWithProbe(HWControls.ID_GP_3_5MHz);
            }
        }
    }
}
