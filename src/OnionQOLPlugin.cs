/*
 * This is the mod's entry point. At startup it binds its config entries, applies every Harmony
 * patch in the assembly and loads the room hints. After that, each frame routes keyboard input.
 * Update handles, in priority order, a pending key capture, the settings toggle, Escape to close
 * settings, and the two viewer toggles. It runs the room hint and skip button updates only when
 * none of these fired. Rebinding takes two steps: StartKeyBind records a target, and a later
 * Update captures the next keyboard key and passes it to ApplyBinding.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using DiskCardGame;
using HarmonyLib;
using UnityEngine;

namespace OnionQOL
{
    /// <summary>
    /// Selects which of the three key config entries ApplyBinding checks and writes.
    /// </summary>
    public enum BindingTarget { Deck, DrawPile, Settings }

    [BepInPlugin(GUID, PluginDisplayName, PluginVersion)]
    public class OnionQOLPlugin : BaseUnityPlugin
    {
        public const string GUID = "onion.qol";
        public const string PluginDisplayName = "Onion QOL";
        public const string PluginVersion = "0.1.2";

        public static OnionQOLPlugin Instance;
        public static BepInEx.Logging.ManualLogSource Log;

        public static ConfigEntry<bool> EnableDeckViewer;
        public static ConfigEntry<KeyCode> DeckViewerKey;
        public static ConfigEntry<bool> EnableDrawPileViewer;
        public static ConfigEntry<KeyCode> DrawPileKey;
        public static ConfigEntry<KeyCode> SettingsKey;
        public static ConfigEntry<bool> EnableSkipButton;

        /// <summary>
        /// While this is true, Update does nothing except wait for a keyboard key or Escape.
        /// StartKeyBind sets it, and Update clears it after any capture or cancel.
        /// </summary>
        internal bool awaitingKeyBind;
        internal BindingTarget bindingTarget;

        public bool AwaitingKeyBind => awaitingKeyBind;
        public BindingTarget BindingTarget => bindingTarget;

        private void Awake()
        {
            // Instance and Log are set before anything else so that code running later, such as
            // RoomHint, can reach the logger.
            Instance = this;
            Log = Logger;

            EnableDeckViewer = Config.Bind("General", "EnableDeckViewer", true,
                "启用牌组查看：在凯西模组对局中按下快捷键打开本局牌组。");
            DeckViewerKey = Config.Bind("General", "DeckViewerKey", KeyCode.Q,
                "打开牌组的按键（仅支持键盘键，可在设置面板中修改）。");
            EnableDrawPileViewer = Config.Bind("General", "EnableDrawPileViewer", true,
                "启用抽牌堆查看：战斗中按下快捷键查看抽牌堆剩余牌。");
            DrawPileKey = Config.Bind("General", "DrawPileKey", KeyCode.E,
                "查看抽牌堆的按键（仅支持键盘键，可在设置面板中修改）。");
            SettingsKey = Config.Bind("General", "SettingsKey", KeyCode.F1,
                "打开设置面板的按键（仅支持键盘键，可在设置面板中修改）。");
            EnableSkipButton = Config.Bind("General", "EnableSkipButton", true,
                "启用选牌/奖励界面的跳过按钮。");

            // Patching and room-hint loading share one try block. If PatchAll throws,
            // RoomHint.Initialize is skipped and only the error is logged. The config entries
            // above are already bound by then.
            try
            {
                new Harmony(GUID).PatchAll(Assembly.GetExecutingAssembly());
                RoomHint.Initialize();
                Logger.LogInfo("Onion QOL 已加载");
            }
            catch (Exception ex)
            {
                Logger.LogError("Onion QOL Harmony 初始化失败: " + ex);
            }
        }

        private void Update()
        {
            try
            {
                if (awaitingKeyBind)
                {
                    // Escape is tested before capture, so it cancels the pending binding and can
                    // never be bound itself.
                    if (Input.GetKeyDown(KeyCode.Escape))
                    {
                        awaitingKeyBind = false;
                        SettingsWindow.RefreshLabels();
                        return;
                    }

                    // If no key was pressed, this returns None and the wait goes on. Once a key is
                    // captured, the wait ends even if ApplyBinding rejects the key as taken, so
                    // the user has to start the binding again.
                    KeyCode captured = GetPressedKeyboardKey();
                    if (captured != KeyCode.None)
                    {
                        ApplyBinding(bindingTarget, captured);
                        awaitingKeyBind = false;
                        SettingsWindow.RefreshLabels();
                    }

                    return;
                }

                // The settings key is tested before Escape and the viewer keys, so it toggles the
                // window whether or not the window is open.
                if (Input.GetKeyDown(SettingsKey.Value))
                {
                    if (SettingsWindow.Instance != null) SettingsWindow.Close();
                    else SettingsWindow.Open();
                    return;
                }

                if (SettingsWindow.Instance != null && Input.GetKeyDown(KeyCode.Escape))
                {
                    SettingsWindow.Close();
                    return;
                }

                // If the config holds the same key for both viewers, the draw-pile branch is
                // turned off and that key opens only the deck view. If the deck viewer is also
                // disabled, that key does nothing.
                bool drawPileSameKey = DeckViewerKey.Value == DrawPileKey.Value;

                if (EnableDeckViewer.Value && Input.GetKeyDown(DeckViewerKey.Value))
                {
                    ToggleDeckWindow(DeckWindowMode.Deck);
                    return;
                }
                if (!drawPileSameKey && EnableDrawPileViewer.Value && Input.GetKeyDown(DrawPileKey.Value))
                {
                    ToggleDeckWindow(DeckWindowMode.DrawPile);
                    return;
                }

                // These run only on frames where no key bind is pending and no window was toggled,
                // because every earlier branch returns.
                RoomHint.Update();
                SkipButton.UpdateAttach();
            }
            catch (Exception ex)
            {
                Logger.LogError("Onion QOL Update 异常: " + ex);
            }
        }

        /// <summary>
        /// Rejects a key that either of the other two functions already uses. For example, binding
        /// Deck to E while DrawPileKey is E shows the in-use message and leaves DeckViewerKey
        /// unchanged. Rebinding a function to its own current key passes. Only an accepted key is
        /// written and saved to the config file.
        /// </summary>
        private void ApplyBinding(BindingTarget target, KeyCode key)
        {
            try
            {
                if (target == BindingTarget.Deck)
                {
                    if (key == DrawPileKey.Value || key == SettingsKey.Value)
                    {
                        SettingsWindow.ShowMessage("该按键已被其他功能占用");
                        return;
                    }
                    DeckViewerKey.Value = key;
                }
                else if (target == BindingTarget.DrawPile)
                {
                    if (key == DeckViewerKey.Value || key == SettingsKey.Value)
                    {
                        SettingsWindow.ShowMessage("该按键已被其他功能占用");
                        return;
                    }
                    DrawPileKey.Value = key;
                }
                else
                {
                    if (key == DeckViewerKey.Value || key == DrawPileKey.Value)
                    {
                        SettingsWindow.ShowMessage("该按键已被其他功能占用");
                        return;
                    }
                    SettingsKey.Value = key;
                }

                Config.Save();
                SettingsWindow.ShowMessage("已设置为 " + key);
            }
            catch (Exception ex)
            {
                Logger.LogError("Onion QOL 设置按键失败: " + ex);
            }
        }

        private void ToggleDeckWindow(DeckWindowMode mode)
        {
            // Any open viewer is closed whichever mode was requested. So pressing the draw-pile
            // key while the deck view is open closes it rather than switching to the draw pile.
            if (DeckWindow.Instance != null)
            {
                DeckWindow.Close();
                return;
            }

            // The draw-pile view opens only when a CardDrawPiles instance with a non-null Deck
            // exists. Otherwise the key press is silently ignored.
            if (mode == DeckWindowMode.DrawPile)
            {
                var piles = Singleton<CardDrawPiles>.Instance;
                if (piles == null || piles.Deck == null)
                    return;
            }

            DeckWindow.Open(mode);
        }

        private static KeyCode GetPressedKeyboardKey()
        {
            // On frames with no new press, anyKeyDown skips the scan over every KeyCode value.
            if (!Input.anyKeyDown)
                return KeyCode.None;

            // Values are scanned in ascending order, so if several keys go down in the same frame,
            // the lowest code wins. Mouse0 to Mouse6 and every code from JoystickButton0 upward
            // are skipped, which leaves only keyboard keys.
            foreach (KeyCode keyCode in Enum.GetValues(typeof(KeyCode)))
            {
                if (keyCode == KeyCode.None)
                    continue;
                if (keyCode >= KeyCode.Mouse0 && keyCode <= KeyCode.Mouse6)
                    continue;
                if (keyCode >= KeyCode.JoystickButton0)
                    continue;
                if (Input.GetKeyDown(keyCode))
                    return keyCode;
            }

            return KeyCode.None;
        }

        /// <summary>
        /// Starts a capture. Refreshing the labels right away lets the settings window reflect the
        /// waiting state before any key arrives.
        /// </summary>
        internal void StartKeyBind(BindingTarget target)
        {
            awaitingKeyBind = true;
            bindingTarget = target;
            SettingsWindow.RefreshLabels();
        }
    }
}
