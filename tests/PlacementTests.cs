/*
 * Scripts rock and bush placement through the example's prop tool and checks the printed state:
 * quarter-tile snapping, refusal of overlapping or near props unless Shift is held, the rotate and
 * height keys and their limits, the inputs that stop placing, the scale of each kind, Shift and
 * Ctrl scrolls taken by the tool while other scrolls zoom the camera, and the toolbar entry
 * points. Each press and release is followed by a frame so that the session handles it.
 */
using System.IO;
using Mafi.Base;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain.Props;
using ObraTor.Example;
using Xunit;

namespace ObraTor.Tests
{
    public class PlacementTests
    {
        /// <summary>
        /// Click presses and releases the left mouse button wherever the cursor is; ClickAt first
        /// moves the cursor and lets a frame pass, so the preview sits at that spot before the
        /// click.
        /// </summary>
        private static readonly string[] Click = { "mouse 0 down", "frame", "mouse 0 up", "frame" };

        private static string[] ClickAt(string x, string y) =>
            new[] { "cursor " + x + " " + y, "frame", "mouse 0 down", "frame", "mouse 0 up", "frame" };

        [Fact]
        public void RockPreviewSnapsToQuarterTilesAndAClickPlacesIt()
        {
            // The cursor at (20.3, 30.1) snaps to the nearest quarter tile, (20.25, 30), in the
            // preview and in the placed prop.
            string output = ExampleRun.Lines(ExampleRun.Concat(
                new[] { "prop_rocks", "cursor 20.3 30.1", "frame", "show" }, Click,
                new[] { "show", "obrator_dense_detail_count" }));

            Assert.Contains("success: Prop selected: Rocks. Close console", output);
            string preview = output.Substring(0, output.LastIndexOf("grid: "));
            Assert.Contains("grid: on", preview);
            Assert.Contains("#00FF00FF TerrainProp_Stone01 at (20.25, 30)", preview);
            string placed = ExampleRun.LastShow(output);
            Assert.Contains("props: 1\n  TerrainProp_Stone01 at (20.25, 30)", placed.Replace("\r", ""));
            // No prop_off comes before this show, so the tool is still active and two instances
            // are drawn for the one placed rock; the overlap test ends with prop_off and counts
            // one instance for one prop.
            Assert.Contains("prop renderer instances: 2", placed);
            Assert.Contains("ObraTor dense detail count: 1", output);
        }

        [Fact]
        public void OverlapAndNearnessAreRefusedUnlessShiftIsHeld()
        {
            // The first rock goes to (20.25, 30); the clicks at (21, 30) and (20.25, 31) are
            // refused, and the shifted click at (21, 30) replaces the rock, leaving one prop
            // there. The checks don't say which refused click gives which warning.
            string output = ExampleRun.Lines(ExampleRun.Concat(
                new[] { "prop_rocks" }, ClickAt("20.25", "30"),
                ClickAt("21", "30"), ClickAt("20.25", "31"),
                new[] { "key LeftShift down" }, ClickAt("21", "30"),
                new[] { "key LeftShift up", "prop_off", "show", "obrator_dense_detail_count" }));

            Assert.Contains("[warning] Cannot place rock. Hold Shift while clicking to replace the existing prop.", output);
            Assert.Contains("[warning] Cannot place rock. Another prop is too close.", output);
            string shown = ExampleRun.LastShow(output).Replace("\r", "");
            Assert.Contains("props: 1\n  TerrainProp_Stone01 at (21, 30)", shown);
            Assert.Contains("prop renderer instances: 1\n  TerrainProp_Stone01 at (21, 30)", shown);
            Assert.Contains("ObraTor dense detail count: 1", shown);
        }

        [Fact]
        public void RotateAndHeightStepsStayWithinTheRockBounds()
        {
            // One R press turns the rock to 45 degrees; four E presses stop at offset 0.75 and
            // eight Q presses stop at -1, the bounds named by the test.
            string output = ExampleRun.Lines(
                "prop_rocks", "cursor 20 20", "frame",
                "key R down", "frame", "key R up",
                "key E down", "frame", "key E up", "frame", "key E down", "frame", "key E up", "frame",
                "key E down", "frame", "key E up", "frame", "key E down", "frame", "key E up", "frame", "show",
                "key Q down", "frame", "key Q up", "frame", "key Q down", "frame", "key Q up", "frame",
                "key Q down", "frame", "key Q up", "frame", "key Q down", "frame", "key Q up", "frame",
                "key Q down", "frame", "key Q up", "frame", "key Q down", "frame", "key Q up", "frame",
                "key Q down", "frame", "key Q up", "frame", "key Q down", "frame", "key Q up", "frame", "show");

            string raised = output.Substring(0, output.LastIndexOf("grid: "));
            Assert.Contains("TerrainProp_Stone01 at (20, 20) height 10 offset 0.75 scale 100% yaw 45 deg", raised);
            Assert.Contains("TerrainProp_Stone01 at (20, 20) height 10 offset -1 scale 100% yaw 45 deg", ExampleRun.LastShow(output));
        }

