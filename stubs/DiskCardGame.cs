// Stand-in for the game's own code (the assembly DiskCardGame): the managers, run state, map, cards
// and room sequencers that the plug-in calls, each plain, with the fields it reads by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DiskCardGame
{
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        // The live object of T.
        public static T Instance => FindObjectOfType<T>();
    }

    public enum GameState
    {
        Map,
        CardBattle,
        SpecialCardSequence
    }

    public enum View
    {
        Default,
        Choices,
        Map,
        MapDefault,
        StarterDeckMap,
        ItemGiftSelection
    }

    public enum ViewLockState
    {
        Unlocked,
        Locked
    }

    public enum Language
    {
        English,
        ChineseSimplified
    }

    public enum Ability
    {
        None,
        Flying,
        Sharp,
        Guard,
        Burrow
    }

    public enum Emotion
    {
        Neutral
    }

    public enum CardChoicesType
    {
        Random,
        Cost,
        Tribe,
        Deathcard
    }

    public class DialogueEvent
    {
        public enum Speaker
        {
            Single
        }
    }

    public class ViewController
    {
        public ViewLockState LockState;
    }

    public class ViewManager : Singleton<ViewManager>
    {
        public ViewController Controller = new ViewController();

        public View CurrentView { get; private set; } = View.Map;

        public void SwitchToView(View view, bool immediate = false, bool lockAfter = false)
        {
            // immediate is ignored here and the view switches at once, where the game's manager
            // moves the camera over time unless immediate is set.
            CurrentView = view;
            if (lockAfter)
                Controller.LockState = ViewLockState.Locked;
        }
    }

    public class GameFlowManager : Singleton<GameFlowManager>
    {
        public GameState CurrentGameState { get; private set; } = GameState.Map;

        // The map state brings the map view back.
        public void TransitionToGameState(GameState gameState, NodeData triggeringNodeData = null)
        {
            // triggeringNodeData is ignored here and the state changes at once, so no battle or
            // room sequence starts, where the game's transition uses the node data to choose the
            // sequence that runs.
            CurrentGameState = gameState;
            var view = ViewManager.Instance;
            if (view != null)
                view.SwitchToView(gameState == GameState.Map ? View.Map : View.Default);
        }
    }

    public class SpecialNodeHandler : Singleton<SpecialNodeHandler>
    {
    }

    public class CardInfo
    {
        public string name;
        public string displayedName;
        public List<Ability> abilities = new List<Ability>();
    }

    public class DeckInfo
    {
        public List<CardInfo> Cards = new List<CardInfo>();
    }

    public class SaveFile
    {
        public DeckInfo CurrentDeck = new DeckInfo();
    }

    public static class SaveManager
    {
        public static SaveFile SaveFile { get; set; }
    }

    public class RunState
    {
        public static RunState Run { get; set; }

        public int currentNodeId;
        public bool survivorsDead;
        public List<string> consumables = new List<string>();

        public int MaxConsumables => 3;
    }

    public class Deck
    {
        public List<CardInfo> Cards = new List<CardInfo>();
    }

    public class CardDrawPiles : Singleton<CardDrawPiles>
    {
        public Deck Deck;
    }

    public class AbilityInfo
    {
        public Ability ability;
        public string rulebookName;
        public string rulebookDescription;

        public string LocalizedRulebookDescription => Localization.Translate(rulebookDescription);
    }

    public static class AbilitiesUtil
    {
        // The game's ability data, as loaded at start.
        public static readonly List<AbilityInfo> AllInfos = new List<AbilityInfo>();

        public static AbilityInfo GetInfo(Ability ability) => AllInfos.Find(info => info.ability == ability);
    }

    public static class Localization
    {
        // Only English is held here, so every line answers as it is.
        public static string Translate(string englishText) => englishText;
    }

    public class FontReplacement
    {
        public Font Font;
    }

    public class LanguageFontReplacement
    {
        public List<Language> languages = new List<Language>();
        public List<FontReplacement> fontReplacements = new List<FontReplacement>();
    }

    public class FontReplacementData
    {
        public static FontReplacementData instance;

        // No replacement fonts ship here, so the list stays empty.
        public List<LanguageFontReplacement> languageFontReplacements = new List<LanguageFontReplacement>();

        public static void Initialize()
        {
            if (instance == null)
                instance = new FontReplacementData();
        }
    }

    public class InteractionCursor : Singleton<InteractionCursor>
    {
        public bool Hidden { get; private set; }
        public bool OSCursorShown { get; set; }

        public void SetHidden(bool hidden) => Hidden = hidden;
    }

    // Map

    public class NodeData
    {
    }

    public class CardBattleNodeData : NodeData
    {
    }

    public class BossBattleNodeData : CardBattleNodeData
    {
    }

    public class CardChoicesNodeData : NodeData
    {
        public CardChoicesType choicesType;
    }

    public class CardBundleChoicesNodeData : NodeData
    {
    }

    public class ChooseRareCardNodeData : NodeData
    {
    }

    public class DeckTrialNodeData : NodeData
    {
    }

    public class BoulderChoiceNodeData : NodeData
    {
    }

    public class BuyPeltsNodeData : NodeData
    {
    }

    public class GainConsumablesNodeData : NodeData
    {
    }

    public class CardStatBoostNodeData : NodeData
    {
    }

    public class MapNode : MonoBehaviour
    {
        public int nodeId;
        public NodeData Data;
    }

    public class MapNodeManager : Singleton<MapNodeManager>
    {
        public List<MapNode> nodes = new List<MapNode>();
    }

    public class TextDisplayer : Singleton<TextDisplayer>
    {
        public enum LetterAnimation
        {
            None,
            Unchanged
        }

        public bool Displaying { get; private set; }
        public string CurrentText { get; private set; } = string.Empty;

        // Shows the line until the next key or click.
        public IEnumerator ShowUntilInput(string message, float effectFOVOffset, float effectEyelidIntensity,
            Emotion emotion, LetterAnimation letterAnimation, DialogueEvent.Speaker speaker)
        {
            // The effect, emotion, letter animation and speaker arguments are ignored here and the
            // whole line shows at once, where the game types the line out with those effects.
            CurrentText = message;
            Displaying = true;
            do
                yield return null;
            while (!Input.anyKeyDown);
            Clear();
        }

        public void Clear()
        {
            StopAllCoroutines();
            CurrentText = string.Empty;
            Displaying = false;
        }
    }

    // Cards

    public class AbilityIconInteractable : MonoBehaviour
    {
        public Ability Ability;
        public bool InteractionEnabled { get; private set; } = true;

        public void SetEnabled(bool enabled) => InteractionEnabled = enabled;
    }

    public class SelectableCard : MonoBehaviour
    {
        public CardInfo Info { get; private set; }
        public bool InteractionEnabled { get; private set; } = true;
        public bool ParticlesEnabled { get; private set; } = true;

        // The ability icons show the card's abilities in order; spare icons show none.
        public void Initialize(CardInfo info, Action<SelectableCard> cardSelected, Action<SelectableCard> cardFlipped,
            bool startFlipped, Action<SelectableCard> cardInspected)
        {
            // The three callbacks and startFlipped are ignored here, so nothing is called back on
            // selection, flipping or inspection, where the game's card keeps the callbacks and
            // starts face down when asked.
            Info = info;
            var icons = GetComponentsInChildren<AbilityIconInteractable>(true);
            for (int i = 0; i < icons.Length; i++)
                icons[i].Ability = i < info.abilities.Count ? info.abilities[i] : Ability.None;
        }

        public void SetParticlesEnabled(bool enabled) => ParticlesEnabled = enabled;

        public void SetInteractionEnabled(bool enabled) => InteractionEnabled = enabled;
    }

    public class SelectableCardArray : MonoBehaviour
    {
        public GameObject selectableCardPrefab;
        public int maxRows = 2;
        public int maxCardsPerRow = 10;
        public float rowSpacing = 2f;
        public float arrayWidth = 7f;
        public float leftAnchor = -3.25f;
        public float curveFactor = 1f;
    }

    public class DeckReviewSequencer : Singleton<DeckReviewSequencer>
    {
        public SelectableCardArray cardArray;
    }

    public class CardPile : MonoBehaviour
    {
        public List<GameObject> cards = new List<GameObject>();

        public IEnumerator DestroyCards(float destroyDelay = 0.5f)
        {
            foreach (var card in cards)
                Destroy(card);
            cards.Clear();
            yield break;
        }
    }

    // Rooms

    public class CardChoicesSequencer : MonoBehaviour
    {
        public List<SelectableCard> selectableCards = new List<SelectableCard>();
        public CardPile deckPile;
    }

    public class CardSingleChoicesSequencer : CardChoicesSequencer
    {
        public SelectableCard chosenReward;

        protected void CleanUpCards(bool doTween)
        {
            foreach (var card in selectableCards.Where(c => c != null))
                Destroy(card.gameObject);
            selectableCards.Clear();
        }
    }

    public class RareCardChoicesSequencer : CardSingleChoicesSequencer
    {
        public Transform box;
    }

    public class TradeCardsSequencer : CardSingleChoicesSequencer
    {
    }

    public class DeckTrialSequencer : CardChoicesSequencer
    {
        public Animator caveEntranceAnim;
        public Light caveLight;
    }

    public class BoulderChoiceSequencer : CardChoicesSequencer
    {
    }

    public class BuyPeltsSequencer : MonoBehaviour
    {
        public GameObject trap;
        public GameObject knife;
        public GameObject weightsBlocker;
        public List<SelectableCard> purchasedPelts = new List<SelectableCard>();
        public CardPile deckPile;
    }

    public class GainConsumablesSequencer : MonoBehaviour
    {
        public GameObject rat;
        public SelectableCard ratCard;
        public GameObject backpack;
    }

    // Leshy and the opponent

    public class LeshyAnimationController : Singleton<LeshyAnimationController>
    {
        public Animator RightArm;
        public List<GameObject> heldObjects = new List<GameObject>();
        public bool MaskOn { get; private set; } = true;

        public void ClearHeldObjects()
        {
            foreach (var held in heldObjects)
                Destroy(held);
            heldObjects.Clear();
        }

        public IEnumerator TakeOffMask()
        {
            MaskOn = false;
            yield break;
        }

        public void ResetEyesTexture()
        {
        }
    }

    public class OpponentAnimationController : Singleton<OpponentAnimationController>
    {
        public Vector3 HeadOffset;

        public void ResetHeadOffset(bool immediate) => HeadOffset = Vector3.zero;
    }
}

// The game's buttons, read from Input; the class sits outside the game's namespace. Not inlined,
// so patches on them hold.
public static class InputButtons
{
    public enum Button
    {
        Select,
        Cancel,
        Up,
        Down,
        Left,
        Right
    }

    private static readonly Dictionary<Button, KeyCode> keys = new Dictionary<Button, KeyCode>
    {
        { Button.Select, KeyCode.Space },
        { Button.Cancel, KeyCode.Backspace },
        { Button.Up, KeyCode.W },
        { Button.Down, KeyCode.S },
        { Button.Left, KeyCode.A },
        { Button.Right, KeyCode.D }
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(Button button) => Input.GetKey(keys[button]);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(Button button) => Input.GetKeyDown(keys[button]);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(Button button) => Input.GetKeyUp(keys[button]);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonRepeating(Button button) => Input.GetKeyDown(keys[button]);

    // Right minus left: the horizontal axis.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetAxis() => (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool AnyGamepadButton() => Input.GetKey(KeyCode.JoystickButton0);
}
