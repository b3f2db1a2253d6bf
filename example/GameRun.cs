/*
 * Drives a scripted session for the plug-in. Start resets the engine, points BepInEx's config
 * folder under the given root, builds a deck, a ten-node map and the managers through LayOut, then
 * adds the plug-in to a kept manager object. Each text command given to Do becomes input for one
 * or more engine frames, or a change of place. Entering a node builds a room object that owns
 * every part made for it, and leaving destroys that object and returns to the map state. Screen
 * reads the live objects back as text, with labels, cards on camera-fed images and map nodes at
 * screen points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using DiskCardGame;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace OnionQOL.Example
{
    /// <summary>
    /// The host's part: a small run of the game (deck, map, rooms), the plug-in loaded as BepInEx's
    /// chainloader loads it, and one frame per command.
    /// </summary>
    public sealed class GameRun
    {
        /// <summary>
        /// Twelve cards in deck order; LayOut copies them into the save's deck, and a battle draws
        /// the first seven of them, Field Mouse through Black Crow.
        /// </summary>
        private static readonly (string Name, Ability[] Abilities)[] DeckCards =
        {
            ("Field Mouse", new Ability[0]), ("Grey Wolf", new Ability[0]), ("Barn Owl", new[] { Ability.Flying }),
            ("River Otter", new Ability[0]), ("Hedgehog", new[] { Ability.Sharp }), ("Old Badger", new[] { Ability.Guard }),
            ("Black Crow", new[] { Ability.Flying }), ("Mole", new[] { Ability.Burrow }), ("Red Fox", new Ability[0]),
            ("Marsh Toad", new Ability[0]), ("Stag Beetle", new[] { Ability.Sharp, Ability.Guard }), ("Brown Hare", new Ability[0])
        };

        private static readonly AbilityInfo[] Abilities =
        {
            new AbilityInfo { ability = Ability.Flying, rulebookName = "Airborne", rulebookDescription = "This card strikes over the card that faces it." },
            new AbilityInfo { ability = Ability.Sharp, rulebookName = "Spines", rulebookDescription = "A card that strikes this card takes 1 damage." },
            new AbilityInfo { ability = Ability.Guard, rulebookName = "Guardian", rulebookDescription = "This card moves to block a card played against an empty space." },
            new AbilityInfo { ability = Ability.Burrow, rulebookName = "Tunneler", rulebookDescription = "This card moves under an empty space that is struck." }
        };

        /// <summary>
        /// One map node per entry, and the index becomes the node's id, so the ten entries give ids
        /// 0 to 9. Every LayOut reuses these same NodeData objects. BossBattleNodeData derives from
        /// CardBattleNodeData, so node 9 is entered as a battle too.
        /// </summary>
        public static readonly NodeData[] NodeTypes =
        {
            new CardBattleNodeData(), new CardChoicesNodeData { choicesType = CardChoicesType.Random },
            new CardChoicesNodeData { choicesType = CardChoicesType.Tribe }, new ChooseRareCardNodeData(), new DeckTrialNodeData(),
            new BoulderChoiceNodeData(), new BuyPeltsNodeData(), new GainConsumablesNodeData(), new CardStatBoostNodeData(),
            new BossBattleNodeData()
        };

        // A card asset, as the game keeps its prefabs: outside the scene, alive for the process.
        private static GameObject cardPrefab;

        /// <summary>
        /// The last pointer position, passed to every frame; click, rclick and move replace it only
        /// when both of their coordinates parse.
        /// </summary>
        private Vector2 mouse = new Vector2(960f, 540f);
        /// <summary>
        /// Owns the current room's parts and is null on the map, so Part must not run before Enter
        /// sets it.
        /// </summary>
        private GameObject room;

        /// <summary>
        /// Filled by LayOut in id order, so Nodes[id] is the node whose nodeId is id.
        /// </summary>
        public List<MapNode> Nodes { get; } = new List<MapNode>();

        /// <summary>Lays out the run and loads the plug-in, with BepInEx's folders under root.</summary>
        public static GameRun Start(string root)
        {
            Engine.Reset();
            // Set before the plug-in is added, because BaseUnityPlugin's constructor reads
            // Paths.ConfigPath to place the plug-in's .cfg file; a later assignment would leave
            // that file under the working directory.
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            var run = new GameRun();
            // The deck, map and managers are built before the plug-in component is created.
            run.LayOut();
            // As the chainloader does: a kept manager object, then the plug-in as its component.
            var manager = new GameObject("BepInEx_Manager");
            // Kept through the scene command's reload, so the plug-in outlives LayOut's rebuild of
            // everything else.
            Object.DontDestroyOnLoad(manager);
            manager.AddComponent(typeof(OnionQOLPlugin));
            return run;
        }

        private void LayOut()
        {
            // Cleared before the fill, so a rebuild after a scene load does not list each ability
            // twice.
            AbilitiesUtil.AllInfos.Clear();
            AbilitiesUtil.AllInfos.AddRange(Abilities);
            // A fresh save on every LayOut, so a scene reload starts again from the full
            // twelve-card deck.
            SaveManager.SaveFile = new SaveFile();
            SaveManager.SaveFile.CurrentDeck.Cards.AddRange(DeckCards.Select(c => Card(c.Name, c.Abilities)));
            // Three consumables, as many as RunState.MaxConsumables gives.
            RunState.Run = new RunState { consumables = { "Bottled Squirrel", "Pliers", "Hourglass" } };

            // The managers share one object; their Instance lookups find them by type, so the
            // object's name plays no part.
            new GameObject("GameManagers", typeof(ViewManager), typeof(GameFlowManager), typeof(SpecialNodeHandler), typeof(InteractionCursor));
            new GameObject("TextDisplayer", typeof(TextDisplayer));

            // Tagged so that Camera.main finds it; Screen lists map nodes only while Camera.main
            // is not null.
            var camera = new GameObject("MainCamera", typeof(Camera)) { tag = "MainCamera" };
            // Twelve units up and eight back, looking down at the origin where the map nodes lie.
            camera.transform.position = new Vector3(0f, 12f, -8f);
            camera.transform.LookAt(Vector3.zero, Vector3.up);

            var map = new GameObject("Map", typeof(MapNodeManager));
            Nodes.Clear();
            for (int id = 0; id < NodeTypes.Length; id++)
            {
                var node = new GameObject("MapNode_" + id, typeof(MapNode)).GetComponent<MapNode>();
                node.transform.SetParent(map.transform, false);
                // Two rows of five nodes, three units apart: ids 0 to 4 sit at x -6, -3, 0, 3 and
                // 6 with z 2, and id 7 gives x -6 + 3 * 2 = 0 with z -2.
                node.transform.localPosition = new Vector3(-6f + 3f * (id % 5), 0f, id < 5 ? 2f : -2f);
                node.nodeId = id;
                node.Data = NodeTypes[id];
                Nodes.Add(node);
            }
            map.GetComponent<MapNodeManager>().nodes.AddRange(Nodes);

            var review = new GameObject("DeckReviewSequencer", typeof(DeckReviewSequencer));
            var array = new GameObject("CardArray", typeof(SelectableCardArray));
            array.transform.SetParent(review.transform, false);
            // The deck review array gets the shared card prefab, which is built once per process.
            array.GetComponent<SelectableCardArray>().selectableCardPrefab = CardPrefab();
            review.GetComponent<DeckReviewSequencer>().cardArray = array.GetComponent<SelectableCardArray>();
        }

        /// <summary>
        /// The internal name drops the spaces, so "Stag Beetle" becomes "StagBeetle", which
        /// Selectable uses in its object name; displayedName keeps the spaces.
        /// </summary>
        private static CardInfo Card(string name, params Ability[] abilities) =>
            new CardInfo { name = name.Replace(" ", string.Empty), displayedName = name, abilities = abilities.ToList() };

        private static GameObject CardPrefab()
        {
            // Cached in a static field, so later LayOut calls reuse one prefab instead of building
            // another.
            if (cardPrefab != null)
                return cardPrefab;
            // A card faces -z: its picture in the local x-y plane, its ability icon just in front.
            cardPrefab = new GameObject("SelectableCard", typeof(SelectableCard), typeof(Renderer), typeof(BoxCollider)) { hideFlags = HideFlags.HideAndDontSave };
            // Renderer and collider share one size, 1.4 by 2 by 0.02, so the clickable area
            // matches the drawn card.
            cardPrefab.GetComponent<Renderer>().size = new Vector3(1.4f, 2f, 0.02f);
            cardPrefab.GetComponent<BoxCollider>().size = new Vector3(1.4f, 2f, 0.02f);
            // SelectableCard.Initialize gives this one icon the card's first ability, so a second
            // ability, such as Stag Beetle's Guard, is not shown.
            var icon = new GameObject("AbilityIcon", typeof(AbilityIconInteractable), typeof(Renderer), typeof(BoxCollider));
            icon.transform.SetParent(cardPrefab.transform, false);
            // Half a unit below the card's middle, and 0.03 toward -z, so it sits in front of the
            // card's 0.02-thick body.
            icon.transform.localPosition = new Vector3(0f, -0.5f, -0.03f);
            icon.GetComponent<Renderer>().size = new Vector3(0.4f, 0.4f, 0.01f);
            icon.GetComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.01f);
            return cardPrefab;
        }

        /// <summary>Runs one command and its frame; returns what it prints.</summary>
        public string Do(string line)
        {
            // Splits on spaces and drops empty entries, so extra spacing is allowed; a blank line
            // runs no frame and prints nothing.
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return string.Empty;
            var keys = new List<KeyCode>();
            var buttons = new List<int>();
            // One frame per command, unless wait sets another count.
            int frames = 1;
            switch (words[0])
            {
                // Enum.TryParse ignores case, so "key space" and "key Space" both give
                // KeyCode.Space; an unknown key name falls to default.
                case "key" when words.Length == 2 && Enum.TryParse(words[1], true, out KeyCode key):
                    keys.Add(key);
                    break;
                // Point writes straight into mouse but copies the old value first, so a failed
                // parse leaves the pointer where it was and the command falls to default.
                case "click" when Point(words, out mouse):
                    buttons.Add(0);
                    break;
                case "rclick" when Point(words, out mouse):
                    buttons.Add(1);
                    break;
                // A good move only shifts the pointer and shares screen's empty break; a bad move
                // reaches default.
                case "move" when Point(words, out mouse):
                case "screen":
                    break;
                // wait N runs N frames with no input, and wait 0 runs none. A failed parse sets
                // frames to 0, but the guard then fails and the error text returns before any
                // frame runs.
                case "wait" when words.Length == 2 && int.TryParse(words[1], out frames) && frames >= 0:
                    break;
                case "enter" when words.Length == 2 && int.TryParse(words[1], out int id) && id >= 0 && id < Nodes.Count:
                    Enter(id);
                    break;
                case "map":
                    // Outside a room this still unlocks the view and sets the map state.
                    LeaveRoom();
                    break;
                case "scene" when words.Length == 2:
                    // The old room goes with the scene, so room is cleared, and LayOut builds the
                    // save, managers, camera and map again.
                    SceneManager.LoadScene(words[1]);
                    room = null;
                    LayOut();
                    break;
                default:
                    return "unknown command or bad number: " + line + "\n";
            }
            // Keys and buttons reach only the first frame, and later frames get empty lists, so a
            // press is not held: after "key space", only frame one sees Space.
            for (int i = 0; i < frames; i++)
                Engine.Frame(i == 0 ? keys : new List<KeyCode>(), i == 0 ? buttons : new List<int>(), mouse);
            // Only screen prints, and it reads the objects after its frame has run.
            return words[0] == "screen" ? Screen() : string.Empty;
        }

        private bool Point(string[] words, out Vector2 point)
        {
            // Assigned before any return, because the out target is the mouse field itself.
            point = mouse;
            // Exactly two numbers are needed, parsed with the invariant culture, so "12.5" reads
            // the same under any system locale.
            if (words.Length != 3 || !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                return false;
            point = new Vector2(x, y);
            return true;
        }

        // Walks to a node: its battle, with a draw pile of part of the deck, or its room.
        private void Enter(int id)
        {
            // Destroys the previous room and sets the map state before the new transition.
            LeaveRoom();
            RunState.Run.currentNodeId = id;
            // Created before any Part call, because Part parents its objects under this room.
            room = new GameObject("Room_" + id);
            var data = Nodes[id].Data;
            if (data is CardBattleNodeData)
            {
                var piles = Part<CardDrawPiles>("CardDrawPiles");
                // A new draw deck on each entry, holding the first seven save-deck cards; with
                // fewer cards, Take gives them all.
                piles.Deck = new Deck();
                piles.Deck.Cards.AddRange(SaveManager.SaveFile.CurrentDeck.Cards.Take(7));
                GameFlowManager.Instance.TransitionToGameState(GameState.CardBattle, data);
                return;
            }
            GameFlowManager.Instance.TransitionToGameState(GameState.SpecialCardSequence, data);
            // Special rooms lock the view, and LeaveRoom unlocks it.
            ViewManager.Instance.Controller.LockState = ViewLockState.Locked;
            // CardStatBoostNodeData has no case here, so it gets the special state and the lock
            // with an empty room.
            switch (data)
            {
                case CardChoicesNodeData _:
                    Choices(Part<CardSingleChoicesSequencer>("CardChoicesSequencer"), "Wild Boar", "Magpie", "Salamander");
                    Part<Transform>("CardPack");
                    Part<Transform>("Clover");
                    break;
                case ChooseRareCardNodeData _:
                    var rare = Part<RareCardChoicesSequencer>("RareCardChoicesSequencer");
                    Choices(rare, "Great Elk", "Golden Eagle", "White Bear");
                    rare.box = Part<Transform>("RareCardBox");
                    // The lid hangs under the box, which hangs under the room, so destroying the
                    // room removes it.
                    new GameObject("BoxLid", typeof(Animator)).transform.SetParent(rare.box, false);
                    break;
                case DeckTrialNodeData _:
                    var trial = Part<DeckTrialSequencer>("DeckTrialSequencer");
                    Choices(trial, "Cave Bat", "Glow Worm", "Pale Spider");
                    trial.caveEntranceAnim = Part<Animator>("CaveEntrance");
                    trial.caveLight = Part<Light>("CaveLight");
                    break;
                case BoulderChoiceNodeData _:
                    // Each Card call makes its own CardInfo, so these are three separate cards,
                    // all with objects named Card_Boulder.
                    Choices(Part<BoulderChoiceSequencer>("BoulderChoiceSequencer"), "Boulder", "Boulder", "Boulder");
                    break;
                case BuyPeltsNodeData _:
                    var pelts = Part<BuyPeltsSequencer>("BuyPeltsSequencer");
                    pelts.trap = Part<Transform>("Trap").gameObject;
                    pelts.knife = Part<Transform>("Knife").gameObject;
                    pelts.weightsBlocker = Part<Transform>("WeightsBlocker").gameObject;
                    pelts.deckPile = Pile();
                    pelts.purchasedPelts.Add(Selectable(Card("Rabbit Pelt")));
                    break;
                case GainConsumablesNodeData _:
                    var gain = Part<GainConsumablesSequencer>("GainConsumablesSequencer");
                    gain.rat = Part<Transform>("Rat").gameObject;
                    gain.ratCard = Selectable(Card("Pack Rat"));
                    // The rat card hangs under the rat object and leaves with the room.
                    gain.ratCard.transform.SetParent(gain.rat.transform, false);
                    gain.backpack = Part<Transform>("Backpack").gameObject;
                    break;
            }
        }

        private void LeaveRoom()
        {
            if (room != null)
                Object.Destroy(room);
            room = null;
            ViewManager.Instance.Controller.LockState = ViewLockState.Unlocked;
            GameFlowManager.Instance.TransitionToGameState(GameState.Map, null);
        }

        /// <summary>
        /// Each part is a new object holding one T, parented under the current room so that
        /// destroying the room removes it; room must already be set.
        /// </summary>
        private T Part<T>(string name) where T : Component
        {
            var go = new GameObject(name, typeof(T));
            go.transform.SetParent(room.transform, false);
            return go.GetComponent<T>();
        }

        /// <summary>
        /// Appends one room card per name and gives the sequencer a new three-card deck pile.
        /// </summary>
        private void Choices(CardChoicesSequencer sequencer, params string[] names)
        {
            sequencer.selectableCards.AddRange(names.Select(n => Selectable(Card(n))));
            sequencer.deckPile = Pile();
        }

        /// <summary>
        /// Room cards get no icon children, so Initialize sets no abilities on icons and Screen
        /// prints these cards without icons.
        /// </summary>
        private SelectableCard Selectable(CardInfo info)
        {
            var card = Part<SelectableCard>("Card_" + info.name);
            card.Initialize(info, null, null, false, null);
            return card;
        }

        private CardPile Pile()
        {
            // Three empty child objects stand for the pile's cards; each call builds a new pile
            // named DeckPile.
            var pile = Part<CardPile>("DeckPile");
            for (int i = 0; i < 3; i++)
            {
                var card = new GameObject("PileCard_" + i);
                card.transform.SetParent(pile.transform, false);
                pile.cards.Add(card);
            }
            return pile;
        }

        /// <summary>What a player sees: game state, Leshy's line, texts, cards on show, map nodes.</summary>
        public string Screen()
        {
            var text = new StringBuilder();
            var flow = GameFlowManager.Instance;
            var view = ViewManager.Instance;
            // A missing manager prints "-", and with no RunState the node field stays blank.
            text.AppendLine($"state {flow?.CurrentGameState.ToString() ?? "-"}  view {view?.CurrentView.ToString() ?? "-"}  "
                + $"lock {view?.Controller.LockState.ToString() ?? "-"}  node {RunState.Run?.currentNodeId}  scene {SceneManager.GetActiveScene().name}");
            var leshy = TextDisplayer.Instance;
            if (leshy != null && leshy.Displaying)
                text.AppendLine($"Leshy: {leshy.CurrentText}");
            // Only labels under a Canvas that have text are listed, at the world centre of their
            // rect.
            foreach (var label in Object.FindObjectsOfType<Text>().Where(t => t.GetComponentInParent<Canvas>() != null && t.text.Length > 0))
                text.AppendLine($"text \"{label.text}\" at {Centre(label.rectTransform)}");
            foreach (var raw in Object.FindObjectsOfType<RawImage>())
            {
                // A RawImage counts only when some camera renders into the texture it shows; that
                // camera's view then places the cards.
                var camera = Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.targetTexture != null && c.targetTexture == raw.texture);
                if (camera == null)
                    continue;
                // A card is listed only when its layer is in the camera's culling mask: layer 5
                // tests bit 1 << 5 = 32.
                foreach (var card in Object.FindObjectsOfType<SelectableCard>().Where(c => (camera.cullingMask & (1 << c.gameObject.layer)) != 0))
                {
                    if (!OnTexture(camera, raw, card.transform.position, out var point))
                        continue;
                    text.Append($"card \"{card.Info?.displayedName}\" at {point}");
                    // Icons with no ability are skipped, and an icon off the image adds nothing to
                    // the line.
                    foreach (var icon in card.GetComponentsInChildren<AbilityIconInteractable>().Where(i => i.Ability != Ability.None))
                        text.Append(OnTexture(camera, raw, icon.transform.position, out var iconPoint) ? $"  icon {icon.Ability} at {iconPoint}" : string.Empty);
                    text.AppendLine();
                }
            }
            var main = Camera.main;
            // Without a main camera no nodes are listed; destroyed nodes compare equal to null and
            // are skipped.
            foreach (var node in main != null ? Nodes.Where(n => n != null) : Enumerable.Empty<MapNode>())
            {
                var data = node.Data;
                // Card choice nodes add their choice type, as in CardChoicesNodeData.Tribe.
                string type = data.GetType().Name + (data is CardChoicesNodeData choices ? "." + choices.choicesType : string.Empty);
                // The cast to Vector2 drops the screen point's depth.
                text.AppendLine($"node {node.nodeId} {type} at {(Vector2)main.WorldToScreenPoint(node.transform.position)}");
            }
            return text.ToString();
        }

        private static Vector2 Centre(RectTransform rect)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // World corners come as bottom-left, top-left, top-right and bottom-right, so 0 and 2
            // are opposite: corners (0,0) and (4,2) give the centre (2,1).
            return (Vector2)((corners[0] + corners[2]) * 0.5f);
        }

        // A world point seen by a camera that draws into the texture a RawImage shows, as a screen point.
        private static bool OnTexture(Camera camera, RawImage raw, Vector3 world, out Vector2 point)
        {
            var seen = camera.WorldToScreenPoint(world);
            var corners = new Vector3[4];
            raw.rectTransform.GetWorldCorners(corners);
            // u and v are the point's fraction of the camera's pixel size, which then scales the
            // image rect. For example, a 512 by 512 camera that sees a card at (256, 128) gives u
            // 0.5 and v 0.25, and on an image from (100, 100) to (500, 400) the card lands at
            // (300, 175).
            float u = seen.x / camera.pixelWidth, v = seen.y / camera.pixelHeight;
            point = new Vector2(corners[0].x + u * (corners[2].x - corners[0].x), corners[0].y + v * (corners[2].y - corners[0].y));
            // The point is always written, but the result is true only when the world point is in
            // front of the camera and inside the image.
            return seen.z > 0f && u >= 0f && u <= 1f && v >= 0f && v <= 1f;
        }
    }
}
