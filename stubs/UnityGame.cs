// Stand-in for the game's Unity side (Mafi.Unity.*): input controllers, the terrain cursor, the
// terrain and prop renderers and the camera. It is not the game and draws nothing; the renderers
// keep what they were asked to draw so that it can be listed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Core.Terrain.Props;
using Mafi.Unity.InputControl.AreaTool;
using UnityEngine;

namespace Mafi.Unity
{
    public static class UnityExtensions
    {
        /// <summary>World units: two per tile, the tile's Y is the world's Z and the height its Y.</summary>
        public static Vector3 ToVector3(this Tile3f tile) =>
            new Vector3(tile.X.ToFloat() * 2f, tile.Height.Value.ToFloat() * 2f, tile.Y.ToFloat() * 2f);
    }
}

namespace Mafi.Unity.InputControl
{
    public interface IUnityInputController
    {
        void Activate();
        void Deactivate();
        bool InputUpdate();
    }

    public interface IUnityInputMgr
    {
        event Action<IUnityInputController> ControllerActivated;
    }

    /// <summary>Runs one input controller (tool) at a time.</summary>
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class UnityInputMgr : IUnityInputMgr
    {
        public event Action<IUnityInputController> ControllerActivated;

        public IUnityInputController ActiveController { get; private set; }

        public void ActivateNewController(IUnityInputController controller)
        {
            DeactivateActiveController();
            ActiveController = controller;
            ControllerActivated?.Invoke(controller);
            controller.Activate();
        }

        public void DeactivateActiveController()
        {
            IUnityInputController controller = ActiveController;
            ActiveController = null;
            controller?.Deactivate();
        }
    }

    public sealed class KeyBindings
    {
        public readonly KeyCode[] Keys;
        public KeyBindings(params KeyCode[] keys) { Keys = keys; }
    }

    [GlobalDependency(RegistrationMode.AsSelf)]
    public sealed class ShortcutsManager
    {
        public KeyBindings LowerDown { get; } = new KeyBindings(KeyCode.Q);
        public KeyBindings RaiseUp { get; } = new KeyBindings(KeyCode.E);
        public KeyBindings Rotate { get; } = new KeyBindings(KeyCode.R);

        public bool IsDown(KeyBindings bindings) => bindings.Keys.Any(Input.GetKey);
    }

    /// <summary>Where the mouse points on the terrain, while it is active and over the map.</summary>
    public sealed class TerrainCursor
    {
        /// <summary>The tile under the mouse, or null when the mouse is off the terrain.</summary>
        public static Tile2f? MouseOverTile;

        private readonly TerrainManager m_terrainManager;
        private bool m_isActive;

        public TerrainCursor(TerrainManager terrainManager)
        {
            m_terrainManager = terrainManager;
        }

        public void Activate() => m_isActive = true;
        public void Deactivate() => m_isActive = false;

        public bool HasValue => m_isActive && MouseOverTile.HasValue && m_terrainManager.IsValidTile(MouseOverTile.Value.Tile2i);
        public Tile2f Tile2f => MouseOverTile.Value;
        public Tile2i Tile2i => Tile2f.Tile2i;
        public Tile3f Tile3f => Tile2f.ExtendHeight(m_terrainManager.GetHeight(Tile2i));

        /// <summary>The cursor lies on the terrain surface, so it is never above or below it.</summary>
        public ThicknessTilesF RelativeHeightTilesF => ThicknessTilesF.Zero;
    }

    /// <summary>The game's Remove Props tool: a click removes the prop on the tile under the cursor.</summary>
    [GlobalDependency(RegistrationMode.AsSelf)]
    public sealed class PropsRemovalInputController : IUnityInputController
    {
        private readonly AreaSelectionTool m_areaSelectionTool;
        private readonly TerrainPropsManager m_propsManager;

        public PropsRemovalInputController(NewInstanceOf<TerrainCursor> terrainCursor, TerrainPropsManager propsManager)
        {
            m_areaSelectionTool = new AreaSelectionTool(terrainCursor.Instance);
            m_propsManager = propsManager;
        }

        public void Activate() => m_areaSelectionTool.TerrainCursor.Activate();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate() => m_areaSelectionTool.TerrainCursor.Deactivate();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool InputUpdate()
        {
            TerrainCursor cursor = m_areaSelectionTool.TerrainCursor;
            if (!cursor.HasValue || !Input.GetMouseButtonDown(0))
                return false;
            return m_propsManager.TryRemovePropAtTile(cursor.Tile2i, true);
        }
    }
}

