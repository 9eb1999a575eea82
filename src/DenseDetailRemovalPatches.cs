using HarmonyLib;
using Mafi;
using Mafi.Unity;
using Mafi.Unity.InputControl.AreaTool;
using System;
using System.Reflection;
using Vector3 = UnityEngine.Vector3;

namespace ObraTor;

/// <summary>
/// Patches the vanilla Remove-Props tool so regular clicking can also delete
/// ObraTor terrain details.
///
/// Behavior:
/// - Regular click:
///     Windows → Remove Props → click a ObraTor terrain detail
///     → detail is removed.
/// - Single-click highlight:
///     When the vanilla hover cursor snaps to a ObraTor detail, that detail
///     receives the same highlight material used by ObraTor props.
/// - Ctrl + U in ObraTor Props Removal mode:
///     Highlights all ObraTor dense details inside the dragged rectangle.
///     Releasing Ctrl + U deletes every ObraTor dense detail inside the
///     tracked rectangle while keeping native non-dense props intact.
/// - Right-click / Esc:
///     Cancels the Ctrl + U drag and clears ObraTor highlights.
///
/// Important:
/// This intentionally does NOT use vanilla Ctrl + U / AreaRemovalActivated.
/// That native area-removal path also deletes non-dense props.
/// </summary>
[HarmonyPatch]
public static class DenseDetailRemovalInputUpdatePatch
{
    /// <summary>
    /// Resolved once by type name, so a missing controller type leaves both patches without a
    /// target rather than failing at load.
    /// </summary>
    private static readonly Type? s_controllerType =
        AccessTools.TypeByName("PropsRemovalInputController");

    private static readonly FieldInfo? s_areaSelectionToolField =
        AccessTools.Field(s_controllerType, "m_areaSelectionTool");

    /// <summary>
    /// These statics persist across frames and are shared by every controller instance; they track
    /// one drag at a time.
    /// </summary>
    internal static bool s_isDraggingArea;
    private static Vector3 s_areaStartWorld;
    /// <summary>
    /// Mouse edges are derived by comparing against this value, so every path that returns must
    /// store the current button state first, or the next frame sees a false press or release.
    /// </summary>
    private static bool s_leftMouseWasDown;

    /// <summary>
    /// Returning null when the controller type is absent lets Harmony skip this patch instead of
    /// patching a missing method.
    /// </summary>
    private static MethodBase? TargetMethod()
    {
        if (s_controllerType == null)
            return null;

        return AccessTools.Method(
            s_controllerType,
            "InputUpdate");
    }

    /// <summary>
    /// Returning false skips the vanilla InputUpdate for this frame; __result is then the value the
    /// caller sees.
    /// </summary>
    private static bool Prefix(object __instance, ref bool __result)
    {
        var manager = DenseDetailManager.Active;
        // With no active manager, or no readable area tool, vanilla input runs untouched.
        if (manager == null)
            return true;

        if (s_areaSelectionToolField == null)
            return true;

        if (s_areaSelectionToolField.GetValue(__instance)
            is not AreaSelectionTool areaTool)
        {
            return true;
        }

        var cursor = areaTool.TerrainCursor;
        // Without a terrain hit there is no world point to test, so stale highlights are dropped
        // and vanilla handles the frame.
        if (cursor == null || !cursor.HasValue)
        {
            // The button state is stored here too, and a drag released off terrain ends, so the
            // next frame on terrain sees no false release from the stale start.
            s_leftMouseWasDown = UnityEngine.Input.GetMouseButton(0);
            if (!s_leftMouseWasDown)
                s_isDraggingArea = false;

            manager.ClearHoverHighlight();
            manager.ClearAreaHighlight();
            return true;
        }

        // Combines the flat tile position with the 3D tile height so rectangle and click tests use
        // one world point.
        Vector3 cursorWorld = cursor.Tile2f
            .ExtendHeight(cursor.Tile3f.Height)
            .ToVector3();

        bool leftMouseDown = UnityEngine.Input.GetMouseButton(0);
        bool leftMouseJustPressed = leftMouseDown && !s_leftMouseWasDown;
        bool leftMouseJustReleased = !leftMouseDown && s_leftMouseWasDown;

        // Right click and Esc always leave the tracked rectangle-highlight mode.
        if (UnityEngine.Input.GetMouseButtonDown(1)
            || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape))
        {
            // Cancelling drops the armed rectangle before highlights are cleared, so the next
            // frame cannot resume the drag.
            s_isDraggingArea = false;
            s_leftMouseWasDown = leftMouseDown;

            manager.ClearHoverHighlight();
            manager.ClearAreaHighlight();
            return true;
        }

