/*
 * Registers the mod's prototype data, applies every Harmony patch in its assembly at early init,
 * and during Initialize makes sure the Mulch loose product may be dumped on terrain.
 * RegisterDependencies keeps the ProtosDb that Initialize later reads. If Initialize runs without
 * that database, the Mulch step is skipped. Dispose removes the patches under the same Harmony id
 * used to apply them.
 */
using System;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain.Designation;

namespace ObraTor
{
    public sealed class Mod : IMod, IDisposable, IModConfig
    {
        private readonly ModManifest m_manifest;
        private ProtosDb m_protosDb;
        private Harmony m_harmony;

        public ModManifest Manifest
        {
            get { return m_manifest; }
        }

        public Option<IConfig> ModConfig { get; }

        public ModJsonConfig JsonConfig
        {
            // Builds a new ModJsonConfig wrapping this mod on every access, so callers never share
            // one instance.
            get { return new ModJsonConfig(this); }
        }

        public bool IsUiOnly
        {
            get { return false; }
        }

        public static Version ModVersion
        {
            get { return typeof(Mod).Assembly.GetName().Version; }
        }

        public string Name
        {
            get { return typeof(Mod).Assembly.GetName().Name; }
        }

        public int Version
        {
            get
            {
                Version version = typeof(Mod).Assembly.GetName().Version;
                // Packs the assembly version into one integer; for example 1.2.3 gives 1*100 +
                // 2*10 + 3 = 123.
                return version.Major * 100 + version.Minor * 10 + version.Build;
            }
        }

        public Mod(ModManifest modManifest)
        {
            m_manifest = modManifest;
        }

        public void RegisterPrototypes(ProtoRegistrator registrator)
        {
            registrator.RegisterData<ToolbarCategoriesData>(null);
            registrator.RegisterData<DetailProps>(null);
            registrator.RegisterData<DecorProducts>(null);
            registrator.RegisterData<TerrainMaterials>(null);
            registrator.RegisterData<Recipes>(null);
        }

        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded)
        {
            // Kept for Initialize; while it is null the Mulch dumping step returns early.
            m_protosDb = protosDb;
        }

        public void Initialize(DependencyResolver resolver, bool gameWasLoaded)
        {
            // Resolving PropPlacement makes the resolver construct it now; the returned instance
            // itself is not kept.
            resolver.Resolve<PropPlacement>();
            EnsureMulchAllowedForDumping(resolver);
        }

        public void ChangeConfigs(Lyst<IConfig> configs)
        {
        }

        public void EarlyInit(DependencyResolver resolver)
        {
            m_harmony = new Harmony("ObraTor");
            // Applies every Harmony patch class found in this assembly under the id that Dispose
            // later passes to UnpatchAll.
            m_harmony.PatchAll(typeof(Mod).Assembly);
        }

        public void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues)
        {
            // Intentionally empty.
        }

        public void Dispose()
        {
            if (m_harmony != null)
            {
                m_harmony.UnpatchAll("ObraTor");
                // Clearing the field makes a second Dispose skip the unpatch.
                m_harmony = null;
            }

            GC.SuppressFinalize(this);
        }

        // Adds Mulch to the terrain dumping manager's list of products allowed to dump.
        private void EnsureMulchAllowedForDumping(DependencyResolver resolver)
        {
            // Each guard below returns quietly instead of failing initialization: no database, no
            // Mulch proto, Mulch not allowed on terrain, no dumping manager, or Mulch already
            // listed. The last guard keeps repeated calls from adding it twice.
            if (m_protosDb == null)
                return;

            LooseProductProto mulch;
            try
            {
                mulch = m_protosDb.GetOrThrow<LooseProductProto>(DecorIds.Products.Mulch);
            }
            catch
            {
                return;
            }

            if (!mulch.CanBeOnTerrain)
                return;

            TerrainDumpingManager terrainDumpingManager;
            try
            {
                terrainDumpingManager = resolver.Resolve<TerrainDumpingManager>();
            }
            catch
            {
                return;
            }

            if (terrainDumpingManager.ProductsAllowedToDump.Contains(mulch))
                return;

            terrainDumpingManager.AddProductToDump(mulch);
        }
    }
}
