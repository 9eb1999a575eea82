/*
 * Checks that flowers, grass, debris, bushes, rocks and rock blends come back through a save and
 * load, and that removals still work afterward. Some tests build save files by hand with
 * BlobWriter: the manager's type name, two ints, an entry count, the entries, and an empty string
 * that ends the file. The entry layout depends on the version written, and the legacy-version test
 * covers versions 0 to 3. The last test checks that the mod's Harmony patches exist only while an
 * ExampleSession is alive.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Mafi;
using Mafi.Base;
using Mafi.Core.Terrain.Props;
using Mafi.Serialization;
using Mafi.Unity.Camera;
using Mafi.Unity.InputControl;
using ObraTor.Example;
using Xunit;

namespace ObraTor.Tests
{
    public class SaveLoadTests
    {
        /// <summary>
        /// The file name is fixed per test, so each run overwrites the file from the run before.
        /// </summary>
        private static string SavePath(string name) => Path.Combine(Path.GetTempPath(), "obrator-test-" + name + ".sav");

        [Fact]
        public void DetailsBushesAndRocksComeBackAfterALoad()
        {
            string save = SavePath("all");
            // Places three dense details (flowers, grass, debris), one bush and two rocks at (60,
            // 60) and (70, 60), then saves and loads. That gives 3 props and a count of 6.
            // Removing the rock at (70, 60) afterward leaves 5.
            string output = ExampleRun.Lines(
                "prop_flowers", "cursor 40 40", "frame", "mouse 0 down", "frame", "mouse 0 up", "frame",
                "prop_grass", "cursor 50 50", "frame", "mouse 0 down", "frame", "mouse 0 up", "frame",
                "prop_debris", "cursor 300 300", "frame", "mouse 0 down", "frame", "mouse 0 up", "frame",
                "prop_bush", "cursor 45 41", "frame", "mouse 0 down", "frame", "mouse 0 up", "frame",
                "prop_rocks", "cursor 60 60", "frame", "key E down", "frame", "key E up", "frame",
                "mouse 0 down", "frame", "mouse 0 up", "frame",
                "cursor 70 60", "frame", "mouse 0 down", "frame", "mouse 0 up", "frame", "prop_off",
                "save " + save, "load " + save, "frame 3", "show", "obrator_dense_detail_count",
                "tool remove-props", "cursor 70 60", "frame", "mouse 0 down", "frame", "mouse 0 up", "frame",
                "obrator_dense_detail_count");

            string shown = ExampleRun.LastShow(output);
            Assert.Contains("chunk 0: ObraTor_DetailLayer_StableFlowers_0 at (40, 40)", shown);
            Assert.Contains("chunk 0: ObraTor_DetailLayer_StableGrass_0 at (50, 50)", shown);
            // The debris at (300, 300) is expected in chunk 3, while the two details near the
            // origin stay in chunk 0.
            Assert.Contains("chunk 3: ObraTor_DetailLayer_StableDebris_0 at (300, 300)", shown);
            Assert.Contains("props: 3", shown);
            Assert.Contains("prop renderer instances: 3", shown);
            Assert.Contains("TerrainProp_Stone01 at (60, 60) height 10 offset 0.25", shown);
            Assert.Contains("ObraTor dense detail count: 6", shown);
            Assert.Contains("ObraTor dense detail count: 5", output);
        }

        [Theory]
        [InlineData(0, "StableFlowers_0")]
        [InlineData(1, "StableFlowers_0")]
        [InlineData(2, "StableFlowers_4")]
        [InlineData(3, "StableFlowers_4")]
        public void OlderDenseDetailSavesAreRead(int version, string layer)
        {
            string save = SavePath("v" + version);
            using (FileStream file = File.Create(save))
            {
                BlobWriter writer = new BlobWriter(file);
                writer.WriteString(typeof(DenseDetailManager).FullName);
                writer.WriteInt(1);
                // Versions 0 to 2 write one flower entry in the older layout. Version 3 writes two
                // mixed entries, a rock and then a flower, which is why the count becomes 2.
                writer.WriteInt(version);
                writer.WriteInt(version >= 3 ? 2 : 1);
                if (version >= 3)
                    WriteMixedEntry(writer, 1, Ids.TerrainProps.Stone01.Value, 60f, 60f, 0, 60);
                if (version >= 3)
                    WriteMixedEntry(writer, 0, DecorIds.TerrainProps.Flowers.Value, 81f, 81f, 4, 40);
                else
                {
                    writer.WriteString(DecorIds.TerrainProps.Flowers.Value);
                    // In the older layout, each flower entry holds its prototype id, a prefab path
                    // and four floats.
                    writer.WriteString("Assets/Base/Terrain/Details/Flowers.prefab");
                    foreach (float value in new[] { 81f, 20f, 81f, 3f })
                        writer.WriteFloat(value);
                    // Version 1 adds three more floats, and version 2 also adds an int. That int
                    // is 4, and the expected results show it read back as the StableFlowers_4
                    // layer, while versions 0 and 1 fall back to StableFlowers_0.
                    if (version >= 1)
                        foreach (float value in new[] { 0f, 90f, 0f })
                            writer.WriteFloat(value);
                    if (version >= 2)
                        writer.WriteInt(4);
                }

                // The empty string is written after the entries and ends the blob.
                writer.WriteString("");
                writer.FlushDelayed();
            }

            string output = ExampleRun.Lines("load " + save, "frame 3", "show", "obrator_dense_detail_count");

            string shown = ExampleRun.LastShow(output);
            Assert.Contains("ObraTor_DetailLayer_" + layer + " at (40, 40)", shown);
            // Rocks exist only in the version 3 mixed layout, so older versions must load with no
            // props.
            Assert.Contains(version >= 3 ? "TerrainProp_Stone01 at (60, 60)" : "props: 0", shown);
            Assert.Contains("ObraTor dense detail count: " + (version >= 3 ? 2 : 1), output);
        }

        [Fact]
        public void AClickAfterALoadRemovesTheClickedDetailWhenAnEarlierOneCouldNotBeRebuilt()
        {
            string save = SavePath("unplaced");
            using (FileStream file = File.Create(save))
            {
                BlobWriter writer = new BlobWriter(file);
                writer.WriteString(typeof(DenseDetailManager).FullName);
                writer.WriteInt(1);
                writer.WriteInt(3);
                writer.WriteInt(2);
                // The first flower sits at world (1200, 1200), far from the second one. The test
                // expects it to fail to rebuild and log the bridge failure.
                WriteMixedEntry(writer, 0, DecorIds.TerrainProps.Flowers.Value, 1200f, 1200f, 0, 600);
                WriteMixedEntry(writer, 0, DecorIds.TerrainProps.Flowers.Value, 80f, 80f, 0, 40);
                writer.WriteString("");
                writer.FlushDelayed();
            }

            // After the click removes the flower at (40, 40), the file is saved and loaded again.
            // No dense details are shown, but the count stays at 1, so the entry that failed to
            // rebuild is still carried through the second save.
            string output = ExampleRun.Lines("load " + save, "frame 3", "tool remove-props", "cursor 40 40", "frame",
                "mouse 0 down", "frame", "mouse 0 up", "frame", "save " + save, "load " + save, "frame 3", "show",
                "obrator_dense_detail_count");

            Assert.Contains("ObraTor vanilla detail bridge failed", output);
            Assert.Contains("dense details: 0", ExampleRun.LastShow(output));
            Assert.Contains("ObraTor dense detail count: 1", ExampleRun.LastShow(output));
        }

        /// <summary>Bushes and rocks are kept in tiles, dense details in world units.</summary>
        private static void WriteMixedEntry(BlobWriter writer, int type, string protoId, float x, float z, int variant, int tile)
        {
            // The type tag is 1 for the rock entry and 0 for the flower entries.
            writer.WriteInt(type);
            writer.WriteString(protoId);
            writer.WriteString("");
            // The seven floats are x, 10, z, 1 and three zeros. For example, the flower written
            // with x 80 and tile 40 is expected back at (40, 40).
            foreach (float value in new[] { x, 10f, z, 1f, 0f, 0f, 0f })
                writer.WriteFloat(value);
            writer.WriteInt(variant);
            // The same tile value is written for both ints.
            writer.WriteInt(tile);
            writer.WriteInt(tile);
            writer.WriteString("");
        }

        [Fact]
        public void RockBlendsAreReplacedKeptAcrossALoadAndDroppedWithTheirRock()
        {
            string save = SavePath("blends");
            StringWriter output = new StringWriter();
            using (ExampleSession session = new ExampleSession(output))
            {
                foreach (string line in new[] { "prop_rocks", "cursor 60 60", "frame", "mouse 0 down", "frame", "mouse 0 up", "frame", "prop_off" })
                    session.Execute(line);
                TerrainPropData rock = new List<TerrainPropData>(session.Game.Resolver.Resolve<TerrainPropsManager>().TerrainProps.Values)[0];
                TerrainPropProto stone02 = session.Game.ProtosDb.GetOrThrow<TerrainPropProto>(Ids.TerrainProps.Stone02);
                RockBlendManager blends = session.Game.Resolver.Resolve<RockBlendManager>();
                // Adds two Stone02 blends at x 61 and 62, so the first show has 3 renderer
                // instances: the rock and both blends.
                blends.AddOrReplaceBlends(rock, new List<TerrainPropData> { Blend(stone02, rock, 61), Blend(stone02, rock, 62) });
                session.Execute("show");
                // Replacing with the single blend at 63 drops both earlier blends, so the count
                // goes down to 2 and x 61 is gone. After the load it is still 2, and removing the
                // rock clears all of them to 0.
                blends.AddOrReplaceBlend(rock, Blend(stone02, rock, 63));
                foreach (string line in new[] { "show", "save " + save, "load " + save, "frame 3", "show",
                    "tool remove-props", "cursor 60 60", "frame", "mouse 0 down", "frame", "mouse 0 up", "frame", "show" })
                    session.Execute(line);
            }

            string[] shows = output.ToString().Split("grid: ");
            Assert.Contains("prop renderer instances: 3", shows[1]);
            Assert.Contains("TerrainProp_Stone02 at (62, 60)", shows[1]);
            Assert.Contains("prop renderer instances: 2", shows[2]);
            Assert.Contains("TerrainProp_Stone02 at (63, 60)", shows[2]);
            Assert.DoesNotContain("(61, 60)", shows[2]);
            Assert.Contains("prop renderer instances: 2", shows[3]);
            Assert.Contains("TerrainProp_Stone02 at (63, 60)", shows[3]);
            Assert.Contains("prop renderer instances: 0", shows[4]);
        }

        /// <summary>
        /// Copies the rock's variant, Y position, placement height and scale, so the blend differs
        /// from the rock only in X. All rotations and the thickness are zero.
        /// </summary>
        private static TerrainPropData Blend(TerrainPropProto proto, TerrainPropData rock, int x) =>
            new TerrainPropData(proto, rock.Variant, new Tile2f(Fix32.FromInt(x), rock.Position.Y), rock.PlacedAtHeight,
                rock.Scale, AngleSlim.Zero, AngleSlim.Zero, AngleSlim.Zero, ThicknessTilesF.Zero);

        [Fact]
        public void DisposeRemovesTheModsPatches()
        {
            var targets = new[]
            {
                AccessTools.Method(typeof(PropsRemovalInputController), "InputUpdate"),
                AccessTools.Method(typeof(PropsRemovalInputController), "Deactivate"),
                AccessTools.Method(typeof(CameraController), "InputUpdate"),
            };
            using (new ExampleSession(new StringWriter()))
            {
                foreach (var target in targets)
                    Assert.Contains("ObraTor", Harmony.GetPatchInfo(target).Owners);
            }

            foreach (var target in targets)
                Assert.DoesNotContain("ObraTor", (IEnumerable<string>)Harmony.GetPatchInfo(target)?.Owners ?? new string[0]);
        }
    }
}
