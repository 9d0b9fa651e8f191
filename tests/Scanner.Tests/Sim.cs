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
