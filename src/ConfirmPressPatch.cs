using System;
using HarmonyLib;
using SSSGame.UI;
#nullable enable

namespace AskaTeleportation;

// The other part of DestinationDialog: the game's confirm press on the window this class opened
// is taken over, so the picked portal is read from the cloned pulldown instead of the hidden
// input field.
internal static partial class DestinationDialog
{
    [HarmonyPatch(typeof(InputFieldConfirmActionMenu), nameof(InputFieldConfirmActionMenu._OnConfirmButtonPressed))]
    internal static class ConfirmPressPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(InputFieldConfirmActionMenu __instance)
        {
            try
            {
                // Any other input-field window, or ours once it is no longer tracked, keeps the
                // game's own handler.
                if (_state == State.Idle || __instance == null || __instance.Pointer != _menuPointer) return true;
                // HandleConfirm closes the window itself and always returns false.
                return HandleConfirm();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"{DestinationDialog.Prefix} the confirm press threw: {exception}");
                return true;
            }
        }
    }
}
