/*
 * Runs an interactive tool that puts terrain props at the terrain cursor, showing a live preview
 * before each placement. Console commands or the toolbar call StartPlacing, which registers
 * PlacementUpdate on the sync update loop. Each tick that handler reads the rock height and
 * rotation keys, redraws the preview only when its inputs changed, places on a fresh left click,
 * and stops on right click or Escape. Rocks (four fixed stone protos) get their own scale range,
 * quarter-tile height steps and a pose kept across frames, while dense detail protos are handed to
 * DenseDetailManager. A static field points at the active instance so that the static scroll
 * handler can change its variant or scale.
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
using Mafi.Core.Terrain;
using Mafi.Core.Terrain.Props;
using Mafi.Unity;
using Mafi.Unity.InputControl;
using Mafi.Unity.Terrain;
using UnityEngine;
using Base = Mafi.Base;

namespace ObraTor {
    /// <summary>
    /// One instance holds the whole placement session: the selected prop, scale, rock pose, preview
    /// cache and edge-detection flags all live in its fields. Placement stays active across clicks
    /// until StopPlacing runs.
    /// </summary>
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class PropPlacement {
        /// <summary>
        /// Scale values are percentages applied to the proto's BaseScale in GetCurrentScale.
        /// Ordinary props move in 10% steps and are clamped to 25..500.
        /// </summary>
        private const int ScaleStepPercent = 10;
        private const int MinScalePercent = 25;
        private const int MaxScalePercent = 500;
        /// <summary>
        /// Dense detail props move in 100% steps within 300..3000 and start at 300. The value 100
        /// is also the default scale that StartPlacing and StopPlacing give to every prop that is
        /// not a dense detail.
        /// </summary>
        private const int DenseDetailScaleStepPercent = 100;
        private const int DenseDetailMinScalePercent = 300;
        private const int DenseDetailMaxScalePercent = 3000;

        /// <summary>
        /// Rocks use a narrower 40..160 range. The rock height limits in GetMinRockHeightStep and
        /// GetMaxRockHeightStep are derived from this scale.
        /// </summary>
        private const int RockScaleStepPercent = 10;
        private const int RockMinScalePercent = 40;
        private const int RockMaxScalePercent = 160;

        /// <summary>
        /// Each R press adds 45 degrees, so eight presses bring the yaw back to where it started.
        /// </summary>
        private const int RotationStepDegrees = 45;

        /// <summary>
        /// Positions snap to quarter tiles. For example, X = 10.37 becomes round(41.48) / 4 =
        /// 10.25.
        /// </summary>
        private const int PositionSnapDivisions = 4;
        /// <summary>
        /// Soft collision radius = larger extent × scale × 0.45. Two props block each other when
        /// their centres are closer than the sum of their radii.
        /// </summary>
        private const float PlacementCollisionRadiusMultiplier = 0.45f;
        /// <summary>
        /// The preview is drawn with a green outline and no extra outline scale; both values are
        /// passed to RendererOnlyPropPreview.
        /// </summary>
        private static readonly ColorRgba PreviewOutlineColor = new ColorRgba(0x00FF00, 255);
        private const int PreviewOutlineScaleBonusPercent = 0;



        /// <summary>
        /// A rock's height offset counts in quarter-tile steps, so step index 2 means an offset of
        /// 0.5 tiles and step -3 means -0.75.
        /// </summary>
        private const int RockHeightStepDivisor = 4;

        /// <summary>
        /// Pairs a stone proto id with a variant index. Shift+scroll on a rock walks this list,
        /// which can switch the selected proto itself.
        /// </summary>
        private readonly struct RockSelection {
            public readonly Proto.ID PropId;
            public readonly int VariantIndex;

            public RockSelection(Proto.ID propId, int variantIndex) {
                this.PropId = propId;
                this.VariantIndex = variantIndex;
            }
        }

        /// <summary>
        /// May be null. Every use in this class either checks it or goes through a null-conditional
        /// call.
        /// </summary>
        private readonly DenseDetailManager m_denseDetailManager;
        /// <summary>
        /// Set by StartPlacing and cleared by StopPlacing only when it still points at this
        /// instance. It lets the static TryHandleModifierScroll reach the live session.
        /// </summary>
        private static PropPlacement s_activePlacement;

        private readonly IGameLoopEvents m_gameLoopEvents;
        private readonly IUnityInputMgr m_inputManager;
        private readonly TerrainCursor m_terrainCursor;

        private readonly ITerrainRenderer m_terrainRenderer;
        /// <summary>
        /// Both are found by reflection on the renderer's runtime type and stay null if no such
        /// non-public instance method exists. ShowTileGrid and HideTileGrid then do nothing.
        /// </summary>
        private readonly MethodInfo m_showGridLinesMethod;
        private readonly MethodInfo m_hideGridLinesMethod;

        private readonly TerrainPropsManager m_terrainPropsManager;
        private readonly RendererOnlyPropPreview m_rendererOnlyPreview;
        private readonly TerrainManager m_terrainManager;
        private readonly ProtosDb m_protosDb;
        private readonly IRandom m_random;

        /// <summary>
        /// ForceAddProp fills this list with the ids of props it removed. It is cleared before each
        /// placement and read by DropRemovedProps.
        /// </summary>
        private readonly Lyst<TerrainPropId> m_removedProps;
        /// <summary>
        /// Scratch lists reused by WouldReplaceExistingProp so that the tile comparison does not
        /// allocate new lists on every check.
        /// </summary>
        private readonly Lyst<Tile2i> m_tmpOccupiedTiles;
        private readonly Lyst<Tile2i> m_tmpExistingOccupiedTiles;
        private readonly List<RockSelection> m_rockSelections;
        private readonly ShortcutsManager m_shortcutsManager;

        /// <summary>
        /// The current selection; null whenever placement is inactive. For rocks,
        /// ChangeRockSelection can swap this to another stone proto mid-session.
        /// </summary>
        private TerrainPropProto m_selectedProp;
        private int m_selectedVariantIndex;
        private int m_scaleMultiplierPercent;
        private bool m_isPlacementActive;
        private bool m_updateRegistered;

        /// <summary>
        /// States from the previous tick. Clicks and shortcuts act only on the tick where a button
        /// goes from up to down, so holding a button fires once.
        /// </summary>
        private bool m_leftMouseWasDown;
        private bool m_rightMouseWasDown;
        private bool m_lowerWasDown;
        private bool m_raiseWasDown;
        private bool m_rotateWasDown;

        /// <summary>
        /// The values the visible preview was last built from. UpdatePlacementPreview redraws only
        /// when one of them differs from the current values.
        /// </summary>
        private TerrainPropProto m_previewPropProto;
        private int m_previewVariantIndex;
        private int m_previewScalePercent;
        private float m_previewPosX;
        private float m_previewPosY;
        private float m_previewHeightOffset;
        private bool m_hasPreview;

        /// <summary>
        /// The last preview's data. Rock placement reuses it so that the placed rock has exactly
        /// the pose and material offsets the player saw.
        /// </summary>
        private bool m_hasCachedPreviewData;
        private TerrainPropData m_cachedPreviewData;

        /// <summary>
        /// Rocks keep one pose across frames instead of rerolling it every frame.
        /// EnsureRockPreviewPose drops the pose only when the rock proto or the variant changes; a
        /// scale change only makes the material variant again.
        /// </summary>
        private bool m_hasRockPreviewPose;
        /// <summary>
        /// The key the rock pose was made for. The prop and variant decide whether the pose is
        /// kept, and the scale decides whether only the material variant is rebuilt.
        /// </summary>
        private TerrainPropProto m_rockPreviewPoseProp;
        private int m_rockPreviewPoseVariantIndex;
        private int m_rockPreviewPoseScalePercent;
        private AngleSlim m_rockPreviewYaw;
        private AngleSlim m_rockPreviewPitch;
        private AngleSlim m_rockPreviewRoll;
        /// <summary>
        /// The rock's material variant: the rock terrain material, two random floats and the scale.
        /// </summary>
        private TerrainPropData.PropVariant m_rockPreviewVariant;
        /// <summary>
        /// Always derived from m_rockHeightStepIndex through GetRockHeightOffsetFromStep after the
        /// index is clamped.
        /// </summary>
        private ThicknessTilesF m_rockHeightOffset;
        private int m_rockHeightStepIndex;
        /// <summary>
        /// Set by the first R press and then accumulated. Once set, it overrides random yaw for
        /// every prop until ResetRockState clears it.
        /// </summary>
        private bool m_hasManualYawRotation;
        private AngleSlim m_manualYawRotation;

        public PropPlacement(
            IGameLoopEvents gameLoopEvents,
            NewInstanceOf<TerrainCursor> terrainCursor,
            ITerrainRenderer terrainRenderer,
            TerrainPropsManager terrainPropsManager,
            TerrainPropsRenderer terrainPropsRenderer,
            TerrainManager terrainManager,
            ProtosDb protosDb,
            RandomProvider randomProvider,
            IUnityInputMgr inputManager,
            DenseDetailManager denseDetailManager,
            ShortcutsManager shortcutsManager) {
            // The cursor used by this tool comes from terrainCursor.Instance and is activated only
            // while placement runs.
            this.m_gameLoopEvents = gameLoopEvents;
            this.m_inputManager = inputManager;
            this.m_terrainCursor = terrainCursor.Instance;
            this.m_terrainRenderer = terrainRenderer;
            this.m_shortcutsManager = shortcutsManager;
            // Looked up once here. Each later show or hide call is a reflective Invoke with no
            // arguments.
            this.m_showGridLinesMethod = terrainRenderer.GetType().GetMethod(
                "showGridLines",
                BindingFlags.Instance | BindingFlags.NonPublic);
            this.m_hideGridLinesMethod = terrainRenderer.GetType().GetMethod(
                "hideGridLines",
                BindingFlags.Instance | BindingFlags.NonPublic);
            this.m_terrainPropsManager = terrainPropsManager;
            this.m_rendererOnlyPreview = new RendererOnlyPropPreview(
                terrainPropsRenderer,
                PreviewOutlineColor,
                PreviewOutlineScaleBonusPercent);
            this.m_terrainManager = terrainManager;
            this.m_protosDb = protosDb;
            // Supplies the random floats for material variants and the random angles for yaw,
            // pitch and roll.
            this.m_random = randomProvider.GetNonSimRandomFor(this);
            this.m_removedProps = new Lyst<TerrainPropId>();
            this.m_tmpOccupiedTiles = new Lyst<Tile2i>();
            this.m_tmpExistingOccupiedTiles = new Lyst<Tile2i>();
            // The rock cycle list is built once and never changes afterwards.
            this.m_rockSelections = this.BuildRockSelections();

            this.m_denseDetailManager = denseDetailManager;

            // When present, the dense detail manager receives the same props manager, proto
            // database and preview object, so both sides work on the same preview.
            if (this.m_denseDetailManager != null) {
                this.m_denseDetailManager.SetTerrainPropServices(
                    this.m_terrainPropsManager,
                    this.m_protosDb,
                    this.m_rendererOnlyPreview);
            }

            this.m_selectedProp = null;
            this.m_selectedVariantIndex = 0;
            // 100% is the neutral starting scale; StartPlacing replaces it with a per-prop initial
            // value.
            this.m_scaleMultiplierPercent = DenseDetailScaleStepPercent;
            this.m_isPlacementActive = false;
            this.m_updateRegistered = false;
            this.m_leftMouseWasDown = false;
            this.m_rightMouseWasDown = false;

            // These two calls give the rock, edge-detection and preview-cache fields their
            // starting values, including the 999999 height sentinel.
            this.ResetRockState();
            this.ResetPreviewCache();

            // The subscription lasts for the object's lifetime. The handler ignores activations
            // while no placement is active.
            this.m_inputManager.ControllerActivated += this.OnUnityControllerActivated;
        }

        public bool IsPlacementActive {
            get { return this.m_isPlacementActive; }
        }

       /// <summary>
       /// Finds EventSystem by type name at runtime and asks whether the pointer is over a UI
       /// object. A missing type, missing current event system, missing method or any exception
       /// yields false, and the click then counts as a world click. The `is true` pattern accepts
       /// only a boxed true result.
       /// </summary>
       private static bool IsPointerOverUi() {
            try {
                Type eventSystemType = Type.GetType("UnityEngine.EventSystems.EventSystem, UnityEngine.UI");

                if (eventSystemType == null) {
                    return false;
                }

                PropertyInfo currentProperty = eventSystemType.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                object currentEventSystem = currentProperty != null ? currentProperty.GetValue(null, null) : null;

                if (currentEventSystem == null) {
                    return false;
                }

                MethodInfo method = eventSystemType.GetMethod("IsPointerOverGameObject", Type.EmptyTypes);

                if (method == null) {
                    return false;
                }

                object result = method.Invoke(currentEventSystem, null);
                return result is true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the scroll was used, so the caller can skip its own scroll handling.
        /// Scroll is used only while a prop is selected, the pointer is off the UI, and Shift or
        /// Ctrl is held; Shift wins when both are held. Example: Ctrl and scroll up on an ordinary
        /// prop at 100% gives 110%.
        /// </summary>
        public static bool TryHandleModifierScroll() {
            PropPlacement placement = s_activePlacement;

            if (placement == null || !placement.m_isPlacementActive || placement.m_selectedProp == null) {
                return false;
            }

            if (IsPointerOverUi()) {
                return false;
            }

            float scrollDelta = Input.GetAxis("MouseScroll");

            // A zero scroll delta is never used, so plain frames pass through to the caller.
            if (MafiMath.IsNearZero(scrollDelta)) {
                return false;
            }

            bool shiftHeld = ToolStateHelper.IsShiftHeld();
            bool ctrlHeld = ToolStateHelper.IsCtrlHeld();

            if (!shiftHeld && !ctrlHeld) {
                return false;
            }

            if (shiftHeld) {
                // Only the sign of the delta matters, so each scroll event moves exactly one
                // variant, or one rock entry for stones.
                placement.ChangeVariant(scrollDelta > 0.0f ? 1 : -1);
                // Clears the cached preview and its visuals so that the next PlacementUpdate
                // rebuilds the preview from the new selection.
                placement.ForcePreviewRefresh();
                return true;
            }

            if (ctrlHeld) {
                if (placement.IsDenseDetailProp(placement.m_selectedProp)) {
                    // Dense details keep their scale; Ctrl+scroll is consumed
                    // without changing it.
                    return true;
                }

                // The step depends on the category: 10 for rocks, 100 for dense details and 10
                // otherwise. Dense details never reach this line because of the early return
                // above.
                int scaleStepPercent = placement.GetCurrentScaleStepPercent();
                placement.ChangeScale(scrollDelta > 0.0f ? scaleStepPercent : -scaleStepPercent);
                placement.ForcePreviewRefresh();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Starting from the toolbar while already active just switches the prop. StartPlacing
        /// registers the update handler only once.
        /// </summary>
        public void StartPlacingFromToolbar(TerrainPropProto prop) {
            this.StartPlacing(prop);
        }

        /// <summary>
        /// The guard keeps an inactive tool from deactivating the cursor and hiding the grid again.
        /// </summary>
        public void StopPlacingFromToolbar() {
            if (this.m_isPlacementActive) {
                this.StopPlacing();
            }
        }

        /// <summary>
        /// The order matters. The old preview is cleared before m_selectedProp changes, and
        /// ResetRockState runs before SyncRockSelectionToCurrentProp, which then sets the variant
        /// index from the rock list.
        /// </summary>
        private void StartPlacing(TerrainPropProto prop) {
            s_activePlacement = this;

            this.ClearPlacementPreview();

            this.m_selectedProp = prop;
            this.m_selectedVariantIndex = 0;
            this.m_scaleMultiplierPercent = this.GetInitialScalePercent(prop);

            this.ResetRockState();
            this.ClearRockPreviewPose();
            this.SyncRockSelectionToCurrentProp();

            this.m_isPlacementActive = true;
            this.m_leftMouseWasDown = false;
            this.m_rightMouseWasDown = false;
            this.ResetPreviewCache();

            this.m_terrainCursor.Activate();
            this.ShowTileGrid();

            // m_updateRegistered prevents a second registration when StartPlacing is called again
            // during an active session.
            if (!this.m_updateRegistered) {
                this.m_gameLoopEvents.SyncUpdate.AddNonSaveable<PropPlacement>(this, this.PlacementUpdate);
                this.m_updateRegistered = true;
            }
        }

        /// <summary>
        /// Undoes StartPlacing: the static pointer, preview, selection, rock state, cursor, grid
        /// and update registration. Each part can be called while already inactive; only the update
        /// removal is guarded by its flag.
        /// </summary>
        private void StopPlacing() {
            if (s_activePlacement == this) {
                s_activePlacement = null;
            }

            this.ClearPlacementPreview();

            this.m_isPlacementActive = false;
            this.m_selectedProp = null;
            this.m_selectedVariantIndex = 0;
            this.m_scaleMultiplierPercent = DenseDetailScaleStepPercent;
            this.m_leftMouseWasDown = false;
            this.m_rightMouseWasDown = false;

            this.ResetRockState();

            this.m_terrainCursor.Deactivate();
            this.HideTileGrid();

            if (this.m_updateRegistered) {
                this.m_gameLoopEvents.SyncUpdate.RemoveNonSaveable<PropPlacement>(this, this.PlacementUpdate);
                this.m_updateRegistered = false;
            }
        }

        /// <summary>
        /// Height and rotation keys are handled before the preview update so that their effect
        /// shows on the same tick. Escape is checked after the preview and returns before the mouse
        /// states are stored. If both buttons go down on one tick, the prop is placed first and the
        /// tool then stops.
        /// </summary>
        private void PlacementUpdate(GameTime time) {
            if (!this.m_isPlacementActive || this.m_selectedProp == null) {
                return;
            }

            bool heightChanged = false;
            bool rotationChanged = false;

            if (this.HandleRockHeightInput()) {
                heightChanged = true;
            }

            if (this.HandleRotationInput()) {
                rotationChanged = true;
            }

            // A changed height or yaw changes the preview data, but the refresh also drops the old
            // visuals before the rebuild.
            if (heightChanged || rotationChanged) {
                this.ForcePreviewRefresh();
            }

            this.UpdatePlacementPreview();

            if (Input.GetKeyDown(KeyCode.Escape)) {
                this.StopPlacing();
                return;
            }

            bool leftMouseIsDown = Input.GetMouseButton(0);
            bool rightMouseIsDown = Input.GetMouseButton(1);
            bool pointerOverUi = PropPlacement.IsPointerOverUi();

            // Shift held at the moment of the click allows replacing the props in the way; see
            // PlaceSelectedProp.
            if (!pointerOverUi && leftMouseIsDown && !this.m_leftMouseWasDown) {
                this.PlaceSelectedProp();
                this.ForcePreviewRefresh();
            }

            if (!pointerOverUi && rightMouseIsDown && !this.m_rightMouseWasDown) {
                this.StopPlacing();
            }

            // Stored even after a right-click stop; StopPlacing already reset them, so the values
            // are only used if placement restarts.
            this.m_leftMouseWasDown = leftMouseIsDown;
            this.m_rightMouseWasDown = rightMouseIsDown;
        }

        /// <summary>
        /// Also clears the manual yaw, which applies to all props and not only rocks. Dropping
        /// m_hasRockPreviewPose forces a new pose on the next preview.
        /// </summary>
        private void ResetRockState() {
            this.m_rockHeightOffset = ThicknessTilesF.Zero;
            this.m_rockHeightStepIndex = 0;
            this.m_hasManualYawRotation = false;
            this.m_manualYawRotation = AngleSlim.Zero;
            this.m_hasRockPreviewPose = false;
            this.m_lowerWasDown = false;
            this.m_raiseWasDown = false;
            this.m_rotateWasDown = false;
        }

        private void ForcePreviewRefresh() {
            this.ResetPreviewCache();
            this.ClearPreviewVisuals();
        }

        /// <summary>
        /// A variant index of -1 and a height of 999999 cannot match real values. m_hasPreview =
        /// false already forces the next redraw on its own.
        /// </summary>
        private void ResetPreviewCache() {
            this.m_previewPropProto = null;
            this.m_previewVariantIndex = -1;
            this.m_previewScalePercent = 0;
            this.m_previewPosX = 0.0f;
            this.m_previewPosY = 0.0f;
            this.m_previewHeightOffset = 999999f;
            this.m_hasPreview = false;
            this.m_hasCachedPreviewData = false;
            this.m_cachedPreviewData = default(TerrainPropData);
        }

        /// <summary>
        /// Rebuilds the preview data every tick but redraws only when the prop, variant, scale,
        /// snapped X/Y or height offset changed. Floats are compared exactly, which works because
        /// positions are snapped. For example, moving from 10.30 to 10.35 stays at 10.25 and
        /// redraws nothing. Without a cursor value, the preview is cleared.
        /// </summary>
        private void UpdatePlacementPreview() {
            TerrainPropProto prop = this.m_selectedProp;

            if (prop == null || !this.m_terrainCursor.HasValue) {
                this.ClearPlacementPreview();
                return;
            }

            // For props other than rocks, preview data is built without random rotation. The
            // preview therefore shows no rotation unless a manual yaw is set, while placement may
            // roll random angles.
            TerrainPropData previewData = this.CreatePreviewPropDataAtCursor(prop, 0);
            float posX = previewData.Position.X.ToFloat();
            float posY = previewData.Position.Y.ToFloat();
            float heightOffset = previewData.PlacementHeightOffset.Value.ToFloat();

            bool previewChanged = !this.m_hasPreview ||
                                   this.m_previewPropProto != prop ||
                                   this.m_previewVariantIndex != this.m_selectedVariantIndex ||
                                   this.m_previewScalePercent != this.m_scaleMultiplierPercent ||
                                   this.m_previewPosX != posX ||
                                   this.m_previewPosY != posY ||
                                   this.m_previewHeightOffset != heightOffset;

            if (!previewChanged) {
                return;
            }

            this.ClearPreviewVisuals();

            // Dense details are previewed by the dense detail manager on a whole tile. Every other
            // prop, rocks included, goes through the renderer-only preview.
            if (this.m_denseDetailManager != null && this.m_denseDetailManager.IsDenseDetailProto(prop)) {
                this.ShowDenseDetailPreview(previewData);
            } else {
                this.m_rendererOnlyPreview.ShowOrMove(previewData);
            }

            // Stored so that rock placement can reuse exactly this data.
            this.m_cachedPreviewData = previewData;
            this.m_hasCachedPreviewData = true;

            this.m_previewPropProto = prop;
            this.m_previewVariantIndex = this.m_selectedVariantIndex;
            this.m_previewScalePercent = this.m_scaleMultiplierPercent;
            this.m_previewPosX = posX;
            this.m_previewPosY = posY;
            this.m_previewHeightOffset = heightOffset;
            this.m_hasPreview = true;
        }

        private void ClearPlacementPreview() {
            this.ClearPreviewVisuals();
            this.ResetPreviewCache();
        }

        private void ClearPreviewVisuals() {
            this.ClearRendererOnlyPreview();
            this.ClearDenseDetailPreview();
        }

        private void ClearRendererOnlyPreview() {
            this.m_rendererOnlyPreview?.Clear();
        }

        /// <summary>
        /// Only the integer tile of the position is passed, so dense detail previews ignore the
        /// quarter-tile snap.
        /// </summary>
        private void ShowDenseDetailPreview(TerrainPropData previewData) {
            if (this.m_denseDetailManager == null) {
                return;
            }

            this.m_denseDetailManager.ShowPreview(
                previewData.Proto,
                this.m_selectedVariantIndex,
                previewData.Position.Tile2i);
        }

        private void ClearDenseDetailPreview() {
            this.m_denseDetailManager?.ClearPreview();
        }

        private void ShowTileGrid() {
            if (this.m_showGridLinesMethod == null) {
                return;
            }

            this.m_showGridLinesMethod.Invoke(this.m_terrainRenderer, null);
        }

        private void HideTileGrid() {
            if (this.m_hideGridLinesMethod == null) {
                return;
            }

            this.m_hideGridLinesMethod.Invoke(this.m_terrainRenderer, null);
        }

        /// <summary>
        /// Ends the placement when ToolStateHelper decides that another input controller becoming
        /// active should cancel this tool.
        /// </summary>
        private void OnUnityControllerActivated(IUnityInputController controller) {
            if (!this.m_isPlacementActive) {
                return;
            }

            if (ToolStateHelper.ShouldCancelForActivatedController(controller)) {
                this.StopPlacing();
            }
        }

        /// <summary>
        /// Wraps the index around the variant count. With 3 variants, index 2 + 1 becomes 0 and
        /// index 0 - 1 becomes 2. Rocks cycle through the rock list instead, and a prop without
        /// variants stays at 0.
        /// </summary>
        private void ChangeVariant(int delta) {
            TerrainPropProto prop = this.m_selectedProp;

            if (prop == null) {
                this.m_selectedVariantIndex = 0;
                return;
            }

            if (IsRockProp(prop)) {
                this.ChangeRockSelection(delta);
                return;
            }

            if (prop.Variants.Length == 0) {
                this.m_selectedVariantIndex = 0;
                return;
            }

            this.m_selectedVariantIndex += delta;

            while (this.m_selectedVariantIndex < 0) {
                this.m_selectedVariantIndex += prop.Variants.Length;
            }

            while (this.m_selectedVariantIndex >= prop.Variants.Length) {
                this.m_selectedVariantIndex -= prop.Variants.Length;
            }
        }

        /// <summary>
        /// Clamps the new scale to the category's range. For rocks, the height-step limits depend
        /// on scale, so the step is clamped again and a rock sitting at its highest step stays at
        /// the new highest step. Example: at 100% the maximum step is 3; at 110% the maximum
        /// becomes 2, so step 3 moves to 2.
        /// </summary>
        private void ChangeScale(int deltaPercent) {
            bool wasRock = IsRockProp(this.m_selectedProp);
            bool wasAtMaxHeightStep = false;

            if (wasRock) {
                int oldMaxHeightStep = this.GetMaxRockHeightStep();
                wasAtMaxHeightStep = this.m_rockHeightStepIndex >= oldMaxHeightStep;
            }

            // The limits come from the prop selected before the change. A scale change never
            // changes the prop, so they stay valid.
            int minScalePercent = this.GetCurrentMinScalePercent();
            int maxScalePercent = this.GetCurrentMaxScalePercent();

            this.m_scaleMultiplierPercent += deltaPercent;

            if (this.m_scaleMultiplierPercent < minScalePercent) {
                this.m_scaleMultiplierPercent = minScalePercent;
            }

            if (this.m_scaleMultiplierPercent > maxScalePercent) {
                this.m_scaleMultiplierPercent = maxScalePercent;
            }

            if (wasRock) {
                int minHeightStep = this.GetMinRockHeightStep();
                int maxHeightStep = this.GetMaxRockHeightStep();

                if (wasAtMaxHeightStep) {
                    this.m_rockHeightStepIndex = maxHeightStep;
                }

                if (this.m_rockHeightStepIndex < minHeightStep) {
                    this.m_rockHeightStepIndex = minHeightStep;
                }

                if (this.m_rockHeightStepIndex > maxHeightStep) {
                    this.m_rockHeightStepIndex = maxHeightStep;
                }

                // The offset is always rederived from the clamped step so the two never disagree.
                this.m_rockHeightOffset = this.GetRockHeightOffsetFromStep();
            }
        }

        /// <summary>
        /// Rocks are checked first, so a stone proto gets the rock rules even if the dense detail
        /// manager also claims it. The same order holds in the min and max helpers.
        /// </summary>
        private int GetCurrentScaleStepPercent() {
            if (IsRockProp(this.m_selectedProp)) {
                return RockScaleStepPercent;
            }

            return this.IsDenseDetailProp(this.m_selectedProp) ? DenseDetailScaleStepPercent : ScaleStepPercent;
        }

        private int GetCurrentMinScalePercent() {
            if (IsRockProp(this.m_selectedProp)) {
                return RockMinScalePercent;
            }

            return this.IsDenseDetailProp(this.m_selectedProp) ? DenseDetailMinScalePercent : MinScalePercent;
        }

        private int GetCurrentMaxScalePercent() {
            if (IsRockProp(this.m_selectedProp)) {
                return RockMaxScalePercent;
            }

            return this.IsDenseDetailProp(this.m_selectedProp) ? DenseDetailMaxScalePercent : MaxScalePercent;
        }

        /// <summary>
        /// Dense details start at 300%; every other prop, rocks included, starts at 100%.
        /// </summary>
        private int GetInitialScalePercent(TerrainPropProto prop) {
            return this.IsDenseDetailProp(prop) ? DenseDetailMinScalePercent : DenseDetailScaleStepPercent;
        }

        private bool IsDenseDetailProp(TerrainPropProto prop) {
            return this.m_denseDetailManager != null && this.m_denseDetailManager.IsDenseDetailProto(prop);
        }

        /// <summary>
        /// Detects overlap on whole tiles. It computes the tiles of the new prop and of each
        /// existing prop and returns the first existing prop that shares any tile. The cost grows
        /// with the number of props times the product of both tile counts.
        /// </summary>
        private bool WouldReplaceExistingProp(TerrainPropData newProp, out TerrainPropData blockingProp) {
            this.m_tmpOccupiedTiles.Clear();
            newProp.CalculateOccupiedTiles(this.m_terrainManager, this.m_tmpOccupiedTiles);

            foreach (TerrainPropData existingProp in this.m_terrainPropsManager.TerrainProps.Values) {
                this.m_tmpExistingOccupiedTiles.Clear();
                existingProp.CalculateOccupiedTiles(this.m_terrainManager, this.m_tmpExistingOccupiedTiles);

                foreach (Tile2i newTile in this.m_tmpOccupiedTiles) {
                    foreach (Tile2i existingTile in this.m_tmpExistingOccupiedTiles) {
                        if (newTile == existingTile) {
                            blockingProp = existingProp;
                            return true;
                        }
                    }
                }
            }

            blockingProp = default(TerrainPropData);
            return false;
        }

        /// <summary>
        /// Returns true only on the tick where either the shortcut binding or the fallback key goes
        /// down. wasDown is updated on every call, so the caller must pass the same flag each tick.
        /// </summary>
        private bool IsShortcutPressed(KeyBindings bindings, KeyCode fallbackKey, ref bool wasDown) {
            bool isDown =
                (this.m_shortcutsManager != null && this.m_shortcutsManager.IsDown(bindings)) ||
                Input.GetKey(fallbackKey);

            bool pressedThisFrame = isDown && !wasDown;
            wasDown = isDown;
            return pressedThisFrame;
        }

        /// <summary>
        /// Q lowers and E raises the rock by one quarter-tile step. Because the raise check sits in
        /// the else branch, it is evaluated only when lowering did not fire this tick. The result
        /// is true only if the clamped step actually changed, so a press at a limit triggers no
        /// refresh.
        /// </summary>
        private bool HandleRockHeightInput() {
            if (!IsRockProp(this.m_selectedProp)) {
                return false;
            }

            int oldStepIndex = this.m_rockHeightStepIndex;
            if (this.IsShortcutPressed(this.m_shortcutsManager.LowerDown, KeyCode.Q, ref this.m_lowerWasDown)) {
                this.m_rockHeightStepIndex -= 1;
            } else if (this.IsShortcutPressed(this.m_shortcutsManager.RaiseUp, KeyCode.E, ref this.m_raiseWasDown)) {
                this.m_rockHeightStepIndex += 1;
            } else {
                return false;
            }

            int minStepIndex = this.GetMinRockHeightStep();

            if (this.m_rockHeightStepIndex < minStepIndex) {
                this.m_rockHeightStepIndex = minStepIndex;
            }

            int maxStepIndex = this.GetMaxRockHeightStep();

            if (this.m_rockHeightStepIndex > maxStepIndex) {
                this.m_rockHeightStepIndex = maxStepIndex;
            }

            this.m_rockHeightOffset = this.GetRockHeightOffsetFromStep();
            return this.m_rockHeightStepIndex != oldStepIndex;
        }

        /// <summary>
        /// The lowest step lets a rock sink by its full scale. At 100% it is ceil(-1.0 × 4) = -4,
        /// and at 160% it is ceil(-6.4) = -6.
        /// </summary>
        private int GetMinRockHeightStep() {
            float scaleFactor = this.m_scaleMultiplierPercent / 100.0f;
            float minHeight = -1.0f * scaleFactor;
            return UnityEngine.Mathf.CeilToInt(minHeight * RockHeightStepDivisor);
        }

        /// <summary>
        /// The highest step shrinks as the rock grows. The burial factor falls by 0.35 for each
        /// 100% above 100% and is held at 0.35 or more. The step is floor(factor × 4) - 1, but
        /// never below 0. Examples: at 100% the factor is 1.0, giving 3; at 160% it is 0.79, giving
        /// 2; at 40% it is 1.21, giving 3.
        /// </summary>
        private int GetMaxRockHeightStep() {
            float scaleFactor = this.m_scaleMultiplierPercent / 100.0f;

            if (scaleFactor <= 0.0f) {
                scaleFactor = 1.0f;
            }

            float burialFactor = 1.0f - ((scaleFactor - 1.0f) * 0.35f);

            if (burialFactor < 0.35f) {
                burialFactor = 0.35f;
            }

            int maxStepIndex = UnityEngine.Mathf.FloorToInt(burialFactor * RockHeightStepDivisor);
            maxStepIndex -= 1;

            if (maxStepIndex < 0) {
                maxStepIndex = 0;
            }

            return maxStepIndex;
        }

        private ThicknessTilesF GetRockHeightOffsetFromStep() {
            return ThicknessTilesF.FromFraction(this.m_rockHeightStepIndex, RockHeightStepDivisor);
        }

        /// <summary>
        /// Works for every prop type. The yaw is added to the manual rotation, and for rocks that
        /// already have a pose it is also added to that pose, because the pose is not rebuilt when
        /// the yaw changes.
        /// </summary>
        private bool HandleRotationInput() {
            if (this.m_selectedProp == null) {
                return false;
            }

            if (!this.IsShortcutPressed(this.m_shortcutsManager.Rotate, KeyCode.R, ref this.m_rotateWasDown)) {
                return false;
            }

            this.m_hasManualYawRotation = true;
            this.m_manualYawRotation = PropPlacement.AddYaw(this.m_manualYawRotation, RotationStepDegrees);

            if (IsRockProp(this.m_selectedProp) && this.m_hasRockPreviewPose) {
                this.m_rockPreviewYaw = PropPlacement.AddYaw(this.m_rockPreviewYaw, RotationStepDegrees);
            }

            return true;
        }

        /// <summary>
        /// Adds the raw angle values. The cast to ushort keeps only the low 16 bits, so a sum past
        /// the top wraps around to a small value.
        /// </summary>
        private static AngleSlim AddYaw(AngleSlim current, int degrees) {
            int rawValue = current.Raw + AngleSlim.FromDegrees(degrees).Raw;
            return AngleSlim.FromRaw((ushort)rawValue);
        }

        /// <summary>
        /// A second, distance-based check that runs after the tile check. Each prop is treated as a
        /// circle in the XY plane. Squared distances avoid a square root. Example: two props whose
        /// larger extent is 2, with scale value 1, have radius 0.9 each and must be at least 1.8
        /// apart.
        /// </summary>
        private bool TryFindBlockingProp(TerrainPropData newProp, out TerrainPropData blockingProp) {
            float newRadius = GetSoftCollisionRadius(newProp);
            Vector2 newCenter = GetPropCenter2D(newProp);

            foreach (TerrainPropData existingProp in this.m_terrainPropsManager.TerrainProps.Values) {
                float existingRadius = GetSoftCollisionRadius(existingProp);
                Vector2 existingCenter = GetPropCenter2D(existingProp);

                float minimumDistance = newRadius + existingRadius;
                float distanceSquared = (newCenter - existingCenter).sqrMagnitude;

                if (distanceSquared < minimumDistance * minimumDistance) {
                    blockingProp = existingProp;
                    return true;
                }
            }

            blockingProp = default(TerrainPropData);
            return false;
        }

        private static Vector2 GetPropCenter2D(TerrainPropData propData) {
            return new Vector2(
                propData.Position.X.ToFloat(),
                propData.Position.Y.ToFloat());
        }

        private static float GetSoftCollisionRadius(TerrainPropData propData) {
            float extentX = propData.Proto.Extents.X.ToFloat();
            float extentY = propData.Proto.Extents.Y.ToFloat();
            float maxExtent = extentX > extentY ? extentX : extentY;
            float scale = propData.Scale.ToFloat();

            return maxExtent * scale * PlacementCollisionRadiusMultiplier;
        }

        /// <summary>
        /// Holding Shift while clicking allows replacement; warnings are always shown from this
        /// path.
        /// </summary>
        private void PlaceSelectedProp() {
            this.TryPlaceSelectedProp(ToolStateHelper.IsShiftHeld(), false);
        }

        /// <summary>
        /// Dense details go to their manager before the replace and proximity checks, so those
        /// checks do not apply to them. For other props, the tile check and then the radius check
        /// run unless allowReplace is set. With replacement allowed, ForceAddProp removes whatever
        /// is in the way.
        /// </summary>
        private bool TryPlaceSelectedProp(bool allowReplace, bool suppressWarnings) {
            TerrainPropProto prop = this.m_selectedProp;

            if (prop == null || !this.m_terrainCursor.HasValue) {
                return false;
            }

            // Rocks reuse the cached preview data so the placed rock matches the previewed pose.
            // Without a cached preview, fresh data with the current pose is built.
            TerrainPropData propData = IsRockProp(prop) && this.m_hasCachedPreviewData
                ? this.m_cachedPreviewData
                : this.CreatePropDataAtCursor(prop, 0);

            if (this.m_denseDetailManager != null && this.m_denseDetailManager.IsDenseDetailProto(prop)) {
                return this.m_denseDetailManager.TryPlaceDenseDetail(propData, this.m_selectedVariantIndex);
            }

            if (IsRockProp(prop)) {
                return this.TryPlaceRockProp(propData, allowReplace, suppressWarnings);
            }

            TerrainPropData blockingProp;

            if (!allowReplace && this.WouldReplaceExistingProp(propData, out blockingProp)) {
                if (!suppressWarnings) {
                    Log.Warning("Cannot place prop. Hold Shift while clicking to replace the existing prop.");
                }

                return false;
            }

            if (!allowReplace && this.TryFindBlockingProp(propData, out blockingProp)) {
                if (!suppressWarnings) {
                    Log.Warning("Cannot place prop. Another prop is too close.");
                }

                return false;
            }

            this.m_removedProps.Clear();

            this.m_terrainPropsManager.ForceAddProp(
                propData,
                Option<Lyst<TerrainPropId>>.Some(this.m_removedProps));
            // Removed props are dropped from the renderer-only set and the saved data before the
            // new prop is added to them.
            this.DropRemovedProps();

            this.m_rendererOnlyPreview.AddPlacedProp(propData);

            if (this.m_denseDetailManager != null) {
                // Saved together with the selected variant index; for rocks this is the variant
                // index from the rock list.
                this.m_denseDetailManager.SavePlacedTerrainProp(propData, this.m_selectedVariantIndex);
            }

            return true;
        }

        /// <summary>
        /// Follows the same checks and bookkeeping as ordinary props, with rock-specific warning
        /// texts. It takes the already-built rock data, so no new pose is drawn.
        /// </summary>
        private bool TryPlaceRockProp(TerrainPropData rockData, bool allowReplace, bool suppressWarnings) {
            TerrainPropData blockingProp;

            if (!allowReplace && this.WouldReplaceExistingProp(rockData, out blockingProp)) {
                if (!suppressWarnings) {
                    Log.Warning("Cannot place rock. Hold Shift while clicking to replace the existing prop.");
                }

                return false;
            }

            if (!allowReplace && this.TryFindBlockingProp(rockData, out blockingProp)) {
                if (!suppressWarnings) {
                    Log.Warning("Cannot place rock. Another prop is too close.");
                }

                return false;
            }

            this.m_removedProps.Clear();

            this.m_terrainPropsManager.ForceAddProp(
                rockData,
                Option<Lyst<TerrainPropId>>.Some(this.m_removedProps));
            this.DropRemovedProps();

            this.m_rendererOnlyPreview.AddPlacedProp(rockData);

            if (this.m_denseDetailManager != null) {
                this.m_denseDetailManager.SavePlacedTerrainProp(rockData, this.m_selectedVariantIndex);
            }

            return true;
        }

        /// <summary>
        /// Every prop that the last ForceAddProp listed as removed is also dropped from the
        /// renderer-only placed props and from the dense detail manager's saved bushes and rocks.
        /// </summary>
        private void DropRemovedProps() {
            foreach (TerrainPropId removedProp in this.m_removedProps) {
                this.m_rendererOnlyPreview.RemovePlacedProp(removedProp);

                if (this.m_denseDetailManager != null) {
                    this.m_denseDetailManager.RemoveSavedTerrainProp(removedProp);
                }
            }
        }

        /// <summary>
        /// Uses the base rock terrain material, with two random floats and the scale as a float.
        /// GetOrThrow throws if the rock material is not registered.
        /// </summary>
        private TerrainPropData.PropVariant CreateRockMaterialVariant(Percent scale) {
            TerrainMaterialProto rockMaterial = this.m_protosDb.GetOrThrow<TerrainMaterialProto>(Base.Ids.TerrainMaterials.Rock);

            return new TerrainPropData.PropVariant(
                rockMaterial.SlimId,
                this.m_random.NextFloat(),
                this.m_random.NextFloat(),
                scale.ToFloat());
        }

        /// <summary>
        /// Placement data always allows random pitch, roll and yaw where the proto permits them.
        /// </summary>
        private TerrainPropData CreatePropDataAtCursor(TerrainPropProto prop, int scaleBonusPercent) {
            return this.CreatePropDataAtCursor(prop, true, scaleBonusPercent);
        }

        /// <summary>
        /// Preview data randomizes only for rocks, whose pose is cached so the roll happens once
        /// per pose rather than every tick.
        /// </summary>
        private TerrainPropData CreatePreviewPropDataAtCursor(TerrainPropProto prop, int scaleBonusPercent) {
            return this.CreatePropDataAtCursor(prop, IsRockProp(prop), scaleBonusPercent);
        }

        /// <summary>
        /// Snaps the cursor position and uses the cursor height as the base. Rocks take the cached
        /// pose and material variant. Other props take a variant chosen for the current terrain.
        /// Their yaw is the manual yaw if one is set, otherwise random when allowed; pitch and roll
        /// are random only when both randomizeRotation and the proto allow it.
        /// </summary>
        private TerrainPropData CreatePropDataAtCursor(TerrainPropProto prop, bool randomizeRotation, int scaleBonusPercent) {
            Percent finalScale = this.GetCurrentScale(prop, scaleBonusPercent);
            Tile2f snappedPosition = SnapTile2f(this.m_terrainCursor.Tile2f);

            if (IsRockProp(prop)) {
                this.EnsureRockPreviewPose(prop, finalScale);

                return new TerrainPropData(
                    prop,
                    this.m_rockPreviewVariant,
                    snappedPosition,
                    this.m_terrainCursor.Tile3f.Height,
                    finalScale,
                    this.m_rockPreviewYaw,
                    this.m_rockPreviewPitch,
                    this.m_rockPreviewRoll,
                    this.GetPlacementHeightOffset(prop));
            }

            TerrainPropData.PropVariant variant = this.CreateVariantForCurrentTerrain(prop, finalScale);

            return new TerrainPropData(
                prop,
                variant,
                snappedPosition,
                this.m_terrainCursor.Tile3f.Height,
                finalScale,
                this.m_hasManualYawRotation
                    ? this.m_manualYawRotation
                    : (randomizeRotation && prop.AllowYawRandomization ? this.m_random.NextAngleSlim() : AngleSlim.Zero),
                randomizeRotation && prop.AllowPitchRandomization ? this.m_random.NextAngleSlim() : AngleSlim.Zero,
                randomizeRotation && prop.AllowRollRandomization ? this.m_random.NextAngleSlim() : AngleSlim.Zero,
                this.GetPlacementHeightOffset(prop));
        }

        private static Tile2f SnapTile2f(Tile2f position) {
            float divisions = PositionSnapDivisions;

            float snappedX = Mathf.Round(position.X.ToFloat() * divisions) / divisions;
            float snappedY = Mathf.Round(position.Y.ToFloat() * divisions) / divisions;

            return new Tile2f(snappedX.ToFix32(), snappedY.ToFix32());
        }

        /// <summary>
        /// Adds the bonus before clamping, so the bonus cannot push the scale past the category's
        /// limits. The result is BaseScale multiplied by the clamped percentage; for example, 120
        /// gives BaseScale × 120%.
        /// </summary>
        private Percent GetCurrentScale(TerrainPropProto prop, int scaleBonusPercent) {
            int totalScalePercent = this.m_scaleMultiplierPercent + scaleBonusPercent;
            int minScalePercent = IsRockProp(prop)
                ? RockMinScalePercent
                : this.IsDenseDetailProp(prop) ? DenseDetailMinScalePercent : MinScalePercent;
            int maxScalePercent = IsRockProp(prop)
                ? RockMaxScalePercent
                : this.IsDenseDetailProp(prop) ? DenseDetailMaxScalePercent : MaxScalePercent;

            if (totalScalePercent < minScalePercent) {
                totalScalePercent = minScalePercent;
            }

            if (totalScalePercent > maxScalePercent) {
                totalScalePercent = maxScalePercent;
            }

            return prop.BaseScale * totalScalePercent.Percent();
        }

        /// <summary>
        /// Rocks use their stepped offset; other props take the cursor's relative height.
        /// </summary>
        private ThicknessTilesF GetPlacementHeightOffset(TerrainPropProto prop) {
            if (IsRockProp(prop)) {
                return this.m_rockHeightOffset;
            }

            return this.m_terrainCursor.RelativeHeightTilesF;
        }

        private void EnsureRockPreviewPose(TerrainPropProto prop, Percent scale) {
            if (!IsRockProp(prop)) {
                return;
            }

            // Scale is not part of this check, so changing the scale keeps the existing rock pose;
            // only the material variant, which carries the scale, is made again.
            bool canKeepExistingPose =
                this.m_hasRockPreviewPose &&
                this.m_rockPreviewPoseProp == prop &&
                this.m_rockPreviewPoseVariantIndex == this.m_selectedVariantIndex;

            if (canKeepExistingPose) {
                if (this.m_rockPreviewPoseScalePercent != this.m_scaleMultiplierPercent) {
                    this.m_rockPreviewPoseScalePercent = this.m_scaleMultiplierPercent;
                    this.m_rockPreviewVariant = this.CreateRockMaterialVariant(scale);
                }

                return;
            }

            // A new pose is made only here. The yaw is the manual yaw or a random one when the
            // proto allows yaw randomization. Pitch and roll are always zero for rocks, regardless
            // of the proto's randomization flags.
            this.m_rockPreviewPoseProp = prop;
            this.m_rockPreviewPoseVariantIndex = this.m_selectedVariantIndex;
            this.m_rockPreviewPoseScalePercent = this.m_scaleMultiplierPercent;
            this.m_rockPreviewYaw = this.m_hasManualYawRotation
                ? this.m_manualYawRotation
                : (prop.AllowYawRandomization ? this.m_random.NextAngleSlim() : AngleSlim.Zero);
            this.m_rockPreviewPitch = AngleSlim.Zero;
            this.m_rockPreviewRoll = AngleSlim.Zero;
            this.m_rockPreviewVariant = this.CreateRockMaterialVariant(scale);
            this.m_hasRockPreviewPose = true;
        }

        /// <summary>
        /// Resets the pose key to values that cannot match, so EnsureRockPreviewPose must build a
        /// new pose.
        /// </summary>
        private void ClearRockPreviewPose() {
            this.m_hasRockPreviewPose = false;
            this.m_rockPreviewPoseProp = null;
            this.m_rockPreviewPoseVariantIndex = -1;
            this.m_rockPreviewPoseScalePercent = 0;
            this.m_rockPreviewYaw = AngleSlim.Zero;
            this.m_rockPreviewPitch = AngleSlim.Zero;
            this.m_rockPreviewRoll = AngleSlim.Zero;
            this.m_rockPreviewVariant = default(TerrainPropData.PropVariant);
        }

        /// <summary>
        /// All four entries use variant 0, so Shift+scroll on a rock steps through the four stone
        /// protos rather than through variants.
        /// </summary>
        private List<RockSelection> BuildRockSelections() {
            return new List<RockSelection> {
                new RockSelection(Base.Ids.TerrainProps.Stone01, 0),
                new RockSelection(Base.Ids.TerrainProps.Stone02, 0),
                new RockSelection(Base.Ids.TerrainProps.Stone03, 0),
                new RockSelection(Base.Ids.TerrainProps.StoneSharp01, 0)
            };
        }

        private void AddRockSelections(List<RockSelection> selections, Proto.ID propId) {
        }

        /// <summary>
        /// Takes the variant index from the first list entry for the current stone proto, or 0 if
        /// no entry matches. It does nothing for props other than rocks.
        /// </summary>
        private void SyncRockSelectionToCurrentProp() {
            TerrainPropProto prop = this.m_selectedProp;

            if (!IsRockProp(prop) || this.m_rockSelections.Count == 0) {
                return;
            }

            for (int i = 0; i < this.m_rockSelections.Count; i++) {
                RockSelection selection = this.m_rockSelections[i];

                if (selection.PropId != prop.Id) {
                    continue;
                }

                this.m_selectedVariantIndex = selection.VariantIndex;
                return;
            }

            this.m_selectedVariantIndex = 0;
        }

        /// <summary>
        /// Moves to the neighbouring entry with wraparound. StoneSharp01 at index 3 plus 1 gives 4,
        /// which wraps to 0, Stone01. An unknown current selection starts at entry 0. Loading the
        /// new proto clears the pose, so a new yaw is rolled unless a manual yaw is set. If the
        /// lookup throws, the old prop stays selected with variant 0.
        /// </summary>
        private void ChangeRockSelection(int delta) {
            if (this.m_rockSelections.Count == 0) {
                this.m_selectedVariantIndex = 0;
                return;
            }

            int current = this.FindCurrentRockSelectionIndex();

            if (current < 0) {
                current = 0;
            } else {
                current += delta;
            }

            while (current < 0) {
                current += this.m_rockSelections.Count;
            }

            while (current >= this.m_rockSelections.Count) {
                current -= this.m_rockSelections.Count;
            }

            RockSelection selection = this.m_rockSelections[current];

            try {
                this.m_selectedProp = this.m_protosDb.GetOrThrow<TerrainPropProto>(selection.PropId);
                this.m_selectedVariantIndex = selection.VariantIndex;
                this.ClearRockPreviewPose();
            } catch {
                this.m_selectedVariantIndex = 0;
            }
        }

        /// <summary>
        /// Prefers an entry matching both proto and variant, then falls back to the first entry for
        /// the same proto. It returns -1 for props other than rocks or when no entry matches.
        /// </summary>
        private int FindCurrentRockSelectionIndex() {
            TerrainPropProto prop = this.m_selectedProp;

            if (!IsRockProp(prop)) {
                return -1;
            }

            for (int i = 0; i < this.m_rockSelections.Count; i++) {
                RockSelection selection = this.m_rockSelections[i];

                if (selection.PropId != prop.Id) {
                    continue;
                }

                if (selection.VariantIndex != this.m_selectedVariantIndex) {
                    continue;
                }

                return i;
            }

            for (int i = 0; i < this.m_rockSelections.Count; i++) {
                RockSelection selection = this.m_rockSelections[i];

                if (selection.PropId == prop.Id) {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// A null prop is never a rock. Only these four stone ids get the rock scale, height and
        /// pose rules.
        /// </summary>
        private static bool IsRockProp(TerrainPropProto prop) {
            return prop != null &&
                   (prop.Id == Base.Ids.TerrainProps.Stone01 ||
                    prop.Id == Base.Ids.TerrainProps.Stone02 ||
                    prop.Id == Base.Ids.TerrainProps.Stone03 ||
                    prop.Id == Base.Ids.TerrainProps.StoneSharp01);
        }

        /// <summary>
        /// As a side effect, an out-of-range selected index is reset to 0 before use. A prop with
        /// no variants yields the default variant.
        /// </summary>
        private TerrainPropData.PropVariant GetSelectedVariantOrDefault(TerrainPropProto prop) {
            if (prop == null || prop.Variants.Length == 0) {
                return default(TerrainPropData.PropVariant);
            }

            if (this.m_selectedVariantIndex < 0 || this.m_selectedVariantIndex >= prop.Variants.Length) {
                this.m_selectedVariantIndex = 0;
            }

            return prop.Variants[this.m_selectedVariantIndex];
        }

        /// <summary>
        /// Props that use terrain textures take the first material of the tile under the cursor,
        /// with random offsets and the scale. Other props use the selected variant from the proto.
        /// </summary>
        private TerrainPropData.PropVariant CreateVariantForCurrentTerrain(TerrainPropProto prop, Percent scale) {
            if (IsRockProp(prop)) {
                return this.CreateRockMaterialVariant(scale);
            }

            if (prop.Graphics.UseTerrainTextures) {
                TerrainMaterialProto terrainMaterial = this.GetFirstTileMaterialUnderCursor();

                return new TerrainPropData.PropVariant(
                    terrainMaterial.SlimId,
                    this.m_random.NextFloat(),
                    this.m_random.NextFloat(),
                    scale.ToFloat());
            }

            return this.GetSelectedVariantOrDefault(prop);
        }

        private TerrainMaterialProto GetFirstTileMaterialUnderCursor() {
            Tile2i tile = this.m_terrainCursor.Tile2i;
            Tile2iIndex tileIndex = this.m_terrainManager.GetTileIndex(tile);
            // The layers are indexed by the tile's flat index value from GetTileIndex.
            TileMaterialLayers materialLayers = this.m_terrainManager.TileLayersData[tileIndex.Value];

            return materialLayers.First;
        }

        private static int ResolveVariantIndex(TerrainPropProto proto, TerrainPropData.PropVariant variant) {
            if (proto == null || proto.Variants.Length == 0) {
                return 0;
            }

            for (int i = 0; i < proto.Variants.Length; i++) {
                if (proto.Variants[i].Equals(variant)) {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// A missing proto becomes a console error instead of an exception. On success, placement
        /// starts and the usage help is returned.
        /// </summary>
        private GameCommandResult ActivateProp(Proto.ID propId, string name) {
            TerrainPropProto prop;

            try {
                prop = this.m_protosDb.GetOrThrow<TerrainPropProto>(propId);
            } catch {
                return GameCommandResult.Error("Could not find terrain prop: " + name);
            }

            this.StartPlacing(prop);
            return GameCommandResult.Success(GetHelpText(name));
        }

        /// <summary>
        /// Starts placing the first registered proto whose prefab path matches exactly. If none
        /// matches, it returns an error naming the path.
        /// </summary>
        private GameCommandResult ActivatePropByPrefabPath(string prefabPath, string name) {
            foreach (TerrainPropProto terrainProp in this.m_protosDb.All<TerrainPropProto>()) {
                if (terrainProp.Graphics.PrefabPath != prefabPath) {
                    continue;
                }

                this.StartPlacing(terrainProp);
                return GameCommandResult.Success(GetHelpText(name));
            }

            return GameCommandResult.Error("Could not find registered TerrainPropProto for prefab: " + prefabPath);
        }

        private static string GetHelpText(string name) {
            return "Prop selected: " + name +
                   ". Close console, then left-click to place. Hold Shift while clicking to replace. Shift + scroll changes variant. Ctrl + scroll changes scale. Q/E raises or lowers rocks. R rotates. Use the vanilla Remove debris tool (Ctrl+U) to remove placed props. Right-click or Escape cancels.";
        }

        /// <summary>
        /// prop_bush below is an alias of this command.
        /// </summary>
        [ConsoleCommand]
        private GameCommandResult prop_bush_medium() {
            return this.ActivateProp(Base.Ids.TerrainProps.BushMedium, "Bush");
        }

        [ConsoleCommand]
        private GameCommandResult prop_bush() {
            return this.prop_bush_medium();
        }

        /// <summary>
        /// prop_rocks and prop_rock_01 select the same Stone01 proto with the same label.
        /// </summary>
        [ConsoleCommand]
        private GameCommandResult prop_rocks() {
            return this.ActivateProp(Base.Ids.TerrainProps.Stone01, "Rocks");
        }

        [ConsoleCommand]
        private GameCommandResult prop_rock_01() {
            return this.ActivateProp(Base.Ids.TerrainProps.Stone01, "Rocks");
        }

        [ConsoleCommand]
        private GameCommandResult prop_rock_02() {
            return this.ActivateProp(Base.Ids.TerrainProps.Stone02, "Rock 02");
        }

        [ConsoleCommand]
        private GameCommandResult prop_rock_03() {
            return this.ActivateProp(Base.Ids.TerrainProps.Stone03, "Rock 03");
        }

        [ConsoleCommand]
        private GameCommandResult prop_rock_sharp_01() {
            return this.ActivateProp(Base.Ids.TerrainProps.StoneSharp01, "Sharp Rock 01");
        }

        /// <summary>
        /// The prop_stone_* commands are aliases of the matching prop_rock_* commands.
        /// </summary>
        [ConsoleCommand]
        private GameCommandResult prop_stone_01() {
            return this.prop_rock_01();
        }

        [ConsoleCommand]
        private GameCommandResult prop_stone_02() {
            return this.prop_rock_02();
        }

        [ConsoleCommand]
        private GameCommandResult prop_stone_03() {
            return this.prop_rock_03();
        }

        [ConsoleCommand]
        private GameCommandResult prop_stone_sharp_01() {
            return this.prop_rock_sharp_01();
        }

        /// <summary>
        /// prop_flower is a second command that selects the same Flowers prop.
        /// </summary>
        [ConsoleCommand]
        private GameCommandResult prop_flowers() {
            return this.ActivateProp(DecorIds.TerrainProps.Flowers, "Flowers");
        }

        [ConsoleCommand]
        private GameCommandResult prop_flower() {
            return this.ActivateProp(DecorIds.TerrainProps.Flowers, "Flowers");
        }

        [ConsoleCommand]
        private GameCommandResult prop_grass() {
            return this.ActivateProp(DecorIds.TerrainProps.Grass, "Grass");
        }

        [ConsoleCommand]
        private GameCommandResult prop_debris() {
            return this.ActivateProp(DecorIds.TerrainProps.Debris, "Debris");
        }

        /// <summary>
        /// The three vanilla detail commands find their proto by prefab path instead of by id.
        /// </summary>
        [ConsoleCommand]
        private GameCommandResult prop_details_flowers_vanilla() {
            return this.ActivatePropByPrefabPath(
                "Assets/Base/Terrain/Details/Flowers.prefab",
                "Flowers");
        }

        [ConsoleCommand]
        private GameCommandResult prop_details_grass_vanilla() {
            return this.ActivatePropByPrefabPath(
                "Assets/Base/Terrain/Details/Grass.prefab",
                "Grass");
        }

        [ConsoleCommand]
        private GameCommandResult prop_details_debris_vanilla() {
            return this.ActivatePropByPrefabPath(
                "Assets/Base/Terrain/Details/Debris.prefab",
                "Debris");
        }

        /// <summary>
        /// Calls StopPlacing even when no placement is active. The cursor and grid are then
        /// deactivated again, and the command still reports success.
        /// </summary>
        [ConsoleCommand]
        private GameCommandResult prop_off() {
            this.StopPlacing();
            return GameCommandResult.Success("Prop placement deactivated.");
        }
    }
}
