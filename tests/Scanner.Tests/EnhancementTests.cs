/*
 * Checks the image-enhancement and calculation paths on the frozen or running image: bladder
 * volume text and files, the effect of each filter on a fixed synthetic frame, the filter
 * parameters written to and read from a file, and image compensation. Results are judged from
 * screen shots by pixel counts and statistics over fixed screen regions, together with values from
 * Module1 and from files written to temporary paths. Each test points the program at a temporary
 * file or folder first, so its settings and saved results never land in the program's usual
 * locations, and the finally blocks reset the menus, settings and temporary files.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace Scanner.Tests
{
    [Collection("Program")]
    public unsafe class EnhancementTests
    {
        /// <summary>
        /// Looks up the ImageEnhancement object for prbImgEnhancement on the UI thread each time
        /// the property is read.
        /// </summary>
        static ImageEnhancement Filters => ProgramFixture.Ui(() => Module1.GetImageEnhancement(Module1.prbImgEnhancement));

        /// <summary>
        /// Counts yellow pixels (red and green above 200, blue below 80) in the band x 10 to 239, y
        /// 10 to 54, where yellow text appears.
        /// </summary>
        static int Yellow(Bitmap b)
        {
            int n = 0;
            for (int x = 10; x < 240; x++)
                for (int y = 10; y < 55; y++)
                    if (b.GetPixel(x, y).R > 200 && b.GetPixel(x, y).G > 200 && b.GetPixel(x, y).B < 80)
                        n++;
            return n;
        }

        /// <summary>
        /// Standard deviation of the green channel over the 40 x 40 patch at (300, 300); 40 times
        /// 40 gives the 1600 divisor.
        /// </summary>
        static double Std(Bitmap b)
        {
            double mean = ProgramFixture.Mean(b, 300, 300, 40), sum = 0;
            for (int x = 300; x < 340; x++)
                for (int y = 300; y < 340; y++)
                    sum += (b.GetPixel(x, y).G - mean) * (b.GetPixel(x, y).G - mean);
            return Math.Sqrt(sum / 1600);
        }

        /// <summary>
        /// Largest green value in the 20 x 25 block from (285, 205).
        /// </summary>
        static int Max(Bitmap b)
        {
            int max = 0;
            for (int x = 285; x < 305; x++)
                for (int y = 205; y < 230; y++)
                    max = Math.Max(max, b.GetPixel(x, y).G);
            return max;
        }

        [Fact]
        public void ABladderScanShowsItsVolumeAndQualityAndSavesThem()
        {
            // A new folder under the temp path, unique by its GUID name, so results from other
            // runs cannot be read by mistake.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "scanner-" + Guid.NewGuid().ToString("N"))).FullName;
            // The calculations folder in use is kept so the finally block can restore it.
            string before = ProgramFixture.Ui(() => Module1.GetCalculationsFolderPath());
            ProgramFixture.ScanThenFreeze(1);
            ProgramFixture.Ui(() => Module1.SetCalculationsFolderPath(folder));
            // Calculations, Bladder volume, then Run; Freeze saves.
            ProgramFixture.Menu("Calculations", "Bladder volume");
            // The first IDC_FREEZE click runs the scan; the second, after the volume shows,
            // freezes it and writes the file.
            ProgramFixture.Click(Module1.IDC_FREEZE);
            try
            {
                // Five scans are awaited so the volume can be measured before the yellow text is
                // checked.
                Assert.True(ProgramFixture.WaitFor(() => Module1.GetTotalScans() >= 5));
                Assert.True(Yellow(ProgramFixture.Shot()) > 50);
                ProgramFixture.Click(Module1.IDC_FREEZE);

                // Saved at freeze: date, time, the peak volume (the phantom's dark region, about
                // 42 x 48 mm on the image), its quality and its cine frame.
                string[] saved = File.ReadAllText(Path.Combine(folder, "AutoBladderVolume.txt")).Split(' ');
                // Split on spaces: field 2 is the volume, which must be between 40 and 60, and
                // field 4 is the quality with a trailing percent sign.
                Assert.InRange(int.Parse(saved[2]), 40, 60);
                Assert.InRange(int.Parse(saved[4].TrimEnd('%')), 90, 100);
                Assert.True(ProgramFixture.Ui(() => Module1.usImage.GetPeakVolumeIndex()) >= 0);

                // The cine of the live scan measures its frames again and shows the volume; its
                // save waits for a customer that GetCustomer never answers.
                ProgramFixture.Ui(() => Module1.StartPlayingCine());
                // Waits until the cine has reached frame 2, so at least two frames were measured
                // again.
                Assert.True(ProgramFixture.WaitFor(() => Module1.GetCineFrameNumber() >= 2));
                ProgramFixture.Ui(() => { Module1.StopPlayingCine(); Module1.WriteAutoBladderVolumePROMETHEUS(); });
                Assert.True(Yellow(ProgramFixture.Shot()) > 50);
                string[] frames = File.ReadAllLines(Path.Combine(folder, "AutoBladderVolumes.txt"));
                Assert.True(frames.Length >= 2);
                // Each line of AutoBladderVolumes.txt is one cine frame, with its volume in the
                // second field, again between 40 and 60.
                Assert.All(frames, f => Assert.InRange(int.Parse(f.Split(' ')[1]), 40, 60));
                // The cine save leaves the freeze's single line in AutoBladderVolume.txt
                // unchanged.
                Assert.Single(File.ReadAllLines(Path.Combine(folder, "AutoBladderVolume.txt")));
            }
            finally
            {
                ProgramFixture.Ui(() =>
                {
                    if (Module1.GetScanRunning())
                        Module1.StopRunningProbe();
                    Module1.SetCalculationsFolderPath(before);
                });
                // Menu calls run outside the Ui lambda, so the calculation is turned off after the
                // folder is restored and before the folder is deleted.
                ProgramFixture.Menu("Calculations", "None");
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void EachFilterTypeChangesTheFrameAsItShould()
        {
            ProgramFixture.ScanThenFreeze();
            string file = Path.GetTempFileName();
            // Filter choices are written to this temporary file instead of the program's usual
            // parameters file.
            ProgramFixture.Ui(() => Filters.SetParamsFile(file));
            int samples = ProgramFixture.Ui(() => Module1.usImage.GetSamplesPerVector());
            byte[] frame = new byte[ProgramFixture.Ui(() => Module1.usImage.GetImageBufferSize())];
            // Seed 1 makes the same frame every run: each byte is 40 to 119, since Next(80) gives
            // 0 to 79.
            Random random = new Random(1);
            for (int i = 0; i < frame.Length; i++)
                frame[i] = (byte)(40 + random.Next(80));
            // A lone bright speck, one vector wide.
            for (int i = 400; i < 406; i++)
                frame[100 * samples + i] = 255;
            // Picks the filter from the menu, draws the same synthetic frame through DrawUSImage
            // and takes a screen shot.
            Bitmap Draw(string filter)
            {
                ProgramFixture.Menu("Filter", filter);
                ProgramFixture.Ui(() =>
                {
                    // The frame array is pinned while DrawUSImage reads it through the pointer.
                    fixed (byte* f = frame)
                        Module1.usImage.DrawUSImage(f);
                });
                return ProgramFixture.Shot();
            }
            try
            {
                Bitmap plain = Draw("None");
                Bitmap speckle = Draw("Speckle");
                Bitmap sharp = Draw("Sharpen");
                Bitmap median = Draw("Median");
                // The unfiltered speck must reach above 200 in the Max block.
                Assert.True(Max(plain) > 200);
                // Speckle smoothed, the speck kept; sharpened; the speck removed by the median.
                Assert.True(Std(speckle) < 0.9 * Std(plain) && Max(speckle) > 200);
                // Sharpening must raise the patch's standard deviation by more than 30 percent.
                Assert.True(Std(sharp) > 1.3 * Std(plain));
                Assert.True(Max(median) < 150);
            }
            finally
            {
                ProgramFixture.Menu("Filter", "None");
                File.Delete(file);
            }
        }

        [Fact]
        public void AChosenFilterIsWrittenAndReadBackAtTheNextStart()
        {
            string file = Path.GetTempFileName();
            // The filter object and the probe index are read once, outside the lambdas, and used
            // by every later call.
            ImageEnhancement filters = Filters;
            int probe = ProgramFixture.Ui(() => Module1.GetProbeIndex());
            // Outputs of ReadAcuFilterParamsFile: two ints and one filter-parameter record.
            int* back = stackalloc int[2];
            tagMISCFILTERPARAMS* read = stackalloc tagMISCFILTERPARAMS[1];
            try
            {
                ProgramFixture.Ui(() => filters.SetParamsFile(file));
                // Choosing Median from the menu writes that choice into the temporary file.
                ProgramFixture.Menu("Filter", "Median");
                // A new start has no filter until it reads the file, as InitializeProgram does.
                ProgramFixture.Ui(() => { filters.SetImageFilterEnabled(probe, false); filters.SetImageFilterType(probe, 0); });
                Assert.True(ProgramFixture.Ui(() => Module1.ReadAcuFilterParamsFile(back, read)));
                Assert.Equal(new[] { 1, 32 }, new[] { back[0], back[1] });
                // The record read back for the median choice: type 3, field size 3, gain 1.0 and
                // threshold 4.0.
                Assert.Equal(new tagMISCFILTERPARAMS { iFilterType = 3, iFieldSize = 3, fGain = 1.0f, fThreshold = 4.0f }, *read);
                Assert.True(ProgramFixture.Ui(() => Module1.GetImageFilterEnabled()));
                // Reading the file turns the filter on again, with CUSTOM_FILTER as its type.
                Assert.Equal(tagIMAGEFILTERTYPE.CUSTOM_FILTER, Module1.GetImageFilterType(probe));

                ProgramFixture.Menu("Filter", "None");
                // After None is written, reading the file leaves the filter off.
                Assert.True(ProgramFixture.Ui(() => Module1.ReadAcuFilterParamsFile(back, read)));
                Assert.False(ProgramFixture.Ui(() => Module1.GetImageFilterEnabled()));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CompensationChangesTheImageAndTurnsOffToItsNeutralParameters()
        {
            ProgramFixture.ScanThenFreeze();
            // Mean of the 40-pixel patch at (300, 60), taken from a new screen shot each call.
            double Patch() => ProgramFixture.Mean(ProgramFixture.Shot(), 300, 60, 40);
            // Contrast 30 is set before the baseline is taken, so the test can show that
            // compensation off keeps it.
            ProgramFixture.Ui(() => { Module1.SetProbeContrast(30); Module1.RedrawDisplay(); });
            double plain = Patch();
            // The image-enhancement dialog's members: the brightness and gamma that the user set.
            byte* dialog = (byte*)Module1.calloc(1u, 2912u);
            *(float*)(dialog + 2904) = 0.3f;
            *(float*)(dialog + 2868) = 1.0f;
            try
            {
                ProgramFixture.Ui(() => Module1.ToggleImageCompensation((CDlgAcuImageEnhancement*)dialog));
                // Compensation on must raise the patch mean by more than 20.
                Assert.True(Patch() > plain + 20);
                ProgramFixture.Ui(() => Module1.ToggleImageCompensation((CDlgAcuImageEnhancement*)dialog));
                // Turning compensation off writes 1.01 into the member at offset 2896.
                Assert.Equal(1.01f, *(float*)(dialog + 2896));
                // Off, the probe's contrast stays.
                Assert.InRange(Patch(), plain - 2.5, plain + 0.5);
            }
            finally
            {
                ProgramFixture.Ui(() => { Module1.SetProbeContrast(0); Module1.RedrawDisplay(); });
                // The dialog block came from Module1.calloc, so it goes back through Module1.free.
                Module1.free(dialog);
            }
        }
    }
}
