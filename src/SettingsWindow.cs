/*
 * A singleton in-game settings overlay built entirely in code. Open creates a persistent host
 * object carrying this component, and Build adds a separate screen-space canvas with six option
 * rows. Each frame, Update polls the left mouse button and hit-tests the rows against the mouse
 * position, then either flips a bool config entry or asks the plugin to start key capture. It also
 * rewrites every value label from the config and from the plugin's binding state. ShowMessage sets
 * a status line that expires after 2.5 seconds of unscaled time, and Close restores the game
 * cursor and destroys both objects.
 */
using System;
using BepInEx.Configuration;
using DiskCardGame;
using UnityEngine;
using UnityEngine.UI;

namespace OnionQOL
{
    /// <summary>
    /// 游戏内设置窗口：鼠标点击控制选项开关，按键选项进入按键捕获模式。
    /// </summary>
    public class SettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// Set by Open and cleared by Close; the static wrappers check it, so calling them while no
        /// window exists does nothing.
        /// </summary>
        public static SettingsWindow Instance;

        /// <summary>
        /// Created without a parent, so it is not a child of the host object; Teardown must destroy
        /// it explicitly, since destroying the host alone would leave the persistent canvas on
        /// screen.
        /// </summary>
        private GameObject uiRoot;
        private Text enableDeckValueText;
        private Text deckKeyText;
        private Text enableDrawValueText;
        private Text drawKeyText;
        private Text enableSkipValueText;
        private Text settingsKeyText;
        /// <summary>
        /// Current status text; empty means the message line shows nothing.
        /// </summary>
        private string message = string.Empty;
        private Text messageText;

        /// <summary>
        /// The row backgrounds, kept so Update can hit-test clicks against them.
        /// </summary>
        private RectTransform enableDeckRow;
        private RectTransform deckKeyRow;
        private RectTransform enableDrawRow;
        private RectTransform drawKeyRow;
        private RectTransform enableSkipRow;
        private RectTransform settingsKeyRow;

        /// <summary>
        /// Deadline in unscaled time, so messages still expire when the game's time scale is zero.
        /// </summary>
        private float messageUntil;

        public static void Open()
        {
            // Makes Open idempotent: a second call while the window is open keeps the existing UI
            // instead of building another one.
            if (Instance != null) return;
            var go = new GameObject("OnionQOL_SettingsWindow");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<SettingsWindow>();
            Instance.Build();
        }

        /// <summary>
        /// Teardown runs first because Destroy only takes effect at the end of the frame, while the
        /// cursor should be restored right away.
        /// </summary>
        public static void Close()
        {
            if (Instance == null) return;
            Instance.Teardown();
            UnityEngine.Object.Destroy(Instance.gameObject);
            Instance = null;
        }

        public static void RefreshLabels()
        {
            if (Instance != null) Instance.RefreshLabelsInternal();
        }

        public static void ShowMessage(string text)
        {
            if (Instance != null) Instance.ShowMessageInternal(text);
        }

        /// <summary>
        /// The canvas scaler treats all sizes below as 1920x1080 reference units; at 3840x2160 the
        /// scale factor is 2, so the 900x880 panel covers 1800x1760 pixels.
        /// </summary>
        private void Build()
        {
            uiRoot = new GameObject("OnionQOL_SettingsUI", typeof(RectTransform));
            UnityEngine.Object.DontDestroyOnLoad(uiRoot);
            var canvas = uiRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases that use lower
            // orders.
            canvas.sortingOrder = 30000;
            var scaler = uiRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            var font = GetChineseFont();

            // 背景
            var bg = CreateUiObject("Background", uiRoot.transform);
            bg.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.7f);
            Stretch(bg.GetComponent<RectTransform>());

            // 面板
            var panel = CreateUiObject("Panel", uiRoot.transform);
            panel.AddComponent<Image>().color = new Color(0.05f, 0.05f, 0.05f, 0.97f);
            var panelRt = panel.GetComponent<RectTransform>();
            panelRt.anchorMin = new Vector2(0.5f, 0.5f);
            panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.pivot = new Vector2(0.5f, 0.5f);
            panelRt.sizeDelta = new Vector2(900f, 880f);

