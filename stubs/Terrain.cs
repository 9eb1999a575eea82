// Stand-in for the game's terrain, terrain props and dumping (Mafi.Core.Terrain.*). It is not the
// game: a flat map whose props are kept by tile so that overlaps and removals really happen.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Base;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Serialization;

namespace Mafi.Core.Terrain
{
    public readonly struct TileMaterialLayers
    {
        public readonly TerrainMaterialProto First;
        public TileMaterialLayers(TerrainMaterialProto first) { First = first; }
    }

    /// <summary>A flat map of Size x Size tiles, all covered by the base ground material.</summary>
    [GlobalDependency(RegistrationMode.AsSelf)]
    public sealed class TerrainManager
    {
        public const int Size = 512;
        public static readonly HeightTilesF GroundHeight = new HeightTilesF(Fix32.FromInt(10));

        public readonly TileMaterialLayers[] TileLayersData;

        public TerrainManager(ProtosDb protosDb)
        {
            TerrainMaterialProto ground = protosDb.GetOrThrow<TerrainMaterialProto>(Ids.TerrainMaterials.Dirt);
            TileLayersData = Enumerable.Repeat(new TileMaterialLayers(ground), Size * Size).ToArray();
        }

        public bool IsValidTile(Tile2i tile) => tile.X >= 0 && tile.Y >= 0 && tile.X < Size && tile.Y < Size;

        public Tile2iIndex GetTileIndex(Tile2i tile) => new Tile2iIndex(tile.Y * Size + tile.X);

        /// <summary>
        /// The tile argument is ignored and every tile reports GroundHeight, whereas the game's
        /// terrain has a height of its own for each tile.
        /// </summary>
        public HeightTilesF GetHeight(Tile2i tile) => GroundHeight;
    }
}

namespace Mafi.Core.Terrain.Props
{
    public enum TerrainPropBoundingShape
    {
        Rectangle,
    }

    public sealed class TerrainPropProto : Proto
    {
        public sealed class PropGfx
        {
            public readonly string PrefabPath;
            public readonly Aabb BoundingBox;
            public readonly string MaterialPath;
            public readonly string PreviewMaterialPath;
            public readonly bool UseTerrainTextures;
            public PropGfx(string prefabPath, Aabb boundingBox, string materialPath, string previewMaterialPath, bool useTerrainTextures)
            {
                PrefabPath = prefabPath;
                BoundingBox = boundingBox;
                MaterialPath = materialPath;
                PreviewMaterialPath = previewMaterialPath;
                UseTerrainTextures = useTerrainTextures;
            }
        }

        /// <summary>Half the prop's size on each axis, in tiles, at scale 100%.</summary>
        public readonly RelTile2f Extents;
        public readonly Percent BaseScale;
        public readonly ImmutableArray<TerrainPropData.PropVariant> Variants;
        public readonly PropGfx Graphics;
        public bool AllowYawRandomization { get; init; }
        public bool AllowPitchRandomization { get; init; }
        public bool AllowRollRandomization { get; init; }

        public TerrainPropProto(ID id, Str strings, TerrainPropBoundingShape boundingShape, RelTile2f extents,
            Percent baseScale, ThicknessTilesF minHeightOffset, ThicknessTilesF maxHeightOffset,
            Products.ProductQuantity productWhenRemoved, bool canBeAmbulantTargetForEvents,
            ImmutableArray<TerrainPropData.PropVariant> variants, PropGfx graphics, bool isInteractive,
            bool blocksForestGrowth, bool isDirectlySelectable) : base(id, strings)
        {
            Extents = extents;
            BaseScale = baseScale;
            Variants = variants;
            Graphics = graphics;
        }
    }

