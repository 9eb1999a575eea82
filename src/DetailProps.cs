/*
 * Registers terrain detail content into the prototype database, in two kinds: detail layer specs
 * and placeable terrain props for flowers, grass and debris. RegisterData runs the whole sequence.
 * It adds every detail layer first, then the three props. The layer step registers mixed layers,
 * which hold several variants, and then "stable" layers, where each layer repeats exactly one of
 * those variants under its own ID from the StableFlowers, StableGrass and StableDebris arrays. The
 * props reuse the same prefabs and the same atlas offsets as the layers, so the two kinds should
 * be edited together.
 */
using System.Collections.Generic;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Core.Terrain.Props;

namespace ObraTor
{
    /// <summary>
    /// Implements IModData so its RegisterData receives the registrator. The class holds no state
    /// beyond two string constants, and every helper is static and writes straight into the
    /// database it is given.
    /// </summary>
    public sealed class DetailProps : IModData
    {
        /// <summary>
        /// Preview material handed to PropGfx for all three cutout props built by
        /// CreateCutoutDetailProp.
        /// </summary>
        private const string CutoutPreviewMaterial = "Assets/Base/Terrain/Props/TerrainPropPreviewCutOut.mat";
        /// <summary>
        /// Passed as the third PropGfx argument for every cutout prop, alongside the preview
        /// material.
        /// </summary>
        private const string EmptyPlaceholder = "EMPTY";

        public void RegisterData(ProtoRegistrator registrator)
        {
            // The same database instance goes to the layer helpers and to the prop adds below.
            ProtosDb db = registrator.PrototypesDb;
            // Layers are added before any prop. Every add in this class passes required: false.
            RegisterDetailLayers(db);
            // Flowers and grass share the 0.2-tile extents and a bounding box from (-0.5, -0.5, 0)
            // to (0.5, 0.5, 1). They differ only in prefab and variant list.
            db.Add(
                CreateCutoutDetailProp(
                    DecorIds.TerrainProps.Flowers,
                    "Flowers",
                    "Placeable flowers.",
                    "Assets/Base/Terrain/Details/Flowers.prefab",
                    new RelTile2f(0.2.Tiles(), 0.2.Tiles()),
                    new Aabb(new Vector3f(-0.5f.ToFix32(), -0.5f.ToFix32(), 0.0f.ToFix32()), new Vector3f(0.5f.ToFix32(), 0.5f.ToFix32(), 1.0f.ToFix32())),
                    CreateFlowerVariants()),
                required: false);
            db.Add(
                CreateCutoutDetailProp(
                    DecorIds.TerrainProps.Grass,
                    "Grass",
                    "Placeable grass.",
                    "Assets/Base/Terrain/Details/Grass.prefab",
                    new RelTile2f(0.2.Tiles(), 0.2.Tiles()),
                    new Aabb(new Vector3f(-0.5f.ToFix32(), -0.5f.ToFix32(), 0.0f.ToFix32()), new Vector3f(0.5f.ToFix32(), 0.5f.ToFix32(), 1.0f.ToFix32())),
                    CreateGrassVariants()),
                required: false);
            // Debris is larger in footprint, with 0.25-tile extents, but its box tops out at 0.5
            // instead of 1. Its variants use the same atlas offsets as the debris detail layers.
            db.Add(
                CreateCutoutDetailProp(
                    DecorIds.TerrainProps.Debris,
                    "Debris",
                    "Placeable debris.",
                    "Assets/Base/Terrain/Details/Debris.prefab",
                    new RelTile2f(0.25.Tiles(), 0.25.Tiles()),
                    new Aabb(new Vector3f(-0.5f.ToFix32(), -0.5f.ToFix32(), 0.0f.ToFix32()), new Vector3f(0.5f.ToFix32(), 0.5f.ToFix32(), 0.5f.ToFix32())),
                    CreateDebrisVariants()),
                required: false);
        }

