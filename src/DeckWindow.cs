/*
 * Shows the current run deck or the draw pile as real 3D card objects in a full-screen overlay.
 * Open creates a single window object. Its Build copies the card list, reads the card prefab and
 * layout values from the game's deck review array by reflection, and spawns one card per entry on
 * a private layer. An off-screen camera renders those cards into a texture that a RawImage
 * displays. Each frame Update closes the window when the scene or the game managers go away;
 * otherwise it maps the mouse through the RawImage into that texture to raise the hovered card and
 * to show an ability description on right click. Teardown, run by both Close and OnDestroy,
 * restores the input lock and cursor and destroys everything that was built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using HarmonyLib;
using DiskCardGame;

namespace OnionQOL
{
    /// <summary>
    /// Deck lists the save file's current deck. DrawPile lists the cards in the battle draw pile,
    /// and in this mode Update also closes the window once CardDrawPiles is gone.
    /// </summary>
    public enum DeckWindowMode { Deck, DrawPile }

    /// <summary>
    /// 完整牌组/抽牌堆查看窗口（直接生成 3D 卡牌，经渲染纹理显示在 UI 上）。
    /// </summary>
    public class DeckWindow : MonoBehaviour
    {
        // ========== 单例管理 ==========
        public static DeckWindow Instance;

        // ========== 配置参数 ==========
        // 黑色背景透明度
        private const float BackgroundAlpha = 0.7f;
        /// <summary>
        /// Every spawned card goes on this layer. The render camera culls to it and both mouse
        /// raycasts mask to it, so nothing else in the scene shows in the view or catches the rays.
        /// </summary>
        private const int DisplayLayer = 31;

        // ========== 核心引用 ==========
        private GameObject displayRoot;         // 卡牌 3D 展示空间
        private Camera renderCamera;            // 卡牌 3D 展示空间专用渲染相机
        private RenderTexture renderTexture;    // 相机渲染输出纹理
        private GameObject uiRoot;              // UI 根节点
        private RectTransform rawRect;          // 真实显示窗口
        private Text hintText;                  // 「关闭」提示文字
        /// <summary>
        /// A card's index in this list equals its slot in the layout and sets its base render
        /// queue; RestoreHovered recomputes that queue from the index.
        /// </summary>
        private readonly List<GameObject> spawnedCards = new List<GameObject>(); // 生成的卡牌
        private GameObject hoveredCard;         // 当前悬浮卡牌
        /// <summary>
        /// Saved when a card becomes hovered so that RestoreHovered can undo the lift and scale.
        /// Only one card is raised at a time.
        /// </summary>
        private Vector3 hoveredOriginalPos;     // 悬浮卡牌原始位置
        private Vector3 hoveredOriginalRot;     // 悬浮卡牌原始旋转
        private Vector3 hoveredOriginalScale;   // 悬浮卡牌原始缩放
        private GameObject encyclopediaPanel;   // 右键查询百科
        private Text encyclopediaTitle;         // 右键查询百科
        private Text encyclopediaBody;          // 右键查询百科
        /// <summary>
        /// Meaningful only while lockRestorePending is true.
        /// </summary>
        private ViewLockState cachedLockState;  // 缓存打开窗口前的原版输入锁定值
        private bool lockRestorePending;        // 输入状态恢复

        // ========== 窗口打开时的场景状态 ==========
        private string openedScene = string.Empty;

        // ========== UI 尺寸参数 ==========
        private static Vector2 cardSize = new Vector2(1.4f, 2.0f);

        // ========== 窗口模式 ==========
        private static DeckWindowMode windowMode = DeckWindowMode.Deck;

        // ========== 原版复刻布局参数 ==========
        private static int maxRows = 2;
        /// <summary>
        /// These are defaults until LoadLayoutData copies the game's own values. Because they are
        /// static, values read once carry over to every later window.
        /// </summary>
        private static int maxCardsPerRow = 10;
        private static float rowSpacing = 2.0f;
        private static float arrayWidth = 7f;
        private static float leftAnchor = -3.25f;
        private static float curveFactor = 1f;
        /// <summary>
        /// Shared by all windows. It stays null until a scene with DeckReviewSequencer has been
        /// seen, and Build refuses to open without it.
        /// </summary>
        private static GameObject cardPrefab;
        private static bool layoutLoaded;

        // ========== 静态方法 ==========
        public static void Open(DeckWindowMode mode)
        {
            // Only one window can exist at a time. A second Open while one is showing is ignored,
            // so switching mode needs a Close first.
            if (Instance != null)
                return;

            // Set before Build because GetCards, CloseKey and the title text all read this static.
            windowMode = mode;

            var go = new GameObject("OnionQOL_DeckWindow");
            // Kept across scene loads so the window object survives long enough for Update to
            // notice the scene change and close itself.
            UnityEngine.Object.DontDestroyOnLoad(go);
            // Instance is assigned before Build so that a failing Build can call Close, which
            // destroys this object and clears Instance again.
            Instance = go.AddComponent<DeckWindow>();
            Instance.Build();
        }

        public static void Close()
        {
            if (Instance == null)
                return;
            // Teardown runs here and again from OnDestroy once Destroy takes effect, so every step
            // in it must tolerate a second call: lockRestorePending stops a second input restore,
            // and the other steps null-check.
            Instance.Teardown();
            UnityEngine.Object.Destroy(Instance.gameObject);
            // Cleared at once because Destroy only takes effect at the end of the frame; clearing
            // it lets a later Open proceed.
            Instance = null;
        }

        // ========== Unity 生命周期 ==========
        private void Update()
        {
            // 换场景自动关闭
            if (!string.IsNullOrEmpty(openedScene)
                && SceneManager.GetActiveScene().name != openedScene
                || ViewManager.Instance == null
                || SaveManager.SaveFile == null
                || windowMode == DeckWindowMode.DrawPile
                && CardDrawPiles.Instance == null
            )
            {
                // Reached when the active scene differs from the one the window opened in, when
                // ViewManager or the save file is gone, or in DrawPile mode when CardDrawPiles is
                // gone. Because && binds tighter than ||, the scene test and the pile test each
                // pair only with their own guard.
                if (OnionQOLPlugin.Log != null)
                    OnionQOLPlugin.Log.LogWarning("Onion QOL: 场景已切换，关闭牌组窗口");
                // Close runs Teardown and destroys this object. The return keeps the hover code
                // below from touching objects that Teardown has just released.
                Close();
                return;
            }

            // Both calls cast their own ray from the current mouse position, and hover keeps
            // updating while the encyclopedia panel is open.
            UpdateEncyclopediaInput();
            UpdateHover();

            // 刷新关闭按键提示
            if (hintText != null)
                hintText.text = "[" + CloseKey() + "] 关闭";
        }

        /// <summary>
        /// Read from the config entry of the current mode on every call, and Update calls it every
        /// frame, so a changed key shows in the hint without reopening the window.
        /// </summary>
        private static string CloseKey() =>
            windowMode == DeckWindowMode.DrawPile
                ? OnionQOLPlugin.DrawPileKey.Value.ToString()
                : OnionQOLPlugin.DeckViewerKey.Value.ToString();

        /// <summary>
        /// Also covers destruction that does not come through Close. Teardown is written to run
        /// again after Close has already run it.
        /// </summary>
        private void OnDestroy()
        {
            Teardown();
        }

        // ========== 构建 ==========
        private void Build()
        {
            try
            {
                // Recorded first so that Update can tell when the active scene changes after
                // opening.
                openedScene = SceneManager.GetActiveScene().name;

                // GetCards returns a copy, so the window shows a snapshot taken at opening and
                // later changes to the deck or pile do not alter it.
                var cards = GetCards(windowMode);
                if (cards == null || cards.Count == 0)
                {
                    if (OnionQOLPlugin.Log != null)
                        OnionQOLPlugin.Log.LogWarning("Onion QOL: 当前牌组/抽牌堆为空");
                    Close();
                    return;
                }

                // Must run before BuildDisplaySpace, which needs both the prefab and the layout
                // values.
                LoadLayoutData();
                if (cardPrefab == null)
                {
                    if (OnionQOLPlugin.Log != null)
                        OnionQOLPlugin.Log.LogError("Onion QOL: 未能取得 3D 卡面 prefab，无法建立牌组窗口");
                    Close();
                    return;
                }

                // The order matters. The camera is parented under displayRoot, and the UI's
                // RawImage needs the render texture that the camera step creates.
                BuildDisplaySpace(cards);
                BuildRenderCamera();
                BuildUi(cards.Count);
                // The input lock and the cursor change happen only after every object is built, so
                // an exception earlier leaves them untouched.
                LockPlayerInput();
                HideCursor();
            }
            catch (Exception e)
            {
                if (OnionQOLPlugin.Log != null)
                    OnionQOLPlugin.Log.LogError("Onion QOL: 建立牌组窗口失败: " + e);
                // Any exception tears down whatever was built so far; Teardown null-checks each
                // piece.
                Close();
            }
        }

        /// <summary>
        /// Returns a new list copied from the live collection, or null when the source is missing
        /// or reading it throws. Build treats null and empty alike.
        /// </summary>
        private static List<CardInfo> GetCards(DeckWindowMode mode)
        {
            try
            {
                if (mode == DeckWindowMode.DrawPile)
                {
                    var piles = CardDrawPiles.Instance;
                    if (piles == null || piles.Deck == null)
                        return null;
                    return new List<CardInfo>(piles.Deck.Cards);
                }

                if (SaveManager.SaveFile == null)
                    return null;
                // CurrentDeck is guarded only by the try: if it is missing, the access throws, the
                // failure is logged and null is returned.
                return new List<CardInfo>(SaveManager.SaveFile.CurrentDeck.Cards);
            }
            catch (Exception e)
            {
                if (OnionQOLPlugin.Log != null)
                    OnionQOLPlugin.Log.LogError("Onion QOL: 读取牌组/抽牌堆失败: " + e);
                return null;
            }
        }
        /// <summary>
        /// Does its work only until a prefab has been found. After that, every Build reuses the
        /// cached prefab and layout values without touching the scene.
        /// </summary>
        private static void LoadLayoutData()
        {
            if (layoutLoaded)
                return;

            try
            {
                var seq = DeckReviewSequencer.Instance;
                if (seq == null)
                {
                    if (OnionQOLPlugin.Log != null)
                        OnionQOLPlugin.Log.LogWarning("Onion QOL: 当前场景没有 DeckReviewSequencer，使用默认卡面布局参数");
                    return;
                }

                // cardArray and selectableCardPrefab are private fields read through Harmony's
                // AccessTools. A missing field yields null and ends the lookup quietly, leaving
                // the defaults in place.
                var arrayField = AccessTools.Field(typeof(DeckReviewSequencer), "cardArray");
                var array = arrayField != null ? arrayField.GetValue(seq) as SelectableCardArray : null;
                if (array == null)
                    return;

                var prefabField = AccessTools.Field(typeof(SelectableCardArray), "selectableCardPrefab");
                cardPrefab = prefabField != null ? prefabField.GetValue(array) as GameObject : null;
                // Set only once the prefab is found, so a window opened where DeckReviewSequencer
                // is absent leaves the lookup to a later one; the values read then stay.
                layoutLoaded = cardPrefab != null;

                // Each value falls back to the current static when its field is absent or has
                // another type, so a partial read keeps the defaults for the rest.
                maxRows = ReadInt(array, "maxRows", maxRows);
                maxCardsPerRow = ReadInt(array, "maxCardsPerRow", maxCardsPerRow);
                rowSpacing = ReadFloat(array, "rowSpacing", rowSpacing);
                arrayWidth = ReadFloat(array, "arrayWidth", arrayWidth);
                leftAnchor = ReadFloat(array, "leftAnchor", leftAnchor);
                curveFactor = ReadFloat(array, "curveFactor", curveFactor);
            }
            catch (Exception e)
            {
                if (OnionQOLPlugin.Log != null)
                    OnionQOLPlugin.Log.LogError("Onion QOL: 读取原版布局参数失败: " + e);
            }
        }

        /// <summary>
        /// Reads a field by name from target's runtime type. A missing field, a value that is not a
        /// boxed int, or any exception returns fallback, so a float field named maxRows gives the
        /// fallback rather than a converted number.
        /// </summary>
        private static int ReadInt(object target, string field, int fallback)
        {
            try
            {
                var value = AccessTools.Field(target.GetType(), field)?.GetValue(target);
                return value is int v ? v : fallback;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Same contract as ReadInt, but for float fields. An int stored in the field is not
        /// converted and gives the fallback.
        /// </summary>
        private static float ReadFloat(object target, string field, float fallback)
        {
            try
            {
                var value = AccessTools.Field(target.GetType(), field)?.GetValue(target);
                return value is float v ? v : fallback;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Spawns one prefab per card under a new root and records them in spawnedCards in list
        /// order, which the hover and render queue code rely on.
        /// </summary>
        private void BuildDisplaySpace(List<CardInfo> cards)
        {
            displayRoot = new GameObject("OnionQOL_DeckDisplay");
            // Placed far above the origin so the display sits apart from the scene. The hover
            // plane and the camera both work from this root's position.
            displayRoot.transform.position = new Vector3(0f, 5000f, 0f);

            // 原版布局
            int numRows = Mathf.Min((cards.Count / (maxCardsPerRow + 1)) + 1, Mathf.Max(1, maxRows));
            // The row count is cards/(maxCardsPerRow+1)+1, capped by maxRows. perRow is an even
            // split rounded down, and the remainder goes to the last row. With the defaults and 25
            // cards: 25/11=2, plus 1 is 3, capped to 2 rows; perRow is 12, so row 0 holds 12 cards
            // and row 1 holds 13. With 7 cards there is one row of 7.
            int perRow = Mathf.Max(1, cards.Count / numRows);

            for (int i = 0; i < cards.Count; i++)
            {
                var posAndRot = GetCardPositionAndRotation(i, cards.Count, numRows, perRow);
                // Instantiated under displayRoot so that destroying that root in Teardown removes
                // every card.
                var cardGo = UnityEngine.Object.Instantiate(cardPrefab, displayRoot.transform);
                cardGo.name = "OnionQOL_Card_" + i;
                cardGo.transform.localPosition = new Vector3(posAndRot.x, posAndRot.y, posAndRot.z);

                // Only the first card is measured, before its rotation is applied, and all cards
                // share that size for the plane test in UpdateHover. A size below 0.01 in either
                // axis keeps the previous cardSize.
                if (i == 0)
                {
                    var cardBounds = GetCardBounds(cardGo);
                    if (cardBounds.size.x > 0.01f && cardBounds.size.y > 0.01f)
                        cardSize = new Vector2(cardBounds.size.x, cardBounds.size.y);
                }

                // The 90-degree X tilt is the same for every card; the Z angle is that card's fan
                // angle from the layout.
                cardGo.transform.localRotation = Quaternion.Euler(90f, 0f, posAndRot.w);

                var card = cardGo.GetComponent<SelectableCard>();
                if (card != null)
                {
                    // Gives the card its CardInfo, with the remaining arguments null or false.
                    // Particles and the card's own interaction are then switched off for these
                    // display copies.
                    card.Initialize(cards[i], null, null, false, null);
                    card.SetParticlesEnabled(false);
                    card.SetInteractionEnabled(false);
                }

                // 开启所有能力标记的交互，便于右键查询
                foreach (var abilityIcon in cardGo.GetComponentsInChildren<AbilityIconInteractable>(true))
                    abilityIcon.SetEnabled(true);

                // The layer is set on every child so that the layer-masked camera and raycasts see
                // the whole card.
                SetLayerRecursive(cardGo, DisplayLayer);
                // The base queue is 3000 + 10*index, so later cards draw after earlier ones; card
                // 4, for example, gets 3040. A hovered card moves to 9000, and RestoreHovered
                // returns it to this same value.
                SetCardRenderQueue(cardGo, 3000 + i * 10);
                spawnedCards.Add(cardGo);
            }
        }

        // 通过渲染队列控制卡牌的绘制顺序
        private static void SetCardRenderQueue(GameObject cardGo, int queue)
        {
            // Renderer.materials hands back per-renderer material instances, so setting
            // renderQueue here changes only this card and not the prefab's shared materials.
            try
            {
                var renderers = cardGo.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < renderers.Length; r++)
                {
                    var renderer = renderers[r];
                    if (renderer == null) continue;
                    var mats = renderer.materials;
                    for (int k = 0; k < mats.Length; k++)
                        if (mats[k] != null) mats[k].renderQueue = queue;
                }
            }
            catch (Exception ex)
            {
                if (OnionQOLPlugin.Log != null)
                    OnionQOLPlugin.Log.LogWarning("Onion QOL: 设置卡牌渲染顺序失败: " + ex);
            }
        }

        /// <summary>
        /// Combines the world-space bounds of all renderers, inactive ones included. With no
        /// renderers it returns a zero-size box at the object's position, which the caller's size
        /// check rejects.
        /// </summary>
        private static Bounds GetCardBounds(GameObject go)
        {
            var bounds = new Bounds(go.transform.position, Vector3.zero);
            bool has = false;
            var renderers = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (!has)
                {
                    bounds = renderers[i].bounds;
                    has = true;
                }
                else
                    bounds.Encapsulate(renderers[i].bounds);
            }
            return bounds;
        }

        // x, y, z, zRot
        private static Vector4 GetCardPositionAndRotation(int cardIndex, int numCards, int numRows, int cardsPerRow)
        {
            // Indexes past the last full row are clamped into the final row, which is why that row
            // takes numCards minus the cards in earlier rows.
            int rowIndex = Mathf.Min(numRows - 1, Mathf.FloorToInt((float)cardIndex / cardsPerRow));
            int cardsInRow = rowIndex == numRows - 1 ? numCards - (rowIndex * cardsPerRow) : cardsPerRow;
            // Trace with the defaults (arrayWidth 7, leftAnchor -3.25, curveFactor 1) and one row
            // of 7 cards: spacing is 1, the first card's centre is -2.75, and card 3 lands at x
            // 0.25.
            float cardSpacing = arrayWidth / cardsInRow;
            float cardCenterX = leftAnchor + cardSpacing * 0.5f;
            float cardX = cardCenterX + cardSpacing * (cardIndex - rowIndex * cardsPerRow);
            // t is the distance from the first card's centre divided by arrayWidth, remapped from
            // 0..1 to -1..1. For card 3 above, t = 3/7, which becomes -0.143, giving zRot of about
            // 1.57 degrees. Card 0 gets t = -1 and zRot = 11.
            float t = Mathf.Abs(cardX - cardCenterX) / arrayWidth;
            t = t * 2f - 1f;
            float zRot = t * -11f * curveFactor;
            float rowOffset = rowSpacing * rowIndex;
            // Rows are centred on the root: with 2 rows and rowSpacing 2 the base depths are -1
            // and +1. Each card then moves by -0.25*|t|*curveFactor, so card 0 moves by -0.25.
            float depth = -rowSpacing * (numRows - 1) * 0.5f + rowOffset + 0.25f * (-Mathf.Abs(t)) * curveFactor;
            // Later cards sit higher. The last card is at 0.01 and each earlier one is 0.00015
            // lower, so card 0 of 7 is at 0.0091, matching the render queue order.
            float height = 0.01f - 0.00015f * (numCards - 1 - cardIndex);
            return new Vector4(cardX, height, depth, zRot);
        }

        /// <summary>
        /// Recurses through the whole hierarchy, including inactive children.
        /// </summary>
        private static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                SetLayerRecursive(child.gameObject, layer);
            }
        }

        /// <summary>
        /// The camera is a child of displayRoot, placed above and behind its origin and aimed at
        /// it, so it is destroyed along with the root.
        /// </summary>
        private void BuildRenderCamera()
        {
            var camGo = new GameObject("OnionQOL_DeckCamera");
            camGo.transform.SetParent(displayRoot.transform);
            camGo.transform.localPosition = new Vector3(0f, 9.5f, -2.6f);
            camGo.transform.LookAt(displayRoot.transform.position, Vector3.up);

            renderCamera = camGo.AddComponent<Camera>();
            // Clears to transparent black so that, through the RawImage, only the cards cover the
            // dark UI background.
            renderCamera.clearFlags = CameraClearFlags.SolidColor;
            renderCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            renderCamera.cullingMask = 1 << DisplayLayer;
            renderCamera.fieldOfView = 45f;
            renderCamera.nearClipPlane = 0.1f;
            renderCamera.farClipPlane = 100f;
            renderCamera.depth = -10f;
            renderCamera.enabled = true;

            // The texture is a fixed 1920x1080 with a 16-bit depth buffer. Its 16:9 shape matches
            // the 1760x990 RawImage, so the mouse mapping needs no aspect correction.
            renderTexture = new RenderTexture(1920, 1080, 16, RenderTextureFormat.ARGB32);
            renderTexture.filterMode = FilterMode.Bilinear;
            renderCamera.targetTexture = renderTexture;

            // 添加灯光照亮卡牌
            AddDisplayLight();
        }

        /// <summary>
        /// Adds two point lights parented under displayRoot, so they are destroyed with it. A
        /// failure here is only logged, and the window still opens.
        /// </summary>
        private void AddDisplayLight()
        {
            try
            {
                // 主灯光：位于卡牌上方
                var lightGo = new GameObject("OnionQOL_DeckLight");
                lightGo.transform.SetParent(displayRoot.transform);
                lightGo.transform.localPosition = new Vector3(0f, 12f, 0f);
                var lightComp = lightGo.AddComponent<Light>();
                lightComp.type = LightType.Point;
                lightComp.range = 80f;
                lightComp.intensity = 1.0f;
                lightComp.color = new Color(1f, 0.9f, 0.78f);

                // 副灯光（侧上位置），平衡整体亮度
                var fillLightGo = new GameObject("OnionQOL_DeckLight2");
                fillLightGo.transform.SetParent(displayRoot.transform);
                fillLightGo.transform.localPosition = new Vector3(0f, 4f, 8f);
                var fillLight = fillLightGo.AddComponent<Light>();
                fillLight.type = LightType.Point;
                fillLight.range = 50f;
                fillLight.intensity = 0.45f;
                fillLight.color = new Color(1f, 0.85f, 0.7f);
            }
            catch (Exception e)
            {
                if (OnionQOLPlugin.Log != null)
                    OnionQOLPlugin.Log.LogWarning("Onion QOL: 添加展示灯光失败: " + e);
            }
        }

        // ========== UI 构建 ==========
        private void BuildUi(int cardCount)
        {
            // uiRoot is a separate root marked DontDestroyOnLoad rather than a child of this
            // object, so Teardown has to destroy it explicitly.
            uiRoot = new GameObject("OnionQOL_DeckUI", typeof(RectTransform));
            UnityEngine.Object.DontDestroyOnLoad(uiRoot);

            // UI 置于最顶层
            Canvas canvas = uiRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws this overlay above screen-space overlay canvases that
            // have a lower order.
            canvas.sortingOrder = 30000;

            CanvasScaler scaler = uiRoot.AddComponent<CanvasScaler>();
            // Sizes below are in 1920x1080 reference units scaled to the screen, weighting width
            // and height equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            uiRoot.AddComponent<GraphicRaycaster>();

            Font font = GetChineseFont();

            // 全屏半透明黑色背景（透明度由 BackgroundAlpha 控制）
            GameObject bgGo = CreateUiObject("Background", uiRoot.transform);
            Image bg = bgGo.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, BackgroundAlpha);
            Stretch(bgGo.GetComponent<RectTransform>());

            string titleText = windowMode == DeckWindowMode.DrawPile
    ? ("抽牌堆（" + cardCount + " 张）")
    : ("本局牌组（" + cardCount + " 张）");
            RectTransform titleRt = CreateText("Title", uiRoot.transform, font, 40, titleText).rectTransform;
            titleRt.anchorMin = new Vector2(0.5f, 1f);
            titleRt.anchorMax = new Vector2(0.5f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            titleRt.anchoredPosition = new Vector2(0f, -40f);
            titleRt.sizeDelta = new Vector2(1200f, 80f);

            // 显示 3D 卡牌渲染纹理
            GameObject deckGo = CreateUiObject("DeckView", uiRoot.transform);
            RawImage raw = deckGo.AddComponent<RawImage>();
            raw.texture = renderTexture;
            raw.color = Color.white;

            RectTransform deckRt = deckGo.GetComponent<RectTransform>();
            deckRt.anchorMin = new Vector2(0.5f, 0.5f);
            deckRt.anchorMax = new Vector2(0.5f, 0.5f);
            deckRt.pivot = new Vector2(0.5f, 0.5f);
            deckRt.anchoredPosition = new Vector2(0f, 0f);
            deckRt.sizeDelta = new Vector2(1760f, 990f);
            // The rect is centred with its pivot in the middle, which is what lets the mouse code
            // add 0.5 to a local point to get 0..1 coordinates.
            rawRect = deckRt;

            hintText = CreateText("Hint", uiRoot.transform, font, 30, "[" + CloseKey() + "] 关闭");
            RectTransform hintRt = hintText.rectTransform;
            hintRt.anchorMin = new Vector2(0.5f, 0f);
            hintRt.anchorMax = new Vector2(0.5f, 0f);
            hintRt.pivot = new Vector2(0.5f, 0f);
            hintRt.anchoredPosition = new Vector2(0f, 40f);
            hintRt.sizeDelta = new Vector2(600f, 60f);

            // Built last, so the panel sits above the title, view and hint in sibling order; it
            // starts hidden.
            BuildEncyclopediaPanel(font);
        }

        private void BuildEncyclopediaPanel(Font font)
        {
            encyclopediaPanel = CreateUiObject("Encyclopedia", uiRoot.transform);
            RectTransform panelRt = encyclopediaPanel.GetComponent<RectTransform>();
            panelRt.anchorMin = new Vector2(0.5f, 0.5f);
            panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.pivot = new Vector2(0.5f, 0.5f);
            panelRt.anchoredPosition = Vector2.zero;
            panelRt.sizeDelta = new Vector2(1000f, 640f);
            Image panelImage = encyclopediaPanel.AddComponent<Image>();
            panelImage.color = new Color(0.04f, 0.04f, 0.04f, 0.97f);

            encyclopediaTitle = CreateText("EncyclopediaTitle", encyclopediaPanel.transform, font, 36, string.Empty);
            RectTransform titleRt = encyclopediaTitle.rectTransform;
            titleRt.anchorMin = new Vector2(0f, 1f);
            titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            titleRt.anchoredPosition = new Vector2(0f, -28f);
            titleRt.sizeDelta = new Vector2(-60f, 70f);

            encyclopediaBody = CreateText("EncyclopediaBody", encyclopediaPanel.transform, font, 26, string.Empty);
            encyclopediaBody.alignment = TextAnchor.UpperLeft;
            encyclopediaBody.horizontalOverflow = HorizontalWrapMode.Wrap;
            encyclopediaBody.verticalOverflow = VerticalWrapMode.Truncate;
            RectTransform bodyRt = encyclopediaBody.rectTransform;
            bodyRt.anchorMin = new Vector2(0f, 0f);
            bodyRt.anchorMax = new Vector2(1f, 1f);
            // The body fills the panel, inset 50 on each side, 90 at the bottom for the hint and
            // 110 at the top for the title.
            bodyRt.offsetMin = new Vector2(50f, 90f);
            bodyRt.offsetMax = new Vector2(-50f, -110f);

            Text hint = CreateText("EncyclopediaHint", encyclopediaPanel.transform, font, 24, "[右键] 关闭");
            RectTransform hintRt = hint.rectTransform;
            hintRt.anchorMin = new Vector2(0.5f, 0f);
            hintRt.anchorMax = new Vector2(0.5f, 0f);
            hintRt.pivot = new Vector2(0.5f, 0f);
            hintRt.anchoredPosition = new Vector2(0f, 24f);
            hintRt.sizeDelta = new Vector2(500f, 50f);
            encyclopediaPanel.SetActive(false);
        }

        /// <summary>
        /// Right click first closes an open panel. Only when no panel is open does it look up the
        /// ability under the mouse, and a click over nothing does nothing.
        /// </summary>
        private void UpdateEncyclopediaInput()
        {
            if (Input.GetMouseButtonDown(1))
            {
                if (encyclopediaPanel != null && encyclopediaPanel.activeSelf)
                {
                    encyclopediaPanel.SetActive(false);
                    return;
                }

                var abilityInfo = GetHoveredAbilityInfo();
                if (abilityInfo != null)
                    ShowEncyclopedia(abilityInfo);
            }
        }

        /// <summary>
        /// Maps the mouse into the render texture the same way UpdateHover does, then raycasts into
        /// the display. Info is returned only when the hit collider's parent chain holds an
        /// AbilityIconInteractable whose ability is not None.
        /// </summary>
        private AbilityInfo GetHoveredAbilityInfo()
        {
            if (renderCamera == null || rawRect == null || renderTexture == null)
                return null;

            if (!RectTransformUtility.RectangleContainsScreenPoint(rawRect, Input.mousePosition))
                return null;

            Vector2 local;
            // A null camera is what a Screen Space Overlay canvas needs for this conversion.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rawRect, Input.mousePosition, null, out local))
                return null;

            // local is measured from the centred pivot, so adding 0.5 gives 0..1. The mouse at the
            // view's centre gives u = v = 0.5, which is pixel (960, 540) of the texture the camera
            // renders into.
            float u = local.x / rawRect.rect.width + 0.5f;
            float v = local.y / rawRect.rect.height + 0.5f;
            Vector3 pos = new Vector3(u * renderTexture.width, v * renderTexture.height, 0f);
            Ray ray = renderCamera.ScreenPointToRay(pos);
            RaycastHit hitInfo;
            // Masked to DisplayLayer so that only the spawned cards can be hit.
            if (Physics.Raycast(ray, out hitInfo, 300f, 1 << DisplayLayer))
            {
                var ability = hitInfo.collider.GetComponentInParent<AbilityIconInteractable>();
                if (ability != null && ability.Ability != Ability.None)
                    return AbilitiesUtil.GetInfo(ability.Ability);
            }

            return null;
        }

        private void ShowEncyclopedia(AbilityInfo info)
        {
            if (encyclopediaPanel == null || encyclopediaTitle == null || encyclopediaBody == null)
                return;

            encyclopediaPanel.SetActive(true);
            // The title goes through Localization.Translate, while the body uses the ability's own
            // localized description.
            encyclopediaTitle.text = Localization.Translate(info.rulebookName);
            encyclopediaBody.text = info.LocalizedRulebookDescription;
        }

        private static GameObject CreateUiObject(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new object's local layout values instead of preserving its
            // world position.
            go.transform.SetParent(parent, false);
            return go;
        }

        private static Text CreateText(string name, Transform parent, Font font, int size, string content)
        {
            var text = CreateUiObject(name, parent).AddComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            text.text = content;
            // Texts ignore raycasts, so they never block UI hit tests.
            text.raycastTarget = false;
            return text;
        }

        private static void Stretch(RectTransform rt)
        {
            // Anchors at both corners with zero offsets make the rect fill its parent.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        // ========== 字体 ==========
        private static Font GetChineseFont()
        {
            try
            {
                // Uses the first replacement font registered for Simplified Chinese. Any miss or
                // exception falls back to the built-in Arial font.
                FontReplacementData.Initialize();
                if (FontReplacementData.instance != null)
                {
                    var entry = FontReplacementData.instance.languageFontReplacements.Find(
                        x => x.languages.Contains(Language.ChineseSimplified));
                    if (entry != null && entry.fontReplacements != null && entry.fontReplacements.Count > 0)
                    {
                        var preferred = entry.fontReplacements[0].Font;
                        if (preferred != null)
                            return preferred;
                    }
                }
            }
            catch { }
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        // ========== 状态恢复 ==========
        // 窗口期间锁定原版视角控制，打开前缓存原有锁定状态
        private void LockPlayerInput()
        {
            try
            {
                var view = ViewManager.Instance;
                if (view != null && view.Controller != null)
                {
                    // The old state is cached and lockRestorePending is set only after the lock
                    // succeeds, so RestorePlayerInput writes back only a value this window
                    // actually replaced.
                    cachedLockState = view.Controller.LockState;
                    view.Controller.LockState = ViewLockState.Locked;
                    lockRestorePending = true;
                }
            }
            catch (Exception e)
            {
                if (OnionQOLPlugin.Log != null)
                    OnionQOLPlugin.Log.LogWarning("Onion QOL: 锁定输入失败: " + e);
            }
        }

        private void RestorePlayerInput()
        {
            try
            {
                if (!lockRestorePending)
                    return;
                // Cleared before restoring, so the second Teardown run from OnDestroy does nothing
                // even if this restore throws.
                lockRestorePending = false;
                var view = ViewManager.Instance;
                // If the view controller is gone by now, the cached state is dropped.
                if (view != null && view.Controller != null)
                    view.Controller.LockState = cachedLockState;
            }
            catch (Exception e)
            {
                if (OnionQOLPlugin.Log != null)
                    OnionQOLPlugin.Log.LogWarning("Onion QOL: 恢复输入失败: " + e);
            }
        }

        // ========== 鼠标光标 ==========
        private void HideCursor()
        {
            try
            {
                // Hides the game's interaction cursor and shows the system cursor for pointing
                // inside the window. ShowCursor reverses both steps.
                var cursor = InteractionCursor.Instance;
                if (cursor != null)
                    cursor.SetHidden(true);
                Cursor.visible = true;
            }
            catch (Exception e)
            {
                if (OnionQOLPlugin.Log != null)
                    OnionQOLPlugin.Log.LogWarning("Onion QOL: 处理光标失败: " + e);
            }
        }

        private void ShowCursor()
        {
            try
            {
                Cursor.visible = false;
                var cursor = InteractionCursor.Instance;
                if (cursor != null)
                    cursor.SetHidden(false);
            }
            catch (Exception e)
            {
                if (OnionQOLPlugin.Log != null)
                    OnionQOLPlugin.Log.LogWarning("Onion QOL: 恢复光标失败: " + e);
            }
        }

        // ========== 悬浮与射线（卡牌内容展示）==========
        private void UpdateHover()
        {
            // Returns early once Teardown has cleared these references.
            if (displayRoot == null || renderCamera == null || rawRect == null || renderTexture == null)
                return;

            // Hover is decided from scratch each frame: first a physics hit on a SelectableCard,
            // then a plane test that catches card areas the ray missed.
            GameObject newHovered = null;

            if (RectTransformUtility.RectangleContainsScreenPoint(rawRect, Input.mousePosition))
            {
                Vector2 local;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rawRect, Input.mousePosition, null, out local))
                {
                    float u = local.x / rawRect.rect.width + 0.5f;
                    float v = local.y / rawRect.rect.height + 0.5f;
                    Vector3 pos = new Vector3(u * renderTexture.width, v * renderTexture.height, 0f);
                    Ray ray = renderCamera.ScreenPointToRay(pos);
                    RaycastHit hit;
                    if (Physics.Raycast(ray, out hit, 300f, 1 << DisplayLayer))
                    {
                        var card = hit.collider.GetComponentInParent<SelectableCard>();
                        if (card != null)
                            newHovered = card.gameObject;
                    }

                    if (newHovered == null)
                    {
                        // The plane lies 0.02 above the root, just over the cards' heights of at
                        // most 0.01. The hit point is converted into each card's local space and
                        // compared with half the measured card size.
                        Plane plane = new Plane(Vector3.up, displayRoot.transform.position + (Vector3.up * 0.02f));
                        float dist;
                        if (plane.Raycast(ray, out dist))
                        {
                            var p = ray.GetPoint(dist);
                            // The loop does not stop at a match, so where cards overlap the
                            // highest index wins, which is also the card drawn on top.
                            for (int i = 0; i < spawnedCards.Count; i++)
                            {
                                var go = spawnedCards[i];
                                if (go == null) continue;
                                var lp = go.transform.InverseTransformPoint(p);
                                if (Mathf.Abs(lp.x) <= cardSize.x * 0.5f && Mathf.Abs(lp.y) <= cardSize.y * 0.5f)
                                    newHovered = go;
                            }
                        }
                    }
                }
            }

            // 悬浮卡牌抬起放大，并提到渲染队列最前面
            if (newHovered != hoveredCard)
            {
                // The previous card is restored before the new one's transform is saved, so each
                // saved original is the laid-out value and never a lifted one.
                RestoreHovered();
                if (newHovered != null)
                {
                    hoveredCard = newHovered;
                    hoveredOriginalPos = newHovered.transform.localPosition;
                    hoveredOriginalRot = newHovered.transform.localEulerAngles;
                    hoveredOriginalScale = newHovered.transform.localScale;
                    // The card is lifted 0.4 along local up and scaled by 1.12. Queue 9000 makes
                    // it draw after every base queue.
                    newHovered.transform.localPosition = hoveredOriginalPos + new Vector3(0f, 0.4f, 0f);
                    newHovered.transform.localScale = hoveredOriginalScale * 1.12f;
                    SetCardRenderQueue(newHovered, 9000);
                }
            }
        }

        private void RestoreHovered()
        {
            // The base queue is recomputed from the card's list position, falling back to 3000 if
            // the card is no longer in spawnedCards.
            if (hoveredCard != null)
            {
                hoveredCard.transform.localPosition = hoveredOriginalPos;
                hoveredCard.transform.localEulerAngles = hoveredOriginalRot;
                hoveredCard.transform.localScale = hoveredOriginalScale;
                int idx = spawnedCards.IndexOf(hoveredCard);
                SetCardRenderQueue(hoveredCard, idx >= 0 ? (3000 + idx * 10) : 3000);
                hoveredCard = null;
            }
        }

        // ========== 清理 ==========
        private void Teardown()
        {
            // 恢复输入和光标
            RestorePlayerInput();
            ShowCursor();

            // Only the references are dropped here; the card objects go with displayRoot below.
            hoveredCard = null;
            spawnedCards.Clear();

            // 销毁渲染纹理和显示空间，防止场景间泄漏和残留卡牌
            if (renderCamera != null)
                renderCamera.targetTexture = null;
            // By this point the camera no longer targets the texture. Release frees its GPU
            // memory, and Destroy removes the object itself.
            if (renderTexture != null)
            {
                renderTexture.Release();
                UnityEngine.Object.Destroy(renderTexture);
                renderTexture = null;
            }

            if (displayRoot != null)
            {
                // Destroying the root also removes the camera, both lights and every spawned card
                // parented under it.
                UnityEngine.Object.Destroy(displayRoot);
                displayRoot = null;
            }
            renderCamera = null;

            // uiRoot lives outside this object, so without this step it would stay on screen
            // across scenes.
            if (uiRoot != null)
            {
                UnityEngine.Object.Destroy(uiRoot);
                uiRoot = null;
            }
        }
    }

}