            // 标题
            var titleText = CreateText("Title", panel.transform, font, 40, "Onion QOL 设置");
            var titleRt = titleText.rectTransform;
            titleRt.anchorMin = new Vector2(0.5f, 1f);
            titleRt.anchorMax = new Vector2(0.5f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            titleRt.anchoredPosition = new Vector2(0f, -30f);
            titleRt.sizeDelta = new Vector2(800f, 60f);

            // 选项行
            enableDeckRow = CreateRow(panel.transform, "EnableDeckRow", -110f, "启用牌组查看", out enableDeckValueText, font);
            deckKeyRow = CreateRow(panel.transform, "DeckKeyRow", -200f, "打开牌组按键", out deckKeyText, font);
            enableDrawRow = CreateRow(panel.transform, "EnableDrawRow", -290f, "启用抽牌堆查看", out enableDrawValueText, font);
            drawKeyRow = CreateRow(panel.transform, "DrawKeyRow", -380f, "查看抽牌堆按键", out drawKeyText, font);
            enableSkipRow = CreateRow(panel.transform, "EnableSkipRow", -470f, "启用跳过按钮", out enableSkipValueText, font);
            settingsKeyRow = CreateRow(panel.transform, "SettingsKeyRow", -560f, "设置面板按键", out settingsKeyText, font);

            // 消息
            messageText = CreateText("Message", panel.transform, font, 26, string.Empty);
            messageText.color = new Color(1f, 0.75f, 0.4f, 1f);
            var msgRt = messageText.rectTransform;
            msgRt.anchorMin = new Vector2(0.5f, 1f);
            msgRt.anchorMax = new Vector2(0.5f, 1f);
            msgRt.pivot = new Vector2(0.5f, 1f);
            msgRt.anchoredPosition = new Vector2(0f, -650f);
            msgRt.sizeDelta = new Vector2(800f, 44f);

            // 提示
            var hint = CreateText("Hint", panel.transform, font, 26, "按设置键或 ESC 关闭");
            var hintRt = hint.rectTransform;
            hintRt.anchorMin = new Vector2(0.5f, 0f);
            hintRt.anchorMax = new Vector2(0.5f, 0f);
            hintRt.pivot = new Vector2(0.5f, 0f);
            hintRt.anchoredPosition = new Vector2(0f, 26f);
            hintRt.sizeDelta = new Vector2(700f, 50f);

            // Filling the labels here means the first frame already shows values instead of
            // blanks.
            RefreshLabelsInternal();
            HideCursor();
        }

        /// <summary>
        /// Anchors the row to the panel's top centre at offset y, with the label inset 28 units
        /// from the left and the value 28 from the right. The row rect is returned for hit testing,
        /// and the value text comes back through the out parameter so refreshes can rewrite it.
        /// </summary>
        private RectTransform CreateRow(Transform panel, string name, float y, string label, out Text valueText, Font font)
        {
            var row = CreateUiObject(name, panel);
            row.AddComponent<Image>().color = new Color(0.16f, 0.16f, 0.18f, 0.95f);
            var rowRt = row.GetComponent<RectTransform>();
            rowRt.anchorMin = new Vector2(0.5f, 1f);
            rowRt.anchorMax = new Vector2(0.5f, 1f);
            rowRt.pivot = new Vector2(0.5f, 1f);
            rowRt.anchoredPosition = new Vector2(0f, y);
            rowRt.sizeDelta = new Vector2(800f, 76f);

            var labelText = CreateText("Label", row.transform, font, 30, label);
            labelText.alignment = TextAnchor.MiddleLeft;
            var labelRt = labelText.rectTransform;
            labelRt.anchorMin = new Vector2(0f, 0.5f);
            labelRt.anchorMax = new Vector2(0f, 0.5f);
            labelRt.pivot = new Vector2(0f, 0.5f);
            labelRt.anchoredPosition = new Vector2(28f, 0f);
            labelRt.sizeDelta = new Vector2(430f, 56f);

            valueText = CreateText("Value", row.transform, font, 30, string.Empty);
            valueText.alignment = TextAnchor.MiddleRight;
            var valRt = valueText.rectTransform;
            valRt.anchorMin = new Vector2(1f, 0.5f);
            valRt.anchorMax = new Vector2(1f, 0.5f);
            valRt.pivot = new Vector2(1f, 0.5f);
            valRt.anchoredPosition = new Vector2(-28f, 0f);
            valRt.sizeDelta = new Vector2(320f, 56f);
            return rowRt;
        }

