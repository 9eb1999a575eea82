/*
 * Registers a countable Decorative Rock product that draws with the generic box mesh and reuses
 * the textures of the already-registered Concrete Slab product, so it needs no textures of its
 * own.
 */
using Mafi;
using Mafi.Base;
using Mafi.Core.Mods;
using Mafi.Core.Products;

namespace ObraTor {
    public sealed class DecorProducts : IModData {
        public void RegisterData(ProtoRegistrator registrator) {
            // GetOrThrow makes registration stop here if Concrete Slab is not yet in the database,
            // so this has to run after the base products are registered.
            var concreteSlab = registrator.PrototypesDb.GetOrThrow<CountableProductProto>(Ids.Products.ConcreteSlab);

            registrator.PrototypesDb.Add(new CountableProductProto(
                DecorIds.Products.DecorativeRock,
                Mafi.Core.Prototypes.Proto.CreateStr(
                        DecorIds.Products.DecorativeRock,
                        "Decorative Rock",
                        "Decorative stone produced by compacting rock. [WIP]",
                        "ObraTor decorative rock product description"),
                new CountableProductProto.Gfx(
                    "Assets/ObraTor/Icons/RocksIcon.png",
                    Ids.Products.MeshFamilies.Box,
                    concreteSlab.Graphics.Textures),
                1.Quantity()));
        }
    }
}
