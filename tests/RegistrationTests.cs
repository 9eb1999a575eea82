/*
 * Checks the registrations the mod reports through the protos command, and that the first console
 * commands of a session answer, an unknown one included.
 */
using Xunit;

namespace ObraTor.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void ProtosShowsWhatTheModRegistered()
        {
            string output = ExampleRun.Lines("protos");

            // Each check matches one report line; the flower prop lists 12 variants and its stable
            // detail layers run up to StableFlowers_11.
            Assert.Contains("toolbar category ObraTor_ToolbarCategory_FoliageDecor 'Foliage Decor' under ToolbarCategory_Forestry", output);
            Assert.Contains("detail layer ObraTor_DetailLayer_StableFlowers_11: Assets/Base/Terrain/Details/FlowersPurpleLush.png, 1 variants", output);
            Assert.Contains("terrain prop ObraTor_TerrainProp_Flowers 'Flowers': Assets/Base/Terrain/Details/Flowers.prefab, 12 variants", output);
            Assert.Contains("loose product ObraTor_Product_Mulch 'Mulch': on terrain as ObraTor_TerrainMaterial_Mulch", output);
            Assert.Contains("layers TerrainDetail_DebrisFlat 0.08, ObraTor_DetailLayer_StableFlowers_0 0,", output);
            Assert.Contains("recipe ObraTor_Recipe_ShreddingWoodToMulch: 4 Product_Wood -> 10 ObraTor_Product_Mulch, 10 s on Shredder", output);
            Assert.Contains("recipe ObraTor_Recipe_CompactingRockToDecorativeRock: 10 Product_Rock -> 1 ObraTor_Product_DecorativeRock, 10 s on Compactor", output);
            Assert.Contains("parents Research_Compactor, Research_ChemicalPlant; cost 324; unlocks ObraTor_Recipe_ShreddingWoodToMulch, ObraTor_Recipe_CompactingRockToDecorativeRock; grid (28, 11)", output);
            Assert.Contains("dumping list has Mulch: yes", output);
        }

        [Fact]
        public void TheStartRunsConsoleCommands()
        {
            // No cursor line or click is sent, so selecting and turning off the tool report
            // success without placing anything, and the unknown command prints an error line
            // rather than throwing.
            string output = ExampleRun.Lines("obrator_dense_detail_count", "prop_rocks", "frame", "prop_off", "no_such_command");

            Assert.Contains("success: ObraTor dense detail count: 0", output);
            Assert.Contains("success: Prop selected: Rocks.", output);
            Assert.Contains("success: Prop placement deactivated.", output);
            Assert.Contains("error: Unknown command: no_such_command", output);
        }
    }
}
