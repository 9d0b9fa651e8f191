/*
 * Drives the scanner's tab-page dialogs, splash, about box, document and frames through their
 * native objects, and checks what each control changes in the probe, the image and the dialog
 * members. Small helpers turn a native dialog pointer into its WinForms control: read the window
 * handle stored in the object, then look up child controls by id. Commands and slider moves are
 * sent as Win32 messages, so they run through the dialogs' own message maps. Most tests run on the
 * UI thread through ProgramFixture.Ui, first stop any running scan, and restore the tab, probe
 * settings and flags in finally blocks so later tests start from the same state.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Scanner.Tests
{
    /// <summary>
    /// Every class in the xUnit "Program" collection drives the one program through
    /// ProgramFixture's static members, and xUnit never runs tests of one collection in parallel.
    /// </summary>
    [Collection("Program")]
    public unsafe class DialogTests
    {
        /// <summary>
        /// Reads the int stored 32 bytes into the native object and passes it to ControlOf as a
        /// window handle, which gives back the dialog's control.
        /// </summary>
        static Control Window(void* w) => Module1.ControlOf(*(int*)((byte*)w + 32));
        /// <summary>
        /// Looks up a child control by its dialog id under the dialog's window.
        /// </summary>
        static Control Item(void* w, int id) => ProgramFixture.FindById(Window(w), id);
        static int Handle(Control c) => Module1.HandleOf(c);
        /// <summary>
        /// Sends WM_COMMAND (0x111) to the dialog with the control id as wParam and the control's
        /// handle as lParam, the same message a click on that control sends.
        /// </summary>
        static void Command(void* w, int id) => Module1.SendMessageW(Handle(Window(w)), 0x111, (uint)id, Handle(Item(w, id)));
        // The program's tab pages and the dialog on each: automatic, advanced, exam, enhancement.
        static TabControl Tabs => (TabControl)ProgramFixture.FindById(ProgramFixture.Form, Module1.IDC_TAB_PAGES);
        /// <summary>
        /// Each tab page holds its dialog as its first control; CWndFromHandle maps that control's
        /// handle back to the native dialog object.
        /// </summary>
        static byte* Page(int i) => (byte*)Module1.CWndFromHandle(Handle(Tabs.TabPages[i].Controls[0]));

        /// <summary>
        /// Matches the signature of Module1's non-public GetMainFrameThisMessageMap, so reflection
        /// can bind it to a callable delegate.
        /// </summary>
        delegate AFX_MSGMAP* FrameMap(CMainFrame* frame);

        /// <summary>
        /// Stops the probe if a scan is running, so each test starts with the scan stopped.
        /// </summary>
        static void Frozen() => ProgramFixture.Ui(() => { if (Module1.GetScanRunning()) Module1.StopRunningProbe(); });

        [Fact]
        public void EachDialogAppliesItsSettingsToTheProbeAndSlidersAndSavesTheIndices()
        {
            // Pages are 1, 0 and 2, each with its own field offsets and slider id; every page goes
            // through the same steps and must give the same results.
            Frozen();
            // create, stored intensity, contrast and high voltage, intensity slider, saved slider position
            // page, stored intensity, contrast and high voltage, intensity slider, saved slider position
            var dialogs = new (int page, int intensity, int contrast, int voltage, int slider, int saved)[]
            {
                (1, 300, 296, 304, 1058, 552),
                (0, 360, 356, 364, 1038, 284),
                (2, 228, 224, 232, 1115, 256),
            };
            foreach (var d in dialogs)
                ProgramFixture.Ui(() =>
                {
                    // The page is also selected, so the dialog under test is the one on screen
                    // while its button and slider run.
                    byte* e = Page(d.page);
                    Tabs.SelectedIndex = d.page;
                    try
                    {
                        *(int*)(e + d.intensity) = 30;
                        *(int*)(e + d.contrast) = -20;
                        *(float*)(e + d.voltage) = 50.9f;
                        ((Button)Item(e, Module1.IDC_APPLY_SETTINGS)).PerformClick();
                        // The Apply button copies the stored values into the probe; the image then
                        // reports 30 and -20, and the simulated register holds 127 on every page.
                        Assert.Equal(30, Module1.GetImageIntensity());
                        Assert.Equal(-20, Module1.GetImageContrast());
                        Assert.Equal(127, Sim.SimRegister(0x201));
                        TrackBar slider = (TrackBar)Item(e, d.slider);
                        // Apply also moves the page's intensity slider to the stored intensity.
                        Assert.Equal(30, slider.Value);

                        // TBM_SETPOS (0x405) with wParam 1 moves the thumb to 12 and redraws it;
                        // the WM_HSCROLL (0x114) that follows tells the dialog, as the trackbar
                        // does when dragged.
                        Module1.SendMessageW(Handle(slider), 0x405, 1, 12);
                        // wParam packs the scroll code 5 in the low word and the position in the
                        // high word: 5 | 12 << 16 is 0x000C0005.
                        Module1.SendMessageW(Handle(Window(e)), 0x114, 5 | 12 << 16, Handle(slider));
                        Assert.Equal(12, *(int*)(e + d.saved));
                        // The published record reaches the probe and the image, and the change is taken.
                        Assert.Equal(12, Module1.GetImageIntensity());
                        // Neither the advanced nor the automatic change flag may stay set once the
                        // slider's change is taken.
                        Assert.False(Module1.GetAdvChange() || Module1.GetAutoChange());
                    }
                    finally
                    {
                        // Only the tab, intensity and contrast are restored here; the high voltage
                        // of 50.9 stays set when the test ends.
                        Tabs.SelectedIndex = 0;
                        Module1.SetProbeIntensity(0);
                        Module1.SetProbeContrast(0);
                    }
                });
        }

        [Fact]
        public void ThePagesSlidersChangeTheImageAndTheHighVoltage()
        {
            Frozen();
            // Mean of the 40-pixel patch at (300, 60) on a screen shot; comparing it before and
            // after a slider shows whether the image changed.
            double Patch() => ProgramFixture.Mean(ProgramFixture.Shot(), 300, 60, 40);
            // Moves slider id on the given page the same way the first test does: TBM_SETPOS, then
            // WM_HSCROLL with the position in the high word.
            void Slide(int page, int id, int position) => ProgramFixture.Ui(() =>
            {
                Control slider = Item(Page(page), id);
                Module1.SendMessageW(Handle(slider), 0x405, 1, position);
                Module1.SendMessageW(Handle(Window(Page(page))), 0x114, 5 | (uint)position << 16, Handle(slider));
            });
            double plain = Patch();
            try
            {
                // The automatic page's intensity, then its contrast; the advanced page's high voltage.
                Slide(0, 1038, 60);
                // Intensity 60 must raise the patch mean by more than 10 over the unchanged image.
                Assert.True(Patch() > plain + 10);
                // Intensity goes back to 0 before contrast moves, so the next change in the patch
                // comes from contrast alone.
                Slide(0, 1038, 0);
                Slide(0, 1039, -80);
                Assert.NotEqual(plain, Patch());
                Slide(0, 1039, 0);
                Slide(1, 1061, 80);
                // Register 0x201 read with the advanced page's slider at 80; moving it down to 20
                // must lower the value.
                int high = Sim.SimRegister(0x201);
                Slide(1, 1061, 20);
                Assert.True(Sim.SimRegister(0x201) < high);
            }
            finally
            {
                // Intensity and contrast are reset here; the advanced page's slider stays at 20.
                ProgramFixture.Ui(() => { Module1.SetProbeIntensity(0); Module1.SetProbeContrast(0); });
            }
        }

        [Fact]
        public void ImageEnhancementAppliesFieldSizeAndCompensationAndItsCheckBoxToggles()
        {
            Frozen();
            ProgramFixture.Ui(() =>
            {
                // The global field size is kept so the finally block can put it back after Apply
                // changes it.
                int fieldSize = Module1.iFieldSize;
                byte* e = Page(3);
                Tabs.SelectedIndex = 3;
                try
                {
                    // Entered as text: "12.9" in box 1228 ends up as field size 12, so the
                    // fraction is dropped; the other three boxes go into three consecutive float
                    // members.
                    Item(e, 1228).Text = "12.9";
                    Item(e, 1227).Text = "0.25";
                    Item(e, 1214).Text = "0.5";
                    Item(e, 1226).Text = "1.5";
                    ((Button)Item(e, Module1.IDC_APPLY_SETTINGS)).PerformClick();
                    Assert.Equal(12, Module1.iFieldSize);
                    Assert.Equal(new[] { 0.25f, 0.5f, 1.5f }, new[] { *(float*)(e + 2888), *(float*)(e + 2892), *(float*)(e + 2896) });

                    // The first command on 1224 turns compensation on and the second turns it off
                    // again.
                    Command(e, 1224);
                    Assert.True(Module1.bImageCompensation);
                    Command(e, 1224);
                    Assert.False(Module1.bImageCompensation);
                    // Turning compensation off writes 1.01 over the 1.5 that Apply had stored in
                    // the third float.
                    Assert.Equal(1.01f, *(float*)(e + 2896));
                }
                finally
                {
                    Tabs.SelectedIndex = 0;
                    Module1.iFieldSize = fieldSize;
                }
            });
        }

        [Fact]
        public void PicturesFollowCineAndAScanAndTheExamControlsFollowTheExam()
        {
            Frozen();
            ProgramFixture.Ui(() =>
            {
                // Widths stand in for identity: a PictureBox is taken to show a picture when its
                // width equals that picture file's width.
                int Width(void* w, int id) => ((PictureBox)Item(w, id)).Image.Width;
                // The dialog member at the offset holds a path, read by ATL.RawData.Get; the file
                // is loaded only to get its width.
                int File(byte* w, int offset) => Image.FromFile(ATL.RawData.Get(w + offset)).Width;

                byte* a = Page(0), f = Page(2);
                Tabs.SelectedIndex = 2; // the exam page shows its controls
                // The exam and calculation flags are read first so the finally block can restore
                // them.
                bool exam = Module1.GetStartExam(), calculations = Module1.GetEnableCalculations();
                try
                {
                    Module1.AutoScanSetPlayerPicture((CDlgAutoScan*)a, tagPLAYER.PLAYER_FORWARD);
                    // The forward player picture is the one whose path sits at offset 600 of the
                    // automatic dialog.
                    Assert.Equal(File(a, 600), Width(a, 1108));
                    Module1.usImage.SetImageAScan(true);
                    Module1.AutoScanSetStepControls((CDlgAutoScan*)a, true);
                    Assert.Equal(File(a, 616), Width(a, 1023));
                    Module1.usImage.SetImageAScan(false);
                    Module1.AutoScanSetStepControls((CDlgAutoScan*)a, true);
                    Assert.Equal(File(a, 608), Width(a, 1023));
                    // The two step pictures must differ in width, otherwise the checks for A-scan
                    // on and off could not tell them apart.
                    Assert.NotEqual(File(a, 608), File(a, 616));

                    *(int*)(f + 608) = 1;
                    // The int at offset 608 of the exam dialog is set to 1 before the review
                    // controls are enabled.
                    Module1.FarmEnableReviewControls((CDlgFarm*)f, true);
                    Assert.True(Item(f, 1136).Enabled && Item(f, 1137).Enabled && Item(f, 1131).Enabled);
                    Module1.FarmEnableReviewControls((CDlgFarm*)f, false);
                    // Disabling turns off 1136 and 1131; 1137 is only checked on the enabling
                    // side.
                    Assert.False(Item(f, 1136).Enabled || Item(f, 1131).Enabled);
                    Module1.SetStartExam(true);
                    Module1.SetEnableCalculations(true);
                    // With the exam started and calculations on, 1152 is shown and enabled while
                    // 1123 stays disabled.
                    Module1.FarmEnableCalculationControls((CDlgFarm*)f, true);
                    Assert.True(Item(f, 1152).Visible && Item(f, 1152).Enabled);
                    Assert.False(Item(f, 1123).Enabled);
                    Module1.SetStartExam(false);
                    Module1.FarmEnableCalculationControls((CDlgFarm*)f, true);
                    // The same call with the exam stopped enables 1123.
                    Assert.True(Item(f, 1123).Enabled);

                    TrackBar slider = (TrackBar)Item(f, 1115);
                    slider.Value = 10;
                    // From 10, command 1122 raises the slider by 2 to 12; each 1121 lowers it by
                    // 2, so two of them give 8.
                    Command(f, 1122);
                    Assert.Equal(12, slider.Value);
                    Command(f, 1121);
                    Command(f, 1121);
                    Assert.Equal(8, slider.Value);
                }
                finally
                {
                    Module1.usImage.SetImageAScan(false);
                    Module1.SetStartExam(exam);
                    Module1.SetEnableCalculations(calculations);
                    Tabs.SelectedIndex = 0;
                }
            });
        }

        [Fact]
        public void ATabSelectionShowsItsPageAndPageTwoOnlyWithTabPanes()
        {
            ProgramFixture.Ui(() =>
            {
                TabControl tabs = Tabs;
                // The tab control's native object carries bShowTabPanes, which decides whether
                // page two's dialog may be shown.
                CTabCntrlUIPages* pages = (CTabCntrlUIPages*)Module1.CWndFromHandle(Handle(tabs));
                Control advanced = tabs.TabPages[1].Controls[0], exam = tabs.TabPages[2].Controls[0];
                try
                {
                    // Selecting the advanced page shows its dialog and hides the automatic page's
                    // dialog.
                    tabs.SelectedIndex = 1;
                    Assert.True(advanced.Visible);
                    Assert.False(tabs.TabPages[0].Controls[0].Visible);
                    // With the flag at 0, selecting the exam page leaves its dialog hidden.
                    pages->bShowTabPanes = 0;
                    tabs.SelectedIndex = 2;
                    Assert.False(exam.Visible);
                    pages->bShowTabPanes = 1;
                    // WinForms raises no change when SelectedIndex is set to its current value, so
                    // page 1 comes first to make the switch back to page 2 a real change.
                    tabs.SelectedIndex = 1;
                    tabs.SelectedIndex = 2;
                    Assert.True(exam.Visible);
                }
                finally
                {
                    pages->bShowTabPanes = 1;
                    tabs.SelectedIndex = 0;
                }
            });
        }

        [Fact]
        public void TheSplashHidesAfterItsTimerAndTheAboutBoxShowsTheVersion()
        {
            // Before the splash is enabled, ShowSplashScreen returns a null handle.
            Assert.Equal(IntPtr.Zero, ProgramFixture.Ui(() => (IntPtr)Module1.ShowSplashScreen()));
            IntPtr splash = ProgramFixture.Ui(() => { Module1.SetSplashEnabled(1); return (IntPtr)Module1.ShowSplashScreen(); });
            // The returned pointer is a native window object, so Window reads its handle the way
            // it does for the dialogs.
            Control form = ProgramFixture.Ui(() => Window((void*)splash));
            Assert.True(ProgramFixture.Ui(() => form.Visible));
            // The splash must hide on its own timer within 3000 ms.
            Assert.True(ProgramFixture.WaitFor(() => !form.Visible, 3000));
            ProgramFixture.Ui(() => form.Dispose());

            ProgramFixture.Menu("Help", "About");
            ProgramFixture.Ui(() =>
            {
                // The about box opened by the menu is taken to be the newest open form.
                Form about = Application.OpenForms[Application.OpenForms.Count - 1];
                // Label 1232 must contain the version of the assembly that holds Module1.
                Assert.Contains(typeof(Module1).Assembly.GetName().Version.ToString(), ProgramFixture.FindById(about, 1232).Text);
                about.Dispose();
            });
        }

        [Fact]
        public void TheDocumentKeepsItsModifiedState()
        {
            CSeeMoreGPDoc* doc = (CSeeMoreGPDoc*)Module1.CreateSeeMoreGPDoc();
            // A new document reports no changes.
            Assert.Equal(0, Module1.HasDocumentChanges(doc));
            Module1.SetDocumentModified((CDocument*)doc, 5);
            // The modified value 5 reads back as 1.
            Assert.Equal(1, Module1.HasDocumentChanges(doc));
        }

        [Fact]
        public void APowerBroadcastIsCountedByTheChildFrame()
        {
            ProgramFixture.Ui(() =>
            {
                CChildFrame* frame = (CChildFrame*)Module1.CreateChildFrame();
                Form form = new Form();
                // RegisterWindow ties the new form to the native frame and its message map and
                // returns the window handle that messages go to.
                int h = Module1.RegisterWindow(form, (CWnd*)frame, Module1.GetChildFrameMessageMap(frame));
                // The second broadcast ends the program, so only the first is sent here.
                Module1.SendMessageW(h, 0x218, 4, 0);
                // The frame's int at offset 280 counts the broadcasts: 1 after the first.
                Assert.Equal(1, *(int*)((byte*)frame + 280));
                form.Dispose();
            });
        }

        [Fact]
        public void ClosingTheFrameRunsCloseProgram()
        {
            ProgramFixture.Ui(() =>
            {
                // A second frame with the main frame's map, so that the program goes on.
                CMainFrame* frame = (CMainFrame*)Module1.calloc(1, (uint)sizeof(CMainFrame));
                // GetMainFrameThisMessageMap is static and non-public, so it is bound by
                // reflection to the FrameMap delegate.
                var map = (FrameMap)Delegate.CreateDelegate(typeof(FrameMap), typeof(Module1).GetMethod("GetMainFrameThisMessageMap", BindingFlags.NonPublic | BindingFlags.Static));
                AFX_MSGMAP* m = map(frame);
                Form form = new Form();
                Module1.RegisterWindow(form, (CWnd*)frame, m);
                form.Show();
                // A scan is started so that the close can be seen to stop it.
                Module1.StartRunningProbe();
                try
                {
                    // Closing the form must stop the scan, set the closing flag and dispose the
                    // form.
                    form.Close();
                    Assert.False(Module1.GetScanRunning());
                    Assert.True(Module1.GetClosingProgram());
                    Assert.True(form.IsDisposed);
                }
                finally
                {
                    // The closing flag is cleared so later tests do not run with the program
                    // marked as closing.
                    Module1.SetClosingProgram(false);
                    if (Module1.GetScanRunning())
                        Module1.StopRunningProbe();
                }
            });
        }
    }
}
