/*
 * Adds a "Foliage Decor" toolbar category with the base game's tree icon, built with a reference
 * to the existing Forestry category.
 */
using Mafi.Base;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;

namespace ObraTor {
    public sealed class ToolbarCategoriesData : IModData {
        private const string TreeIconPath = "Assets/Base/Icons/Toolbar/Tree.svg";

        public void RegisterData(ProtoRegistrator registrator) {
            var protosDb = registrator.PrototypesDb;
            // The same translation comment would be shared by every category name registered here.
            string toolbarCategoryNameDesc = "ObraTor toolbar category name";

            // The Forestry category must already be registered, or this lookup stops registration.
            var forestryCategory = protosDb.GetOrThrow<ToolbarCategoryProto>(Mafi.Core.IdsCore.ToolbarCategories.Forestry);
            protosDb.Add(new ToolbarCategoryProto(
                DecorIds.ToolbarCategories.FoliageDecor,
                Mafi.Core.Prototypes.Proto.CreateStr(DecorIds.ToolbarCategories.FoliageDecor, "Foliage Decor", null, toolbarCategoryNameDesc),
                50f,
                TreeIconPath,
                false,
                "",
                null,
                null,
                forestryCategory));
        }
    }
}
