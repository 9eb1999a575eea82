// Stand-in for the game's prototype system (protos, their database, builders and mod hooks).
// It is not the game; it keeps what the mod registers so that it can be read back.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;

namespace Mafi.Core.Prototypes
{
    public abstract class Proto
    {
        public readonly struct ID : IEquatable<ID>
        {
            public readonly string Value;
            public ID(string value) { Value = value; }
            public static bool operator ==(ID a, ID b) => a.Value == b.Value;
            public static bool operator !=(ID a, ID b) => a.Value != b.Value;
            public bool Equals(ID other) => Value == other.Value;
            public override bool Equals(object obj) => obj is ID other && Equals(other);
            public override int GetHashCode() => Value == null ? 0 : Value.GetHashCode();
            public override string ToString() => Value;
        }

        public sealed class Str
        {
            public readonly string Name;
            public readonly string Description;
            public Str(string name, string description) { Name = name; Description = description; }
        }

        public readonly ID Id;
        public readonly Str Strings;

        protected Proto(ID id, Str strings)
        {
            Id = id;
            Strings = strings;
        }

        /// <summary>The comment is for translators only.</summary>
        public static Str CreateStr(ID id, string name, string description, string translationComment) =>
            new Str(name, description);

        public override string ToString() => GetType().Name + " " + Id;
    }

    public sealed class ProtosDb
    {
        private readonly Dictionary<Proto.ID, Proto> m_protos = new Dictionary<Proto.ID, Proto>();
        private readonly List<Proto> m_ordered = new List<Proto>();

        /// <summary>
        /// Adds a proto under its id. The stand-in does no load-time validation, so required only
        /// documents whether the game would insist on the proto.
        /// </summary>
        public void Add(Proto proto, bool required = true)
        {
            if (m_protos.ContainsKey(proto.Id))
                throw new InvalidOperationException("A proto with id '" + proto.Id + "' is already registered.");
            if (proto is TerrainMaterialProto material)
                material.SlimId = new TerrainMaterialSlimId((byte)All<TerrainMaterialProto>().Count());
            m_protos.Add(proto.Id, proto);
            m_ordered.Add(proto);
        }

        public T GetOrThrow<T>(Proto.ID id) where T : Proto
        {
            if (m_protos.TryGetValue(id, out Proto proto) && proto is T typed)
                return typed;
            throw new KeyNotFoundException("No " + typeof(T).Name + " with id '" + id + "'.");
        }

        public IEnumerable<T> All<T>() where T : Proto => m_ordered.OfType<T>();

        /// <summary>Every proto in the order it was added.</summary>
        public IReadOnlyList<Proto> InOrder => m_ordered;
    }
}

namespace Mafi.Core.Mods
{
    public sealed class ModManifest
    {
        public readonly string Id;
        public ModManifest(string id) { Id = id; }
    }

    public interface IMod
    {
        string Name { get; }
        int Version { get; }
        void RegisterPrototypes(ProtoRegistrator registrator);
        void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);
        void EarlyInit(DependencyResolver resolver);
        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
    }

    public interface IModConfig
    {
        ModJsonConfig JsonConfig { get; }
    }

    public sealed class ModJsonConfig
    {
        public readonly IModConfig Owner;
        public ModJsonConfig(IModConfig owner) { Owner = owner; }
    }

    public interface IModData
    {
        void RegisterData(ProtoRegistrator registrator);
    }

    public sealed class ProtoRegistrator
    {
        public readonly ProtosDb PrototypesDb;
        public readonly RecipeProtoBuilder RecipeProtoBuilder;
        public readonly ResearchNodeProtoBuilder ResearchNodeProtoBuilder;

        public ProtoRegistrator(ProtosDb protosDb)
        {
            PrototypesDb = protosDb;
            RecipeProtoBuilder = new RecipeProtoBuilder(protosDb);
            ResearchNodeProtoBuilder = new ResearchNodeProtoBuilder(protosDb);
        }

        /// <summary>Creates the data class (with the factory when one is given) and lets it register.</summary>
        public void RegisterData<T>(Func<T> factory) where T : IModData, new()
        {
            T data = factory != null ? factory() : new T();
            data.RegisterData(this);
        }
    }
}

namespace Mafi.Core.Game
{
    public interface IConfig
    {
    }
}