namespace Mafi.Unity.InputControl.AreaTool
{
    public sealed class AreaSelectionTool
    {
        public readonly InputControl.TerrainCursor TerrainCursor;
        public AreaSelectionTool(InputControl.TerrainCursor terrainCursor) { TerrainCursor = terrainCursor; }
    }
}

namespace Mafi.Unity.Camera
{
    /// <summary>Zooms the camera with the mouse scroll.</summary>
    [GlobalDependency(RegistrationMode.AsSelf)]
    public sealed class CameraController
    {
        public float Zoom { get; private set; } = 100f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool InputUpdate()
        {
            float scroll = Input.GetAxis("MouseScroll");
            if (MafiMath.IsNearZero(scroll))
                return false;
            Zoom = Math.Clamp(Zoom - scroll * 10f, 10f, 500f);
            return true;
        }
    }
}

namespace Mafi.Unity.Terrain
{
    public interface ITerrainRenderer
    {
    }

    public readonly struct TileInChunk256
    {
        public readonly int X;
        public readonly int Y;
        private TileInChunk256(int x, int y) { X = x; Y = y; }
        public static TileInChunk256 FromTile(Tile2i tile) => new TileInChunk256(tile.X & 255, tile.Y & 255);
    }

    public readonly struct Chunk256Index
    {
        public readonly int Value;
        public Chunk256Index(int value) { Value = value; }
    }

    public sealed class TerrainChunksRenderer
    {
        public const int ChunksPerSide = TerrainManager.Size / 256;

        public Chunk256Index GetChunkIndex(Tile2i tile) =>
            tile.X < 0 || tile.Y < 0 || tile.X >= TerrainManager.Size || tile.Y >= TerrainManager.Size
                ? new Chunk256Index(-1)
                : new Chunk256Index(tile.Y / 256 * ChunksPerSide + tile.X / 256);
    }

    /// <summary>The instances of one detail layer in one chunk; drawn from the last render buffer.</summary>
    public sealed class TerrainDetailsList
    {
        private readonly SortedDictionary<ushort, Tile2i> m_instances = new SortedDictionary<ushort, Tile2i>();
        private ushort m_nextId;

        public IReadOnlyList<Tile2i> RenderBuffer { get; private set; } = new Tile2i[0];

        internal ushort Add(Tile2i tile)
        {
            do
                m_nextId++;
            while (m_instances.ContainsKey(m_nextId));
            m_instances.Add(m_nextId, tile);
            return m_nextId;
        }

        internal void Remove(ushort instanceId)
        {
            if (!m_instances.Remove(instanceId))
                throw new KeyNotFoundException("No detail instance " + instanceId + ".");
        }

        public void UpdateRenderBuffers() => RenderBuffer = m_instances.Values.ToArray();
    }

    public sealed class TerrainRendererChunk
    {
        public readonly struct AddDetailResult
        {
            public readonly ushort InstanceId;
            public AddDetailResult(ushort instanceId) { InstanceId = instanceId; }
        }

        public readonly Tile2i Origin;
        private readonly Option<TerrainDetailsList>[] m_terrainDetails;

        public TerrainRendererChunk(Tile2i origin, int detailLayerCount)
        {
            Origin = origin;
            m_terrainDetails = new Option<TerrainDetailsList>[detailLayerCount];
        }

        /// <summary>The drawn instances of every layer, by layer index.</summary>
        public IEnumerable<(int LayerIndex, Tile2i Tile)> RenderedDetails =>
            m_terrainDetails.SelectMany((d, i) => d.ValueOrNull == null
                ? Enumerable.Empty<(int, Tile2i)>()
                : d.ValueOrNull.RenderBuffer.Select(t => (i, t)));

        private AddDetailResult addDetail(int detailIndex, Tile2i tile, TileInChunk256 tileInChunk)
        {
            if (tile.X - tileInChunk.X != Origin.X || tile.Y - tileInChunk.Y != Origin.Y)
                throw new ArgumentException("Tile " + tile + " is not in the chunk at " + Origin + ".");
            if (m_terrainDetails[detailIndex].ValueOrNull == null)
                m_terrainDetails[detailIndex] = Option<TerrainDetailsList>.Some(new TerrainDetailsList());
            return new AddDetailResult(m_terrainDetails[detailIndex].Value.Add(tile));
        }

        private void removeDetail(int detailIndex, ushort instanceId)
        {
            TerrainDetailsList list = m_terrainDetails[detailIndex].ValueOrNull
                ?? throw new KeyNotFoundException("No details of layer " + detailIndex + ".");
            list.Remove(instanceId);
        }
    }

