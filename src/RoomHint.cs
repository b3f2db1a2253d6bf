/*
 * Lets the player right-click a map node and have the game's dialogue box show a line describing
 * that room. Initialize runs once at startup: it writes a default text file under the BepInEx
 * config folder if none exists and loads its key=value lines. Update is polled each frame by the
 * plugin; it finds the node nearest the cursor and shows that node's text. The lookup key is the
 * node data's runtime type name, sometimes with a suffix. It falls back to the bare type name and
 * then to the _default text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using DiskCardGame;
using UnityEngine;

namespace OnionQOL
{
    /// <summary>
    /// 地图上选中房间时，让莱西（骨刀）直接说出这个房间的含义 / 作用。
    /// 房间含义不硬编码：首次运行生成 BepInEx/config/Onion QOL/room_meanings.txt，
    /// 玩家可以直接编辑它来改写每种房间节点的文本。
    ///
    /// 注意：地图节点不用 Clickable，选中判定做在 OnionQOLPlugin.Update 里。
    /// </summary>
    public static class RoomHint
    {
        /// <summary>
        /// Keys are a type name or a type name plus a suffix. The _default entry is stored in
        /// defaultMeaning, not in this dictionary.
        /// </summary>
        private static readonly Dictionary<string, string> Meanings = new Dictionary<string, string>();

        private static bool initialized;
        /// <summary>
        /// This value stays in use if the file has no _default line or if loading fails.
        /// </summary>
        private static string defaultMeaning = "……";

        /// <summary>
        /// Written out only when the file does not exist. Because Load runs only from Initialize,
        /// edits to the file take effect at the next startup.
        /// </summary>
        private const string DefaultConfig =
@"# Onion QOL —— 地图房间含义配置
# 右键地图上的任意房间，莱西会直接说出该房间的作用。
# 格式：节点类型=莱西要说的话
# 修改后重启游戏生效；未列出的房间使用 _default 的文本。
# 卡牌选择类的节点类型带 .Random/.Cost/.Tribe/.Deathcard 后缀。

# —— 图标：黑色方框里的白色问号（右下角蹲坐小人）→ 选一张牌加入
CardChoicesNodeData.Random=你可以从三张随机造物中选择一张加入牌组

# —— 图标：黑色方框问号旁边的侧脸 → 选牌加入
CardChoicesNodeData.Cost=你可以获取一张特定花费的随机造物

# —— 图标：带角的黑色骷髅脸 → 选族牌加入
CardChoicesNodeData.Tribe=你可以获取一张指定族群的随机造物

# —— 图标：黑色方框里的白色问号（死亡卡）→ 死亡卡选择
CardChoicesNodeData.Deathcard=你可以获取一张死亡卡

# —— 图标：黑色短柄锤子 → 加强一张牌（按幸存者状态分支）
CardStatBoostNodeData.Alive=温暖的篝火……你可以强化一个造物的属性
CardStatBoostNodeData.Dead=温暖的篝火……十分安静

# —— 图标：黑色背包/布袋 → 增加一个道具
GainConsumablesNodeData=你可以增加一个道具

# —— 图标：黑色剪刀 → 删一张牌
CardRemoveNodeData=你可以删一张牌

# —— 图标：带符号的黑色图腾柱/石柱 → 附魔（献祭转移印记）
CardMergeNodeData=你需要献祭一个造物来把它的印记转移到另一个造物上

# —— 图标：黑色画架/画笔（画画房间）→ 复制一张牌
CopyCardNodeData=我不建议你去那里

# —— 图标：两朵黑色蘑菇（一大一小）→ 2 张合 1
DuplicateMergeNodeData=你可以把两张造物合成一张

# —— 图标：黑色骷髅头 → 普通敌人
CardBattleNodeData=这里是普通敌人

# —— 图标：带翅膀的黑色骷髅（蝙蝠状）→ 带 buff 的敌人
TotemBattleNodeData=这是自带雕像的敌人

# —— 图标：王冠骷髅 → Boss 战
BossBattleNodeData=这里是 Boss 战

# —— 图标：带问号的卡片立在台座上 → 皮毛换牌
TradePeltsNodeData=你可以用皮毛换取一张造物

# —— 图标：黑色月牙/镰刀 → 金牙换毛皮
BuyPeltsNodeData=你可以用金牙换取毛皮

# —— 图标：黑色拱形/门形 → 通过得牌
DeckTrialNodeData=如果你通过了这个试炼，就可以拿取一张带额外印记的造物

# —— 图标：黑色小人举着工具/锤子 → 组装好给自己加 buff
BuildTotemNodeData=你可以组装好给自己加 buff

# —— 图标：黑色小人举着镐子凿地 → 矿工凿巨石
BoulderChoiceNodeData=矿工会给你三块巨石，你选一块，他会凿开它，把一个带印记的造物交给你

# —— 图标：黑色小屋 → 小屋
CabinNodeData=很好，你来到了这里

# —— 兜底：未匹配的房间
_default=……
";

        public static void Initialize()
        {
            // The flag is set before the try block, so a failed load is not attempted again.
            if (initialized)
                return;
            initialized = true;
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "Onion QOL");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "room_meanings.txt");
                // An existing file is never overwritten, so player edits survive. New files are
                // written as UTF-8 without a byte-order mark.
                if (!File.Exists(path))
                    File.WriteAllText(path, DefaultConfig, new UTF8Encoding(false));
                Load(path);
                OnionQOLPlugin.Log?.LogInfo("Onion QOL: 房间含义配置已加载（" + Meanings.Count + " 条）");
            }
            catch (Exception ex)
            {
                OnionQOLPlugin.Log?.LogError("Onion QOL: 房间含义配置加载失败: " + ex);
            }
        }

        private static void Load(string path)
        {
            Meanings.Clear();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                // The line is split at the first '=', so a value may itself contain '='. Lines
                // with no '=' or with an empty key, such as "=text", are skipped. A later
                // duplicate key overwrites an earlier one.
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();
                if (key == "_default")
                    defaultMeaning = val;
                else
                    Meanings[key] = val;
            }
        }

        public static void Update()
        {
            // Hints are suppressed while either window is open, matching the input block in
            // InputPatches.
            if (SettingsWindow.Instance != null || DeckWindow.Instance != null)
                return;
            if (Singleton<MapNodeManager>.Instance == null)
                return;

            ViewManager vm = Singleton<ViewManager>.Instance;
            if (vm == null)
                return;
            View view = vm.CurrentView;
            // Only the map-style views qualify, and only while the view controller is not locked.
            if (view != View.Map && view != View.StarterDeckMap && view != View.ItemGiftSelection)
                return;
            if (vm.Controller != null && vm.Controller.LockState == ViewLockState.Locked)
                return;

            // GetMouseButtonDown(1) is true only on the frame the right button is pressed, so
            // holding the button shows the line once.
            if (!Input.GetMouseButtonDown(1))
                return;

            MapNode node = FindNodeUnderMouse();
            if (node == null || node.Data == null)
                return;

            Speak(GetMeaning(node.Data));
        }

        /// <summary>
        /// Picks the node whose projected screen position is closest to the cursor, within 110
        /// pixels. For example, with nodes at 40 px and 90 px it returns the 40 px node. A click
        /// 120 px from every node returns null.
        /// </summary>
        private static MapNode FindNodeUnderMouse()
        {
            MapNodeManager mm = Singleton<MapNodeManager>.Instance;
            if (mm == null || mm.nodes == null)
                return null;

            // If no camera is tagged as main, the first Camera found in the scene is used.
            Camera cam = Camera.main;
            if (cam == null)
                cam = UnityEngine.Object.FindObjectOfType<Camera>();
            if (cam == null)
                return null;

            Vector2 mousePos = Input.mousePosition;
            MapNode best = null;
            float bestDist = 110f;
            foreach (MapNode node in mm.nodes)
            {
                if (node == null)
                    continue;
                Vector3 sp = cam.WorldToScreenPoint(node.transform.position);
                // A negative z means the node is behind the camera. Its projection would land on a
                // mirrored screen point, so it is skipped.
                if (sp.z < 0)
                    continue;
                float d = Vector2.Distance(mousePos, new Vector2(sp.x, sp.y));
                if (d < bestDist)
                {
                    bestDist = d;
                    best = node;
                }
            }
            return best;
        }

        /// <summary>
        /// For example, a CardChoicesNodeData whose choicesType is Tribe looks up
        /// "CardChoicesNodeData.Tribe". If that entry is missing or empty, it tries
        /// "CardChoicesNodeData", and then the default text.
        /// </summary>
        private static string GetMeaning(NodeData data)
        {
            string key = data.GetType().Name;

            if (data is CardChoicesNodeData choices)
                key += "." + choices.choicesType;
            else if (data is CardStatBoostNodeData)
            {
                // With no current run, a stat-boost node counts as ".Alive".
                bool dead = RunState.Run != null && RunState.Run.survivorsDead;
                key += dead ? ".Dead" : ".Alive";
            }

            if (Meanings.TryGetValue(key, out string hit) && !string.IsNullOrEmpty(hit))
                return hit;

            string baseKey = data.GetType().Name;
            if (baseKey != key && Meanings.TryGetValue(baseKey, out string baseHit) && !string.IsNullOrEmpty(baseHit))
                return baseHit;

            return defaultMeaning;
        }

        private static void Speak(string meaning)
        {
            try
            {
                TextDisplayer td = Singleton<TextDisplayer>.Instance;
                if (td == null)
                    return;
                // Text that is already on screen is cleared first, so the new line takes its
                // place.
                if (td.Displaying)
                    td.Clear();
                // The coroutine runs on the TextDisplayer itself and keeps the text up until
                // player input. Exceptions are logged rather than passed on to the plugin's
                // Update.
                td.StartCoroutine(td.ShowUntilInput(meaning, -0.65f, 0.4f, Emotion.Neutral,
                    TextDisplayer.LetterAnimation.Unchanged, DialogueEvent.Speaker.Single));
            }
            catch (Exception ex)
            {
                OnionQOLPlugin.Log?.LogError("Onion QOL: 莱西说话失败: " + ex);
            }
        }
    }
}
