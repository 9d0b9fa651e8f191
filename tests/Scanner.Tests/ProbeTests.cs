/*
 * Tests the USBProbe wrapper against the simulated hardware. Each test builds a fresh USBProbe,
 * most of them through Selected, then calls its getters and setters and reads back the values it
 * wrote with Sim.SimRegister. A USBProbe on which no probe has been found or selected answers
 * every call with a neutral value, so Selected must come first wherever a test expects real
 * answers.
 */
using Xunit;

namespace Scanner.Tests
{
    public class ProbeTests
    {
        /// <summary>
        /// Finds the one simulated probe and selects index 0. Both steps are asserted, so a missing
        /// probe fails here rather than in the caller's later checks.
        /// </summary>
        static USBProbe Selected()
        {
            var probe = new USBProbe();
            Assert.Equal(1, probe.FindProbes());
            Assert.True(probe.SelectProbe(0));
            return probe;
        }

        [Fact]
        public void ProbeIsFoundWithItsSerialNumberAndFrequencies()
        {
            var probe = Selected();
            Assert.Equal(1, probe.GetNumberAttachedProbes());
            Assert.Equal("GP350017", probe.GetProbeSerialNumber());
            Assert.Equal(3, probe.GetNumberOfProbeFrequencies(0));
            Assert.Equal(3.5f, probe.GetProbeCurrentFrequency());
            // Only index 0 exists, so selecting index 1 fails.
            Assert.False(probe.SelectProbe(1));
        }

        [Fact]
        public void WithoutAProbeEveryAnswerIsNeutral()
        {
            var probe = new USBProbe();
            Assert.Equal(0, probe.GetNumberOfProbeFrequencies(0));
            Assert.Equal(0f, probe.GetScanRadius());
            // Without a probe the frame rate is still 12, the same value the selected probe gives
            // at depth 100.
            Assert.Equal(12, probe.GetProbeFrameRate(50));
            Assert.Equal(0, probe.GetProbeMaxDepth(0));
            Assert.False(probe.StartBModeScan());
            Assert.False(probe.StartProbe());
        }

        [Fact]
        public void DepthGeometryAndFrameRate()
        {
            var probe = Selected();
            // The selected probe starts at depth 100, the 10 cm the gain test below relies on.
            Assert.Equal(100, probe.GetDepth());
            probe.SetDepth(60);
            Assert.Equal(60, probe.GetDepth());
            Assert.Equal(20, probe.GetProbeMinDepth(0));
            Assert.Equal(10, probe.GetProbeMaxDepth(0));
            Assert.Equal(20f, probe.GetScanRadius());
            // 0.628 rad is π/5, a full sector whose half angle, π/10, also appears in SdkTests'
            // scan-conversion check; it is compared to 3 decimal places.
            Assert.Equal(0.628f, probe.GetScanAngle(), 3);
            // The frame rate falls as depth grows: 40 gives 20, 60 gives 15 and 100 gives 12.
            Assert.Equal(20, probe.GetProbeFrameRate(40));
            Assert.Equal(15, probe.GetProbeFrameRate(60));
            Assert.Equal(12, probe.GetProbeFrameRate(100));
        }

        [Fact]
        public void GainsReachTheStartGainAndTheNineSlopeRegisters()
        {
            var probe = Selected();
            // With the range 0 to 100, gain 100 writes 127 and gain 0 writes -126 as a byte, which
            // reads back as 130.
            probe.SetOverallGainRange(0, 100);
            probe.SetOverallGain(100);
            Assert.Equal(127, Sim.SimRegister(0x500));
            probe.SetOverallGain(0);
            Assert.Equal(unchecked((byte)-126), Sim.SimRegister(0x500));

            // 10 cm deep: slots 0-2 take the first band, 3-5 the second, 6-8 the third.
            probe.SetGainsRange(0, 100);
            // Gains 0, 50 and 100 go to the three bands. The start register 0x501 takes the first
            // band's value, and of the eight slope registers only 0x50A and 0x50D are non-zero.
            // These two sit at the band boundaries (between slots 2 and 3, and between 5 and 6),
            // and the two equal rises of 50 give 63 and 64.
            probe.SetGains(0, 50, 100);
            Assert.Equal(unchecked((byte)-126), Sim.SimRegister(0x501));
            int[] slopes = { 0x508, 0x509, 0x50A, 0x50B, 0x50C, 0x50D, 0x50E, 0x50F };
            int[] expected = { 0, 0, 63, 0, 0, 64, 0, 0 };
            for (int i = 0; i < slopes.Length; i++)
                Assert.Equal(expected[i], Sim.SimRegister(slopes[i]));
        }

        [Fact]
        public void StartsAndStopsTheProbeAndItsScans()
        {
            var probe = Selected();
            Assert.True(probe.StartProbe());
            // StartProbe sets both 0x200 and 0x800 to 1, and StopProbe at the end clears both.
            Assert.Equal(1, Sim.SimRegister(0x200));
            Assert.Equal(1, Sim.SimRegister(0x800));
            Assert.True(probe.SetHighVoltage(50));
            Assert.Equal(127, Sim.SimRegister(0x201));

            // Register 0 reads 1 after a B-mode start, 2 after an A-mode or RF start, and 0 after
            // StopScan.
            Assert.True(probe.StartBModeScan());
            Assert.Equal(1, Sim.SimRegister(0));
            Assert.True(probe.StartAModeScan());
            Assert.Equal(2, Sim.SimRegister(0));
            Assert.True(probe.StopScan());
            Assert.True(probe.StartRFModeScan());
            Assert.Equal(2, Sim.SimRegister(0));
            Assert.True(probe.StopScan());
            Assert.Equal(0, Sim.SimRegister(0));

            Assert.True(probe.StopProbe());
            Assert.Equal(0, Sim.SimRegister(0x200));
            Assert.Equal(0, Sim.SimRegister(0x800));
        }

        [Fact]
        public unsafe void APrfIsSetAndReadBack()
        {
            var probe = Selected();
            // The setting passes unchanged to register 0x005. GetAPRF returns a pointer to a
            // float, 57.22 for setting 3, and the method is unsafe so that pointer can be
            // dereferenced.
            probe.SetAPRF(3);
            Assert.Equal(3, Sim.SimRegister(0x005));
            Assert.Equal(57.22f, *probe.GetAPRF());
        }
    }
}
