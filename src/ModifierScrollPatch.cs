using HarmonyLib;
using System;
using System.Reflection;

namespace ObraTor;

/// <summary>
/// Lets Shift + scroll and Ctrl + scroll reach the placement tool before the camera zooms.
/// PropPlacement.TryHandleModifierScroll returns true when it used the scroll, and the camera's
/// input update is then skipped for the frame.
/// </summary>
[HarmonyPatch]
public static class ModifierScrollCameraPatch
{
    /// <summary>
    /// Resolved once by type name, as the Remove Props patches find their controller.
    /// </summary>
    private static readonly Type? s_cameraControllerType =
        AccessTools.TypeByName("CameraController");

    private static MethodBase? TargetMethod()
    {
        if (s_cameraControllerType == null)
            return null;

        return AccessTools.Method(
            s_cameraControllerType,
            "InputUpdate");
    }

    /// <summary>
    /// Returning false skips the camera's InputUpdate, so a consumed scroll does not zoom;
    /// __result tells the caller the input was handled.
    /// </summary>
    private static bool Prefix(ref bool __result)
    {
        if (!PropPlacement.TryHandleModifierScroll())
            return true;

        __result = true;
        return false;
    }
}