        [Fact]
        public void EscapeRightClickAndAnotherToolEachStopPlacing()
        {
            // Each stop input runs in its own session; afterwards the grid is off and the bush
            // preview leaves no instance or highlight behind.
            foreach (string[] stop in new[]
            {
                new[] { "key Escape down", "frame", "key Escape up" },
                new[] { "mouse 1 down", "frame", "mouse 1 up" },
                new[] { "tool remove-props" },
            })
            {
                string output = ExampleRun.Lines(ExampleRun.Concat(new[] { "prop_bush", "cursor 20 20", "frame" }, stop, new[] { "frame", "show" }));
                string shown = ExampleRun.LastShow(output);
                Assert.Contains("grid: off", shown);
                Assert.Contains("prop renderer instances: 0", shown);
                Assert.Contains("prop renderer highlights: 0", shown);
            }
        }

        [Fact]
        public void BushPlacesABushMedium()
        {
            string output = ExampleRun.Lines(ExampleRun.Concat(new[] { "prop_bush" }, ClickAt("45", "41"), new[] { "prop_off", "show" }));

            Assert.Contains("success: Prop placement deactivated.", output);
            Assert.Contains("props: 1\n  TerrainProp_BushMedium at (45, 41)", ExampleRun.LastShow(output).Replace("\r", ""));
        }

        [Fact]
        public void ShiftScrollCyclesTheRocksWithoutZooming()
        {
            // Starting from Stone01, each Shift scroll up moves one rock along (Stone02, Stone03,
            // StoneSharp01, then back to Stone01), and a scroll down from Stone01 wraps to
            // StoneSharp01.
            string output = ExampleRun.Lines(
                "prop_rocks", "cursor 20 20", "frame", "key LeftShift down",
                "scroll 1", "frame", "show", "scroll 1", "frame", "show", "scroll 1", "frame", "show",
                "scroll 1", "frame", "show", "scroll -1", "frame", "show");

            string[] shows = output.Split("grid: ");
            Assert.Contains("#00FF00FF TerrainProp_Stone02", shows[1]);
            Assert.Contains("#00FF00FF TerrainProp_Stone03", shows[2]);
            Assert.Contains("#00FF00FF TerrainProp_StoneSharp01", shows[3]);
            Assert.Contains("#00FF00FF TerrainProp_Stone01", shows[4]);
            Assert.Contains("#00FF00FF TerrainProp_StoneSharp01", shows[5]);
            Assert.DoesNotContain("zoom: 90", output);
        }

        [Fact]
        public void CtrlScrollStepsTheScaleWithinEachKindsRange()
        {
            // One Ctrl scroll down takes the default 100% to 90%; eight more would pass the
            // bottom, where rocks stop at 40% and bushes at 25%. Fifteen steps up then give 160%
            // for rocks, below the 190% that fifteen 10% steps from 40% would make, and 175% for
            // bushes.
            string[] lines = { "cursor 20 20", "frame", "key LeftControl down", "scroll -1", "frame", "show" };
            for (int i = 0; i < 8; i++)
                lines = ExampleRun.Concat(lines, new[] { "scroll -1", "frame" });
            lines = ExampleRun.Concat(lines, new[] { "show" });
            for (int i = 0; i < 15; i++)
                lines = ExampleRun.Concat(lines, new[] { "scroll 1", "frame" });

            string rock = ExampleRun.Lines(ExampleRun.Concat(new[] { "prop_rocks" }, lines, new[] { "show" }));
            string bush = ExampleRun.Lines(ExampleRun.Concat(new[] { "prop_bush" }, lines, new[] { "show" }));

            string[] rockShows = rock.Split("grid: ");
            Assert.Contains("scale 90% yaw", rockShows[1]);
            Assert.Contains("scale 40% yaw", rockShows[2]);
            Assert.Contains("scale 160% yaw", rockShows[3]);
            string[] bushShows = bush.Split("grid: ");
            Assert.Contains("scale 25% yaw", bushShows[2]);
            Assert.Contains("scale 175% yaw", bushShows[3]);
            Assert.DoesNotContain("zoom: 90", rock + bush);
        }

        [Fact]
        public void UnconsumedScrollZoomsTheCamera()
        {
            // With no tool active a scroll zooms from 100 to 90; with the rock tool active but
            // neither Shift nor Ctrl held, the next scroll also reaches the camera and gives 80.
            string output = ExampleRun.Lines("scroll 1", "frame", "show", "prop_rocks", "cursor 20 20", "scroll 1", "frame", "show");

            Assert.Contains("zoom: 90", output);
            Assert.Contains("zoom: 80", output);
        }

        [Fact]
        public void ToolbarEntryPointsStartAndStopTheSameTool()
        {
            StringWriter output = new StringWriter();
            using (ExampleSession session = new ExampleSession(output))
            {
                PropPlacement placement = session.Game.Resolver.Resolve<PropPlacement>();
                placement.StartPlacingFromToolbar(session.Game.ProtosDb.GetOrThrow<TerrainPropProto>(Ids.TerrainProps.Stone02));
                session.Execute("cursor 20 20");
                session.Execute("frame");
                session.Execute("show");
                Assert.True(placement.IsPlacementActive);
                placement.StopPlacingFromToolbar();
                session.Execute("show");
                Assert.False(placement.IsPlacementActive);
            }

            // The second show prints "grid: off", so its piece after the split starts with "off".
            string[] shows = output.ToString().Split("grid: ");
            Assert.Contains("#00FF00FF TerrainProp_Stone02 at (20, 20)", shows[1]);
            Assert.StartsWith("off", shows[2]);
            Assert.Contains("prop renderer highlights: 0", shows[2]);
        }
    }
}
