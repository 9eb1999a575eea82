// Stand-in for the base game's ids and the base protos it registers before any mod. It is not the
// game: only the protos that the mod looks up, plus a few research nodes around them.
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Terrain.Props;
using ID = Mafi.Core.Prototypes.Proto.ID;

namespace Mafi.Core
{
    public static class IdsCore
    {
        public static class Products
        {
            public static readonly ID Wood = new ID("Product_Wood");
        }

        public static class ToolbarCategories
        {
            public static readonly ID Forestry = new ID("ToolbarCategory_Forestry");
        }
    }
}

namespace Mafi.Base
{
    public static class Ids
    {
        public static class Products
        {
            public static readonly ID ConcreteSlab = new ID("Product_ConcreteSlab");
            public static readonly ID Rock = new ID("Product_Rock");
            public static readonly ID Dirt = new ID("Product_Dirt");

            public static class MeshFamilies
            {
                public static readonly ID Box = new ID("MeshFamily_Box");
                public static readonly ID PileSmooth = new ID("MeshFamily_PileSmooth");
            }
        }

        public static class Machines
        {
            public static readonly ID Shredder = new ID("Shredder");
            public static readonly ID Compactor = new ID("Compactor");
        }

        public static class Research
        {
            public static readonly ID Shredding = new ID("Research_Shredding");
            public static readonly ID Compactor = new ID("Research_Compactor");
            public static readonly ID ChemicalPlant = new ID("Research_ChemicalPlant");
            public static readonly ID ConcreteProduction = new ID("Research_ConcreteProduction");
        }

        public static class TerrainDetails
        {
            public static readonly ID Grass = new ID("TerrainDetail_Grass");
            public static readonly ID DebrisFlat = new ID("TerrainDetail_DebrisFlat");
        }

        public static class TerrainMaterials
        {
            public static readonly ID Dirt = new ID("TerrainMaterial_Dirt");
            public static readonly ID Rock = new ID("TerrainMaterial_Rock");
        }

        public static class TerrainProps
        {
            public static readonly ID BushMedium = new ID("TerrainProp_BushMedium");
            public static readonly ID Stone01 = new ID("TerrainProp_Stone01");
            public static readonly ID Stone02 = new ID("TerrainProp_Stone02");
            public static readonly ID Stone03 = new ID("TerrainProp_Stone03");
            public static readonly ID StoneSharp01 = new ID("TerrainProp_StoneSharp01");
        }
    }

    /// <summary>Registers the base protos; the game does this before it loads any mod.</summary>
    public static class BaseProtos
    {
        public static void Register(ProtosDb db)
        {
            db.Add(new ToolbarCategoryProto(IdsCore.ToolbarCategories.Forestry, new Proto.Str("Forestry", ""), 40f,
                "Assets/Base/Icons/Toolbar/Forestry.svg", false, "", null, null, null));

            db.Add(new CountableProductProto(Ids.Products.ConcreteSlab, new Proto.Str("Concrete slab", ""),
                new CountableProductProto.Gfx("Assets/Base/Products/Icons/ConcreteSlab.svg", Ids.Products.MeshFamilies.Box,
                    ImmutableArray.Create("Assets/Base/Products/ConcreteSlab-albedo.png", "Assets/Base/Products/ConcreteSlab-normal.png")),
                40.Quantity()));
            db.Add(new CountableProductProto(IdsCore.Products.Wood, new Proto.Str("Wood", ""),
                new CountableProductProto.Gfx("Assets/Base/Products/Icons/Wood.svg", Ids.Products.MeshFamilies.Box,
                    ImmutableArray.Create("Assets/Base/Products/Wood-albedo.png")),
                40.Quantity()));
            LooseProductProto rock = AddLooseProduct(db, Ids.Products.Rock, "Rock", Ids.TerrainMaterials.Rock);
            LooseProductProto dirt = AddLooseProduct(db, Ids.Products.Dirt, "Dirt", Ids.TerrainMaterials.Dirt);

            DetailLayerSpecProto grass = AddDetailLayer(db, Ids.TerrainDetails.Grass, "Grass", new Vector2i(0, 0));
            DetailLayerSpecProto debris = AddDetailLayer(db, Ids.TerrainDetails.DebrisFlat, "Debris", new Vector2i(2, 0));
            AddMaterial(db, Ids.TerrainMaterials.Dirt, "Dirt", dirt, ImmutableArray.Create(new DetailLayerSpec(grass, 0.5f)));
            AddMaterial(db, Ids.TerrainMaterials.Rock, "Rock", rock, ImmutableArray.Create(new DetailLayerSpec(debris, 0.2f)));

            db.Add(new MachineProto(Ids.Machines.Shredder, new Proto.Str("Shredder", "")));
            db.Add(new MachineProto(Ids.Machines.Compactor, new Proto.Str("Compactor", "")));

            // Placed so that the cell right of Compactor and Chemical Plant is taken.
            AddResearch(db, Ids.Research.Shredding, "Shredding", new Vector2i(16, 4));
            AddResearch(db, Ids.Research.Compactor, "Compactor", new Vector2i(20, 4));
            AddResearch(db, Ids.Research.ChemicalPlant, "Chemical Plant & Paper", new Vector2i(24, 10));
            AddResearch(db, Ids.Research.ConcreteProduction, "Concrete production", new Vector2i(28, 5));

            AddProp(db, Ids.TerrainProps.BushMedium, "Bush", "Assets/Base/Terrain/Props/BushMedium.prefab", 1.0, 1.0, false,
                new TerrainPropData.PropVariant(new Vector2i(0, 0), 2), new TerrainPropData.PropVariant(new Vector2i(1, 0), 2));
            AddProp(db, Ids.TerrainProps.Stone01, "Stone 01", "Assets/Base/Terrain/Props/Stone01.prefab", 1.5, 0.5, true);
            AddProp(db, Ids.TerrainProps.Stone02, "Stone 02", "Assets/Base/Terrain/Props/Stone02.prefab", 1.0, 1.0, true);
            AddProp(db, Ids.TerrainProps.Stone03, "Stone 03", "Assets/Base/Terrain/Props/Stone03.prefab", 1.25, 0.75, true);
            AddProp(db, Ids.TerrainProps.StoneSharp01, "Sharp stone 01", "Assets/Base/Terrain/Props/StoneSharp01.prefab", 0.75, 1.5, true);
        }

