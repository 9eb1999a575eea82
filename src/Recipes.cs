/*
 * Adds two 10-second recipes, 4 Wood into 10 Mulch in the Shredder and 10 Rock into 1 Decorative
 * Rock in the Compactor, and then a research node that unlocks both. The node gets both the
 * Compactor and the Chemical Plant research as parents. Its grid position comes from a search over
 * the positions of every research node already registered, which looks for a spot with no existing
 * card nearby.
 */
using System.Collections.Generic;
using Mafi;
using Mafi.Base;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Collections.ImmutableCollections;
using Math = System.Math;

namespace ObraTor {
    public sealed class Recipes : IModData {
        public void RegisterData(ProtoRegistrator registrator) {
            // Both recipes share this one duration, so changing it changes both.
            var duration = 10.Seconds();

            var shredder = registrator.PrototypesDb.GetOrThrow<MachineProto>(Ids.Machines.Shredder);
            registrator.RecipeProtoBuilder.Start(DecorIds.Recipes.ShreddingWoodToMulch)
                .AddInput(4, Mafi.Core.IdsCore.Products.Wood)
                .AddOutput(10, DecorIds.Products.Mulch)
                .BuildAndAdd()
                .BindTo(shredder, duration);

            var compactor = registrator.PrototypesDb.GetOrThrow<MachineProto>(Ids.Machines.Compactor);
            registrator.RecipeProtoBuilder.Start(DecorIds.Recipes.CompactingRockToDecorativeRock)
                .AddInput(10, Ids.Products.Rock)
                .AddOutput(1, DecorIds.Products.DecorativeRock)
                .BuildAndAdd()
                .BindTo(compactor, duration);

            // Runs only after both recipes have been added, so the node's unlock list names
            // recipes that already exist in the database.
            RegisterDecorativeLandscapingResearch(registrator);
        }

        private static void RegisterDecorativeLandscapingResearch(ProtoRegistrator registrator) {
            var protosDb = registrator.PrototypesDb;
            var compactorResearch = protosDb.GetOrThrow<ResearchNodeProto>(Ids.Research.Compactor);
            var chemicalPlantResearch = protosDb.GetOrThrow<ResearchNodeProto>(Ids.Research.ChemicalPlant);
            // Both parent positions are passed in so the new card lands to the right of whichever
            // parent is further right, at the height halfway between them.
            var researchPosition = FindAvailableResearchPosition(
                protosDb,
                compactorResearch.GridPosition,
                chemicalPlantResearch.GridPosition);

            registrator.ResearchNodeProtoBuilder
                .Start(
                    "Decorative Landscaping",
                    DecorIds.Research.DecorativeLandscaping,
                    324,
                    "ObraTor research node title")
                .Description(
                    "Unlocks Mulch production in the Shredder and Decorative Rock production in the Compactor.",
                    "ObraTor research node description")
                .AddParents(compactorResearch, chemicalPlantResearch)
                .SetGridPosition(researchPosition)
                .AddProductIcon(DecorIds.Products.Mulch)
                .AddProductIcon(DecorIds.Products.DecorativeRock)
                .AddRecipeToUnlock(DecorIds.Recipes.ShreddingWoodToMulch)
                .AddRecipeToUnlock(DecorIds.Recipes.CompactingRockToDecorativeRock)
                .BuildAndAdd();

            // The log records the parent positions and the chosen position, which shows where the
            // card ended up if it overlaps or looks out of place.
            Log.Info(
                $"ObraTor registered Decorative Landscaping research after both Compactor at {compactorResearch.GridPosition} and Chemical Plant & Paper at {chemicalPlantResearch.GridPosition}, using grid position {researchPosition}.");
        }

        /// <summary>
        /// Example: with Compactor at (20, 8) and Chemical Plant at (24, 15), the preferred spot is
        /// (28, 11). If that spot is blocked, rows 4, 8, … up to 32 away are tried, below before
        /// above at each distance, which gives 16 candidates. If all of them are blocked, the
        /// result is one step further right, and that spot is not checked.
        /// </summary>
        private static Vector2i FindAvailableResearchPosition(
            ProtosDb db,
            Vector2i compactorPosition,
            Vector2i chemicalPlantPosition) {
            // The snapshot is taken before the new node is added, so the node never blocks its own
            // placement.
            var occupiedPositions = new List<Vector2i>();
            foreach (var node in db.All<ResearchNodeProto>()) {
                occupiedPositions.Add(node.GridPosition);
            }

            const int cardSpacing = 4;
            var preferredPosition = new Vector2i(
                Math.Max(compactorPosition.X, chemicalPlantPosition.X) + cardSpacing,
                (compactorPosition.Y + chemicalPlantPosition.Y) / 2);

            if (HasResearchCardClearance(occupiedPositions, preferredPosition, cardSpacing)) {
                return preferredPosition;
            }

            // Trying the larger Y first means that when both rows are clear at the same distance,
            // the lower row wins.
            for (int rowOffset = cardSpacing; rowOffset <= 32; rowOffset += cardSpacing) {
                var lowerRowCandidate = new Vector2i(preferredPosition.X, preferredPosition.Y + rowOffset);
                if (HasResearchCardClearance(occupiedPositions, lowerRowCandidate, cardSpacing)) {
                    return lowerRowCandidate;
                }

                var upperRowCandidate = new Vector2i(preferredPosition.X, preferredPosition.Y - rowOffset);
                if (HasResearchCardClearance(occupiedPositions, upperRowCandidate, cardSpacing)) {
                    return upperRowCandidate;
                }
            }

            // This fallback can still sit on top of an existing card.
            return new Vector2i(preferredPosition.X + cardSpacing, preferredPosition.Y);
        }

        /// <summary>
        /// A candidate is blocked when any occupied position is closer than cardSpacing on both
        /// axes at once. Example: with a card at (30, 12), the candidate (28, 11) has dx 2 and dy
        /// 1, so it is blocked, while (28, 16) has dy 4 and is clear. An empty list always gives
        /// clearance.
        /// </summary>
        private static bool HasResearchCardClearance(
            List<Vector2i> occupiedPositions,
            Vector2i candidate,
            int cardSpacing) {
            for (int i = 0; i < occupiedPositions.Count; i += 1) {
                var occupiedPosition = occupiedPositions[i];
                if (Math.Abs(occupiedPosition.X - candidate.X) < cardSpacing &&
                    Math.Abs(occupiedPosition.Y - candidate.Y) < cardSpacing) {
                    return false;
                }
            }

            return true;
        }
    }
}
