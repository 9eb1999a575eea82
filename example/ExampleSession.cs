/*
 * Drives a StandInGame from typed lines. The constructor clears static input, cursor and scene
 * state. LoadGame then builds a new game and loads the single concrete IMod of the mod's assembly
 * through its hooks in a fixed order: prototypes, dependencies, resolver, an optional save,
 * EarlyInit, Initialize. Execute splits a line into words and turns the first word into simulated
 * input, frames, a tool switch, a save or load, or a printed report; any other first word goes to
 * the game's console. Show and ShowProtos read state only through services resolved from the
 * current Game.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Terrain.Designation;
using Mafi.Core.Terrain.Props;
using Mafi.Unity.Camera;
using Mafi.Unity.InputControl;
using Mafi.Unity.Terrain;
using UnityEngine;

namespace ObraTor.Example
{
    /// <summary>
    /// The game's part: builds the stand-in game, loads the mod into it as the game does, and turns
    /// each line into what a player would do or see.
    /// </summary>
    public sealed class ExampleSession : IDisposable
    {
        private readonly TextWriter m_output;
        private IMod m_mod;
        /// <summary>
        /// Number of protos the new game held before the mod registered any; ShowProtos skips this
        /// many from the start of InOrder so that it lists only what was added afterwards.
        /// </summary>
        private int m_baseProtoCount;

        public StandInGame Game { get; private set; }

        public ExampleSession(TextWriter output)
        {
            m_output = output;
            // Log.Output is static, so log lines from the game and the mod go to the same writer
            // as the command output.
            Log.Output = output;
            // Input, the mouse-over tile and the scene are static, so they are cleared here;
            // otherwise state from an earlier session in the same process would carry into this
            // one.
            Input.Reset();
            TerrainCursor.MouseOverTile = null;
            Scene.Clear();
            // A null save means a fresh game, and the mod's hooks are told that no save is being
            // loaded.
            LoadGame(null);
        }

        /// <summary>A fresh game with the mod loaded; from a save when one is given.</summary>
        private void LoadGame(Stream save)
        {
            Game = new StandInGame();
            // Read right after the game is created and before RegisterPrototypes, so the count
            // covers only what the game holds by itself.
            m_baseProtoCount = Game.ProtosDb.InOrder.Count;
            // Single throws when the assembly holding Mod has no concrete IMod implementation or
            // more than one, so exactly one must exist.
            Type modType = typeof(Mod).Assembly.GetTypes().Single(t => typeof(IMod).IsAssignableFrom(t) && !t.IsAbstract);
            // The mod type needs a public constructor that takes a ModManifest; the manifest is
            // named after the mod's assembly.
            m_mod = (IMod)Activator.CreateInstance(modType, new ModManifest(modType.Assembly.GetName().Name));
            Game.AddAssembly(modType.Assembly);
            m_mod.RegisterPrototypes(new ProtoRegistrator(Game.ProtosDb));
            // The last argument is true only when a save is being loaded; Initialize below gets
            // the same flag.
            m_mod.RegisterDependencies(Game.DependencyBuilder, Game.ProtosDb, save != null);
            Game.BuildResolver();
            // The save is read after the resolver is built and before EarlyInit and Initialize, so
            // both hooks run on the loaded game.
            if (save != null)
                Game.Load(save);
            m_mod.EarlyInit(Game.Resolver);
            m_mod.Initialize(Game.Resolver, save != null);
        }

        /// <summary>
        /// Disposes only the mod, and only when it implements IDisposable; the game object stays
        /// until LoadGame replaces it.
        /// </summary>
        public void Dispose() => (m_mod as IDisposable)?.Dispose();

        public void Execute(string line)
        {
            // RemoveEmptyEntries drops repeated spaces, so "key  A   down" gives three words, and
            // a blank line gives none and is ignored. The commands read words by index without
            // checking the count, so a missing argument throws.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;

            UnityInputMgr inputMgr = Game.Resolver.Resolve<UnityInputMgr>();
            switch (words[0])
            {
                case "cursor":
                    // "cursor 10.5 3" sets the tile to raw Fix32 values 688128 and 196608 (the
                    // value times 65536); its Tile2i floors these to (10, 3).
                    TerrainCursor.MouseOverTile = new Tile2f(ParseFloat(words[1]).ToFix32(), ParseFloat(words[2]).ToFix32());
                    break;
                case "key":
                    // The key name must match a KeyCode member exactly, such as LeftShift; any
                    // third word other than "down" releases the key.
                    Input.SetKey(Enum.Parse<KeyCode>(words[1]), words[2] == "down");
                    break;
                case "mouse":
                    Input.SetMouseButton(int.Parse(words[1], CultureInfo.InvariantCulture), words[2] == "down");
                    break;
                case "scroll":
                    Input.SetScroll(ParseFloat(words[1]));
                    break;
                case "frame":
                    // "frame" alone runs one frame and "frame 5" runs five; a count of zero or
                    // below runs none.
                    int frames = words.Length > 1 ? int.Parse(words[1], CultureInfo.InvariantCulture) : 1;
                    for (int i = 0; i < frames; i++)
                        Game.RunFrame();
                    break;
                // Both "tool" cases need a matching second word; "tool" with any other word falls
                // through to default and goes to the console as a command named "tool".
                case "tool" when words[1] == "remove-props":
                    inputMgr.ActivateNewController(Game.Resolver.Resolve<PropsRemovalInputController>());
                    break;
                case "tool" when words[1] == "none":
                    inputMgr.DeactivateActiveController();
                    break;
                case "save":
                    // File.Create overwrites an existing file; the stream is closed before the
                    // message is written.
                    using (FileStream file = File.Create(words[1]))
                        Game.Save(file);
                    m_output.WriteLine("saved " + words[1]);
                    break;
                case "load":
                    // The current mod is disposed before the save is opened, and LoadGame then
                    // replaces both Game and m_mod.
                    Dispose();
                    using (FileStream file = File.OpenRead(words[1]))
                        LoadGame(file);
                    m_output.WriteLine("loaded " + words[1]);
                    break;
                case "show":
                    Show();
                    break;
                case "protos":
                    ShowProtos();
                    break;
                default:
                    // The first word is the command name and the remaining words are its
                    // arguments.
                    m_output.WriteLine(Game.RunConsoleCommand(words[0], words.Skip(1).ToArray()));
                    break;
            }
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse the same on any machine; a comma is read as a group
        /// separator, so "1,5" gives 15.
        /// </summary>
        private static float ParseFloat(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private void Show()
        {
            TerrainRenderer terrainRenderer = Game.Resolver.Resolve<TerrainRenderer>();
            TerrainPropsRenderer propsRenderer = Game.Resolver.Resolve<TerrainPropsRenderer>();
            m_output.WriteLine("grid: " + (terrainRenderer.GridLinesShown ? "on" : "off"));
            m_output.WriteLine("zoom: " + Game.Resolver.Resolve<CameraController>().Zoom.ToString(CultureInfo.InvariantCulture));

            var props = Game.Resolver.Resolve<TerrainPropsManager>().TerrainProps.Values.ToList();
            m_output.WriteLine("props: " + props.Count);
            props.ForEach(p => m_output.WriteLine("  " + p));

            // The SelectMany index is the chunk's position in Chunks, so "chunk 2" is the third
            // chunk; the details of all chunks go into one list, chunk by chunk.
            var details = terrainRenderer.Chunks.SelectMany((c, i) => c.RenderedDetails.Select(d => (Chunk: i, d.LayerIndex, d.Tile))).ToList();
            m_output.WriteLine("dense details: " + details.Count);
            // The layer id comes from GetDetailLayer, which is looked up by the detail's
            // LayerIndex.
            details.ForEach(d => m_output.WriteLine("  chunk " + d.Chunk + ": " + terrainRenderer.GetDetailLayer(d.LayerIndex).Id + " at " + d.Tile));

            var instances = propsRenderer.Instances.ToList();
            m_output.WriteLine("prop renderer instances: " + instances.Count);
            instances.ForEach(p => m_output.WriteLine("  " + p));
            var highlights = propsRenderer.Highlights.ToList();
            m_output.WriteLine("prop renderer highlights: " + highlights.Count);
            highlights.ForEach(h => m_output.WriteLine("  " + h.Color + " " + h.Data));

            m_output.WriteLine("objects: " + Scene.Objects.Count);
            foreach (GameObject gameObject in Scene.Objects)
            {
                // " inactive" is appended only when the object's own active flag is off.
                m_output.WriteLine("  " + gameObject.name + " at " + gameObject.transform.position + " scale "
                    + gameObject.transform.localScale + (gameObject.activeSelf ? "" : " inactive"));
            }
        }

        /// <summary>What the mod registered, after the base protos.</summary>
        private void ShowProtos()
        {
            foreach (Proto proto in Game.ProtosDb.InOrder.Skip(m_baseProtoCount))
                m_output.WriteLine(DescribeProto(proto));

            // Matches by id, so it reports whether the dumping manager lists the mod's Mulch
            // product.
            bool mulchDumpable = Game.Resolver.Resolve<TerrainDumpingManager>().ProductsAllowedToDump
                .Any(p => p.Id == DecorIds.Products.Mulch);
            m_output.WriteLine("dumping list has Mulch: " + (mulchDumpable ? "yes" : "no"));
        }

        private static string DescribeProto(Proto proto)
        {
            // Cases are tried from top to bottom, so a proto that matches more than one pattern is
            // described by the first; protos that match none fall back to their own ToString.
            switch (proto)
            {
                case ToolbarCategoryProto category:
                    // A category without a parent leaves nothing after "under", since the null id
                    // adds an empty string.
                    return "toolbar category " + category.Id + " '" + category.Strings.Name + "' under " + category.ParentCategory?.Id;
                case DetailLayerSpecProto layer:
                    return "detail layer " + layer.Id + ": " + layer.TexturePath + ", " + layer.Variants.Length + " variants";
                case TerrainPropProto prop:
                    return "terrain prop " + prop.Id + " '" + prop.Strings.Name + "': " + prop.Graphics.PrefabPath + ", "
                        + prop.Variants.Length + " variants";
                case CountableProductProto countable:
                    return "countable product " + countable.Id + " '" + countable.Strings.Name + "': textures "
                        + string.Join(", ", countable.Graphics.Textures);
                case LooseProductProto loose:
                    return "loose product " + loose.Id + " '" + loose.Strings.Name + "': on terrain "
                        + (loose.CanBeOnTerrain ? "as " + loose.DumpedAs.Value : "no");
                case TerrainMaterialProto material:
                    return "terrain material " + material.Id + " of " + material.MinedProduct.Id + ": layers "
                        + string.Join(", ", material.Graphics.DetailLayers.Select(l =>
                            l.Layer.Id + " " + l.Density.ToString(CultureInfo.InvariantCulture)));
                case RecipeProto recipe:
                    return "recipe " + recipe.Id + ": " + string.Join(" + ", recipe.Inputs.Select(q => q.Quantity + " " + q.Product.Id))
                        + " -> " + string.Join(" + ", recipe.Outputs.Select(q => q.Quantity + " " + q.Product.Id))
                        + ", " + recipe.Duration + " on " + recipe.Machine?.Id;
                case ResearchNodeProto node:
                    return "research " + node.Id + " '" + node.Strings.Name + "': parents "
                        + string.Join(", ", node.Parents.Select(p => p.Id)) + "; cost " + node.Cost + "; unlocks "
                        + string.Join(", ", node.RecipesToUnlock.Select(r => r.Id)) + "; grid " + node.GridPosition;
                default:
                    return proto.ToString();
            }
        }
    }
}