        /// <summary>
        /// Registers the mixed layers: three grass layers, four flower layers through
        /// RegisterFlowerDetailLayer, and one debris layer. It then adds the stable single-variant
        /// set.
        /// </summary>
        private static void RegisterDetailLayers(ProtosDb db)
        {
            // Grass and GrassLush each have one variant at atlas (0, 0). Lush differs in texture,
            // tint and a first percent argument of 130 instead of 110.
            db.Add(
                CreateDetailLayer(
                    DecorIds.DetailLayers.Grass,
                    "Assets/Base/Terrain/Details/Grass.prefab",
                    "Assets/Base/Terrain/Details/Grass.png",
                    new ColorRgba(0x93AB4C, 64),
                    ImmutableArray.Create(new DetailLayerSpecProto.DetailVariant(1, 110.Percent(), 10.Percent(), 20.Percent(), new Vector2i(0, 0), 1))),
                required: false);
            db.Add(
                CreateDetailLayer(
                    DecorIds.DetailLayers.GrassLush,
                    "Assets/Base/Terrain/Details/Grass.prefab",
                    "Assets/Base/Terrain/Details/GrassLush.png",
                    new ColorRgba(0xA0BA64, 64),
                    ImmutableArray.Create(new DetailLayerSpecProto.DetailVariant(1, 130.Percent(), 10.Percent(), 20.Percent(), new Vector2i(0, 0), 1))),
                required: false);
            // ForestGrass has two variants, and its tint's second component is 0 instead of 64.
            // Only the first variant, at (0, 0) with first argument 1, gets a stable counterpart
            // in StableGrass[2].
            db.Add(
                CreateDetailLayer(
                    DecorIds.DetailLayers.ForestGrass,
                    "Assets/Base/Terrain/Details/Grass.prefab",
                    "Assets/Base/Terrain/Details/ForestGrass.png",
                    new ColorRgba(0x93AB4C, 0),
                    ImmutableArray.Create(
                        new DetailLayerSpecProto.DetailVariant(1, 110.Percent(), 10.Percent(), 20.Percent(), new Vector2i(0, 0), 2),
                        new DetailLayerSpecProto.DetailVariant(3, 110.Percent(), 10.Percent(), 20.Percent(), new Vector2i(0, 1), 2))),
                required: false);

            RegisterFlowerDetailLayer(
                db,
                DecorIds.DetailLayers.FlowersWhite,
                "Assets/Base/Terrain/Details/FlowersWhite.png");
            RegisterFlowerDetailLayer(
                db,
                DecorIds.DetailLayers.FlowersRed,
                "Assets/Base/Terrain/Details/FlowersRed.png");
            RegisterFlowerDetailLayer(
                db,
                DecorIds.DetailLayers.FlowersYellowLush,
                "Assets/Base/Terrain/Details/FlowersYellowLush.png");
            RegisterFlowerDetailLayer(
                db,
                DecorIds.DetailLayers.FlowersPurpleLush,
                "Assets/Base/Terrain/Details/FlowersPurpleLush.png");
            // Built directly instead of through CreateDetailLayer because four of its five float
            // arguments differ from that helper's fixed values: 0.1, 0.1, 1, 0, 0 here against
            // 0.5, 0.5, 1, 1, 1. The three variants differ only in atlas offset.
            db.Add(
                new DetailLayerSpecProto(
                    DecorIds.DetailLayers.DebrisFlat,
                    "Assets/Base/Terrain/Details/Debris.prefab",
                    "Assets/Base/Terrain/Details/Debris.png",
                    0.1f,
                    0.1f,
                    1f,
                    0f,
                    0f,
                    new ColorRgba(0xA0BA64, 0),
                    ImmutableArray.Create(
                        new DetailLayerSpecProto.DetailVariant(1, 100.Percent(), 8.Percent(), 10.Percent(), new Vector2i(2, 0), 4),
                        new DetailLayerSpecProto.DetailVariant(1, 100.Percent(), 8.Percent(), 10.Percent(), new Vector2i(2, 1), 4),
                        new DetailLayerSpecProto.DetailVariant(1, 100.Percent(), 8.Percent(), 10.Percent(), new Vector2i(3, 1), 4))),
                required: false);

            // Stable layers come last and duplicate variants that are already registered above
            // under separate IDs.
            RegisterStableDetailLayers(db);
        }

