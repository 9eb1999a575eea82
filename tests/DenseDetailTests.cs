/*
 * Drives the example session with scripted player lines and checks how dense details of the stable
 * flower, grass and debris layers are previewed under the cursor, placed by a click, counted,
 * rebuilt and cleared by console commands. Each test joins its lines, runs them through
 * ExampleRun.Lines and searches the printed text. Every show report begins with "grid: ", so
 * splitting on it puts the text before the first show at index 0 and one report at each later
 * index.
 */
using Xunit;

namespace ObraTor.Tests
{
    public class DenseDetailTests
    {
        /// <summary>
        /// Holds LeftShift around the given number of upward scroll steps, each followed by a frame
        /// so that it is handled; ShiftScroll(4) gives ten lines.
        /// </summary>
        private static string[] ShiftScroll(int times)
        {
            var lines = new System.Collections.Generic.List<string> { "key LeftShift down" };
            for (int i = 0; i < times; i++)
                lines.AddRange(new[] { "scroll 1", "frame" });
            lines.Add("key LeftShift up");
            return lines.ToArray();
        }

        [Fact]
        public void FlowerPreviewFollowsTheCursorAndTheVariantAndAClickPlacesIt()
        {
            // The preview starts at (40, 40) on variant 0, then moves to (41, 40) and takes four
            // Shift scrolls before the click places it; a Ctrl scroll follows before the tool is
            // turned off.
            string output = ExampleRun.Lines(ExampleRun.Concat(
                "prop_flowers", "cursor 40 40", "frame", "show", "cursor 41 40", "frame", ShiftScroll(4), "show",
                "mouse 0 down", "frame", "mouse 0 up", "frame", "key LeftControl down", "scroll 1", "frame",
                "key LeftControl up", "prop_off", "show", "obrator_dense_detail_count"));

            string[] shows = output.Split("grid: ");
            Assert.Contains("dense details: 1", shows[1]);
            Assert.Contains("chunk 0: ObraTor_DetailLayer_StableFlowers_0 at (40, 40)", shows[1]);
            Assert.Contains("dense details: 1", shows[2]);
            Assert.Contains("chunk 0: ObraTor_DetailLayer_StableFlowers_4 at (41, 40)", shows[2]);
            Assert.Contains("chunk 0: ObraTor_DetailLayer_StableFlowers_4 at (41, 40)", shows[3]);
            // The marker is in world units at two per tile: tile (41, 40) gives x 82 and z 80, and
            // the middle value is the height.
            Assert.Contains("ObraTor_DenseDetailMarker_ObraTor_TerrainProp_Flowers_Variant_4 at (82, 20, 80)", shows[3]);
            // The Ctrl scroll went to the tool; had it reached the camera, the zoom would read 90.
            Assert.Contains("zoom: 100", shows[3]);
            Assert.Contains("ObraTor dense detail count: 1", output);
        }

        [Fact]
        public void GrassAndDebrisVariantsUseTheirStableLayers()
        {
            string output = ExampleRun.Lines(ExampleRun.Concat(
                "prop_grass", "cursor 50 50", "frame", ShiftScroll(4), "mouse 0 down", "frame", "mouse 0 up", "frame",
                "prop_debris", "cursor 300 300", "frame", ShiftScroll(2), "mouse 0 down", "frame", "mouse 0 up", "frame",
                "prop_details_grass_vanilla", "prop_off", "show"));

            Assert.Contains("success: Prop selected: Grass.", output);
            string shown = ExampleRun.LastShow(output);
            // (50, 50) lies in the first 256-tile chunk and (300, 300) in another, hence chunk 0
            // and chunk 3.
            Assert.Contains("chunk 0: ObraTor_DetailLayer_StableGrass_1 at (50, 50)", shown);
            Assert.Contains("chunk 3: ObraTor_DetailLayer_StableDebris_2 at (300, 300)", shown);
        }

        [Fact]
        public void ConsoleCommandsCountRebuildAndClear()
        {
            string output = ExampleRun.Lines(
                "prop_flowers", "cursor 40 40", "frame", "mouse 0 down", "frame", "mouse 0 up", "frame",
                "prop_bush", "cursor 60 60", "frame", "mouse 0 down", "frame", "mouse 0 up", "frame", "prop_off",
                "obrator_dense_detail_count", "obrator_rebuild_dense_details", "show",
                "obrator_clear_saved_terrain_props", "obrator_dense_detail_count",
                "obrator_clear_dense_details", "obrator_dense_detail_count", "show");

            // These checks search the whole output, so they don't tie a line to its place in it;
            // only the last check, on the final show, reads the state after both clears.
            Assert.Contains("success: ObraTor dense detail count: 2", output);
            Assert.Contains("success: Rebuilt ObraTor dense detail visuals from 2 saved entries.", output);
            Assert.Contains("dense details: 1", output);
            Assert.Contains("success: Cleared 1 ObraTor saved terrain props.", output);
            Assert.Contains("success: ObraTor dense detail count: 1", output);
            Assert.Contains("success: Cleared 1 ObraTor dense details.", output);
            Assert.Contains("success: ObraTor dense detail count: 0", output);
            Assert.Contains("dense details: 0", ExampleRun.LastShow(output));
        }
    }
}
