/*
 * Drives the remove-props tool through scripted input and checks the captured text output. Each
 * test replays a shared setup that places three flowers, a bush and a rock, opens the tool, and
 * then adds its own lines. Run flattens plain strings and string arrays into one script before
 * ExampleRun.Lines executes it. Where a test has several "show" snapshots, it splits the output on
 * "grid: " so that index 1 is the first snapshot and index 2 the second.
 */
using Xunit;

namespace ObraTor.Tests
{
    public class RemovePropsTests
    {
        /// <summary>
        /// Gives a starting dense detail count of 5: flowers at (40, 40), (44, 40) and (46, 42), a
        /// bush at (45, 41) and a rock at (60, 60). Later tests check their counts against that 5.
        /// </summary>
        private static readonly string[] Setup =
        {
            "prop_flowers",
            "cursor 40 40", "frame", "mouse 0 down", "frame", "mouse 0 up",
            "cursor 44 40", "frame", "mouse 0 down", "frame", "mouse 0 up",
            "cursor 46 42", "frame", "mouse 0 down", "frame", "mouse 0 up", "frame",
            "prop_bush", "cursor 45 41", "frame", "mouse 0 down", "frame", "mouse 0 up", "frame",
            "prop_rocks", "cursor 60 60", "frame", "mouse 0 down", "frame", "mouse 0 up", "frame",
            "tool remove-props",
        };

        private static string Run(params object[] lines) =>
            ExampleRun.Lines(ExampleRun.Concat(Setup, ExampleRun.Concat(lines)));

        [Fact]
        public void HoverHighlightsAFlowerAndAClickRemovesIt()
        {
            // The first "show" captures the hover state and the second captures the state after
            // the click, so the flower count drops from 3 to 2 and the total from 5 to 4.
            string output = Run("cursor 40 40", "frame", "show", "mouse 0 down", "frame", "mouse 0 up", "frame",
                "show", "obrator_dense_detail_count");

            string[] shows = output.Split("grid: ");
            Assert.Contains("ObraTor_DenseDetailMarker_ObraTor_TerrainProp_Flowers_Variant_0 at (80, 20, 80) scale (1.12, 1.12, 1.12)", shows[1]);
            // The trailing newline makes sure the highlight marker line ends right after its
            // scale, with no " inactive" suffix, so the highlight is active while hovering.
            Assert.Contains("ObraTor_DenseDetail_HighlightMarker at (80, 20.18, 80) scale (1, 1, 1)\n", shows[1].Replace("\r", ""));
            Assert.DoesNotContain("StableFlowers_0 at (40, 40)", shows[2]);
            Assert.Contains("dense details: 2", shows[2]);
            Assert.Contains("ObraTor dense detail count: 4", output);
        }

        [Fact]
        public void DraggingARectangleRemovesOnlyTheDenseDetailsInIt()
        {
            // The rectangle from (43, 39) to (47, 43) holds the flowers at (44, 40) and (46, 42)
            // and also the bush at (45, 41). Only the two flowers go, which leaves one flower and
            // the bush, and the total falls from 5 to 3.
            string output = Run("cursor 43 39", "frame", "mouse 0 down", "frame", "cursor 47 43", "frame",
                "mouse 0 up", "frame", "show", "obrator_dense_detail_count");

            Assert.Contains("[info] ObraTor dense details removed by Ctrl+U tracked area: 2", output);
            string shown = ExampleRun.LastShow(output);
            Assert.Contains("dense details: 1", shown);
            Assert.Contains("StableFlowers_0 at (40, 40)", shown);
            Assert.Contains("TerrainProp_BushMedium at (45, 41)", shown);
            Assert.Contains("ObraTor dense detail count: 3", output);

            // A drag released off the terrain, or left when the tool closes, removes nothing later.
            foreach (string[] interrupted in new[]
            {
                new[] { "cursor 600 600", "frame", "mouse 0 up", "frame", "cursor 47 43", "frame" },
                new[] { "tool none", "mouse 0 up", "tool remove-props", "frame" },
            })
            {
                // Neither interrupted drag may log a tracked-area removal, and the count must stay
                // at the setup's 5.
                output = Run("cursor 43 39", "frame", "mouse 0 down", "frame", "cursor 47 43", "frame", interrupted,
                    "obrator_dense_detail_count");
                Assert.DoesNotContain("tracked area", output);
                Assert.Contains("ObraTor dense detail count: 5", output);
            }
        }

        [Fact]
        public void AClickOnARockRemovesItEverywhere()
        {
            // The rock is highlighted through the prop renderer rather than a dense detail marker.
            // Removing it still lowers the dense detail count from 5 to 4.
            string output = Run("cursor 60 60", "frame", "show", "mouse 0 down", "frame", "mouse 0 up", "frame",
                "show", "obrator_dense_detail_count");

            string[] shows = output.Split("grid: ");
            Assert.Contains("prop renderer highlights: 1\n  #FF0000FF TerrainProp_Stone01 at (60, 60)", shows[1].Replace("\r", ""));
            Assert.DoesNotContain("Stone01", shows[2]);
            Assert.Contains("ObraTor dense detail count: 4", output);
        }

        [Fact]
        public void RightClickEscapeAndClosingTheToolClearTheHighlights()
        {
            foreach (string[] cancel in new[]
            {
                new[] { "mouse 1 down", "frame", "mouse 1 up" },
                new[] { "key Escape down", "frame", "key Escape up" },
                new[] { "tool none" },
            })
            {
                // Each cancel path runs after a hover over the flower at (40, 40). It must put the
                // marker back to scale 1 and mark the highlight marker inactive.
                string output = Run("cursor 40 40", "frame", cancel, "show");
                string shown = ExampleRun.LastShow(output).Replace("\r", "");
                Assert.Contains("Variant_0 at (80, 20, 80) scale (1, 1, 1)", shown);
                Assert.Contains("HighlightMarker at (80, 20.18, 80) scale (1, 1, 1) inactive", shown);
            }
        }
    }
}