        /// <summary>
        /// Fills StableFlowers indices 0 to 11 in groups of three, StableGrass 0 to 2 and
        /// StableDebris 0 to 2. Each array must be at least that long, or the indexing throws.
        /// </summary>
        private static void RegisterStableDetailLayers(ProtosDb db)
        {
            // Offsets step by 3 because each group call consumes three consecutive IDs. For
            // example, offset 3 covers StableFlowers[3], [4] and [5] for the red texture.
            RegisterStableFlowerGroup(db, 0, "Assets/Base/Terrain/Details/FlowersWhite.png");
            RegisterStableFlowerGroup(db, 3, "Assets/Base/Terrain/Details/FlowersRed.png");
            RegisterStableFlowerGroup(db, 6, "Assets/Base/Terrain/Details/FlowersYellowLush.png");
            RegisterStableFlowerGroup(db, 9, "Assets/Base/Terrain/Details/FlowersPurpleLush.png");

            // These three entries repeat the single variants of Grass, GrassLush and the first
            // ForestGrass variant, with the same prefab, texture and tint.
            db.Add(
                CreateSingleVariantDetailLayer(
                    DecorIds.DetailLayers.StableGrass[0],
                    "Assets/Base/Terrain/Details/Grass.prefab",
                    "Assets/Base/Terrain/Details/Grass.png",
                    new ColorRgba(0x93AB4C, 64),
                    new DetailLayerSpecProto.DetailVariant(1, 110.Percent(), 10.Percent(), 20.Percent(), new Vector2i(0, 0), 1)),
                required: false);
            db.Add(
                CreateSingleVariantDetailLayer(
                    DecorIds.DetailLayers.StableGrass[1],
                    "Assets/Base/Terrain/Details/Grass.prefab",
                    "Assets/Base/Terrain/Details/GrassLush.png",
                    new ColorRgba(0xA0BA64, 64),
                    new DetailLayerSpecProto.DetailVariant(1, 130.Percent(), 10.Percent(), 20.Percent(), new Vector2i(0, 0), 1)),
                required: false);
            db.Add(
                CreateSingleVariantDetailLayer(
                    DecorIds.DetailLayers.StableGrass[2],
                    "Assets/Base/Terrain/Details/Grass.prefab",
                    "Assets/Base/Terrain/Details/ForestGrass.png",
                    new ColorRgba(0x93AB4C, 0),
                    new DetailLayerSpecProto.DetailVariant(1, 110.Percent(), 10.Percent(), 20.Percent(), new Vector2i(0, 0), 2)),
                required: false);

            // The atlas offsets match the three variants of DebrisFlat and CreateDebrisVariants,
            // in the same order.
            RegisterStableDebrisLayer(db, 0, new Vector2i(2, 0));
            RegisterStableDebrisLayer(db, 1, new Vector2i(2, 1));
            RegisterStableDebrisLayer(db, 2, new Vector2i(3, 1));
        }

