using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Fenvario.Controls;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Scanner.Tests
{
    /// <summary>The test's own calls to the simulated probe (stubs/usbsim).</summary>
    static class Sim
    {
        [DllImport("libusbsim.so")] public static extern void SimSetButton(int down);
        [DllImport("libusbsim.so")] public static extern void SimSetFpgaVersion(int value);
        [DllImport("libusbsim.so")] public static extern void SimSendBadFrames(int count);
        [DllImport("libusbsim.so")] public static extern int SimAcquisitionStarts();
        [DllImport("libusbsim.so")] public static extern int SimRegister(int addr);
        [DllImport("libusbsim.so")] public static extern void SimSetProbe(int id);

        /// <summary>Finds the probes and selects the first, as the program does.</summary>
        public static HWControls SelectProbe()
        {
            // The transfers that an earlier scan left pending end first.
            Thread.Sleep(500);
            var hw = new HWControls();
            var names = new StringCollection();
            hw.FindAllProbes(ref names);
            hw.FindMyProbe(0);
            return hw;
        }

        /// <summary>Attaches the probe model of the id and sets the program up for it as its start does.</summary>
        public static void StartWithProbe(int id)
        {
            ProgramFixture.Ui(() => { if (Module1.GetScanRunning()) Module1.StopRunningProbe(); });
            // The transfers that the scan left pending end first.
            Thread.Sleep(500);
            SimSetProbe(id);
            ProgramFixture.Ui(() =>
            {
                if (Module1.InitializeProbes() > 0)
                    Module1.SelectProbe(0);
                Control view = ProgramFixture.Form.Controls[0];
                Module1.usImage.InitializeDisplay(view.Handle, view.ClientSize.Width, view.ClientSize.Height);
                Module1.InitializePerProbeSelection();
            });
        }

        /// <summary>Runs the message loop until the condition holds or the time is up.</summary>
        public static bool Pump(System.Func<bool> done, int ms)
        {
            for (int t = 0; t < ms && !done(); t += 10)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done();
        }
    }
}
