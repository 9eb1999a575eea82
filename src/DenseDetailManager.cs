/*
 * Keeps two saved sets of decorations: grass, flower and debris details, drawn through
 * DenseDetailVanillaBridge on a tile's detail layer, and bushes and rocks, which are force-added
 * back into TerrainPropsManager and RendererOnlyPropPreview after a load. Each dense detail has an
 * entry, a bridge instance and an empty marker GameObject at the same index in three lists, and
 * hover, removal and area selection rely on that alignment. The remove-tool methods pick the
 * nearest item, mark it with a red cross and delete it on a click. Saves carry a version number.
 * After a load, InitAfterLoad sets flags that the per-tick Update acts on once the needed services
 * exist.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Base;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Console;
using Mafi.Core.GameLoop;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain.Props;
using Mafi.Serialization;
using Mafi.Unity;
using UnityEngine;

namespace ObraTor
{
    /// <summary>
    /// Registered with the dependency system under all its types. The public constructor receives
    /// the bridge and game loop events directly, while a loaded instance gets both through the
    /// RegisterResolvedMember calls in DeserializeData.
    /// </summary>
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class DenseDetailManager
    {
        /// <summary>
        /// Saved record of one grass, flower or debris placement. Positions are world coordinates
        /// with Y up, rotations are in degrees, and TileX/TileY are what the bridge uses to place
        /// the detail on the map.
        /// </summary>
        private sealed class DenseDetailEntry
        {
            public readonly string ProtoId;
            /// <summary>
            /// Within this class PrefabPath is only copied in and written to saves; spawning does
            /// not read it.
            /// </summary>
            public readonly string PrefabPath;
            public readonly float PositionX;
            public readonly float PositionY;
            public readonly float PositionZ;
            public readonly float Scale;
            public readonly float RotationX;
            public readonly float RotationY;
            public readonly float RotationZ;
            public readonly int VariantIndex;
            /// <summary>
            /// Tile the bridge places the detail on. Saves older than version 5 do not store it, so
            /// ReadDenseDetailEntries derives it as floor(position / 2); for example, X 13.0 gives
            /// tile 6.
            /// </summary>
            public readonly int TileX;
            public readonly int TileY;
            /// <summary>
            /// Written to saves, but TrySpawnEntry recomputes the layer from ProtoId and
            /// VariantIndex rather than reading this field.
            /// </summary>
            public readonly string DetailLayerId;

            public DenseDetailEntry(
                string protoId,
                string prefabPath,
                float positionX,
                float positionY,
                float positionZ,
                float scale,
                float rotationX,
                float rotationY,
                float rotationZ,
                int variantIndex,
                int tileX,
                int tileY,
                string detailLayerId
            )
            {
                ProtoId = protoId;
                PrefabPath = prefabPath;
                PositionX = positionX;
                PositionY = positionY;
                PositionZ = positionZ;
                Scale = scale;
                RotationX = rotationX;
                RotationY = rotationY;
                RotationZ = rotationZ;
                VariantIndex = variantIndex;
                TileX = tileX;
                TileY = tileY;
                DetailLayerId = detailLayerId;
            }
        }

        /// <summary>
        /// Saved record of one bush or rock. PositionX and PositionZ hold the prop's tile-plane X
        /// and Y and PositionY holds its placed height, so TryCreateTerrainPropData has to map the
        /// axes back. Rotations are in degrees.
        /// </summary>
        private sealed class SavedTerrainPropEntry
        {
            public readonly string ProtoId;
            public readonly string PrefabPath;
            public readonly float PositionX;
            public readonly float PositionY;
            public readonly float PositionZ;
            public readonly float Scale;
            public readonly float RotationX;
            public readonly float RotationY;
            public readonly float RotationZ;
            public readonly int VariantIndex;
            public readonly int TileX;
            public readonly int TileY;
            /// <summary>
            /// Rebuilt as a ThicknessTilesF when the prop is restored. Entries read from version 3
            /// or 4 saves get 0 because that layout has no such field.
            /// </summary>
            public readonly float PlacementHeightOffset;

            public SavedTerrainPropEntry(
                string protoId,
                string prefabPath,
                float positionX,
                float positionY,
                float positionZ,
                float scale,
                float rotationX,
                float rotationY,
                float rotationZ,
                int variantIndex,
                int tileX,
                int tileY,
                float placementHeightOffset
            )
            {
                ProtoId = protoId;
                PrefabPath = prefabPath;
                PositionX = positionX;
                PositionY = positionY;
                PositionZ = positionZ;
                Scale = scale;
                RotationX = rotationX;
                RotationY = rotationY;
                RotationZ = rotationZ;
                VariantIndex = variantIndex;
                TileX = tileX;
                TileY = tileY;
                PlacementHeightOffset = placementHeightOffset;
            }
        }

        /// <summary>
        /// Tint handed to RendererOnlyPropPreview while the remove tool hovers a bush or rock.
        /// </summary>
        private static readonly ColorRgba RemoveHoverColor = new ColorRgba(0xFF0000, 0xFF);

        /// <summary>
        /// Written first in every save. DeserializeData treats 3 and 4 as the mixed-entry layout
        /// and every other value as a dense-detail section, followed by a terrain-prop section from
        /// 5 on. Raising it therefore needs a matching read branch.
        /// </summary>
        private const int SaveVersion = 5;
        /// <summary>
        /// Horizontal pick radius for dense-detail markers. It is compared squared, so 1.25 becomes
        /// 1.5625. Bushes and rocks use a radius of 2.5 instead, passed inline.
        /// </summary>
        private const float DefaultHoverRadiusTiles = 1.25f;
        /// <summary>
        /// Factor a hovered or area-selected marker is scaled by. The prior scale is stored first
        /// so it can be put back exactly.
        /// </summary>
        private const float HighlightScaleMultiplier = 1.12f;

        private IGameLoopEvents m_gameLoopEvents;
        private DenseDetailVanillaBridge m_vanillaBridge;
        /// <summary>
        /// Saved dense details. Index i here, in m_spawnedDetails and in m_vanillaInstances all
        /// refer to the same detail, so every add and remove must touch all three at the same
        /// index.
        /// </summary>
        private List<DenseDetailEntry> m_entries;
        /// <summary>
        /// Marker GameObjects under m_root, one for each entry. A slot is null when spawning failed
        /// during a rebuild. Hover and distance checks use the markers' positions.
        /// </summary>
        private List<GameObject> m_spawnedDetails;
        /// <summary>
        /// Bridge handles needed to remove each detail again. A default value fills the slot when a
        /// rebuild failed to spawn that entry.
        /// </summary>
        private List<DenseDetailVanillaBridge.Instance> m_vanillaInstances;
        /// <summary>
        /// Saved bushes and rocks. SavePlacedTerrainProp keeps at most one for each tile.
        /// </summary>
        private List<SavedTerrainPropEntry> m_terrainPropEntries;
        /// <summary>
        /// Prop data built from m_terrainPropEntries that is waiting to be force-added to the
        /// terrain props manager. QueueSavedTerrainPropsForSpawn fills it and
        /// ProcessPendingLoadedTerrainProps drains it.
        /// </summary>
        private List<TerrainPropData> m_pendingLoadedTerrainProps;
        /// <summary>
        /// Number of processing passes to skip before the pending list is drained. Queuing sets it
        /// to 1, so props are added on the Update after the one that queued them.
        /// </summary>
        private int m_pendingLoadedTerrainPropDelayTicks;
        private TerrainPropsManager m_terrainPropsManager;
        private ProtosDb m_protosDb;
        private RendererOnlyPropPreview m_rendererOnlyPreview;
        /// <summary>
        /// Output list reused across ForceAddProp calls and cleared before each one.
        /// </summary>
        private Lyst<TerrainPropId> m_removedTerrainProps;
        /// <summary>
        /// Parent of every marker, kept across scene loads. ClearVisuals destroys it together with
        /// its children, and EnsureRoot recreates it when needed.
        /// </summary>
        private GameObject m_root;
        /// <summary>
        /// Prevents Update from being hooked into the game loop twice.
        /// </summary>
        private bool m_updateRegistered;
        /// <summary>
        /// Set by InitAfterLoad. Update clears it and rebuilds dense-detail visuals once the bridge
        /// is available.
        /// </summary>
        private bool m_needsVisualRebuild;
        /// <summary>
        /// Set after a load, or when terrain prop services arrive while saved entries exist.
        /// TryQueueTerrainPropsForRebuild consumes it.
        /// </summary>
        private bool m_needsTerrainPropRebuild;
        /// <summary>
        /// -1 means no dense-detail marker is hovered.
        /// </summary>
        private int m_hoveredDenseDetailIndex;
        /// <summary>
        /// -1 means no saved bush or rock is hovered.
        /// </summary>
        private int m_hoveredTerrainPropIndex;
        /// <summary>
        /// Colors captured in renderer-then-material order by SetHoverHighlight.
        /// ClearHoverHighlight walks the same order, and that order alone pairs each color with its
        /// material.
        /// </summary>
        private Color[] m_hoverOriginalColors;
        private Vector3 m_hoverOriginalScale;
        /// <summary>
        /// Parallel to m_areaHighlightedOriginalScales: the i-th marker index and the scale it had
        /// before it was enlarged.
        /// </summary>
        private List<int> m_areaHighlightedIndices;
        private List<Vector3> m_areaHighlightedOriginalScales;
        /// <summary>
        /// Cross markers created for the area selection, destroyed again by ClearAreaHighlight.
        /// </summary>
        private List<GameObject> m_areaHighlightMarkers;
        /// <summary>
        /// The single hover marker. It is created once and then hidden or moved, not destroyed,
        /// between hovers.
        /// </summary>
        private GameObject m_hoverMarker;
        /// <summary>
        /// One material shared by every marker bar. Its color is set each time it is fetched, so
        /// all markers show the color set last.
        /// </summary>
        private Material m_highlightMarkerMaterial;

        /// <summary>
        /// Last instance constructed or loaded. Both constructors, DeserializeData and
        /// InitAfterLoad set it.
        /// </summary>
        public static DenseDetailManager Active { get; private set; }

        /// <summary>
        /// Dense details plus saved bushes and rocks. This total is what the console commands
        /// report.
        /// </summary>
        public int Count
        {
            get
            {
                EnsureLists();
                return m_entries.Count + (m_terrainPropEntries == null ? 0 : m_terrainPropEntries.Count);
            }
        }

        /// <summary>
        /// Dependency-injected constructor. It starts with empty lists and hooks Update
        /// immediately.
        /// </summary>
        public DenseDetailManager(DenseDetailVanillaBridge vanillaBridge, IGameLoopEvents gameLoopEvents)
        {
            Active = this;
            m_vanillaBridge = vanillaBridge;
            m_gameLoopEvents = gameLoopEvents;

            m_entries = new List<DenseDetailEntry>();
            m_spawnedDetails = new List<GameObject>();
            m_vanillaInstances = new List<DenseDetailVanillaBridge.Instance>();
            m_terrainPropEntries = new List<SavedTerrainPropEntry>();
            m_pendingLoadedTerrainProps = new List<TerrainPropData>();
            m_pendingLoadedTerrainPropDelayTicks = 0;
            m_removedTerrainProps = new Lyst<TerrainPropId>();
            m_updateRegistered = false;
            m_needsVisualRebuild = false;
            m_hoveredDenseDetailIndex = -1;
            m_hoveredTerrainPropIndex = -1;
            m_hoverOriginalColors = null;
            m_hoverOriginalScale = Vector3.one;
            m_areaHighlightedIndices = new List<int>();
            m_areaHighlightedOriginalScales = new List<Vector3>();
            m_areaHighlightMarkers = new List<GameObject>();
            m_hoverMarker = null;

            ClearHoverMarker();

            // Must follow the assignment of m_gameLoopEvents, because RegisterUpdate returns
            // without registering while that field is null.
            RegisterUpdate();
        }

        /// <summary>
        /// Sets the same empty state as the public constructor, but leaves the bridge, the game
        /// loop events and the Update hook unset. DeserializeData later asks the reader to resolve
        /// those fields, and InitAfterLoad registers Update.
        /// </summary>
        private DenseDetailManager()
        {
            Active = this;

            m_entries = new List<DenseDetailEntry>();
            m_spawnedDetails = new List<GameObject>();
            m_vanillaInstances = new List<DenseDetailVanillaBridge.Instance>();
            m_terrainPropEntries = new List<SavedTerrainPropEntry>();
            m_pendingLoadedTerrainProps = new List<TerrainPropData>();
            m_pendingLoadedTerrainPropDelayTicks = 0;
            m_removedTerrainProps = new Lyst<TerrainPropId>();
            m_areaHighlightedIndices = new List<int>();
            m_areaHighlightedOriginalScales = new List<Vector3>();
            m_areaHighlightMarkers = new List<GameObject>();
            m_updateRegistered = false;
            m_needsVisualRebuild = false;
            m_hoveredDenseDetailIndex = -1;
            m_hoveredTerrainPropIndex = -1;
            m_hoverOriginalColors = null;
            m_hoverOriginalScale = Vector3.one;

            ClearHoverMarker();
        }

        /// <summary>
        /// Only the three decor protos for flowers, grass and debris count as dense details. Any
        /// other proto, including null, is refused by placement and preview.
        /// </summary>
        public bool IsDenseDetailProto(TerrainPropProto proto)
        {
            if (proto == null)
            {
                return false;
            }

            return proto.Id == DecorIds.TerrainProps.Flowers
                || proto.Id == DecorIds.TerrainProps.Grass
                || proto.Id == DecorIds.TerrainProps.Debris;
        }

        /// <summary>
        /// The medium bush and four stone protos are the ones saved and rebuilt.
        /// IsSavedTerrainPropProtoId repeats this set by id string for classifying version 3 and 4
        /// saves, so the two must be changed together.
        /// </summary>
        public bool IsSavedTerrainPropProto(TerrainPropProto proto)
        {
            if (proto == null)
            {
                return false;
            }

            return proto.Id == Mafi.Base.Ids.TerrainProps.BushMedium
                || proto.Id == Mafi.Base.Ids.TerrainProps.Stone01
                || proto.Id == Mafi.Base.Ids.TerrainProps.Stone02
                || proto.Id == Mafi.Base.Ids.TerrainProps.Stone03
                || proto.Id == Mafi.Base.Ids.TerrainProps.StoneSharp01;
        }

        /// <summary>
        /// Supplies the services needed to restore bushes and rocks. The restore waits until all
        /// three are set. If entries were loaded before this call, the flag set here makes the next
        /// Update queue them.
        /// </summary>
        internal void SetTerrainPropServices(
            TerrainPropsManager terrainPropsManager,
            ProtosDb protosDb,
            RendererOnlyPropPreview rendererOnlyPreview)
        {
            m_terrainPropsManager = terrainPropsManager;
            m_protosDb = protosDb;
            m_rendererOnlyPreview = rendererOnlyPreview;

            if (m_removedTerrainProps == null)
            {
                m_removedTerrainProps = new Lyst<TerrainPropId>();
            }

            if (m_terrainPropEntries != null && m_terrainPropEntries.Count > 0)
            {
                m_needsTerrainPropRebuild = true;
            }
        }

        /// <summary>
        /// Records a bush or rock that the game has already placed so it can be restored after a
        /// load; it does not add anything to the world. Returns false for any proto outside the
        /// saved set.
        /// </summary>
        public bool SavePlacedTerrainProp(TerrainPropData propData, int variantIndex)
        {
            TerrainPropProto proto = propData.Proto;

            if (!IsSavedTerrainPropProto(proto))
            {
                return false;
            }

            // The tile-plane X and Y go into PositionX and PositionZ and the placed height into
            // PositionY. This matches the Y-up layout that TryCreateTerrainPropData and
            // GetSavedTerrainPropWorldPosition read back.
            float positionX = propData.Position.X.ToFloat();
            float positionZ = propData.Position.Y.ToFloat();
            float positionY = propData.PlacedAtHeight.Value.ToFloat();
            float scale = propData.Scale.ToFloat();
            Tile2i tile = propData.Position.Tile2i;

            // Angles are stored in degrees and rounded to whole degrees on restore, so 12.7 comes
            // back as 13.
            float rotationX = propData.RotationPitch.RadiansAsFloat * Mathf.Rad2Deg;
            float rotationY = propData.RotationYaw.RadiansAsFloat * Mathf.Rad2Deg;
            float rotationZ = propData.RotationRoll.RadiansAsFloat * Mathf.Rad2Deg;

            SavedTerrainPropEntry entry = new SavedTerrainPropEntry(
                proto.Id.Value,
                proto.Graphics.PrefabPath,
                positionX,
                positionY,
                positionZ,
                scale,
                rotationX,
                rotationY,
                rotationZ,
                variantIndex,
                tile.X,
                tile.Y,
                propData.PlacementHeightOffset.Value.ToFloat()
            );

            EnsureLists();

            // Dropping any earlier entry on the same tile keeps one saved prop per tile. Walking
            // backwards keeps the remaining indices valid while removing.
            for (int i = m_terrainPropEntries.Count - 1; i >= 0; i--)
            {
                if (m_terrainPropEntries[i].TileX == tile.X
                    && m_terrainPropEntries[i].TileY == tile.Y)
                {
                    m_terrainPropEntries.RemoveAt(i);
                }
            }

            m_terrainPropEntries.Add(entry);
            return true;
        }

        /// <summary>
        /// Recovers the variant index by matching the prop's variant against the proto's variant
        /// list. With no match the index is 0.
        /// </summary>
        public bool TryPlaceDenseDetail(TerrainPropData propData)
        {
            return TryPlaceDenseDetail(propData, ResolveVariantIndex(propData.Proto, propData.Variant));
        }

        /// <summary>
        /// Stores the detail only if the bridge accepted it. TrySpawnEntry appends the marker and
        /// the bridge instance first, and the entry is appended afterwards, so all three lists grow
        /// together.
        /// </summary>
        public bool TryPlaceDenseDetail(TerrainPropData propData, int variantIndex)
        {
            TerrainPropProto proto = propData.Proto;

            if (!IsDenseDetailProto(proto))
            {
                return false;
            }

            // World position in Unity units, built from the tile-plane position extended by the
            // placed height.
            Vector3 position = propData.Position.ExtendHeight(propData.PlacedAtHeight).ToVector3();
            float scale = propData.Scale.ToFloat();
            Tile2i tile = propData.Position.Tile2i;
            Proto.ID detailLayerId = ResolveDetailLayerId(proto.Id.Value, variantIndex);

            DenseDetailEntry entry = new DenseDetailEntry(
                proto.Id.Value,
                proto.Graphics.PrefabPath,
                position.x,
                position.y,
                position.z,
                scale,
                propData.RotationPitch.RadiansAsFloat * Mathf.Rad2Deg,
                propData.RotationYaw.RadiansAsFloat * Mathf.Rad2Deg,
                propData.RotationRoll.RadiansAsFloat * Mathf.Rad2Deg,
                variantIndex,
                tile.X,
                tile.Y,
                detailLayerId.Value
            );

            // On failure nothing is recorded, so the lists stay aligned.
            if (!TrySpawnEntry(entry))
            {
                return false;
            }

            EnsureLists();
            m_entries.Add(entry);

            return true;
        }

        /// <summary>
        /// Moves the bridge's placement preview to a tile, using the layer that the proto and
        /// variant resolve to. An unsupported proto or a missing bridge clears any preview instead.
        /// </summary>
        public void ShowPreview(TerrainPropProto proto, int variantIndex, Tile2i tile)
        {
            if (proto == null || !IsDenseDetailProto(proto) || m_vanillaBridge == null)
            {
                ClearPreview();
                return;
            }

            Proto.ID detailLayerId = ResolveDetailLayerId(proto.Id.Value, variantIndex);
            m_vanillaBridge.ShowOrMovePreview(detailLayerId, tile);
        }

        public void ClearPreview()
        {
            if (m_vanillaBridge != null)
            {
                m_vanillaBridge.ClearPreview();
            }
        }

        /// <summary>
        /// Handles the remove tool for one frame at the cursor's world position, with dense details
        /// taking priority over bushes and rocks. Returns true when one of this manager's items is
        /// under the cursor, whether or not it was removed this frame, and false when none applies.
        /// </summary>
        public bool TryHandleVanillaRemoveToolAt(Vector3 cursorWorldPosition)
        {
            // Over the UI nothing is highlighted or removed, and the caller is told nothing was
            // handled.
            if (IsPointerOverUi())
            {
                ClearHoverHighlight();
                return false;
            }

            int denseDetailIndex = FindNearestDenseDetailIndex(cursorWorldPosition, DefaultHoverRadiusTiles);

            if (denseDetailIndex >= 0)
            {
                SetHoverHighlight(denseDetailIndex);

                // GetMouseButtonDown is true only on the frame the button is pressed, so one click
                // removes one item even while the cursor stays still.
                if (Input.GetMouseButtonDown(0))
                {
                    RemoveDenseDetailAt(denseDetailIndex);
                    return true;
                }

                return true;
            }

            // Bushes and rocks use a 2.5 tile radius, measured from their saved positions instead
            // of from markers.
            int terrainPropIndex = FindNearestSavedTerrainPropIndex(cursorWorldPosition, 2.5f);

            if (terrainPropIndex < 0)
            {
                ClearHoverHighlight();
                return false;
            }

            TerrainPropData terrainPropData;

            // Prop data is rebuilt from the saved entry to get the prop id and position needed for
            // the highlight and removal. If the proto id no longer resolves, the entry cannot be
            // hovered or removed here.
            if (!TryCreateTerrainPropData(m_terrainPropEntries[terrainPropIndex], out terrainPropData))
            {
                ClearHoverHighlight();
                return false;
            }

            SetTerrainPropHoverHighlight(terrainPropIndex, terrainPropData);

            if (Input.GetMouseButtonDown(0))
            {
                RemoveSavedTerrainPropAt(terrainPropIndex, terrainPropData);
                return true;
            }

            return true;
        }

        /// <summary>
        /// Highlights every spawned dense detail whose saved position lies in the X-Z rectangle
        /// spanned by the two corners. The previous area highlight is undone first, so calling this
        /// every frame while dragging does not compound the enlargement.
        /// </summary>
        public void SetAreaHoverHighlightWorldRect(Vector3 start, Vector3 end)
        {
            ClearAreaHighlight();
            EnsureLists();

            // Normalising the corners makes the drag direction irrelevant; for example, start x 10
            // and end x 4 give the range 4 to 10.
            float minX = Mathf.Min(start.x, end.x);
            float maxX = Mathf.Max(start.x, end.x);
            float minZ = Mathf.Min(start.z, end.z);
            float maxZ = Mathf.Max(start.z, end.z);

            // Bounded by both lists so a shorter marker list cannot be indexed past its end.
            for (int i = 0; i < m_entries.Count && i < m_spawnedDetails.Count; i++)
            {
                DenseDetailEntry entry = m_entries[i];

                if (!IsEntryInWorldRect(entry, minX, maxX, minZ, maxZ))
                {
                    continue;
                }

                GameObject detail = m_spawnedDetails[i];

                if (detail == null)
                {
                    continue;
                }

                m_areaHighlightedIndices.Add(i);
                m_areaHighlightedOriginalScales.Add(detail.transform.localScale);

                // Enlarged by 1.12. The scale recorded just above lets ClearAreaHighlight undo it.
                detail.transform.localScale = detail.transform.localScale * HighlightScaleMultiplier;

                // Each selected detail gets its own marker, destroyed in ClearAreaHighlight.
                GameObject marker = CreateHighlightMarker(detail.transform.position, Color.red);
                m_areaHighlightMarkers.Add(marker);
            }
        }

        /// <summary>
        /// Deletes every dense detail inside the rectangle and returns how many went; bushes and
        /// rocks are not touched. Highlights are cleared first because they hold indices that the
        /// removals would shift.
        /// </summary>
        public int RemoveDenseDetailsInWorldRect(Vector3 start, Vector3 end)
        {
            ClearHoverHighlight();
            ClearAreaHighlight();
            EnsureLists();

            float minX = Mathf.Min(start.x, end.x);
            float maxX = Mathf.Max(start.x, end.x);
            float minZ = Mathf.Min(start.z, end.z);
            float maxZ = Mathf.Max(start.z, end.z);
            int removedCount = 0;

            // Walking backwards means each RemoveAt only shifts indices that have already been
            // visited.
            for (int i = m_entries.Count - 1; i >= 0; i--)
            {
                if (!IsEntryInWorldRect(m_entries[i], minX, maxX, minZ, maxZ))
                {
                    continue;
                }

                GameObject detail = null;

                if (i < m_spawnedDetails.Count)
                {
                    detail = m_spawnedDetails[i];
                }

                // The bridge instance at the same index is removed as well, keeping the three
                // lists aligned.
                if (i < m_vanillaInstances.Count)
                {
                    if (m_vanillaBridge != null)
                    {
                        m_vanillaBridge.TryRemoveDetail(m_vanillaInstances[i]);
                    }

                    m_vanillaInstances.RemoveAt(i);
                }

                if (detail != null)
                {
                    UnityEngine.Object.Destroy(detail);
                }

                if (i < m_spawnedDetails.Count)
                {
                    m_spawnedDetails.RemoveAt(i);
                }

                m_entries.RemoveAt(i);
                removedCount++;
            }

            return removedCount;
        }

        /// <summary>
        /// Undoes whichever hover is active. It restores the scale and colors of a hovered
        /// dense-detail marker, makes the renderer preview drop its bush or rock highlight, resets
        /// both hover indices and hides the hover marker. With nothing hovered it only resets the
        /// state and hides the marker.
        /// </summary>
        public void ClearHoverHighlight()
        {
            if (m_hoveredDenseDetailIndex >= 0 && m_hoveredDenseDetailIndex < m_spawnedDetails.Count)
            {
                GameObject hoveredDetail = m_spawnedDetails[m_hoveredDenseDetailIndex];

                if (hoveredDetail != null)
                {
                    hoveredDetail.transform.localScale = m_hoverOriginalScale;

                    if (m_hoverOriginalColors != null)
                    {
                        // Walks renderers and materials in the same order SetHoverHighlight
                        // recorded them. colorIndex advances for every material, including those
                        // without _Color, to stay in step with the white placeholders stored for
                        // them.
                        Renderer[] renderers = hoveredDetail.GetComponentsInChildren<Renderer>(true);
                        int colorIndex = 0;

                        for (int i = 0; i < renderers.Length; i++)
                        {
                            Material[] materials = renderers[i].materials;

                            for (int j = 0; j < materials.Length; j++)
                            {
                                Material material = materials[j];

                                if (material != null
                                    && material.HasProperty("_Color")
                                    && colorIndex < m_hoverOriginalColors.Length)
                                {
                                    material.SetColor("_Color", m_hoverOriginalColors[colorIndex]);
                                }

                                colorIndex++;
                            }
                        }
                    }
                }
            }

            m_hoveredDenseDetailIndex = -1;
            m_hoveredTerrainPropIndex = -1;
            m_hoverOriginalColors = null;
            m_hoverOriginalScale = Vector3.one;

            if (m_rendererOnlyPreview != null)
            {
                m_rendererOnlyPreview.ClearHoverHighlight();
            }

            ClearHoverMarker();
        }

        /// <summary>
        /// Restores the original scale of each area-highlighted marker and destroys the area
        /// markers. Stored indices that are now outside the marker list are skipped.
        /// </summary>
        public void ClearAreaHighlight()
        {
            if (m_areaHighlightedIndices == null || m_areaHighlightedOriginalScales == null)
            {
                return;
            }

            for (int i = 0; i < m_areaHighlightedIndices.Count; i++)
            {
                int index = m_areaHighlightedIndices[i];

                if (index < 0 || index >= m_spawnedDetails.Count)
                {
                    continue;
                }

                GameObject detail = m_spawnedDetails[index];

                if (detail != null && i < m_areaHighlightedOriginalScales.Count)
                {
                    detail.transform.localScale = m_areaHighlightedOriginalScales[i];
                }
            }

            for (int i = 0; i < m_areaHighlightMarkers.Count; i++)
            {
                GameObject marker = m_areaHighlightMarkers[i];

                if (marker != null)
                {
                    UnityEngine.Object.Destroy(marker);
                }
            }

            m_areaHighlightMarkers.Clear();
            m_areaHighlightedIndices.Clear();
            m_areaHighlightedOriginalScales.Clear();
        }

        /// <summary>
        /// Removes all visuals and forgets every dense detail and saved bush or rock. Props already
        /// in the terrain props manager are not removed from the world here.
        /// </summary>
        public void ClearAll()
        {
            ClearVisuals();
            EnsureLists();

            m_entries.Clear();

            if (m_terrainPropEntries != null)
            {
                m_terrainPropEntries.Clear();
            }
        }

        /// <summary>
        /// Console command that drops only the saved bush and rock entries and any pending re-adds.
        /// Props already in the world stay, but they are no longer part of this manager's save.
        /// </summary>
        [ConsoleCommand]
        private GameCommandResult obrator_clear_saved_terrain_props()
        {
            EnsureLists();
            int count = m_terrainPropEntries == null ? 0 : m_terrainPropEntries.Count;

            if (m_terrainPropEntries != null)
            {
                m_terrainPropEntries.Clear();
            }

            if (m_pendingLoadedTerrainProps != null)
            {
                m_pendingLoadedTerrainProps.Clear();
            }

            m_needsTerrainPropRebuild = false;

            return GameCommandResult.Success(
                "Cleared " + count + " ObraTor saved terrain props.",
                false
            );
        }

        [ConsoleCommand]
        private GameCommandResult obrator_clear_dense_details()
        {
            // Read before clearing, so the reported number includes bushes and rocks, since
            // ClearAll empties both sets.
            int count = Count;
            ClearAll();

            return GameCommandResult.Success(
                "Cleared " + count + " ObraTor dense details.",
                false
            );
        }

        [ConsoleCommand]
        private GameCommandResult obrator_dense_detail_count()
        {
            return GameCommandResult.Success(
                "ObraTor dense detail count: " + Count,
                false
            );
        }

        /// <summary>
        /// Recreates dense-detail bridge instances and markers from the saved entries. Bushes and
        /// rocks are not re-queued by this command, although the reported count includes them.
        /// </summary>
        [ConsoleCommand]
        private GameCommandResult obrator_rebuild_dense_details()
        {
            int count = Count;
            RebuildVisualsFromEntries();

            return GameCommandResult.Success(
                "Rebuilt ObraTor dense detail visuals from " + count + " saved entries.",
                false
            );
        }

        /// <summary>
        /// Hooks Update into the sync update once. It returns without registering while the game
        /// loop events are unknown, so InitAfterLoad can call it again later.
        /// </summary>
        private void RegisterUpdate()
        {
            if (m_updateRegistered)
            {
                return;
            }

            if (m_gameLoopEvents == null)
            {
                return;
            }

            // The registration is non-saveable, which is why a loaded instance registers again in
            // InitAfterLoad.
            m_gameLoopEvents.SyncUpdate.AddNonSaveable<DenseDetailManager>(this, Update);
            m_updateRegistered = true;
        }

        /// <summary>
        /// Runs each sync tick. It first advances the bush and rock restore, then performs at most
        /// one pending dense-detail rebuild. The rebuild flag stays set while the bridge is null,
        /// so the rebuild happens on a later tick.
        /// </summary>
        private void Update(GameTime time)
        {
            TryQueueTerrainPropsForRebuild();
            ProcessPendingLoadedTerrainProps();

            if (!m_needsVisualRebuild)
            {
                return;
            }

            if (m_vanillaBridge == null)
            {
                return;
            }

            // The flag is cleared before rebuilding, so the rebuild runs once for each request.
            m_needsVisualRebuild = false;
            RebuildVisualsFromEntries();
        }

        /// <summary>
        /// Turns the rebuild flag into a pending spawn list. With no saved entries the flag is
        /// cleared. While services are missing it stays set and is retried next tick. If props are
        /// already pending, the flag is dropped so they are not queued twice.
        /// </summary>
        private void TryQueueTerrainPropsForRebuild()
        {
            if (!m_needsTerrainPropRebuild)
            {
                return;
            }

            EnsureLists();

            if (m_terrainPropEntries == null || m_terrainPropEntries.Count <= 0)
            {
                m_needsTerrainPropRebuild = false;
                return;
            }

            if (m_terrainPropsManager == null || m_protosDb == null || m_rendererOnlyPreview == null)
            {
                return;
            }

            if (m_pendingLoadedTerrainProps != null && m_pendingLoadedTerrainProps.Count > 0)
            {
                m_needsTerrainPropRebuild = false;
                return;
            }

            QueueSavedTerrainPropsForSpawn();
            m_needsTerrainPropRebuild = false;
        }

        /// <summary>
        /// Adds the detail to the game's detail layer through the bridge, then creates an empty
        /// marker at the saved position. Both are appended to the end of their lists, so entries
        /// must be spawned in entry order for indices to line up.
        /// </summary>
        private bool TrySpawnEntry(DenseDetailEntry entry)
        {
            if (m_vanillaBridge == null)
            {
                Log.Warning("ObraTor dense detail placement failed. DenseDetailVanillaBridge is null.");
                return false;
            }

            Proto.ID detailLayerId = ResolveDetailLayerId(entry.ProtoId, entry.VariantIndex);
            Tile2i tile = new Tile2i(entry.TileX, entry.TileY);

            DenseDetailVanillaBridge.Instance vanillaInstance;
            string error;

            // A bridge failure leaves both lists unchanged and logs the error text.
            if (!m_vanillaBridge.TryAddDetail(detailLayerId, tile, out vanillaInstance, out error))
            {
                Log.Warning("ObraTor vanilla detail bridge failed: " + error);
                return false;
            }

            EnsureRoot();
            EnsureLists();

            // The name carries the proto id and variant so markers can be told apart in the scene
            // hierarchy.
            GameObject marker = new GameObject(
                "ObraTor_DenseDetailMarker_"
                + entry.ProtoId
                + "_Variant_"
                + entry.VariantIndex
            );

            marker.transform.SetParent(m_root.transform, true);
            marker.transform.position = new Vector3(
                entry.PositionX,
                entry.PositionY,
                entry.PositionZ
            );
            marker.transform.localScale = Vector3.one;

            m_spawnedDetails.Add(marker);
            m_vanillaInstances.Add(vanillaInstance);

            return true;
        }

        /// <summary>
        /// Removes all current bridge instances and markers, then respawns one of each for every
        /// saved entry, in order.
        /// </summary>
        private void RebuildVisualsFromEntries()
        {
            ClearVisuals();
            EnsureLists();

            for (int i = 0; i < m_entries.Count; i++)
            {
                // An entry that fails to spawn stays saved; empty slots keep the marker and vanilla
                // lists index-aligned with it.
                if (!TrySpawnEntry(m_entries[i]))
                {
                    m_spawnedDetails.Add(null);
                    m_vanillaInstances.Add(default);
                }
            }

            // Logs both counts, although only dense details were rebuilt here.
            Log.Info(
                "ObraTor rebuilt dense detail visuals. DenseDetails: "
                + m_entries.Count
                + " TerrainProps: "
                + (m_terrainPropEntries == null ? 0 : m_terrainPropEntries.Count)
            );
        }

        /// <summary>
        /// Raises any saved scale below 3 to 3; for example, 1.2 becomes 3 and 4.5 stays 4.5.
        /// </summary>
        private static float GetRenderableScale(float savedScale)
        {
            return savedScale < 3.0f ? 3.0f : savedScale;
        }

        /// <summary>
        /// Builds prop data for each saved bush or rock and puts it in the pending list. Walking
        /// from the newest entry back, a later-seen entry that yields an already seen prop id is
        /// deleted from the saved list, so the newest of any duplicates survives. Entries whose
        /// proto no longer resolves are kept but not queued.
        /// </summary>
        private void QueueSavedTerrainPropsForSpawn()
        {
            if (m_terrainPropEntries == null || m_terrainPropEntries.Count <= 0)
            {
                return;
            }

            if (m_pendingLoadedTerrainProps == null)
            {
                m_pendingLoadedTerrainProps = new List<TerrainPropData>();
            }

            // Anything still pending is replaced by this fresh build.
            m_pendingLoadedTerrainProps.Clear();

            HashSet<TerrainPropId> seenTerrainPropIds = new HashSet<TerrainPropId>();
            int duplicateCount = 0;

            for (int i = m_terrainPropEntries.Count - 1; i >= 0; i--)
            {
                SavedTerrainPropEntry entry = m_terrainPropEntries[i];
                TerrainPropData propData;

                if (!TryCreateTerrainPropData(entry, out propData))
                {
                    continue;
                }

                if (!seenTerrainPropIds.Add(propData.Id))
                {
                    m_terrainPropEntries.RemoveAt(i);
                    duplicateCount++;
                    continue;
                }

                m_pendingLoadedTerrainProps.Add(propData);
            }

            // The backwards walk collected props newest first. Reversing restores oldest-first
            // order.
            m_pendingLoadedTerrainProps.Reverse();

            if (duplicateCount > 0)
            {
                Log.Warning("ObraTor removed " + duplicateCount + " duplicate saved terrain prop entries before rebuilding visuals.");
            }

            // The props are added one processing pass later, on the next Update.
            m_pendingLoadedTerrainPropDelayTicks = 1;
        }

        /// <summary>
        /// Force-adds each pending prop to the terrain props manager and, if that worked, registers
        /// it with the renderer-only preview for drawing. It waits while services are missing or
        /// the delay is above zero. After a pass the pending list is emptied, whether or not each
        /// add succeeded.
        /// </summary>
        private void ProcessPendingLoadedTerrainProps()
        {
            if (m_pendingLoadedTerrainProps == null || m_pendingLoadedTerrainProps.Count <= 0)
            {
                return;
            }

            if (m_terrainPropsManager == null || m_protosDb == null || m_rendererOnlyPreview == null)
            {
                return;
            }

            if (m_pendingLoadedTerrainPropDelayTicks > 0)
            {
                m_pendingLoadedTerrainPropDelayTicks--;
                return;
            }

            HashSet<TerrainPropId> injectedTerrainPropIds = new HashSet<TerrainPropId>();

            for (int i = 0; i < m_pendingLoadedTerrainProps.Count; i++)
            {
                TerrainPropData propData = m_pendingLoadedTerrainProps[i];

                // Skips a repeated prop id within this pass, so one prop is never added twice.
                if (!injectedTerrainPropIds.Add(propData.Id))
                {
                    continue;
                }

                bool addedToManager = TrySpawnTerrainPropData(propData);

                if (addedToManager && m_rendererOnlyPreview != null)
                {
                    m_rendererOnlyPreview.AddPlacedProp(propData);
                }
            }

            m_pendingLoadedTerrainProps.Clear();
        }

        /// <summary>
        /// Rebuilds game prop data from a saved entry. Returns false when ProtosDb is unset or the
        /// proto id is not found. Scale is multiplied by 100 before becoming a Percent, the inverse
        /// of the ToFloat used when saving; for example, 1.5 becomes 150.
        /// </summary>
        private bool TryCreateTerrainPropData(
            SavedTerrainPropEntry entry,
            out TerrainPropData propData
        )
        {
            propData = default(TerrainPropData);

            if (m_protosDb == null)
            {
                return false;
            }

            TerrainPropProto proto;

            // GetOrThrow throws for an unknown id. Catching it turns that into false, so one stale
            // entry does not stop the others.
            try
            {
                proto = m_protosDb.GetOrThrow<TerrainPropProto>(new Proto.ID(entry.ProtoId));
            }
            catch
            {
                return false;
            }

            Tile2f position = new Tile2f(
                entry.PositionX.ToFix32(),
                entry.PositionZ.ToFix32()
            );

            HeightTilesF positionHeight = new HeightTilesF(entry.PositionY.ToFix32());
            Percent scale = (entry.Scale * 100.0f).Percent();
            // Rocks get a newly built rock-material variant sized by the prop's scale, while the
            // bush uses its saved variant index.
            TerrainPropData.PropVariant variant = IsRockTerrainPropProto(proto)
                ? CreateRockMaterialVariant(scale)
                : GetSavedVariantOrDefault(proto, entry.VariantIndex);

            propData = new TerrainPropData(
                proto,
                variant,
                position,
                positionHeight,
                scale,
                Mafi.AngleSlim.FromDegrees(Mathf.RoundToInt(entry.RotationY)),
                Mafi.AngleSlim.FromDegrees(Mathf.RoundToInt(entry.RotationX)),
                Mafi.AngleSlim.FromDegrees(Mathf.RoundToInt(entry.RotationZ)),
                new ThicknessTilesF(entry.PlacementHeightOffset.ToFix32())
            );

            return true;
        }

        /// <summary>
        /// The four stone protos of the saved set, which are restored with a rock-material variant.
        /// </summary>
        private static bool IsRockTerrainPropProto(TerrainPropProto proto)
        {
            if (proto == null)
            {
                return false;
            }

            return proto.Id == Mafi.Base.Ids.TerrainProps.Stone01
                || proto.Id == Mafi.Base.Ids.TerrainProps.Stone02
                || proto.Id == Mafi.Base.Ids.TerrainProps.Stone03
                || proto.Id == Mafi.Base.Ids.TerrainProps.StoneSharp01;
        }

        private TerrainPropData.PropVariant CreateRockMaterialVariant(Percent scale)
        {
            // Unlike the proto lookup in TryCreateTerrainPropData, this lookup is not wrapped, so
            // a missing rock material throws to the caller.
            TerrainMaterialProto rockMaterial = m_protosDb.GetOrThrow<TerrainMaterialProto>(
                Mafi.Base.Ids.TerrainMaterials.Rock
            );

            return new TerrainPropData.PropVariant(
                rockMaterial.SlimId,
                0.5f,
                0.5f,
                scale.ToFloat()
            );
        }

        /// <summary>
        /// Out-of-range indices, including negative ones, fall back to variant 0. A null proto or
        /// one with no variants gives the default variant.
        /// </summary>
        private static TerrainPropData.PropVariant GetSavedVariantOrDefault(
            TerrainPropProto proto,
            int variantIndex
        )
        {
            if (proto == null || proto.Variants.Length <= 0)
            {
                return default(TerrainPropData.PropVariant);
            }

            if (variantIndex < 0 || variantIndex >= proto.Variants.Length)
            {
                variantIndex = 0;
            }

            return proto.Variants[variantIndex];
        }

        /// <summary>
        /// Force-adds one prop. Any exception is logged and reported as false, so one failing prop
        /// does not stop the rest of the pending pass.
        /// </summary>
        private bool TrySpawnTerrainPropData(TerrainPropData propData)
        {
            if (m_terrainPropsManager == null)
            {
                return false;
            }

            try
            {
                m_removedTerrainProps.Clear();
                m_terrainPropsManager.ForceAddProp(propData, Option<Lyst<TerrainPropId>>.Some(m_removedTerrainProps));
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning("ObraTor failed to rebuild saved terrain prop: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Tears down everything visual that this manager owns: the preview, highlights, bridge
        /// instances, markers, the hover marker and the root. Highlights go first because they
        /// restore markers by index. Saved entries are not touched.
        /// </summary>
        private void ClearVisuals()
        {
            ClearPreview();
            ClearHoverHighlight();
            ClearAreaHighlight();

            EnsureLists();

            for (int i = 0; i < m_vanillaInstances.Count; i++)
            {
                if (m_vanillaBridge != null)
                {
                    m_vanillaBridge.TryRemoveDetail(m_vanillaInstances[i]);
                }
            }

            for (int i = 0; i < m_spawnedDetails.Count; i++)
            {
                GameObject detail = m_spawnedDetails[i];

                if (detail != null)
                {
                    UnityEngine.Object.Destroy(detail);
                }
            }

            m_vanillaInstances.Clear();
            m_spawnedDetails.Clear();

            if (m_hoverMarker != null)
            {
                UnityEngine.Object.Destroy(m_hoverMarker);
                m_hoverMarker = null;
            }

            // Destroying the root also destroys every marker parented to it.
            if (m_root != null)
            {
                UnityEngine.Object.Destroy(m_root);
                m_root = null;
            }
        }

        /// <summary>
        /// Creates the marker root on first use. DontDestroyOnLoad keeps it through scene changes.
        /// </summary>
        private void EnsureRoot()
        {
            if (m_root != null)
            {
                return;
            }

            m_root = new GameObject("ObraTor_DenseDetails_Root");
            UnityEngine.Object.DontDestroyOnLoad(m_root);
        }

        /// <summary>
        /// Replaces any list that is null with an empty one. It never clears existing contents, so
        /// callers can run it at every entry point.
        /// </summary>
        private void EnsureLists()
        {
            if (m_entries == null)
            {
                m_entries = new List<DenseDetailEntry>();
            }

            if (m_spawnedDetails == null)
            {
                m_spawnedDetails = new List<GameObject>();
            }

            if (m_vanillaInstances == null)
            {
                m_vanillaInstances = new List<DenseDetailVanillaBridge.Instance>();
            }

            if (m_terrainPropEntries == null)
            {
                m_terrainPropEntries = new List<SavedTerrainPropEntry>();
            }

            if (m_pendingLoadedTerrainProps == null)
            {
                m_pendingLoadedTerrainProps = new List<TerrainPropData>();
            }

            if (m_removedTerrainProps == null)
            {
                m_removedTerrainProps = new Lyst<TerrainPropId>();
            }

            if (m_areaHighlightedIndices == null)
            {
                m_areaHighlightedIndices = new List<int>();
            }

            if (m_areaHighlightedOriginalScales == null)
            {
                m_areaHighlightedOriginalScales = new List<Vector3>();
            }

            if (m_areaHighlightMarkers == null)
            {
                m_areaHighlightMarkers = new List<GameObject>();
            }
        }

        /// <summary>
        /// Returns the index of the closest non-null marker within radiusTiles in the X-Z plane, or
        /// -1 if there is none; height is ignored. For example, with radius 1.25 a marker 1 away in
        /// X and 0.5 in Z has squared distance 1.25, within 1.5625. On a tie the later index wins,
        /// because only a strictly larger distance is skipped.
        /// </summary>
        private int FindNearestDenseDetailIndex(Vector3 cursorWorldPosition, float radiusTiles)
        {
            EnsureLists();

            int nearestIndex = -1;
            float nearestSqrDistance = radiusTiles * radiusTiles;

            for (int i = 0; i < m_spawnedDetails.Count; i++)
            {
                GameObject detail = m_spawnedDetails[i];

                if (detail == null)
                {
                    continue;
                }

                Vector3 delta = detail.transform.position - cursorWorldPosition;
                delta.y = 0.0f;

                float sqrDistance = delta.sqrMagnitude;

                if (sqrDistance > nearestSqrDistance)
                {
                    continue;
                }

                nearestSqrDistance = sqrDistance;
                nearestIndex = i;
            }

            return nearestIndex;
        }

        /// <summary>
        /// Same search over saved bushes and rocks, using each entry's saved position converted to
        /// world space. Returns -1 when none is in range.
        /// </summary>
        private int FindNearestSavedTerrainPropIndex(Vector3 cursorWorldPosition, float radiusTiles)
        {
            EnsureLists();

            if (m_terrainPropEntries == null)
            {
                return -1;
            }

            int nearestIndex = -1;
            float nearestSqrDistance = radiusTiles * radiusTiles;

            for (int i = 0; i < m_terrainPropEntries.Count; i++)
            {
                Vector3 terrainPropPosition = GetSavedTerrainPropWorldPosition(m_terrainPropEntries[i]);

                Vector3 delta = terrainPropPosition - cursorWorldPosition;
                delta.y = 0.0f;

                float sqrDistance = delta.sqrMagnitude;

                if (sqrDistance > nearestSqrDistance)
                {
                    continue;
                }

                nearestSqrDistance = sqrDistance;
                nearestIndex = i;
            }

            return nearestIndex;
        }

        /// <summary>
        /// Converts the saved tile-plane position and height back to a world vector through the
        /// same Tile2f and height types the game uses.
        /// </summary>
        private static Vector3 GetSavedTerrainPropWorldPosition(SavedTerrainPropEntry entry)
        {
            Tile2f position = new Tile2f(
                entry.PositionX.ToFix32(),
                entry.PositionZ.ToFix32()
            );

            HeightTilesF positionHeight = new HeightTilesF(entry.PositionY.ToFix32());
            return position.ExtendHeight(positionHeight).ToVector3();
        }

        /// <summary>
        /// Drops the saved bush or rock with this prop id. It is for a prop that a placement
        /// replaced, so the terrain props manager and the renderer are left alone.
        /// </summary>
        public void RemoveSavedTerrainProp(TerrainPropId propId)
        {
            if (m_terrainPropEntries == null)
            {
                return;
            }

            // Matches by rebuilding each entry's prop data and comparing ids, so entries whose
            // proto no longer resolves never match. Every match is removed, not just the first.
            for (int i = m_terrainPropEntries.Count - 1; i >= 0; i--)
            {
                TerrainPropData propData;

                if (TryCreateTerrainPropData(m_terrainPropEntries[i], out propData) && propData.Id == propId)
                {
                    m_terrainPropEntries.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Removes a hovered bush or rock from the world, the renderer preview and the save. It
        /// tries removal by prop id first, then anything on the prop's tile. The saved entry is
        /// dropped even if neither removal succeeded.
        /// </summary>
        private void RemoveSavedTerrainPropAt(int index, TerrainPropData propData)
        {
            if (index < 0
                || m_terrainPropEntries == null
                || index >= m_terrainPropEntries.Count)
            {
                return;
            }

            ClearHoverHighlight();

            bool removedFromTileManager = false;

            if (m_terrainPropsManager != null)
            {
                removedFromTileManager = m_terrainPropsManager.TryRemoveProp(
                    propData.Id,
                    true
                );

                if (!removedFromTileManager)
                {
                    removedFromTileManager = m_terrainPropsManager.TryRemovePropAtTile(
                        propData.Position.Tile2i,
                        true
                    );
                }
            }

            if (m_rendererOnlyPreview != null)
            {
                m_rendererOnlyPreview.RemovePlacedProp(propData);
            }

            m_terrainPropEntries.RemoveAt(index);
            m_hoveredTerrainPropIndex = -1;
            // A restore that has not been queued yet is cancelled.
            m_needsTerrainPropRebuild = false;
        }

        /// <summary>
        /// Highlights a saved bush or rock through the renderer preview and shows the hover marker
        /// at its world position. If the index is already hovered it returns at once, so the
        /// highlight is not rebuilt every frame.
        /// </summary>
        private void SetTerrainPropHoverHighlight(int index, TerrainPropData propData)
        {
            if (m_hoveredTerrainPropIndex == index)
            {
                return;
            }

            ClearHoverHighlight();
            m_hoveredTerrainPropIndex = index;

            if (m_rendererOnlyPreview != null)
            {
                m_rendererOnlyPreview.ShowHoverHighlight(propData, RemoveHoverColor);
            }

            Vector3 markerPosition = propData.Position.ExtendHeight(propData.PlacedAtHeight).ToVector3();
            ShowHoverMarker(markerPosition, Color.red);
        }

        /// <summary>
        /// Asks Unity's EventSystem, found by reflection, whether the pointer is over a UI object.
        /// A missing type, a missing current system or any exception counts as not over the UI.
        /// </summary>
        private static bool IsPointerOverUi()
        {
            try
            {
                Type eventSystemType = Type.GetType("UnityEngine.EventSystems.EventSystem, UnityEngine.UI");

                if (eventSystemType == null)
                {
                    return false;
                }

                PropertyInfo currentProperty = eventSystemType.GetProperty("current");
                object currentEventSystem = currentProperty.GetValue(null, null);

                if (currentEventSystem == null)
                {
                    return false;
                }

                MethodInfo isPointerOverGameObjectMethod = eventSystemType.GetMethod("IsPointerOverGameObject", Type.EmptyTypes);
                object result = isPointerOverGameObjectMethod.Invoke(currentEventSystem, null);

                // Only a boxed true counts; a null result gives false.
                return result is true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Enlarges the marker, tints every material that has _Color red and records the original
        /// colors. Returning early when the index is already hovered matters: a second capture
        /// would record the red tint as the original.
        /// </summary>
        private void SetHoverHighlight(int index)
        {
            if (m_hoveredDenseDetailIndex == index)
            {
                return;
            }

            ClearHoverHighlight();

            if (index < 0 || index >= m_spawnedDetails.Count)
            {
                return;
            }

            GameObject detail = m_spawnedDetails[index];

            if (detail == null)
            {
                return;
            }

            m_hoverOriginalScale = detail.transform.localScale;
            detail.transform.localScale = m_hoverOriginalScale * HighlightScaleMultiplier;

            Renderer[] renderers = detail.GetComponentsInChildren<Renderer>(true);
            List<Color> originalColors = new List<Color>();

            for (int i = 0; i < renderers.Length; i++)
            {
                Material[] materials = renderers[i].materials;

                for (int j = 0; j < materials.Length; j++)
                {
                    Material material = materials[j];

                    if (material != null && material.HasProperty("_Color"))
                    {
                        originalColors.Add(material.GetColor("_Color"));
                        material.SetColor("_Color", Color.red);
                    }
                    else
                    {
                        // A placeholder keeps one stored color per material, so
                        // ClearHoverHighlight's counter stays aligned.
                        originalColors.Add(Color.white);
                    }
                }
            }

            m_hoverOriginalColors = originalColors.ToArray();
            m_hoveredDenseDetailIndex = index;
            ShowHoverMarker(detail.transform.position, Color.red);
        }

        /// <summary>
        /// Deletes one dense detail at the same index from all three lists. Highlights are cleared
        /// first because they hold indices that the removal would shift.
        /// </summary>
        private void RemoveDenseDetailAt(int index)
        {
            if (index < 0 || index >= m_entries.Count || index >= m_spawnedDetails.Count)
            {
                return;
            }

            ClearHoverHighlight();
            ClearAreaHighlight();

            if (index < m_vanillaInstances.Count)
            {
                if (m_vanillaBridge != null)
                {
                    m_vanillaBridge.TryRemoveDetail(m_vanillaInstances[index]);
                }

                m_vanillaInstances.RemoveAt(index);
            }

            GameObject detail = m_spawnedDetails[index];

            if (detail != null)
            {
                UnityEngine.Object.Destroy(detail);
            }

            m_spawnedDetails.RemoveAt(index);
            m_entries.RemoveAt(index);
        }

        /// <summary>
        /// Creates the hover marker on first use, and after that moves, recolors and shows it
        /// again.
        /// </summary>
        private void ShowHoverMarker(Vector3 position, Color color)
        {
            if (m_hoverMarker == null)
            {
                m_hoverMarker = CreateHighlightMarker(position, color);
                return;
            }

            m_hoverMarker.transform.position = GetMarkerPosition(position);
            SetMarkerColor(m_hoverMarker, color);
            m_hoverMarker.SetActive(true);
        }

        /// <summary>
        /// Only hides the marker, so ShowHoverMarker can reuse it.
        /// </summary>
        private void ClearHoverMarker()
        {
            if (m_hoverMarker != null)
            {
                m_hoverMarker.SetActive(false);
            }
        }

        /// <summary>
        /// Builds an X-shaped marker from two thin cubes turned +45 and -45 degrees about Y,
        /// parented to the root and lifted slightly above the point.
        /// </summary>
        private GameObject CreateHighlightMarker(Vector3 position, Color color)
        {
            EnsureRoot();

            GameObject marker = new GameObject("ObraTor_DenseDetail_HighlightMarker");
            marker.transform.SetParent(m_root.transform, true);
            marker.transform.position = GetMarkerPosition(position);

            GameObject barOne = GameObject.CreatePrimitive(PrimitiveType.Cube);
            GameObject barTwo = GameObject.CreatePrimitive(PrimitiveType.Cube);

            SetupMarkerBar(barOne, marker.transform, color, 45.0f);
            SetupMarkerBar(barTwo, marker.transform, color, -45.0f);

            return marker;
        }

        private void SetupMarkerBar(
            GameObject bar,
            Transform parent,
            Color color,
            float yawDegrees
        )
        {
            bar.transform.SetParent(parent, false);
            bar.transform.localPosition = Vector3.zero;
            bar.transform.localRotation = Quaternion.Euler(0.0f, yawDegrees, 0.0f);
            // Bars are 0.9 long and 0.04 thick, before any scaling by their parent.
            bar.transform.localScale = new Vector3(0.9f, 0.04f, 0.04f);

            // Removes the collider that CreatePrimitive adds, so the marker is only visual and has
            // no physics shape.
            Component collider = bar.GetComponent("BoxCollider");

            if (collider != null)
            {
                UnityEngine.Object.Destroy(collider);
            }

            Renderer renderer = bar.GetComponent<Renderer>();

            if (renderer != null)
            {
                renderer.sharedMaterial = GetHighlightMarkerMaterial(color);
            }
        }

        /// <summary>
        /// Prefers the Unlit/Color shader and falls back to Standard. The single shared material
        /// gets its color overwritten on each call, which recolors every marker that uses it.
        /// </summary>
        private Material GetHighlightMarkerMaterial(Color color)
        {
            if (m_highlightMarkerMaterial == null)
            {
                Shader shader = Shader.Find("Unlit/Color");

                if (shader == null)
                {
                    shader = Shader.Find("Standard");
                }

                m_highlightMarkerMaterial = new Material(shader);
                m_highlightMarkerMaterial.name = "ObraTor_DenseDetail_HighlightMarker";
            }

            m_highlightMarkerMaterial.color = color;
            return m_highlightMarkerMaterial;
        }

        /// <summary>
        /// Lifts the marker 0.18 above the point so it shows over the ground or the detail.
        /// </summary>
        private static Vector3 GetMarkerPosition(Vector3 position)
        {
            return new Vector3(position.x, position.y + 0.18f, position.z);
        }

        private void SetMarkerColor(GameObject marker, Color color)
        {
            Renderer[] renderers = marker.GetComponentsInChildren<Renderer>(true);

            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].sharedMaterial = GetHighlightMarkerMaterial(color);
            }
        }

        /// <summary>
        /// Bounds are inclusive and height is ignored, so a detail exactly on an edge counts as
        /// inside.
        /// </summary>
        private static bool IsEntryInWorldRect(
            DenseDetailEntry entry,
            float minX,
            float maxX,
            float minZ,
            float maxZ
        )
        {
            return entry.PositionX >= minX
                && entry.PositionX <= maxX
                && entry.PositionZ >= minZ
                && entry.PositionZ <= maxZ;
        }

        /// <summary>
        /// Maps a proto id and variant index to one stable detail layer. PositiveModulo wraps any
        /// index, including negative ones, onto a valid layer; for example, with four layers
        /// variant 5 picks layer 1. Unknown ids fall back to the first flower layer.
        /// </summary>
        private static Proto.ID ResolveDetailLayerId(string protoId, int variantIndex)
        {
            if (protoId == DecorIds.TerrainProps.Flowers.Value)
            {
                int index = PositiveModulo(variantIndex, DecorIds.DetailLayers.StableFlowers.Length);
                return DecorIds.DetailLayers.StableFlowers[index];
            }

            if (protoId == DecorIds.TerrainProps.Grass.Value)
            {
                // Grass variant indices are grouped in threes, so indices 0–2 share one layer and
                // 3–5 share the next. With 3 grass layers, index 7 gives 7 / 3 = 2, which maps to
                // layer 2.
                int index = PositiveModulo(variantIndex / 3, DecorIds.DetailLayers.StableGrass.Length);
                return DecorIds.DetailLayers.StableGrass[index];
            }

            if (protoId == DecorIds.TerrainProps.Debris.Value)
            {
                int index = PositiveModulo(variantIndex, DecorIds.DetailLayers.StableDebris.Length);
                return DecorIds.DetailLayers.StableDebris[index];
            }

            return DecorIds.DetailLayers.StableFlowers[0];
        }

        /// <summary>
        /// Remainder that is never negative. For example, -1 with divisor 3 gives -1 % 3 = -1, plus
        /// 3 = 2. A divisor of 0 throws DivideByZeroException.
        /// </summary>
        private static int PositiveModulo(int value, int divisor)
        {
            int result = value % divisor;
            return result < 0 ? result + divisor : result;
        }

        /// <summary>
        /// Same set as IsSavedTerrainPropProto, but by id string, for sorting entries from the
        /// mixed save layout.
        /// </summary>
        private static bool IsSavedTerrainPropProtoId(string protoId)
        {
            return protoId == Mafi.Base.Ids.TerrainProps.BushMedium.Value
                || protoId == Mafi.Base.Ids.TerrainProps.Stone01.Value
                || protoId == Mafi.Base.Ids.TerrainProps.Stone02.Value
                || protoId == Mafi.Base.Ids.TerrainProps.Stone03.Value
                || protoId == Mafi.Base.Ids.TerrainProps.StoneSharp01.Value;
        }

        /// <summary>
        /// Returns the first variant equal to the given one, or 0 when there is none or the proto
        /// has no variants.
        /// </summary>
        private static int ResolveVariantIndex(TerrainPropProto proto, TerrainPropData.PropVariant variant)
        {
            if (proto == null || proto.Variants.Length <= 0)
            {
                return 0;
            }

            for (int i = 0; i < proto.Variants.Length; i++)
            {
                if (proto.Variants[i].Equals(variant))
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Serializer entry point. When TryStartClassSerialization returns false nothing more is
        /// written; otherwise the data write is queued to run later through
        /// SerializeDataDelayedAction.
        /// </summary>
        public static void Serialize(DenseDetailManager value, BlobWriter writer)
        {
            if (!writer.TryStartClassSerialization(value))
            {
                return;
            }

            writer.EnqueueDataSerialization(value, SerializeDataDelayedAction);
        }

        /// <summary>
        /// Writes the version, the dense-detail count and each dense entry's fields, then the
        /// terrain-prop count and each of those entries. The field order must match
        /// ReadDenseDetailEntries for version 5 and ReadSavedTerrainPropEntries.
        /// </summary>
        private void SerializeData(BlobWriter writer)
        {
            EnsureLists();
            writer.WriteInt(SaveVersion);
            writer.WriteInt(m_entries.Count);

            for (int i = 0; i < m_entries.Count; i++)
            {
                DenseDetailEntry entry = m_entries[i];

                writer.WriteString(entry.ProtoId);
                writer.WriteString(entry.PrefabPath);
                writer.WriteFloat(entry.PositionX);
                writer.WriteFloat(entry.PositionY);
                writer.WriteFloat(entry.PositionZ);
                writer.WriteFloat(entry.Scale);
                writer.WriteFloat(entry.RotationX);
                writer.WriteFloat(entry.RotationY);
                writer.WriteFloat(entry.RotationZ);
                writer.WriteInt(entry.VariantIndex);
                writer.WriteInt(entry.TileX);
                writer.WriteInt(entry.TileY);
                writer.WriteString(entry.DetailLayerId);
            }

            writer.WriteInt(m_terrainPropEntries.Count);

            for (int i = 0; i < m_terrainPropEntries.Count; i++)
            {
                SavedTerrainPropEntry entry = m_terrainPropEntries[i];

                writer.WriteString(entry.ProtoId);
                writer.WriteString(entry.PrefabPath);
                writer.WriteFloat(entry.PositionX);
                writer.WriteFloat(entry.PositionY);
                writer.WriteFloat(entry.PositionZ);
                writer.WriteFloat(entry.Scale);
                writer.WriteFloat(entry.RotationX);
                writer.WriteFloat(entry.RotationY);
                writer.WriteFloat(entry.RotationZ);
                writer.WriteInt(entry.VariantIndex);
                writer.WriteInt(entry.TileX);
                writer.WriteInt(entry.TileY);
                writer.WriteFloat(entry.PlacementHeightOffset);
            }
        }

        /// <summary>
        /// Deserializer entry point. The instance is returned straight away and its data is read
        /// later through DeserializeDataDelayedAction.
        /// </summary>
        public static DenseDetailManager Deserialize(BlobReader reader)
        {
            DenseDetailManager value;

            if (!reader.TryStartClassDeserialization(out value))
            {
                return value;
            }

            reader.EnqueueDataDeserialization(value, DeserializeDataDelayedAction);
            return value;
        }

        /// <summary>
        /// Replaces both entry lists with what the save holds. Versions 3 and 4 use one mixed list;
        /// other versions have a dense-detail section, and from version 5 a separate terrain-prop
        /// section after it. It then arranges field resolution and the after-load hook.
        /// </summary>
        private void DeserializeData(BlobReader reader)
        {
            Active = this;
            EnsureLists();

            m_entries.Clear();
            m_terrainPropEntries.Clear();

            int saveVersion = reader.ReadInt();
            int denseDetailCount = reader.ReadInt();

            // In the 3 and 4 layout the second int counts mixed records of both kinds, not only
            // dense details.
            if (saveVersion == 3 || saveVersion == 4)
            {
                ReadMixedEntries(reader, denseDetailCount);
            }
            else
            {
                ReadDenseDetailEntries(reader, saveVersion, denseDetailCount);

                if (saveVersion >= 5)
                {
                    ReadSavedTerrainPropEntries(reader);
                }
            }

            // The bridge and the game loop events are not in the save; the reader fills these
            // fields by type after loading.
            reader.RegisterResolvedMember(
                this,
                "m_vanillaBridge",
                typeof(DenseDetailVanillaBridge)
            );

            reader.RegisterResolvedMember(
                this,
                "m_gameLoopEvents",
                typeof(IGameLoopEvents)
            );

            // InitAfterLoad sets the rebuild flags once loading finishes, at low priority.
            reader.RegisterInitAfterLoad(this, "InitAfterLoad", InitPriority.Low);
        }

        /// <summary>
        /// Reads dense entries whose field set grows with the version: rotations from 1, the
        /// variant index from 2, and tile plus layer id from 5. Missing tiles are derived from
        /// position / 2; for example, X 7.9 gives floor(3.95) = 3.
        /// </summary>
        private void ReadDenseDetailEntries(BlobReader reader, int saveVersion, int count)
        {
            for (int i = 0; i < count; i++)
            {
                string protoId = reader.ReadString();
                string prefabPath = reader.ReadString();
                float positionX = reader.ReadFloat();
                float positionY = reader.ReadFloat();
                float positionZ = reader.ReadFloat();
                float scale = reader.ReadFloat();

                float rotationX = 0.0f;
                float rotationY = 0.0f;
                float rotationZ = 0.0f;
                int variantIndex = 0;
                int tileX = Mathf.FloorToInt(positionX / 2.0f);
                int tileY = Mathf.FloorToInt(positionZ / 2.0f);
                string detailLayerId = string.Empty;

                if (saveVersion >= 1)
                {
                    rotationX = reader.ReadFloat();
                    rotationY = reader.ReadFloat();
                    rotationZ = reader.ReadFloat();
                }

                if (saveVersion >= 2)
                {
                    variantIndex = reader.ReadInt();
                }

                if (saveVersion >= 5)
                {
                    tileX = reader.ReadInt();
                    tileY = reader.ReadInt();
                    detailLayerId = reader.ReadString();
                }

                // An empty layer id, as in older saves, is recomputed from the proto and variant.
                if (string.IsNullOrEmpty(detailLayerId))
                {
                    detailLayerId = ResolveDetailLayerId(protoId, variantIndex).Value;
                }

                m_entries.Add(
                    new DenseDetailEntry(
                        protoId,
                        prefabPath,
                        positionX,
                        positionY,
                        positionZ,
                        scale,
                        rotationX,
                        rotationY,
                        rotationZ,
                        variantIndex,
                        tileX,
                        tileY,
                        detailLayerId
                    )
                );
            }
        }

        /// <summary>
        /// Each mixed record starts with a type int followed by the full field set. Type 1, or a
        /// bush or rock proto id, sends the record to the terrain-prop list with a zero height
        /// offset; all others become dense details.
        /// </summary>
        private void ReadMixedEntries(BlobReader reader, int count)
        {
            for (int i = 0; i < count; i++)
            {
                int entryType = reader.ReadInt();
                string protoId = reader.ReadString();
                string prefabPath = reader.ReadString();
                float positionX = reader.ReadFloat();
                float positionY = reader.ReadFloat();
                float positionZ = reader.ReadFloat();
                float scale = reader.ReadFloat();
                float rotationX = reader.ReadFloat();
                float rotationY = reader.ReadFloat();
                float rotationZ = reader.ReadFloat();
                int variantIndex = reader.ReadInt();
                int tileX = reader.ReadInt();
                int tileY = reader.ReadInt();
                string detailLayerId = reader.ReadString();

                bool isTerrainProp = entryType == 1 || IsSavedTerrainPropProtoId(protoId);

                if (isTerrainProp)
                {
                    m_terrainPropEntries.Add(
                        new SavedTerrainPropEntry(
                            protoId,
                            prefabPath,
                            positionX,
                            positionY,
                            positionZ,
                            scale,
                            rotationX,
                            rotationY,
                            rotationZ,
                            variantIndex,
                            tileX,
                            tileY,
                            0.0f
                        )
                    );
                    continue;
                }

                if (string.IsNullOrEmpty(detailLayerId))
                {
                    detailLayerId = ResolveDetailLayerId(protoId, variantIndex).Value;
                }

                m_entries.Add(
                    new DenseDetailEntry(
                        protoId,
                        prefabPath,
                        positionX,
                        positionY,
                        positionZ,
                        scale,
                        rotationX,
                        rotationY,
                        rotationZ,
                        variantIndex,
                        tileX,
                        tileY,
                        detailLayerId
                    )
                );
            }
        }

        /// <summary>
        /// Reads a count followed by that many bush and rock records, in the field order that
        /// SerializeData writes them.
        /// </summary>
        private void ReadSavedTerrainPropEntries(BlobReader reader)
        {
            int terrainPropCount = reader.ReadInt();

            for (int i = 0; i < terrainPropCount; i++)
            {
                string protoId = reader.ReadString();
                string prefabPath = reader.ReadString();
                float positionX = reader.ReadFloat();
                float positionY = reader.ReadFloat();
                float positionZ = reader.ReadFloat();
                float scale = reader.ReadFloat();
                float rotationX = reader.ReadFloat();
                float rotationY = reader.ReadFloat();
                float rotationZ = reader.ReadFloat();
                int variantIndex = reader.ReadInt();
                int tileX = reader.ReadInt();
                int tileY = reader.ReadInt();
                float placementHeightOffset = reader.ReadFloat();

                m_terrainPropEntries.Add(
                    new SavedTerrainPropEntry(
                        protoId,
                        prefabPath,
                        positionX,
                        positionY,
                        positionZ,
                        scale,
                        rotationX,
                        rotationY,
                        rotationZ,
                        variantIndex,
                        tileX,
                        tileY,
                        placementHeightOffset
                    )
                );
            }
        }

        /// <summary>
        /// Runs after loading completes. It makes this the active instance, hooks Update, and sets
        /// both flags so the next ticks rebuild dense-detail visuals and restore bushes and rocks.
        /// </summary>
        private void InitAfterLoad()
        {
            Active = this;
            RegisterUpdate();
            m_needsVisualRebuild = true;
            m_needsTerrainPropRebuild = true;
        }

        /// <summary>
        /// A single static delegate is handed to the writer queue; it calls the instance's own
        /// SerializeData.
        /// </summary>
        private static readonly Action<object, BlobWriter> SerializeDataDelayedAction =
            delegate(object obj, BlobWriter writer)
            {
                ((DenseDetailManager)obj).SerializeData(writer);
            };

        /// <summary>
        /// The matching static delegate for the reader queue; it calls DeserializeData on the
        /// loaded instance.
        /// </summary>
        private static readonly Action<object, BlobReader> DeserializeDataDelayedAction =
            delegate(object obj, BlobReader reader)
            {
                ((DenseDetailManager)obj).DeserializeData(reader);
            };
    }
}