        /// <summary>
        /// Splits one flower texture into three layers, one per variant of
        /// RegisterFlowerDetailLayer. The arguments match that method's variants in order: first
        /// argument 1, 2, 4 with atlas (0, 0), (1, 0), (0, 1). idOffset + 2 must stay inside
        /// StableFlowers.
        /// </summary>
        private static void RegisterStableFlowerGroup(ProtosDb db, int idOffset, string texturePath)
        {
            db.Add(
                CreateSingleVariantDetailLayer(
                    DecorIds.DetailLayers.StableFlowers[idOffset],
                    "Assets/Base/Terrain/Details/Flowers.prefab",
                    texturePath,
                    new ColorRgba(0xFFFFFF, 0),
                    new DetailLayerSpecProto.DetailVariant(1, 110.Percent(), 8.Percent(), 12.Percent(), new Vector2i(0, 0), 2)),
                required: false);
            db.Add(
                CreateSingleVariantDetailLayer(
                    DecorIds.DetailLayers.StableFlowers[idOffset + 1],
                    "Assets/Base/Terrain/Details/Flowers.prefab",
                    texturePath,
                    new ColorRgba(0xFFFFFF, 0),
                    new DetailLayerSpecProto.DetailVariant(2, 110.Percent(), 8.Percent(), 12.Percent(), new Vector2i(1, 0), 2)),
                required: false);
            db.Add(
                CreateSingleVariantDetailLayer(
                    DecorIds.DetailLayers.StableFlowers[idOffset + 2],
                    "Assets/Base/Terrain/Details/Flowers.prefab",
                    texturePath,
                    new ColorRgba(0xFFFFFF, 0),
                    new DetailLayerSpecProto.DetailVariant(4, 110.Percent(), 8.Percent(), 12.Percent(), new Vector2i(0, 1), 2)),
                required: false);
        }

        /// <summary>
        /// Uses the same direct constructor and float values as DebrisFlat, with a single variant
        /// at the given atlas offset.
        /// </summary>
        private static void RegisterStableDebrisLayer(ProtosDb db, int idIndex, Vector2i atlasOffset)
        {
            db.Add(
                new DetailLayerSpecProto(
                    DecorIds.DetailLayers.StableDebris[idIndex],
                    "Assets/Base/Terrain/Details/Debris.prefab",
                    "Assets/Base/Terrain/Details/Debris.png",
                    0.1f,
                    0.1f,
                    1f,
                    0f,
                    0f,
                    new ColorRgba(0xA0BA64, 0),
                    ImmutableArray.Create(new DetailLayerSpecProto.DetailVariant(1, 100.Percent(), 8.Percent(), 10.Percent(), atlasOffset, 4))),
                required: false);
        }

        /// <summary>
        /// Wraps one variant in a one-element array and defers to CreateDetailLayer, so stable
        /// layers get the same fixed floats as the mixed non-debris layers.
        /// </summary>
        private static DetailLayerSpecProto CreateSingleVariantDetailLayer(
            Proto.ID id,
            string prefabPath,
            string texturePath,
            ColorRgba tintColorAndWeight,
            DetailLayerSpecProto.DetailVariant variant)
        {
            return CreateDetailLayer(
                id,
                prefabPath,
                texturePath,
                tintColorAndWeight,
                ImmutableArray.Create(variant));
        }

        /// <summary>
        /// All four mixed flower layers share the prefab, a tint value of 0xFFFFFF with 0, and the
        /// same three variants; only the ID and texture change per call.
        /// </summary>
        private static void RegisterFlowerDetailLayer(ProtosDb db, Proto.ID id, string texturePath)
        {
            db.Add(
                CreateDetailLayer(
                    id,
                    "Assets/Base/Terrain/Details/Flowers.prefab",
                    texturePath,
                    new ColorRgba(0xFFFFFF, 0),
                    ImmutableArray.Create(
                        new DetailLayerSpecProto.DetailVariant(1, 110.Percent(), 8.Percent(), 12.Percent(), new Vector2i(0, 0), 2),
                        new DetailLayerSpecProto.DetailVariant(2, 110.Percent(), 8.Percent(), 12.Percent(), new Vector2i(1, 0), 2),
                        new DetailLayerSpecProto.DetailVariant(4, 110.Percent(), 8.Percent(), 12.Percent(), new Vector2i(0, 1), 2))),
                required: false);
        }

