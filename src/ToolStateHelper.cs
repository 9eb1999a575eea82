using Mafi.Unity.InputControl;
using UnityEngine;

namespace ObraTor {
    /// <summary>
    /// Modifier key and tool checks shared by the placement tool. Either Shift key and either Ctrl
    /// key count.
    /// </summary>
    internal static class ToolStateHelper {
        public static bool IsShiftHeld() {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        public static bool IsCtrlHeld() {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }

        /// <summary>
        /// Any other tool that is activated takes over the cursor and the mouse, so placement stops.
        /// </summary>
        public static bool ShouldCancelForActivatedController(IUnityInputController controller) {
            return controller != null;
        }
    }
}
