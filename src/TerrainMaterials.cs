/*
 * Registers Mulch as a loose, dumpable product and a terrain material of the same id that uses it,
 * so dumped mulch becomes terrain. The loose product is tagged with the material id and added
 * first, because the material takes the product object itself. The material's look combines base
 * textures with a set of detail layers. One flat-debris layer is weighted 0.08, and three further
 * groups are added at weight zero.
 */
using System.Collections.Generic;
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Collections.ImmutableCollections;

namespace ObraTor {
    public sealed class TerrainMaterials : IModData {
        public void RegisterData(ProtoRegistrator registrator) {
            var protosDb = registrator.PrototypesDb;

            var looseMulch = new LooseProductProto(
                DecorIds.Products.Mulch,
                Proto.CreateStr(
                    DecorIds.Products.Mulch,
                    "Mulch",
                    "A loose landscaping material made by shredding wood. Can be dumped onto terrain.",
                    "ObraTor mulch product description"),
                isTangible: true,
                allowsStackTransfer: true,
                renderingGfx: new LooseProductProto.Gfx(
                    "Assets/ObraTor/Icons/MulchLoose.mat",
                    new ColorRgba(0xFF0000),
                    Ids.Products.MeshFamilies.PileSmooth,
                    iconPath: Option<string>.Some("Assets/ObraTor/Icons/MulchIcon.png"),
                    uiSortingPriority: float.PositiveInfinity,
                    show3dIconForTerrainMaterial: true));
            // The param is attached before Add so the registered product already carries the link
            // to its terrain material.
            looseMulch.AddParam(new LooseProductParam(DecorIds.TerrainMaterials.Mulch));
            protosDb.Add(looseMulch);

            // The material takes the looseMulch instance rather than an id, which is why that
            // product is built first.
            protosDb.Add(new TerrainMaterialProto(
                DecorIds.TerrainMaterials.Mulch,
                "Mulch",
                looseMulch,
                100.Percent(),
                0.6.TilesThick(),
                1.4.TilesThick(),
                new TerrainMaterialProto.Gfx(
                    new ColorRgba(0xFF0000),
                    new ColorRgba(0xFF0000),
                    "Assets/ObraTor/Icons/Mulch-2048-albedo-height.png",
                    "Assets/ObraTor/Icons/Mulch-2048-normal-s-ao.png",
                    0.05f,
                    0.05f,
                    -0.7f,
                    new ColorRgba(0x00FF00, 40),
                    CreateMulchDetailLayers(protosDb))
            ));
        }

        /// <summary>
        /// Order is kept: flat debris comes first, then the flower, grass and debris groups in that
        /// order.
        /// </summary>
        private static ImmutableArray<DetailLayerSpec> CreateMulchDetailLayers(ProtosDb prototypesDb) {
            var detailLayers = new List<DetailLayerSpec> {
                new DetailLayerSpec(
                    prototypesDb.GetOrThrow<DetailLayerSpecProto>(Ids.TerrainDetails.DebrisFlat),
                    0.08f)
            };

            AddRendererOnlyDetailLayers(detailLayers, prototypesDb, DecorIds.DetailLayers.StableFlowers);
            AddRendererOnlyDetailLayers(detailLayers, prototypesDb, DecorIds.DetailLayers.StableGrass);
            AddRendererOnlyDetailLayers(detailLayers, prototypesDb, DecorIds.DetailLayers.StableDebris);

            return detailLayers.ToImmutableArray();
        }

        /// <summary>
        /// Each id is resolved with GetOrThrow, so one unknown id stops registration. An empty
        /// array adds nothing. Every layer from these groups gets a weight of zero.
        /// </summary>
        private static void AddRendererOnlyDetailLayers(
            List<DetailLayerSpec> detailLayers,
            ProtosDb prototypesDb,
            Proto.ID[] detailLayerIds) {
            for (int i = 0; i < detailLayerIds.Length; i += 1) {
                detailLayers.Add(new DetailLayerSpec(
                    prototypesDb.GetOrThrow<DetailLayerSpecProto>(detailLayerIds[i]),
                    0.0f));
            }
        }
    }
}