        /// <summary>
        /// Fixes the five float arguments at 0.5, 0.5, 1, 1, 1 for every layer built here. The
        /// debris layers bypass this helper because they need other values.
        /// </summary>
        private static DetailLayerSpecProto CreateDetailLayer(
            Proto.ID id,
            string prefabPath,
            string texturePath,
            ColorRgba tintColorAndWeight,
            ImmutableArray<DetailLayerSpecProto.DetailVariant> variants)
        {
            return new DetailLayerSpecProto(
                id,
                prefabPath,
                texturePath,
                0.5f,
                0.5f,
                1f,
                1f,
                1f,
                tintColorAndWeight,
                variants);
        }

        /// <summary>
        /// Builds a rectangular prop whose visuals come from the given prefab plus the shared
        /// cutout preview material. The shape values are the same for every caller:
        /// Percent.Hundred, thickness from zero to half a tile, no product, and fixed interaction
        /// flags. The name and description pass through Proto.CreateStr together with the literal
        /// "HIDE".
        /// </summary>
        private static TerrainPropProto CreateCutoutDetailProp(
            Proto.ID id,
            string name,
            string description,
            string prefabPath,
            RelTile2f extents,
            Aabb boundingBox,
            ImmutableArray<TerrainPropData.PropVariant> variants)
        {
            return new TerrainPropProto(
                id,
                Proto.CreateStr(id, name, description, "HIDE"),
                TerrainPropBoundingShape.Rectangle,
                extents,
                Percent.Hundred,
                ThicknessTilesF.Zero,
                ThicknessTilesF.Half,
                ProductQuantity.None,
                canBeAmbulantTargetForEvents: true,
                variants,
                new TerrainPropProto.PropGfx(prefabPath, boundingBox, EmptyPlaceholder, CutoutPreviewMaterial, false),
                isInteractive: false,
                blocksForestGrowth: false,
                isDirectlySelectable: true);
        }

        /// <summary>
        /// Four passes of three entries produce 12 variants: the pattern (0, 0), (1, 0), (0, 1)
        /// repeated, matching the atlas offsets of the flower layers.
        /// </summary>
        private static ImmutableArray<TerrainPropData.PropVariant> CreateFlowerVariants()
        {
            List<TerrainPropData.PropVariant> variants = new List<TerrainPropData.PropVariant>();
            for (int i = 0; i < 4; i++)
            {
                variants.Add(new TerrainPropData.PropVariant(new Vector2i(0, 0), 2));
                variants.Add(new TerrainPropData.PropVariant(new Vector2i(1, 0), 2));
                variants.Add(new TerrainPropData.PropVariant(new Vector2i(0, 1), 2));
            }

            return variants.ToImmutableArray();
        }

        /// <summary>
        /// Three passes of three identical entries yield 9 variants, all at atlas (0, 0) with
        /// second argument 1. The list holds duplicates on purpose of the loop shape, not distinct
        /// offsets.
        /// </summary>
        private static ImmutableArray<TerrainPropData.PropVariant> CreateGrassVariants()
        {
            List<TerrainPropData.PropVariant> variants = new List<TerrainPropData.PropVariant>();
            for (int i = 0; i < 3; i++)
            {
                variants.Add(new TerrainPropData.PropVariant(new Vector2i(0, 0), 1));
                variants.Add(new TerrainPropData.PropVariant(new Vector2i(0, 0), 1));
                variants.Add(new TerrainPropData.PropVariant(new Vector2i(0, 0), 1));
            }

            return variants.ToImmutableArray();
        }

        /// <summary>
        /// Exactly three variants, one per debris atlas offset, each with second argument 4 like
        /// the debris layer variants.
        /// </summary>
        private static ImmutableArray<TerrainPropData.PropVariant> CreateDebrisVariants()
        {
            return ImmutableArray.Create(
                new TerrainPropData.PropVariant(new Vector2i(2, 0), 4),
                new TerrainPropData.PropVariant(new Vector2i(2, 1), 4),
                new TerrainPropData.PropVariant(new Vector2i(3, 1), 4));
        }
    }
}