    /// <summary>Identifies a prop by where it stands, so the same data always gives the same id.</summary>
    public readonly struct TerrainPropId : IEquatable<TerrainPropId>
    {
        public readonly long Value;
        public TerrainPropId(long value) { Value = value; }
        public TerrainPropId(Tile2f position) : this(((long)position.X.RawValue << 32) | (uint)position.Y.RawValue) { }
        public static bool operator ==(TerrainPropId a, TerrainPropId b) => a.Value == b.Value;
        public static bool operator !=(TerrainPropId a, TerrainPropId b) => a.Value != b.Value;
        public bool Equals(TerrainPropId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is TerrainPropId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();

        public static void Serialize(TerrainPropId value, BlobWriter writer)
        {
            writer.WriteInt((int)(value.Value >> 32));
            writer.WriteInt((int)value.Value);
        }

        public static TerrainPropId Deserialize(BlobReader reader)
        {
            long high = reader.ReadInt();
            long low = (uint)reader.ReadInt();
            return new TerrainPropId((high << 32) | low);
        }
    }

    public readonly struct TerrainPropData
    {
        /// <summary>Either an atlas cell of the prop's texture or a terrain material with two randoms.</summary>
        public readonly struct PropVariant
        {
            public readonly Vector2i AtlasOffset;
            public readonly int AtlasSize;
            public readonly TerrainMaterialSlimId MaterialSlimId;
            public readonly float Random1;
            public readonly float Random2;
            public readonly float TextureScale;
            public readonly bool UsesTerrainMaterial;

            public PropVariant(Vector2i atlasOffset, int atlasSize)
            {
                this = default;
                AtlasOffset = atlasOffset;
                AtlasSize = atlasSize;
            }

            public PropVariant(TerrainMaterialSlimId materialSlimId, float random1, float random2, float textureScale)
            {
                this = default;
                MaterialSlimId = materialSlimId;
                Random1 = random1;
                Random2 = random2;
                TextureScale = textureScale;
                UsesTerrainMaterial = true;
            }

            public override string ToString() => UsesTerrainMaterial
                ? "material " + MaterialSlimId
                : "atlas " + AtlasOffset;
        }

        public readonly TerrainPropProto Proto;
        public readonly PropVariant Variant;
        public readonly Tile2f Position;
        public readonly HeightTilesF PlacedAtHeight;
        public readonly Percent Scale;
        public readonly AngleSlim RotationYaw;
        public readonly AngleSlim RotationPitch;
        public readonly AngleSlim RotationRoll;
        public readonly ThicknessTilesF PlacementHeightOffset;

        public TerrainPropData(TerrainPropProto proto, PropVariant variant, Tile2f position, HeightTilesF placedAtHeight,
            Percent scale, AngleSlim rotationYaw, AngleSlim rotationPitch, AngleSlim rotationRoll,
            ThicknessTilesF placementHeightOffset)
        {
            Proto = proto;
            Variant = variant;
            Position = position;
            PlacedAtHeight = placedAtHeight;
            Scale = scale;
            RotationYaw = rotationYaw;
            RotationPitch = rotationPitch;
            RotationRoll = rotationRoll;
            PlacementHeightOffset = placementHeightOffset;
        }

        public TerrainPropId Id => new TerrainPropId(Position);

        /// <summary>
        /// The tiles whose centres lie in the prop's rectangle (its extents times its scale, turned
        /// by its yaw); at least the tile under its centre.
        /// </summary>
        public void CalculateOccupiedTiles(Terrain.TerrainManager terrainManager, Lyst<Tile2i> result)
        {
            float halfX = Proto.Extents.X.ToFloat() * Scale.ToFloat();
            float halfY = Proto.Extents.Y.ToFloat() * Scale.ToFloat();
            float centerX = Position.X.ToFloat();
            float centerY = Position.Y.ToFloat();
            float cos = (float)Math.Cos(RotationYaw.RadiansAsFloat);
            float sin = (float)Math.Sin(RotationYaw.RadiansAsFloat);
            int reach = (int)Math.Ceiling(Math.Max(halfX, halfY) * 1.5f) + 1;
            Tile2i centerTile = Position.Tile2i;
            bool any = false;
            for (int y = centerTile.Y - reach; y <= centerTile.Y + reach; y++)
            {
                for (int x = centerTile.X - reach; x <= centerTile.X + reach; x++)
                {
                    float dx = x + 0.5f - centerX;
                    float dy = y + 0.5f - centerY;
                    float localX = dx * cos + dy * sin;
                    float localY = -dx * sin + dy * cos;
                    Tile2i tile = new Tile2i(x, y);
                    if (localX >= -halfX && localX < halfX && localY >= -halfY && localY < halfY
                        && terrainManager.IsValidTile(tile))
                    {
                        result.Add(tile);
                        any = true;
                    }
                }
            }

            if (!any && terrainManager.IsValidTile(centerTile))
                result.Add(centerTile);
        }

        public static void Serialize(TerrainPropData value, BlobWriter writer)
        {
            writer.WriteString(value.Proto.Id.Value);
            writer.WriteInt(value.Variant.AtlasOffset.X);
            writer.WriteInt(value.Variant.AtlasOffset.Y);
            writer.WriteInt(value.Variant.AtlasSize);
            writer.WriteInt(value.Variant.UsesTerrainMaterial ? value.Variant.MaterialSlimId.Value : -1);
            writer.WriteFloat(value.Variant.Random1);
            writer.WriteFloat(value.Variant.Random2);
            writer.WriteFloat(value.Variant.TextureScale);
            writer.WriteInt(value.Position.X.RawValue);
            writer.WriteInt(value.Position.Y.RawValue);
            writer.WriteInt(value.PlacedAtHeight.Value.RawValue);
            writer.WriteInt(value.Scale.RawValue);
            writer.WriteInt(value.RotationYaw.Raw);
            writer.WriteInt(value.RotationPitch.Raw);
            writer.WriteInt(value.RotationRoll.Raw);
            writer.WriteInt(value.PlacementHeightOffset.Value.RawValue);
        }

        public static TerrainPropData Deserialize(BlobReader reader)
        {
            TerrainPropProto proto = reader.ProtosDb.GetOrThrow<TerrainPropProto>(new Proto.ID(reader.ReadString()));
            Vector2i atlasOffset = new Vector2i(reader.ReadInt(), reader.ReadInt());
            int atlasSize = reader.ReadInt();
            int slimId = reader.ReadInt();
            float random1 = reader.ReadFloat();
            float random2 = reader.ReadFloat();
            float textureScale = reader.ReadFloat();
            PropVariant variant = slimId < 0
                ? new PropVariant(atlasOffset, atlasSize)
                : new PropVariant(new TerrainMaterialSlimId((byte)slimId), random1, random2, textureScale);
            Tile2f position = new Tile2f(new Fix32(reader.ReadInt()), new Fix32(reader.ReadInt()));
            HeightTilesF height = new HeightTilesF(new Fix32(reader.ReadInt()));
            Percent scale = Percent.FromPercent(reader.ReadInt() / 1000f);
            AngleSlim yaw = AngleSlim.FromRaw((ushort)reader.ReadInt());
            AngleSlim pitch = AngleSlim.FromRaw((ushort)reader.ReadInt());
            AngleSlim roll = AngleSlim.FromRaw((ushort)reader.ReadInt());
            ThicknessTilesF offset = new ThicknessTilesF(new Fix32(reader.ReadInt()));
            return new TerrainPropData(proto, variant, position, height, scale, yaw, pitch, roll, offset);
        }

        public override string ToString() =>
            Proto.Id + " at " + Position + " height " + PlacedAtHeight + " offset " + PlacementHeightOffset
            + " scale " + Scale + " yaw " + RotationYaw + " " + Variant;
    }

    /// <summary>Keeps the props on the map; no two props share a tile.</summary>
    [GlobalDependency(RegistrationMode.AsSelf)]
    public sealed class TerrainPropsManager
    {
        private readonly Terrain.TerrainManager m_terrainManager;
        private readonly Dictionary<TerrainPropId, TerrainPropData> m_props = new Dictionary<TerrainPropId, TerrainPropData>();
        private readonly Dictionary<Tile2i, TerrainPropId> m_propOnTile = new Dictionary<Tile2i, TerrainPropId>();

        public event Action<TerrainPropData> PropRemoved;

        public TerrainPropsManager(Terrain.TerrainManager terrainManager)
        {
            m_terrainManager = terrainManager;
        }

        public IReadOnlyDictionary<TerrainPropId, TerrainPropData> TerrainProps => m_props;

        /// <summary>Adds the prop, first removing every prop that shares a tile with it.</summary>
        public void ForceAddProp(TerrainPropData data, Option<Lyst<TerrainPropId>> removedProps)
        {
            Lyst<Tile2i> tiles = new Lyst<Tile2i>();
            data.CalculateOccupiedTiles(m_terrainManager, tiles);
            if (tiles.Count == 0)
                throw new InvalidOperationException("Prop " + data.Proto.Id + " lies outside the map at " + data.Position + ".");

            HashSet<TerrainPropId> replaced = new HashSet<TerrainPropId>();
            foreach (Tile2i tile in tiles)
                if (m_propOnTile.TryGetValue(tile, out TerrainPropId id))
                    replaced.Add(id);
            if (m_props.ContainsKey(data.Id))
                replaced.Add(data.Id);

            foreach (TerrainPropId id in replaced)
            {
                TryRemoveProp(id, true);
                if (removedProps.HasValue)
                    removedProps.Value.Add(id);
            }

            m_props[data.Id] = data;
            foreach (Tile2i tile in tiles)
                m_propOnTile[tile] = data.Id;
        }

        public bool TryRemoveProp(TerrainPropId id, bool raiseEvent)
        {
            if (!m_props.TryGetValue(id, out TerrainPropData data))
                return false;

            m_props.Remove(id);
            foreach (Tile2i tile in m_propOnTile.Where(p => p.Value == id).Select(p => p.Key).ToList())
                m_propOnTile.Remove(tile);
            if (raiseEvent)
                PropRemoved?.Invoke(data);
            return true;
        }

        public bool TryRemovePropAtTile(Tile2i tile, bool raiseEvent) =>
            m_propOnTile.TryGetValue(tile, out TerrainPropId id) && TryRemoveProp(id, raiseEvent);
    }
}

namespace Mafi.Core.Terrain.Designation
{
    /// <summary>The loose products that trucks may dump onto terrain.</summary>
    [GlobalDependency(RegistrationMode.AsSelf)]
    public sealed class TerrainDumpingManager
    {
        private readonly HashSet<LooseProductProto> m_products = new HashSet<LooseProductProto>();

        /// <summary>The base game's rock and dirt may be dumped from the start.</summary>
        public TerrainDumpingManager(ProtosDb protosDb)
        {
            m_products.Add(protosDb.GetOrThrow<LooseProductProto>(Ids.Products.Rock));
            m_products.Add(protosDb.GetOrThrow<LooseProductProto>(Ids.Products.Dirt));
        }

        public IReadOnlySet<LooseProductProto> ProductsAllowedToDump => m_products;

        public void AddProductToDump(LooseProductProto product) => m_products.Add(product);
    }
}