        // Ctrl + U tracked rectangle-highlight mode.
        if (s_isDraggingArea)
        {
            // While held, only the highlight follows the cursor; vanilla input is suppressed so it
            // cannot start its own area action.
            if (leftMouseDown)
            {
                manager.SetAreaHoverHighlightWorldRect(
                    s_areaStartWorld,
                    cursorWorld);

                s_leftMouseWasDown = leftMouseDown;
                return false;
            }

            // The highlight is refreshed to the final corner before removal so it matches the
            // rectangle actually deleted.
            if (leftMouseJustReleased)
            {
                manager.SetAreaHoverHighlightWorldRect(
                    s_areaStartWorld,
                    cursorWorld);

                int removed = manager.RemoveDenseDetailsInWorldRect(
                    s_areaStartWorld,
                    cursorWorld);

                Log.Info(
                    $"ObraTor dense details removed by Ctrl+U tracked area: {removed}");

                s_isDraggingArea = false;

                // Keep the red highlight visible after removal.
                // Do not clear it here.

                s_leftMouseWasDown = leftMouseDown;
                return false;
            }

            // Armed but no button down and no release edge: the drag stays armed and vanilla runs.
            s_leftMouseWasDown = leftMouseDown;
            return true;
        }

        // Normal single-click behavior.
        if (leftMouseJustPressed)
        {
            // A handled click consumes the press, so no rectangle is armed and vanilla does not
            // act on the same click.
            if (manager.TryHandleVanillaRemoveToolAt(cursorWorld))
            {
                __result = true;
                s_leftMouseWasDown = leftMouseDown;
                return false;
            }

            // Arm the tracked rectangle after single-click highlight/removal
            // checks. This keeps ordinary clicking working.
            s_isDraggingArea = true;
            // The press point becomes the fixed corner; the opposite corner follows the cursor on
            // later frames.
            s_areaStartWorld = cursorWorld;

            manager.SetAreaHoverHighlightWorldRect(
                s_areaStartWorld,
                cursorWorld);

            s_leftMouseWasDown = leftMouseDown;
            // Vanilla still runs on the arming frame so its own click behaviour is kept.
            return true;
        }

        // Regular mode hover/regular mouse-up behavior.
        if (manager.TryHandleVanillaRemoveToolAt(cursorWorld))
        {
            __result = true;
            s_leftMouseWasDown = leftMouseDown;
            return false;
        }

        s_leftMouseWasDown = leftMouseDown;
        return true;
    }
}

/// <summary>
/// Restores highlight state after the vanilla Remove Props tool ends.
/// This is included as a safety cleanup patch.
/// Esc and right click already clear highlights in InputUpdate.
/// </summary>
[HarmonyPatch]
public static class DenseDetailRemovalDeactivatePatch
{
    private static readonly Type? s_controllerType =
        AccessTools.TypeByName("PropsRemovalInputController");

    private static MethodBase? TargetMethod()
    {
        if (s_controllerType == null)
            return null;

        return AccessTools.Method(
            s_controllerType,
            "Deactivate");
    }

    /// <summary>
    /// Clears both highlight kinds and drops any tracked drag whenever the tool deactivates, even if
    /// InputUpdate never saw a cancel input.
    /// </summary>
    private static void Postfix()
    {
        DenseDetailRemovalInputUpdatePatch.s_isDraggingArea = false;

        var manager = DenseDetailManager.Active;
        if (manager != null)
        {
            manager.ClearHoverHighlight();
            manager.ClearAreaHighlight();
        }
    }
}