namespace Mafi.Core.Entities.Static.Layout
{
    public sealed class ToolbarCategoryProto : Proto
    {
        public readonly float Order;
        public readonly string IconPath;
        public readonly ToolbarCategoryProto ParentCategory;

        /// <summary>
        /// This stub drops isTransportBuildAllowed, shortcut, tooltip and overlayIconPath, which
        /// the game's category proto keeps, so they cannot be read back here.
        /// </summary>
        public ToolbarCategoryProto(ID id, Str strings, float order, string iconPath, bool isTransportBuildAllowed,
            string shortcut, string tooltip, string overlayIconPath, ToolbarCategoryProto parentCategory)
            : base(id, strings)
        {
            Order = order;
            IconPath = iconPath;
            ParentCategory = parentCategory;
        }
    }
}

namespace Mafi.Core.Buildings.Farms
{
    /// <summary>A detail layer of a terrain material and how densely it grows there.</summary>
    public readonly struct DetailLayerSpec
    {
        public readonly DetailLayerSpecProto Layer;
        public readonly float Density;
        public DetailLayerSpec(DetailLayerSpecProto layer, float density) { Layer = layer; Density = density; }
    }
}

namespace Mafi.Core.Products
{
    public readonly struct ProductQuantity
    {
        public readonly ProductProto Product;
        public readonly Quantity Quantity;
        public ProductQuantity(ProductProto product, Quantity quantity) { Product = product; Quantity = quantity; }
        public static readonly ProductQuantity None = default;
    }

    public abstract class ProductProto : Proto
    {
        protected ProductProto(ID id, Str strings) : base(id, strings) { }
    }

    public sealed class CountableProductProto : ProductProto
    {
        public sealed class Gfx
        {
            public readonly string IconPath;
            public readonly ID MeshFamily;
            public readonly ImmutableArray<string> Textures;
            public Gfx(string iconPath, ID meshFamily, ImmutableArray<string> textures)
            {
                IconPath = iconPath;
                MeshFamily = meshFamily;
                Textures = textures;
            }
        }

        public readonly Gfx Graphics;
        public readonly Quantity MaxQuantityPerStack;

        public CountableProductProto(ID id, Str strings, Gfx graphics, Quantity maxQuantityPerStack) : base(id, strings)
        {
            Graphics = graphics;
            MaxQuantityPerStack = maxQuantityPerStack;
        }
    }

    /// <summary>Names the terrain material a loose product is dumped as.</summary>
    public sealed class LooseProductParam
    {
        public readonly Proto.ID TerrainMaterialId;
        public LooseProductParam(Proto.ID terrainMaterialId) { TerrainMaterialId = terrainMaterialId; }
    }

    public sealed class LooseProductProto : ProductProto
    {
        public sealed class Gfx
        {
            public readonly string MaterialPath;
            public readonly ColorRgba Color;
            public readonly ID MeshFamily;
            public readonly Option<string> IconPath;
            public Gfx(string materialPath, ColorRgba color, ID meshFamily, Option<string> iconPath = default,
                float uiSortingPriority = 0f, bool show3dIconForTerrainMaterial = false)
            {
                MaterialPath = materialPath;
                Color = color;
                MeshFamily = meshFamily;
                IconPath = iconPath;
            }
        }

        private readonly Lyst<LooseProductParam> m_params = new Lyst<LooseProductParam>();
        public readonly Gfx Graphics;
        public readonly bool IsTangible;

        public LooseProductProto(ID id, Str strings, bool isTangible, bool allowsStackTransfer, Gfx renderingGfx)
            : base(id, strings)
        {
            IsTangible = isTangible;
            Graphics = renderingGfx;
        }

        public void AddParam(LooseProductParam param) => m_params.Add(param);

        /// <summary>The terrain material it dumps as, when a param names one.</summary>
        public Option<Proto.ID> DumpedAs => m_params.Count == 0 ? default : Option<Proto.ID>.Some(m_params[0].TerrainMaterialId);

        public bool CanBeOnTerrain => DumpedAs.HasValue;
    }

