/*
 * Stops the game's own button and axis queries from reporting input while the deck viewer or
 * settings window is open, so keys pressed for those windows do not also act in the game. Each
 * postfix runs after the matching InputButtons method and overwrites its return value. Blocked is
 * checked again on every call, so input comes back as soon as both window instances are gone.
 */
using HarmonyLib;
using UnityEngine;

namespace OnionQOL
{
    [HarmonyPatch(typeof(InputButtons))]
    internal static class InputPatches
    {
        /// <summary>凯西牌库 / Onion 设置窗口可见时屏蔽全部游戏输入。</summary>
        private static bool Blocked =>
            DeckWindow.Instance != null || SettingsWindow.Instance != null;

        /// <summary>
        /// The original method still runs, and only its result is replaced. The method name here
        /// joins with the class-level target type so that PatchAll in the plugin's Awake can find
        /// the patch.
        /// </summary>
        [HarmonyPatch(nameof(InputButtons.GetButton))]
        [HarmonyPostfix]
        private static void GetButton_Postfix(ref bool __result)
        {
            if (Blocked) __result = false;
        }

        [HarmonyPatch(nameof(InputButtons.GetButtonDown))]
        [HarmonyPostfix]
        private static void GetButtonDown_Postfix(ref bool __result)
        {
            if (Blocked) __result = false;
        }

        [HarmonyPatch(nameof(InputButtons.GetButtonUp))]
        [HarmonyPostfix]
        private static void GetButtonUp_Postfix(ref bool __result)
        {
            if (Blocked) __result = false;
        }

        [HarmonyPatch(nameof(InputButtons.GetButtonRepeating))]
        [HarmonyPostfix]
        private static void GetButtonRepeating_Postfix(ref bool __result)
        {
            if (Blocked) __result = false;
        }

        /// <summary>
        /// An axis is forced to 0f, its neutral value, because it is a float rather than a bool.
        /// </summary>
        [HarmonyPatch(nameof(InputButtons.GetAxis))]
        [HarmonyPostfix]
        private static void GetAxis_Postfix(ref float __result)
        {
            if (Blocked) __result = 0f;
        }

        [HarmonyPatch(nameof(InputButtons.AnyGamepadButton))]
        [HarmonyPostfix]
        private static void AnyGamepadButton_Postfix(ref bool __result)
        {
            if (Blocked) __result = false;
        }

    }
}