        private void Update()
        {
            try
            {
                // 鼠标点击检测
                if (Input.GetMouseButtonDown(0))
                {
                    // The else-if chain acts on at most one row per click; clicks outside every
                    // row are ignored.
                    if (RectContains(enableDeckRow))
                    {
                        ToggleBool(OnionQOLPlugin.EnableDeckViewer);
                    }
                    else if (RectContains(deckKeyRow))
                    {
                        // Key capture itself happens in the plugin; this window only shows a
                        // prompt while the plugin reports AwaitingKeyBind.
                        OnionQOLPlugin.Instance?.StartKeyBind(BindingTarget.Deck);
                    }
                    else if (RectContains(enableDrawRow))
                    {
                        ToggleBool(OnionQOLPlugin.EnableDrawPileViewer);
                    }
                    else if (RectContains(drawKeyRow))
                    {
                        OnionQOLPlugin.Instance?.StartKeyBind(BindingTarget.DrawPile);
                    }
                    else if (RectContains(enableSkipRow))
                    {
                        ToggleBool(OnionQOLPlugin.EnableSkipButton);
                    }
                    else if (RectContains(settingsKeyRow))
                    {
                        OnionQOLPlugin.Instance?.StartKeyBind(BindingTarget.Settings);
                    }
                }

                // Refreshing every frame picks up changes made elsewhere, such as a finished key
                // capture, without any notification.
                RefreshLabelsInternal();

                if (messageText != null)
                {
                    // Once the deadline passes, the message is cleared; the text is reassigned
                    // every frame either way.
                    if (!string.IsNullOrEmpty(message) && Time.unscaledTime > messageUntil)
                        message = string.Empty;
                    messageText.text = message;
                }

            }
            catch (Exception ex)
            {
                // Any exception is logged and the rest of this frame's work is skipped; Update
                // runs again on the next frame.
                OnionQOLPlugin.Log?.LogError("Onion QOL: 设置窗口异常: " + ex);
            }
        }

        /// <summary>
        /// Flips the entry and saves the config file through the plugin. Without a plugin instance,
        /// the change stays in memory only. Only turning off the deck viewer has an immediate side
        /// effect: it closes an open deck window.
        /// </summary>
        private void ToggleBool(ConfigEntry<bool> entry)
        {
            entry.Value = !entry.Value;
            if (OnionQOLPlugin.Instance != null)
                OnionQOLPlugin.Instance.Config.Save();
            // 关掉立即生效：关闭牌组窗口
            if (entry == OnionQOLPlugin.EnableDeckViewer && !entry.Value && DeckWindow.Instance != null)
                DeckWindow.Close();
        }

