/*
 * Declares the fixed Proto.ID values that the mod registers and looks up, grouped by kind in
 * nested static classes and set once when each class is initialized. Most are single fields. The
 * three Stable arrays are built by CreateNumberedIds from a prefix and a count, so their ids
 * differ only in a trailing index.
 */
using Mafi.Core.Prototypes;

namespace ObraTor {
    /// <summary>
    /// The ids of everything the mod registers. Each one starts with "ObraTor_", so none of them can
    /// clash with a base game id.
    /// </summary>
    public static class DecorIds {
        public static class Products {
            public static readonly Proto.ID Mulch = new Proto.ID("ObraTor_Product_Mulch");
            public static readonly Proto.ID DecorativeRock = new Proto.ID("ObraTor_Product_DecorativeRock");
        }

        public static class ToolbarCategories {
            public static readonly Proto.ID FoliageDecor = new Proto.ID("ObraTor_ToolbarCategory_FoliageDecor");
        }

        public static class TerrainMaterials {
            public static readonly Proto.ID Mulch = new Proto.ID("ObraTor_TerrainMaterial_Mulch");
        }

        public static class DetailLayers {
            public static readonly Proto.ID Grass = new Proto.ID("ObraTor_DetailLayer_Grass");
            public static readonly Proto.ID GrassLush = new Proto.ID("ObraTor_DetailLayer_GrassLush");
            public static readonly Proto.ID ForestGrass = new Proto.ID("ObraTor_DetailLayer_ForestGrass");
            public static readonly Proto.ID FlowersWhite = new Proto.ID("ObraTor_DetailLayer_FlowersWhite");
            public static readonly Proto.ID FlowersRed = new Proto.ID("ObraTor_DetailLayer_FlowersRed");
            public static readonly Proto.ID FlowersYellowLush = new Proto.ID("ObraTor_DetailLayer_FlowersYellowLush");
            public static readonly Proto.ID FlowersPurpleLush = new Proto.ID("ObraTor_DetailLayer_FlowersPurpleLush");
            public static readonly Proto.ID DebrisFlat = new Proto.ID("ObraTor_DetailLayer_DebrisFlat");

            /// <summary>
            /// One single-variant layer per flower variant: white 0 to 2, red 3 to 5, yellow 6 to 8
            /// and purple 9 to 11, as DetailProps registers them.
            /// </summary>
            public static readonly Proto.ID[] StableFlowers = CreateNumberedIds("ObraTor_DetailLayer_StableFlowers_", 12);
            /// <summary>
            /// Three ids, ending in _0, _1 and _2.
            /// </summary>
            public static readonly Proto.ID[] StableGrass = CreateNumberedIds("ObraTor_DetailLayer_StableGrass_", 3);
            public static readonly Proto.ID[] StableDebris = CreateNumberedIds("ObraTor_DetailLayer_StableDebris_", 3);

            /// <summary>
            /// Appends the plain index to the prefix with no padding: prefix "X_" with count 3
            /// gives X_0, X_1 and X_2, and the twelfth flower id ends in _11. A count of zero gives
            /// an empty array. The method reads no static field, so the arrays do not depend on the
            /// order in which the fields are initialized.
            /// </summary>
            private static Proto.ID[] CreateNumberedIds(string prefix, int count) {
                var ids = new Proto.ID[count];
                for (int i = 0; i < count; i += 1) {
                    ids[i] = new Proto.ID(prefix + i);
                }

                return ids;
            }
        }

        public static class TerrainProps {
            public static readonly Proto.ID Flowers = new Proto.ID("ObraTor_TerrainProp_Flowers");
            public static readonly Proto.ID Grass = new Proto.ID("ObraTor_TerrainProp_Grass");
            public static readonly Proto.ID Debris = new Proto.ID("ObraTor_TerrainProp_Debris");
        }

        public static class Recipes {
            public static readonly Proto.ID ShreddingWoodToMulch = new Proto.ID("ObraTor_Recipe_ShreddingWoodToMulch");
            public static readonly Proto.ID CompactingRockToDecorativeRock = new Proto.ID("ObraTor_Recipe_CompactingRockToDecorativeRock");
        }

        public static class Research {
            public static readonly Proto.ID DecorativeLandscaping = new Proto.ID("ObraTor_Research_DecorativeLandscaping");
        }
    }
}
