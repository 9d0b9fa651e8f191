/*
 * Tests distance, circle, angle, area, pointer and annotation measurements, and the urology, AFI
 * and OB calculations, on a frozen image by sending mouse messages to the view and reading the
 * results back. Each test picks a tool or calculation from the menus, drags through screen points,
 * and compares labels and result strings with values worked from the image's millimetres per
 * pixel, then checks what was drawn by counting yellow or white pixels in screen regions. The
 * graphics object's private entities and result list are read by reflection. The constructor
 * freezes the scan and waits for drawing to settle; Dispose resets every measurement, calculation,
 * zoom and overlay flag so each test starts clean.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Scanner.Tests
{
    /// <summary>Measurements on a frozen image, through the view's messages and Module1's calls.</summary>
    [Collection("Program")]
    public unsafe class MeasurementTests : IDisposable
    {
        /// <summary>
        /// The Win32 mouse messages WM_MOUSEMOVE, WM_LBUTTONDOWN, WM_LBUTTONUP and
        /// WM_LBUTTONDBLCLK.
        /// </summary>
        const uint Down = 0x201, Move = 0x200, Up = 0x202, DblClk = 0x203;

        public MeasurementTests()
        {
            // Loops until the total scan count is the same after a 100 ms sleep: n starts at -1,
            // so the first pass always runs; the loop ends when the count read in the condition
            // equals the count read before the sleep.
            ProgramFixture.ScanThenFreeze();
            // A frame read before the freeze may still be drawn; wait until none comes.
            for (int n = -1; n != ProgramFixture.Ui(() => Module1.GetTotalScans());)
            {
                n = ProgramFixture.Ui(() => Module1.GetTotalScans());
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Turns off each mode a test may have set, then clears the results and entities and
        /// redraws, so no measurement is left on screen for the next test.
        /// </summary>
        public void Dispose()
        {
            ProgramFixture.Ui(() =>
            {
                Module1.SetInMeasurementsDialog(false);
                Module1.SetPerformingCalculations(false);
                Module1.SetCalculationType(tagCALCULATIONTYPE.CALCULATIONS_NONE);
                Module1.SetMeasurementType(tagMEASUREMENT.MEAS_DESELECT);
                Module1.SetMeasurementsFinished(false);
                Module1.SetInAnnotation(false);
                Module1.SetZoom(false);
                // The zoomed image is reset only when it is actually scaled up.
                if (Module1.GetZoomScale() > 1f)
                    Module1.ResetZoomImage();
                Module1.SetCenterline(false);
                Module1.SetBiopsyGuide(false);
                Module1.SetStatusMessage("");
                Module1.ClearCalculationsMeasurements();
                Module1.RemoveAllEntities();
                Module1.RedrawDisplay();
            });
        }

        static float MmPerPixel => ProgramFixture.Ui(() => Module1.usImage.GetMMPerPixelScale());

        static void Send(uint message, int x, int y, uint wParam = 1)
        {
            // lParam packs the view's client point as y << 16 | x, so (220, 150) becomes
            // 0x009600DC; wParam 1 marks the left button as held, and releases pass 0.
            ProgramFixture.Ui(() => Module1.SendMessageW((int)((CWnd*)Module1.pView)->m_hWnd, message, wParam, y << 16 | x));
        }

        /// <summary>
        /// Chooses the measurement in the Measure menu, then presses at the first point, moves through
        /// the others and releases at the last.
        /// </summary>
        static void Drag(string measurement, params int[] xy)
        {
            ProgramFixture.Menu("Measure", measurement);
            Send(Down, xy[0], xy[1]);
            for (int i = 2; i < xy.Length; i += 2)
                Send(Move, xy[i], xy[i + 1]);
            // The release uses the last pair again, so Drag("Distance", 220, 150, 260, 180, 320,
            // 150) presses at (220, 150), moves to (260, 180) and (320, 150), and releases at
            // (320, 150).
            Send(Up, xy[xy.Length - 2], xy[xy.Length - 1], 0);
        }

        static tagPOINT P(int x, int y) => new tagPOINT { x = x, y = y };

        static void Line(int x1, int y1, int x2, int y2) => ProgramFixture.Ui(() => Module1.DrawDistanceEntity(P(x1, y1), P(x2, y2)));

        /// <summary>
        /// Counts yellow pixels (red and green above 200, blue below 80) in the half-open box from
        /// (x0, y0) to (x1, y1).
        /// </summary>
        static int Yellow(Bitmap b, int x0, int y0, int x1, int y1)
        {
            int n = 0;
            for (int x = x0; x < x1; x++)
                for (int y = y0; y < y1; y++)
                    if (b.GetPixel(x, y).R > 200 && b.GetPixel(x, y).G > 200 && b.GetPixel(x, y).B < 80)
                        n++;
            return n;
        }

        /// <summary>
        /// Reads a non-public instance field of the USImageGraphics object behind measGraphics.
        /// </summary>
        static object Field(string name) => typeof(USImageGraphics).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(Module1.GetImageGraphics((ImageGraphicsHandle*)Module1.measGraphics));

        /// <summary>The text of the newest entity, and the listed results.</summary>
        static string LastLabel() => ProgramFixture.Ui(() =>
        {
            IList entities = (IList)Field("entities");
            object e = entities[entities.Count - 1];
            // The entity's type is reached only by reflection, so its public Text field is read
            // the same way.
            return (string)e.GetType().GetField("Text").GetValue(e);
        });

        /// <summary>
        /// The result list is copied on the UI thread, so later changes to the program's list do
        /// not alter what a test compares.
        /// </summary>
        static List<string> Results() => ProgramFixture.Ui(() => new List<string>((List<string>)Field("sMeasurementResult")));

        static int Entities => ProgramFixture.Ui(() => Module1.GetNoOfMeasurementEntities());
        static int Distances => ProgramFixture.Ui(() => Module1.GetNoOfDistanceMeasurements());

        [Fact]
        public void ADraggedDistanceIsMeasuredInMillimetres()
        {
            Drag("Distance", 220, 150, 260, 180, 320, 150);
            // The line of the first move was taken back: one line, one distance, from the press.
            Assert.Equal(1, Entities);
            Assert.Equal(1, Distances);
            // The drawn line runs 100 pixels from (220, 150) to (320, 150), so its length is 100 *
            // MmPerPixel mm, compared to 3 decimal places.
            Assert.Equal(100 * MmPerPixel, ProgramFixture.Ui(() => Module1.CalculateDistance(P(220, 150), P(320, 150))), 3);
            // The label is in centimetres: 100 pixels times MmPerPixel, divided by 10.
            Assert.Equal(string.Format("1: {0:N2} cm", 10 * MmPerPixel), LastLabel());
            Bitmap shot = ProgramFixture.Shot();
            // Yellow along y 148 to 152 shows the line from press to release; none near (260, 180)
            // shows the first move's line was erased.
            Assert.True(Yellow(shot, 230, 148, 310, 153) > 70);
            Assert.Equal(0, Yellow(shot, 255, 170, 265, 182));
            // Released, a move only shows the cursor.
            Send(Move, 400, 400, 0);
            Assert.Equal(1, Entities);
            // A graphics object that never got an image is released too.
            new USImageGraphics().Dispose();
        }

        [Fact]
        public void ACircleOnItsDiameterAndAnAngleFromTheCentre()
        {
            // A 100-pixel diameter gives d = 10 * MmPerPixel cm, the circumference pi * d and the
            // area pi * d² / 4.
            Drag("Circle", 250, 300, 350, 300);
            double d = 10 * MmPerPixel;
            Assert.Equal(string.Format("C: {0:N2} cm  A: {1:N2} cm²", Math.PI * d, Math.PI * d * d / 4), LastLabel());
            Assert.Equal(1, ProgramFixture.Ui(() => Module1.GetNoOfAerialMeasurements()));
            Assert.Equal(0, Distances);
            // Some of the circle's outline must show in the box around (300, 250), 50 pixels above
            // its centre.
            Assert.True(Yellow(ProgramFixture.Shot(), 290, 245, 310, 255) > 10);

            // The centre of the image is (320, 285).
            Drag("Angle", 420, 285, 320, 185);
            Assert.Equal("90.0°", LastLabel());
            // The ray towards (420, 285) must show yellow along y 283 to 287.
            Assert.True(Yellow(ProgramFixture.Shot(), 330, 283, 410, 288) > 60);
        }

        [Fact]
        public void AFreehandAreaIsClosedWithItsAreaAndCircumference()
        {
            // The four points trace a 100-pixel square, so side = 10 * MmPerPixel cm, the area is
            // side² and the circumference 4 * side.
            Drag("Area", 260, 150, 360, 150, 360, 250, 260, 250);
            double side = 10 * MmPerPixel;
            Assert.Equal(string.Format("A: {0:N2} cm²  C: {1:N2} cm", side * side, 4 * side), LastLabel());
            Assert.Equal(1, ProgramFixture.Ui(() => Module1.GetNoOfAerialMeasurements()));
            // After the release the line-and-area drawing mode is off.
            Assert.False(ProgramFixture.Ui(() => Module1.GetDrawLineAndArea()));
            // The closing edge from (260, 250) back to (260, 150) must show yellow along x 260.
            Assert.True(Yellow(ProgramFixture.Shot(), 255, 180, 265, 220) > 20);
        }

        [Fact]
        public void APressOutsideTheMeasurementsPlacesAPointerAndTheCursorFollowsTheMouse()
        {
            // With no measurement chosen, a press and release place a pointer entity and start an
            // annotation.
            Send(Down, 300, 150);
            Send(Up, 300, 150, 0);
            Assert.Equal(1, Entities);
            Assert.True(ProgramFixture.Ui(() => Module1.GetInAnnotation()));
            // The pointer is drawn just below and right of the press point.
            Assert.True(Yellow(ProgramFixture.Shot(), 302, 152, 318, 168) > 10);

            ProgramFixture.Menu("Measure", "Distance");
            Send(Move, 200, 400, 0);
            // With Distance chosen and no button held, a yellow cursor is drawn about 7 pixels
            // round the mouse.
            Assert.True(Yellow(ProgramFixture.Shot(), 193, 393, 208, 408) > 20);
            Send(Move, 250, 400, 0);
            Bitmap moved = ProgramFixture.Shot();
            // The cursor moves with the mouse: the old spot is cleared while the new one and the
            // earlier pointer stay.
            Assert.Equal(0, Yellow(moved, 193, 393, 208, 408));
            Assert.True(Yellow(moved, 243, 393, 258, 408) > 20);
            Assert.True(Yellow(moved, 302, 152, 318, 168) > 10);

            // Off, a press places a pointer again.
            ProgramFixture.Menu("Measure", "Off");
            Send(Down, 200, 300);
            Send(Up, 200, 300, 0);
            Assert.Equal(2, Entities);
            Assert.True(ProgramFixture.Ui(() => Module1.GetInAnnotation()));
        }

        [Fact]
        public void TheLastEntityOrAllAreRemovedAndTheRestRedrawn()
        {
            // Two lines drawn directly, at y 120 and y 160, without menu or mouse.
            Line(220, 120, 420, 120);
            Line(220, 160, 420, 160);
            // RemoveEntities returns 1 and, as the redraw shows, takes off only the newer line at
            // y 160.
            Assert.Equal(1, ProgramFixture.Ui(() => Module1.RemoveEntities()));
            ProgramFixture.Ui(() => Module1.RedrawDisplay());
            // RedrawDisplay clears both lines from the screen; the entities left are not drawn
            // until RedrawEntities.
            Assert.Equal(0, Yellow(ProgramFixture.Shot(), 230, 115, 410, 165));
            // RedrawEntities returns 1 with the remaining line and 0 once all entities are gone.
            Assert.Equal(1, ProgramFixture.Ui(() => Module1.RedrawEntities()));
            Bitmap redrawn = ProgramFixture.Shot();
            Assert.True(Yellow(redrawn, 230, 118, 410, 123) > 150);
            Assert.Equal(0, Yellow(redrawn, 230, 158, 410, 163));

            Assert.Equal(1, ProgramFixture.Ui(() => Module1.RemoveAllEntities()));
            Assert.Equal(0, ProgramFixture.Ui(() => { Module1.RedrawDisplay(); return Module1.RedrawEntities(); }));
            Assert.Equal(0, Yellow(ProgramFixture.Shot(), 230, 115, 410, 165));
        }

        [Fact]
        public void TheUrologyVolumeOfThreeDistances()
        {
            Drag("Distance", 150, 100, 250, 100);
            Drag("Distance", 150, 140, 350, 140);
            ProgramFixture.Menu("Calculations", "Urology volume");
            // With only two distances the urology volume has no result.
            Assert.Empty(Results());
            Drag("Distance", 150, 180, 450, 180);
            double d = MmPerPixel * 100;
            ProgramFixture.Menu("Calculations", "Urology volume");
            // The lengths are d, 2d and 3d mm; 0.523 times their product over 1000 gives ml, and
            // adding 5 before the integer /10 * 10 rounds to the nearest 10 ml, for example 25.1
            // ml gives 30.
            Assert.Equal(new[] { string.Format("V: {0,4:d} ml", (int)(0.523 * d * 2 * d * 3 * d / 1000 + 5) / 10 * 10) }, Results());
            Bitmap shot = ProgramFixture.Shot();
            // The result text is drawn in yellow in two rows at the left, y 75 to 95 and y 100 to
            // 120.
            Assert.True(Yellow(shot, 40, 75, 100, 95) > 20 && Yellow(shot, 40, 100, 100, 120) > 20);
        }

        [Fact]
        public void TheAfiOfFourDistancesAndTheResultsListedAndCleared()
        {
            for (int i = 1; i <= 4; i++)
            {
                // Distance i runs 50 * i pixels at y 40 * i, giving 50, 100, 150 and 200 pixels.
                Drag("Distance", 300, 40 * i, 300 + 50 * i, 40 * i);
                if (i == 2)
                {
                    ProgramFixture.Menu("Calculations", "AFI");
                    // After two distances the AFI has no result.
                    Assert.Empty(Results());
                }
            }
            ProgramFixture.Menu("Calculations", "AFI");
            // The four lengths add to 500 pixels, 500 * MmPerPixel mm, which is 50 * MmPerPixel
            // cm.
            Assert.Equal(new[] { string.Format("AFI: {0,4:N2} cm", MmPerPixel * 50) }, Results());

            ProgramFixture.Ui(() => { Module1.RemoveAllEntities(); Module1.RedrawDisplay(); });
            // Removing the entities and redrawing also clears the results text from the screen.
            Assert.Equal(0, Yellow(ProgramFixture.Shot(), 40, 75, 200, 95));
            // DisplayCalculationsMeasurements draws the kept results again without any entity.
            ProgramFixture.Ui(() => Module1.DisplayCalculationsMeasurements());
            Assert.True(Yellow(ProgramFixture.Shot(), 40, 75, 200, 95) > 20);
            ProgramFixture.Ui(() => { Module1.ClearCalculationsMeasurements(); Module1.RedrawDisplay(); Module1.DisplayCalculationsMeasurements(); });
            Assert.Empty(Results());
            // Clearing the calculations empties the result list and also the distance count.
            Assert.Equal(0, Distances);
            Assert.Equal(0, Yellow(ProgramFixture.Shot(), 40, 75, 200, 95));
        }

        [Fact]
        public void ObMeasurementsGiveTheGestationalAgeOfTheirTables()
        {
            // The head's diameters, 48.6 and 53.4 mm: a circumference of 160 mm, 18 weeks 6 days.
            ProgramFixture.Menu("Calculations", "HC");
            Assert.True(ProgramFixture.Ui(() => Module1.GetPerformingCalculations()));
            // The two distances are 250 and 275 pixels long; the OB result shows the gestational
            // age worked from them.
            Drag("Distance", 150, 300, 400, 300);
            Drag("Distance", 150, 340, 425, 340);
            ProgramFixture.Menu("Calculations", "OB");
            Assert.EndsWith("GA: 18w6d ±12d", Results()[0]);
            // A femur of 30 mm; an arm longer than its table has no age. A new type starts anew.
            ProgramFixture.Menu("Calculations", "Thigh length");
            // Choosing another calculation type removes the earlier entities.
            Assert.Equal(0, Entities);
            Drag("Distance", 150, 380, 305, 380);
            ProgramFixture.Menu("Calculations", "OB");
            // A 155-pixel femur, 15.5 * MmPerPixel cm, gives 19 weeks 2 days.
            Assert.Equal(new[] { string.Format("THIGH_LENGTH: {0:N2} cm  GA: 19w2d ±12d", MmPerPixel * 15.5) }, Results());
            ProgramFixture.Menu("Calculations", "Arm length");
            // The 400-pixel arm is beyond its table, so the result has no GA part.
            Drag("Distance", 100, 420, 500, 420);
            ProgramFixture.Menu("Calculations", "OB");
            Assert.DoesNotContain("GA", Results()[0]);
            ProgramFixture.Menu("Calculations", "None");
            Assert.False(ProgramFixture.Ui(() => Module1.GetPerformingCalculations()));
        }

        [Fact]
        public void AnAnnotationIsTypedBackspacedWrittenOutAndReadBack()
        {
            Send(Down, 300, 150);
            Send(Up, 300, 150, 0);
            // Typed on the view: its key presses come to it as WM_CHAR.
            var view = Module1.ControlOf((int)((CWnd*)Module1.pView)->m_hWnd);
            // OnKeyPress is protected, so it is invoked by reflection on the view's control, one
            // character at a time.
            MethodInfo press = typeof(System.Windows.Forms.Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance);
            // The backspace removes the R, the carriage return ends the annotation, and the !
            // typed after it is not added: the text is LIVE.
            foreach (char c in "LIVER\b\r!")
                ProgramFixture.Ui(() => press.Invoke(view, new object[] { new System.Windows.Forms.KeyPressEventArgs(c) }));
            Assert.False(ProgramFixture.Ui(() => Module1.GetInAnnotation()));
            Assert.Equal("LIVE", ProgramFixture.Ui(() =>
            {
                Module1.WriteAnnotationsToString();
                return new string(Module1.GetAnnotations());
            }));
            // The annotation text is drawn to the right of and below the pointer at (300, 150).
            Assert.True(Yellow(ProgramFixture.Shot(), 305, 155, 360, 175) > 20);
        }

        [Fact]
        public void TheStatusMessageOfAZoomedViewIsShown()
        {
            ProgramFixture.Ui(() => Module1.SetZoom(true));
            // A release in a zoomed view with no entities sets the double-click message.
            Send(Up, 300, 150, 0);
            Assert.Equal("Double click to return to full view", ProgramFixture.Ui(() => Module1.GetStatusMessage()));
            Line(220, 120, 420, 120);
            Line(220, 160, 420, 160);
            // With two lines on the zoomed view the release sets the double right-click message
            // instead.
            Send(Up, 300, 150, 0);
            Assert.Equal("Double right click to return to full view", ProgramFixture.Ui(() => Module1.GetStatusMessage()));
            ProgramFixture.Ui(() => Module1.DisplayStatusMessage(Module1.GetStatusMessage()));
            // The status message is drawn in yellow along the bottom right, x 384 to 639, y 475 to
            // 494.
            Assert.True(Yellow(ProgramFixture.Shot(), 384, 475, 640, 495) > 50);
        }

        [Fact]
        public void TheDepthAndFrequencyTextsTheCenterlineAndTheBiopsyGuide()
        {
            // Counts pixels with blue and red both above 200, which takes in the white text and
            // lines.
            static int White(Bitmap b, int x0, int y0, int x1, int y1)
            {
                int n = 0;
                for (int x = x0; x < x1; x++)
                    for (int y = y0; y < y1; y++)
                        if (b.GetPixel(x, y).B > 200 && b.GetPixel(x, y).R > 200)
                            n++;
                return n;
            }
            Bitmap plain = ProgramFixture.Shot();
            // The two texts sit at the top right in rows y 25 to 41 and y 45 to 61; the centre
            // column x 318 to 322 is free of white until the centerline is on.
            Assert.True(White(plain, 530, 25, 640, 42) > 20 && White(plain, 530, 45, 640, 62) > 20);
            Assert.Equal(0, White(plain, 318, 220, 323, 380));

            ProgramFixture.Menu("Image", "Centerline");
            ProgramFixture.Menu("Image", "Biopsy guide");
            Bitmap lines = ProgramFixture.Shot();
            Assert.True(White(lines, 318, 220, 323, 380) > 40);
            // The guide runs 20 degrees off the centerline: at y 300, about x 420.
            Assert.True(Yellow(lines, 410, 290, 430, 310) > 3);
            // Each menu item toggles, so a second choice of Centerline and Biopsy guide turns them
            // off again.
            ProgramFixture.Menu("Image", "Centerline");
            ProgramFixture.Menu("Image", "Biopsy guide");
            Bitmap off = ProgramFixture.Shot();
            Assert.Equal(0, White(off, 318, 220, 323, 380));
            Assert.Equal(0, Yellow(off, 410, 290, 430, 310));
        }

        [Fact]
        public void ADoubleClickResetsTheZoomAndRemovesTheEntities()
        {
            ProgramFixture.Menu("Image", "Zoom");
            // The Zoom menu item must scale the image above 1.
            Assert.True(ProgramFixture.Ui(() => Module1.GetZoomScale()) > 1f);
            Line(220, 120, 420, 120);
            // A double click returns to scale 1, turns zoom off and removes the entities, so the
            // line at y 120 is gone from the screen.
            Send(DblClk, 300, 150);
            Assert.Equal(1f, ProgramFixture.Ui(() => Module1.GetZoomScale()));
            Assert.False(ProgramFixture.Ui(() => Module1.GetZoom()));
            Assert.Equal(0, Entities);
            Assert.Equal(0, Yellow(ProgramFixture.Shot(), 230, 115, 410, 125));
        }

        [Fact]
        public void AReleaseDuringCalculationsKeepsTheRequiredDistances()
        {
            // Picks the calculation, sets the finished flag, draws the given number of lines at y
            // 100, 140, 180 and so on, releases at (300, 150), and returns whether calculations
            // are still running.
            bool Release(string calculation, int lines, bool finished)
            {
                ProgramFixture.Menu("Calculations", calculation);
                ProgramFixture.Ui(() => Module1.SetMeasurementsFinished(finished));
                for (int i = 0; i < lines; i++)
                    Line(220, 100 + 40 * i, 420, 100 + 40 * i);
                Send(Up, 300, 150, 0);
                return ProgramFixture.Ui(() => Module1.GetPerformingCalculations());
            }

            // Finished with the required count, the newest distance and its line are dropped:
            // leg length needs 2, the others 3; only leg length and calipers go on calculating.
            Assert.True(Release("Leg length", 2, true));
            Assert.Equal(1, Distances);
            Assert.Equal(1, Entities);
            // Choosing a new type removes earlier entities, so of the three calipers lines two
            // remain after the newest is dropped.
            Assert.True(Release("Distance on calipers", 3, true));
            Assert.Equal(2, Entities);
            // HC also keeps its two distances but stops calculating.
            Assert.False(Release("HC", 3, true));
            Assert.Equal(2, Distances);
            // A leg length with one distance is not finished yet, so the line stays.
            Assert.True(Release("Leg length", 1, true));
            Assert.False(ProgramFixture.Ui(() => Module1.GetMeasurementsFinished()));
            Assert.Equal(1, Entities);
            // Below the count with nothing to redraw, calculations are off.
            Assert.False(Release("AC", 0, false));

            // Without calculations, measurements are off once only one entity is left.
            ProgramFixture.Menu("Calculations", "None");
            ProgramFixture.Ui(() => Module1.SetMeasurements(true));
            // A release with calculations off and measurements on leaves measurements on at first.
            Send(Up, 300, 150, 0);
            Assert.True(ProgramFixture.Ui(() => Module1.GetMeasurements()));
            Line(220, 100, 420, 100);
            Send(Up, 300, 150, 0);
            // After one line is drawn, the next release turns measurements off.
            Assert.False(ProgramFixture.Ui(() => Module1.GetMeasurements()));
        }
    }
}