    public sealed class DetailLayerSpecProto : Proto
    {
        public readonly struct DetailVariant
        {
            public readonly int Weight;
            public readonly Percent Size;
            public readonly Percent SizeVariance;
            public readonly Percent Bend;
            public readonly Vector2i AtlasOffset;
            public readonly int AtlasSize;
            public DetailVariant(int weight, Percent size, Percent sizeVariance, Percent bend, Vector2i atlasOffset, int atlasSize)
            {
                Weight = weight;
                Size = size;
                SizeVariance = sizeVariance;
                Bend = bend;
                AtlasOffset = atlasOffset;
                AtlasSize = atlasSize;
            }
        }

        public readonly string PrefabPath;
        public readonly string TexturePath;
        public readonly ColorRgba TintColorAndWeight;
        public readonly ImmutableArray<DetailVariant> Variants;

        /// <summary>
        /// This stub drops the width and height limits and the noise spread, which the game's
        /// detail layer proto keeps.
        /// </summary>
        public DetailLayerSpecProto(ID id, string prefabPath, string texturePath, float minWidth, float maxWidth,
            float minHeight, float maxHeight, float noiseSpread, ColorRgba tintColorAndWeight,
            ImmutableArray<DetailVariant> variants) : base(id, new Str(id.Value, ""))
        {
            PrefabPath = prefabPath;
            TexturePath = texturePath;
            TintColorAndWeight = tintColorAndWeight;
            Variants = variants;
        }
    }

    public readonly struct TerrainMaterialSlimId
    {
        public readonly byte Value;
        public TerrainMaterialSlimId(byte value) { Value = value; }
        public override string ToString() => Value.ToString();
    }

    public sealed class TerrainMaterialProto : Proto
    {
        public sealed class Gfx
        {
            public readonly ImmutableArray<Buildings.Farms.DetailLayerSpec> DetailLayers;
            /// <summary>
            /// Only the detail layers are kept in this stub; the colours, textures, scales and
            /// height offset are dropped, unlike in the game's material graphics.
            /// </summary>
            public Gfx(ColorRgba color, ColorRgba mapColor, string albedoHeightTexture, string normalTexture,
                float textureScale, float normalScale, float heightOffset, ColorRgba detailTint,
                ImmutableArray<Buildings.Farms.DetailLayerSpec> detailLayers)
            {
                DetailLayers = detailLayers;
            }
        }

        public readonly string Name;
        public readonly LooseProductProto MinedProduct;
        public readonly Gfx Graphics;
        public TerrainMaterialSlimId SlimId { get; internal set; }

        /// <summary>
        /// This stub drops minedQuantityMult and the thickness limits, which the game's material
        /// proto keeps.
        /// </summary>
        public TerrainMaterialProto(ID id, string name, LooseProductProto minedProduct, Percent minedQuantityMult,
            ThicknessTilesF minThickness, ThicknessTilesF maxThickness, Gfx graphics) : base(id, new Str(name, ""))
        {
            Name = name;
            MinedProduct = minedProduct;
            Graphics = graphics;
        }
    }
}

namespace Mafi.Core.Factory.Machines
{
    public sealed class MachineProto : Proto
    {
        private readonly Lyst<RecipeProto> m_recipes = new Lyst<RecipeProto>();
        public MachineProto(ID id, Str strings) : base(id, strings) { }
        public IReadOnlyList<RecipeProto> Recipes => m_recipes;
        internal void AddRecipe(RecipeProto recipe) => m_recipes.Add(recipe);
    }

    public sealed class RecipeProto : Proto
    {
        public readonly IReadOnlyList<ProductQuantity> Inputs;
        public readonly IReadOnlyList<ProductQuantity> Outputs;
        public MachineProto Machine { get; private set; }
        public Duration Duration { get; private set; }

        public RecipeProto(ID id, IReadOnlyList<ProductQuantity> inputs, IReadOnlyList<ProductQuantity> outputs)
            : base(id, new Str(id.Value, ""))
        {
            Inputs = inputs;
            Outputs = outputs;
        }

        /// <summary>Makes the machine run this recipe, one cycle per duration.</summary>
        public RecipeProto BindTo(MachineProto machine, Duration duration)
        {
            Machine = machine;
            Duration = duration;
            machine.AddRecipe(this);
            return this;
        }
    }

    public sealed class RecipeProtoBuilder
    {
        private readonly ProtosDb m_protosDb;
        public RecipeProtoBuilder(ProtosDb protosDb) { m_protosDb = protosDb; }

