/*
 * Keeps a list of extra blend props tied to a main rock prop id and draws them by adding them
 * straight into the game's prop chunk renderers through reflection. AddOrReplaceBlend(s) swaps the
 * whole set for a main rock, and the props manager's PropRemoved event drops the set when that
 * rock goes away. Each entry stores stable prop data plus a runtime chunk and instance id. Only
 * the stable part is saved, and after loading InitAfterLoad restores the renderer hooks and
 * redraws every entry.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Core.Terrain.Props;
using Mafi.Serialization;
using Mafi.Unity.Terrain;
using UnityEngine;

namespace ObraTor
{
    // Visual-only manager for main rock + blend rock overlays.
    // It does NOT merge props and does NOT create colliders or tiles.
    [GlobalDependency(RegistrationMode.AsSelf | RegistrationMode.AsAllInterfaces, false, false)]
    public sealed class RockBlendManager
    {
        /// <summary>
        /// One blend prop attached to a main rock; the readonly fields are what gets saved, the
        /// rest records where it is currently drawn.
        /// </summary>
        private sealed class RockBlendEntry
        {
            public readonly TerrainPropId MainRockId;
            public readonly TerrainPropData BlendData;

            // Runtime-only visual references. Do not serialize these.
            public object Chunk;
            /// <summary>
            /// Id returned by the chunk's AddProp and later passed back to RemoveProp; only
            /// meaningful while HasVisual is true.
            /// </summary>
            public ushort InstanceId;
            public bool HasVisual;

            public RockBlendEntry(TerrainPropId mainRockId, TerrainPropData blendData)
            {
                MainRockId = mainRockId;
                BlendData = blendData;
                ClearRuntime();
            }

            public void ClearRuntime()
            {
                Chunk = null;
                InstanceId = 0;
                HasVisual = false;
            }
        }

        private TerrainPropsRenderer m_renderer;
        private TerrainPropsManager m_propsManager;

        // Reflection cache for TerrainPropsRenderer internals.
        // tryGetOrCreateChunk is private, so it is reached through reflection.
        private MethodInfo m_tryGetOrCreateChunkMethod;
        private MethodInfo m_chunkAddPropMethod;
        private MethodInfo m_chunkRemovePropMethod;

        private List<RockBlendEntry> m_entries;
        private bool m_registeredForEvents;

        public RockBlendManager(TerrainPropsRenderer renderer, TerrainPropsManager propsManager)
        {
            m_renderer = renderer;
            m_propsManager = propsManager;
            m_entries = new List<RockBlendEntry>();

            CacheRendererReflection();
            RegisterEvents();
        }

        /// <summary>
        /// Leaves renderer and props manager null, so IsAvailable is false and RegisterEvents does
        /// nothing until DeserializeData has them resolved and InitAfterLoad runs.
        /// </summary>
        private RockBlendManager()
        {
            m_entries = new List<RockBlendEntry>();
            m_registeredForEvents = false;
        }

        public void AddOrReplaceBlends(TerrainPropData mainRockData, List<TerrainPropData> blendDataList)
        {
            // Old entries for this rock are removed first, so a null or empty list simply clears
            // its blends.
            RemoveBlendFor(mainRockData.Id);

            if (blendDataList == null)
                return;

            for (int i = 0; i < blendDataList.Count; i++)
            {
                RockBlendEntry entry = new RockBlendEntry(mainRockData.Id, blendDataList[i]);
                // The entry is kept even when drawing fails, so RebuildVisuals can try again
                // later.
                TryAddVisual(entry);
                m_entries.Add(entry);
            }
        }

        public void AddOrReplaceBlend(TerrainPropData mainRockData, TerrainPropData blendData)
        {
            List<TerrainPropData> oneBlend = new List<TerrainPropData>();
            oneBlend.Add(blendData);
            AddOrReplaceBlends(mainRockData, oneBlend);
        }

        private void OnPropRemoved(TerrainPropData data)
        {
            RemoveBlendFor(data.Id);
        }

        private void RemoveBlendFor(TerrainPropId mainRockId)
        {
            EnsureLists();

            // Walks backwards so RemoveAt does not shift an unvisited entry into the current
            // index; every entry for the rock is removed, not just the first.
            for (int i = m_entries.Count - 1; i >= 0; i--)
            {
                if (m_entries[i].MainRockId != mainRockId)
                    continue;

                RemoveVisual(m_entries[i]);
                m_entries.RemoveAt(i);
            }
        }

        private bool TryAddVisual(RockBlendEntry entry)
        {
            if (!IsAvailable)
                return false;

            // The null second slot receives the method's out argument, because Invoke copies
            // out-parameter values back into args; that is how the chunk comes back.
            object[] args = new object[] { entry.BlendData, null };

            bool success;
            try
            {
                success = (bool)m_tryGetOrCreateChunkMethod.Invoke(m_renderer, args);
            }
            catch
            {
                return false;
            }

            if (!success || args[1] == null)
                return false;

            object chunk = args[1];

            ushort instanceId;
            try
            {
                // The unboxing to ushort sits inside the try, so a different return type or a
                // throwing AddProp both end as false, with the entry left without a visual.
                instanceId = (ushort)m_chunkAddPropMethod.Invoke(chunk, new object[] { entry.BlendData });
            }
            catch
            {
                return false;
            }

            entry.Chunk = chunk;
            entry.InstanceId = instanceId;
            entry.HasVisual = true;
            return true;
        }

        private void RemoveVisual(RockBlendEntry entry)
        {
            // If nothing is drawn or there is no way to remove it, this only resets the runtime
            // fields.
            if (!entry.HasVisual || entry.Chunk == null || m_chunkRemovePropMethod == null)
            {
                entry.ClearRuntime();
                return;
            }

            try
            {
                m_chunkRemovePropMethod.Invoke(entry.Chunk, new object[] { entry.InstanceId });
            }
            catch
            {
                // Visual-only cleanup. If the vanilla chunk mesh rebuilds later,
                // stale registry data must not crash the game.
            }

            entry.ClearRuntime();
        }

        private void RebuildVisuals()
        {
            EnsureLists();
            // Refetches the reflection handles before drawing, since TryAddVisual does nothing
            // while any of them is null.
            CacheRendererReflection();

            for (int i = 0; i < m_entries.Count; i++)
            {
                // Runtime chunk/instance ids are not save-safe. Rebuild from stable TerrainPropData.
                RemoveVisual(m_entries[i]);
                TryAddVisual(m_entries[i]);
            }
        }

        private bool IsAvailable
        {
            get
            {
                // A visual is added only when RemoveProp is also known, so anything drawn can
                // later be taken out again.
                return m_renderer != null &&
                       m_tryGetOrCreateChunkMethod != null &&
                       m_chunkAddPropMethod != null &&
                       m_chunkRemovePropMethod != null;
            }
        }

        private void CacheRendererReflection()
        {
            if (m_renderer == null)
                return;

            Type rendererType = m_renderer.GetType();

            // Looks up the private tryGetOrCreateChunk by name; if the renderer type has no such
            // method the handle becomes null and IsAvailable turns false.
            m_tryGetOrCreateChunkMethod = rendererType.GetMethod(
                "tryGetOrCreateChunk",
                BindingFlags.Instance | BindingFlags.NonPublic);

            // The chunk type is a private nested type of the renderer; if it is not found, the
            // AddProp and RemoveProp handles keep whatever they held before.
            Type chunkRendererType = rendererType.GetNestedType(
                "TerrainPropChunkRenderer",
                BindingFlags.NonPublic);

            if (chunkRendererType != null)
            {
                m_chunkAddPropMethod = chunkRendererType.GetMethod(
                    "AddProp",
                    BindingFlags.Instance | BindingFlags.Public);

                m_chunkRemovePropMethod = chunkRendererType.GetMethod(
                    "RemoveProp",
                    BindingFlags.Instance | BindingFlags.Public);
            }
        }

        private void RegisterEvents()
        {
            // The flag keeps the constructor and InitAfterLoad from subscribing OnPropRemoved
            // twice.
            if (m_registeredForEvents || m_propsManager == null)
                return;

            m_propsManager.PropRemoved += OnPropRemoved;
            m_registeredForEvents = true;
        }

        private void EnsureLists()
        {
            if (m_entries == null)
                m_entries = new List<RockBlendEntry>();
        }

        public static void Serialize(RockBlendManager value, BlobWriter writer)
        {
            // When the writer declines to start this object, nothing more is written; otherwise
            // the field data is written later through the shared delegate.
            if (!writer.TryStartClassSerialization<RockBlendManager>(value))
                return;

            writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
        }

        private void SerializeData(BlobWriter writer)
        {
            EnsureLists();

            // Layout: version, entry count, then for each entry its main rock id followed by its
            // blend prop data; DeserializeData reads in this same order.
            const int saveVersion = 2;
            writer.WriteInt(saveVersion);

            writer.WriteInt(m_entries.Count);
            for (int i = 0; i < m_entries.Count; i++)
            {
                // Save only stable config data, never TerrainPropChunkRenderer references
                // or chunk instance ids.
                TerrainPropId.Serialize(m_entries[i].MainRockId, writer);
                TerrainPropData.Serialize(m_entries[i].BlendData, writer);
            }
        }

        public static RockBlendManager Deserialize(BlobReader reader)
        {
            RockBlendManager value;
            if (!reader.TryStartClassDeserialization<RockBlendManager>(out value))
                return value;

            reader.EnqueueDataDeserialization(value, s_deserializeDataDelayedAction);
            return value;
        }

        private void DeserializeData(BlobReader reader)
        {
            EnsureLists();
            // Clearing first means loaded entries replace, rather than join, any already held.
            m_entries.Clear();

            // The version is read to move past it before the count; its value does not change how
            // entries are read.
            int saveVersion = reader.ReadInt();
            int count = reader.ReadInt();

            for (int i = 0; i < count; i++)
            {
                TerrainPropId mainRockId = TerrainPropId.Deserialize(reader);
                TerrainPropData blendData = TerrainPropData.Deserialize(reader);
                // Loaded entries start with no visual and are drawn only once InitAfterLoad runs.
                m_entries.Add(new RockBlendEntry(mainRockId, blendData));
            }

            // The renderer and props manager are not saved; these calls ask the reader to fill the
            // named fields with the matching game objects.
            reader.RegisterResolvedMember<RockBlendManager>(
                this,
                "m_renderer",
                typeof(TerrainPropsRenderer),
                true);

            reader.RegisterResolvedMember<RockBlendManager>(
                this,
                "m_propsManager",
                typeof(TerrainPropsManager),
                true);

            // Registers InitAfterLoad by name to run once loading finishes.
            reader.RegisterInitAfterLoad<RockBlendManager>(
                this,
                "InitAfterLoad",
                InitPriority.Normal);
        }

        private void InitAfterLoad()
        {
            // Order matters: the reflection handles must exist before RebuildVisuals, which would
            // otherwise draw nothing.
            CacheRendererReflection();
            RegisterEvents();
            RebuildVisuals();
        }

        /// <summary>
        /// Shared by all instances; each delegate casts the queued object back to RockBlendManager
        /// and writes or reads its data.
        /// </summary>
        private static readonly Action<object, BlobWriter> s_serializeDataDelayedAction =
            delegate(object obj, BlobWriter writer)
            {
                ((RockBlendManager)obj).SerializeData(writer);
            };

        private static readonly Action<object, BlobReader> s_deserializeDataDelayedAction =
            delegate(object obj, BlobReader reader)
            {
                ((RockBlendManager)obj).DeserializeData(reader);
            };
    }
}