    /// <summary>Draws the terrain: its chunks with their detail layers, and the tile grid.</summary>
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class TerrainRenderer : ITerrainRenderer
    {
        private readonly ImmutableArray<DetailLayerSpecProto> m_detailLayers;
        private readonly TerrainChunksRenderer m_chunksRenderer = new TerrainChunksRenderer();
        private readonly TerrainRendererChunk[] m_renderChunks;
        private bool m_gridLinesShown;

        /// <summary>The detail layers are those of every terrain material, each once, in order.</summary>
        public TerrainRenderer(ProtosDb protosDb)
        {
            m_detailLayers = protosDb.All<TerrainMaterialProto>()
                .SelectMany(m => m.Graphics.DetailLayers)
                .Select(l => l.Layer)
                .Distinct()
                .ToImmutableArray();
            int side = TerrainChunksRenderer.ChunksPerSide;
            m_renderChunks = Enumerable.Range(0, side * side)
                .Select(i => new TerrainRendererChunk(new Tile2i(i % side * 256, i / side * 256), m_detailLayers.Length))
                .ToArray();
        }

        public bool GridLinesShown => m_gridLinesShown;

        public IReadOnlyList<TerrainRendererChunk> Chunks => m_renderChunks;

        public DetailLayerSpecProto GetDetailLayer(int index) => m_detailLayers[index];

        private void showGridLines() => m_gridLinesShown = true;

        private void hideGridLines() => m_gridLinesShown = false;
    }

    /// <summary>Draws props by chunk, and highlights over props.</summary>
    [GlobalDependency(RegistrationMode.AsSelf)]
    public sealed class TerrainPropsRenderer
    {
        private const int ChunkSize = 64;

        private sealed class TerrainPropChunkRenderer
        {
            private readonly SortedDictionary<ushort, TerrainPropData> m_props = new SortedDictionary<ushort, TerrainPropData>();
            private ushort m_nextId;

            public IEnumerable<TerrainPropData> Props => m_props.Values;

            public ushort AddProp(TerrainPropData data)
            {
                do
                    m_nextId++;
                while (m_props.ContainsKey(m_nextId));
                m_props.Add(m_nextId, data);
                return m_nextId;
            }

            public void RemoveProp(ushort instanceId)
            {
                if (!m_props.Remove(instanceId))
                    throw new KeyNotFoundException("No prop instance " + instanceId + ".");
            }
        }

        private readonly TerrainManager m_terrainManager;
        private readonly SortedDictionary<int, TerrainPropChunkRenderer> m_chunks = new SortedDictionary<int, TerrainPropChunkRenderer>();
        private readonly SortedDictionary<ushort, (TerrainPropData Data, ColorRgba Color)> m_highlights =
            new SortedDictionary<ushort, (TerrainPropData, ColorRgba)>();
        private ushort m_nextHighlightId;

        public TerrainPropsRenderer(TerrainManager terrainManager)
        {
            m_terrainManager = terrainManager;
        }

        public IEnumerable<TerrainPropData> Instances => m_chunks.Values.SelectMany(c => c.Props);

        public IEnumerable<(TerrainPropData Data, ColorRgba Color)> Highlights => m_highlights.Values;

        private bool tryGetOrCreateChunk(TerrainPropData data, out TerrainPropChunkRenderer chunk)
        {
            Tile2i tile = data.Position.Tile2i;
            if (!m_terrainManager.IsValidTile(tile))
            {
                chunk = null;
                return false;
            }

            int key = tile.Y / ChunkSize * (TerrainManager.Size / ChunkSize) + tile.X / ChunkSize;
            if (!m_chunks.TryGetValue(key, out chunk))
            {
                chunk = new TerrainPropChunkRenderer();
                m_chunks.Add(key, chunk);
            }

            return true;
        }

        public ushort AddHighlight(TerrainPropData data, ColorRgba color)
        {
            do
                m_nextHighlightId++;
            while (m_highlights.ContainsKey(m_nextHighlightId));
            m_highlights.Add(m_nextHighlightId, (data, color));
            return m_nextHighlightId;
        }

        public void RemoveHighlight(TerrainPropData data, ushort highlightId)
        {
            if (!m_highlights.TryGetValue(highlightId, out var highlight) || highlight.Data.Id != data.Id)
                throw new KeyNotFoundException("No highlight " + highlightId + " of the prop at " + data.Position + ".");
            m_highlights.Remove(highlightId);
        }
    }
}