        public State Start(Proto.ID id) => new State(m_protosDb, id);

        public sealed class State
        {
            private readonly ProtosDb m_protosDb;
            private readonly Proto.ID m_id;
            private readonly Lyst<ProductQuantity> m_inputs = new Lyst<ProductQuantity>();
            private readonly Lyst<ProductQuantity> m_outputs = new Lyst<ProductQuantity>();

            internal State(ProtosDb protosDb, Proto.ID id) { m_protosDb = protosDb; m_id = id; }

            public State AddInput(int quantity, Proto.ID productId)
            {
                m_inputs.Add(new ProductQuantity(m_protosDb.GetOrThrow<ProductProto>(productId), new Quantity(quantity)));
                return this;
            }

            public State AddOutput(int quantity, Proto.ID productId)
            {
                m_outputs.Add(new ProductQuantity(m_protosDb.GetOrThrow<ProductProto>(productId), new Quantity(quantity)));
                return this;
            }

            public RecipeProto BuildAndAdd()
            {
                RecipeProto recipe = new RecipeProto(m_id, m_inputs, m_outputs);
                m_protosDb.Add(recipe);
                return recipe;
            }
        }
    }
}

namespace Mafi.Core.Research
{
    public sealed class ResearchNodeProto : Proto
    {
        public readonly int Cost;
        public readonly Vector2i GridPosition;
        public readonly IReadOnlyList<ResearchNodeProto> Parents;
        public readonly IReadOnlyList<ProductProto> ProductIcons;
        public readonly IReadOnlyList<RecipeProto> RecipesToUnlock;

        public ResearchNodeProto(ID id, Str strings, int cost, Vector2i gridPosition,
            IReadOnlyList<ResearchNodeProto> parents, IReadOnlyList<ProductProto> productIcons,
            IReadOnlyList<RecipeProto> recipesToUnlock) : base(id, strings)
        {
            Cost = cost;
            GridPosition = gridPosition;
            Parents = parents;
            ProductIcons = productIcons;
            RecipesToUnlock = recipesToUnlock;
        }
    }

    public sealed class ResearchNodeProtoBuilder
    {
        private readonly ProtosDb m_protosDb;
        public ResearchNodeProtoBuilder(ProtosDb protosDb) { m_protosDb = protosDb; }

        public State Start(string name, Proto.ID id, int cost, string translationComment) =>
            new State(m_protosDb, name, id, cost);

        public sealed class State
        {
            private readonly ProtosDb m_protosDb;
            private readonly string m_name;
            private readonly Proto.ID m_id;
            private readonly int m_cost;
            private string m_description = "";
            private Vector2i m_gridPosition;
            private readonly Lyst<ResearchNodeProto> m_parents = new Lyst<ResearchNodeProto>();
            private readonly Lyst<ProductProto> m_productIcons = new Lyst<ProductProto>();
            private readonly Lyst<RecipeProto> m_recipes = new Lyst<RecipeProto>();

            internal State(ProtosDb protosDb, string name, Proto.ID id, int cost)
            {
                m_protosDb = protosDb;
                m_name = name;
                m_id = id;
                m_cost = cost;
            }

            public State Description(string description, string translationComment)
            {
                m_description = description;
                return this;
            }

            public State AddParents(params ResearchNodeProto[] parents)
            {
                m_parents.AddRange(parents);
                return this;
            }

            public State SetGridPosition(Vector2i position)
            {
                m_gridPosition = position;
                return this;
            }

            public State AddProductIcon(Proto.ID productId)
            {
                m_productIcons.Add(m_protosDb.GetOrThrow<ProductProto>(productId));
                return this;
            }

            public State AddRecipeToUnlock(Proto.ID recipeId)
            {
                m_recipes.Add(m_protosDb.GetOrThrow<RecipeProto>(recipeId));
                return this;
            }

            public ResearchNodeProto BuildAndAdd()
            {
                ResearchNodeProto node = new ResearchNodeProto(m_id, new Proto.Str(m_name, m_description), m_cost,
                    m_gridPosition, m_parents, m_productIcons, m_recipes);
                m_protosDb.Add(node);
                return node;
            }
        }
    }
}