        /// <summary>
        /// Null checks let this run before Build has created the texts. For example, while awaiting
        /// a binding for DrawPile, only the draw key row shows the prompt, and the other key rows
        /// show their KeyCode names.
        /// </summary>
        private void RefreshLabelsInternal()
        {
            if (enableDeckValueText != null)
                enableDeckValueText.text = OnionQOLPlugin.EnableDeckViewer.Value ? "开" : "关";
            if (enableDrawValueText != null)
                enableDrawValueText.text = OnionQOLPlugin.EnableDrawPileViewer.Value ? "开" : "关";
            if (enableSkipValueText != null)
                enableSkipValueText.text = OnionQOLPlugin.EnableSkipButton.Value ? "开" : "关";

            // Without a plugin instance, awaiting is false, so the fallback target never matters.
            bool awaiting = OnionQOLPlugin.Instance != null && OnionQOLPlugin.Instance.AwaitingKeyBind;
            BindingTarget target = OnionQOLPlugin.Instance != null
                ? OnionQOLPlugin.Instance.BindingTarget
                : BindingTarget.Deck;

            if (deckKeyText != null)
                deckKeyText.text = (awaiting && target == BindingTarget.Deck) ? "按任意键...（ESC 取消）" : OnionQOLPlugin.DeckViewerKey.Value.ToString();
            if (drawKeyText != null)
                drawKeyText.text = (awaiting && target == BindingTarget.DrawPile) ? "按任意键...（ESC 取消）" : OnionQOLPlugin.DrawPileKey.Value.ToString();
            if (settingsKeyText != null)
                settingsKeyText.text = (awaiting && target == BindingTarget.Settings) ? "按任意键...（ESC 取消）" : OnionQOLPlugin.SettingsKey.Value.ToString();
        }

        /// <summary>
        /// A new message replaces any current one and restarts the 2.5-second timer.
        /// </summary>
        private void ShowMessageInternal(string text)
        {
            message = text;
            messageUntil = Time.unscaledTime + 2.5f;
        }

        /// <summary>
        /// The null camera matches the screen-space overlay canvas; a missing row never counts as
        /// hit.
        /// </summary>
        private static bool RectContains(RectTransform rt)
        {
            if (rt == null) return false;
            return RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, null);
        }

        /// <summary>
        /// Hiding the game's own interaction cursor and showing the system cursor lets the row
        /// clicks work.
        /// </summary>
        private void HideCursor()
        {
            // 隐藏游戏的交互光标并显示系统光标，使鼠标点击可以工作
            try
            {
                var cursor = InteractionCursor.Instance;
                if (cursor != null)
                    cursor.SetHidden(true);
                Cursor.visible = true;
            }
            catch (Exception ex)
            {
                OnionQOLPlugin.Log?.LogWarning("Onion QOL: 处理光标失败: " + ex);
            }
        }

        /// <summary>
        /// Reverses HideCursor: the system cursor is hidden and the game's cursor comes back.
        /// </summary>
        private void ShowCursor()
        {
            try
            {
                Cursor.visible = false;
                var cursor = InteractionCursor.Instance;
                if (cursor != null)
                    cursor.SetHidden(false);
            }
            catch (Exception ex)
            {
                OnionQOLPlugin.Log?.LogWarning("Onion QOL: 恢复光标失败: " + ex);
            }
        }

        /// <summary>
        /// Only the UI root is destroyed here; Close destroys the host object afterwards.
        /// </summary>
        private void Teardown()
        {
            ShowCursor();
            if (uiRoot != null)
            {
                UnityEngine.Object.Destroy(uiRoot);
                uiRoot = null;
            }
        }

        private static GameObject CreateUiObject(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Texts are centred and white by default and do not block raycasts, since clicks are
        /// detected by polling rects rather than through UI events.
        /// </summary>
        private static Text CreateText(string name, Transform parent, Font font, int size, string content)
        {
            var go = CreateUiObject(name, parent);
            var text = go.AddComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            text.text = content;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Makes the rect fill its parent exactly, so the dim background covers the whole screen.
        /// </summary>
        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Uses the first font in the game's replacement list for Simplified Chinese. If that
        /// lookup throws, or yields no list or no font, it falls back to the built-in Arial, which
        /// may lack Chinese glyphs.
        /// </summary>
        private static Font GetChineseFont()
        {
            try
            {
                FontReplacementData.Initialize();
                if (FontReplacementData.instance != null)
                {
                    var list = FontReplacementData.instance.languageFontReplacements.Find(
                        x => x.languages.Contains(Language.ChineseSimplified));
                    if (list != null && list.fontReplacements != null && list.fontReplacements.Count > 0)
                    {
                        var font = list.fontReplacements[0].Font;
                        if (font != null) return font;
                    }
                }
            }
            catch { }
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }
    }
}