        private static LooseProductProto AddLooseProduct(ProtosDb db, ID id, string name, ID terrainMaterial)
        {
            LooseProductProto product = new LooseProductProto(id, new Proto.Str(name, ""), true, true,
                new LooseProductProto.Gfx("Assets/Base/Products/" + name + "Loose.mat", new ColorRgba(0x808080),
                    Ids.Products.MeshFamilies.PileSmooth));
            product.AddParam(new LooseProductParam(terrainMaterial));
            db.Add(product);
            return product;
        }

        private static DetailLayerSpecProto AddDetailLayer(ProtosDb db, ID id, string name, Vector2i atlasOffset)
        {
            DetailLayerSpecProto layer = new DetailLayerSpecProto(id, "Assets/Base/Terrain/Details/" + name + ".prefab",
                "Assets/Base/Terrain/Details/" + name + ".png", 0.5f, 0.5f, 1f, 1f, 1f, new ColorRgba(0x93AB4C, 64),
                ImmutableArray.Create(new DetailLayerSpecProto.DetailVariant(1, 100.Percent(), 10.Percent(), 10.Percent(), atlasOffset, 4)));
            db.Add(layer);
            return layer;
        }

        private static void AddMaterial(ProtosDb db, ID id, string name, LooseProductProto product,
            ImmutableArray<DetailLayerSpec> layers)
        {
            db.Add(new TerrainMaterialProto(id, name, product, 100.Percent(), 0.5.TilesThick(), 2.0.TilesThick(),
                new TerrainMaterialProto.Gfx(new ColorRgba(0x7F6A4F), new ColorRgba(0x7F6A4F),
                    "Assets/Base/Terrain/" + name + "-albedo-height.png", "Assets/Base/Terrain/" + name + "-normal.png",
                    0.05f, 0.05f, 0f, new ColorRgba(0x00FF00, 40), layers)));
        }

        private static void AddResearch(ProtosDb db, ID id, string name, Vector2i position)
        {
            // In this stub every base research node costs 100 and has empty parent, product and
            // recipe arrays, unlike the game, where base research nodes sit in a linked tree with
            // parents and unlocks.
            db.Add(new ResearchNodeProto(id, new Proto.Str(name, ""), 100, position,
                new ResearchNodeProto[0], new ProductProto[0], new RecipeProto[0]));
        }

        private static void AddProp(ProtosDb db, ID id, string name, string prefabPath, double extentX, double extentY,
            bool isStone, params TerrainPropData.PropVariant[] variants)
        {
            db.Add(new TerrainPropProto(id, new Proto.Str(name, ""), TerrainPropBoundingShape.Rectangle,
                new RelTile2f(extentX.Tiles(), extentY.Tiles()), 100.Percent(), ThicknessTilesF.Zero, ThicknessTilesF.Half,
                ProductQuantity.None, false, ImmutableArray.Create(variants),
                new TerrainPropProto.PropGfx(prefabPath, default, "Assets/Base/Terrain/Props/Prop.mat",
                    "Assets/Base/Terrain/Props/TerrainPropPreview.mat", isStone),
                false, true, true)
            {
                // Stones lie as modelled; bushes turn at random.
                AllowYawRandomization = !isStone,
            });
        }
    }
}
