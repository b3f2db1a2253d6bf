/*
 * Shows an on-screen skip button during card choices (including those in battles), boulder rooms,
 * pelt-buying rooms and consumable rooms where the inventory is full. Clicking it tears down the
 * room's sequence and returns to the map. UpdateAttach reads the game state and the current map
 * node, then probes the scene for an active sequencer of the matching kind. It then builds, keeps
 * or destroys the single button tracked in the static current field. Each button stores the
 * sequencer it was built for, and its Update polls for a left click inside the button rectangle
 * and calls Skip, which removes the button and dispatches to a room-specific cleanup. Every
 * cleanup stops the sequence coroutines, hides or destroys room objects read from private fields
 * by reflection, and ends in ReturnToMap.
 */
using System;
using System.Collections.Generic;
using DiskCardGame;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace OnionQOL
{
    /// <summary>
    /// Component placed on the button's own canvas root; the instance held in current is the live
    /// button.
    /// </summary>
    public class SkipButton : MonoBehaviour
    {
        /// <summary>
        /// The button now on screen, or null. DestroyButton clears it only when called on this same
        /// instance, so removing a stale button cannot drop a newer one.
        /// </summary>
        private static SkipButton current;

        /// <summary>
        /// Target of the button. For boulder rooms this holds the BoulderChoiceSequencer, which
        /// Skip tells apart by type. UpdateAttach sets at most one of these three fields.
        /// </summary>
        private CardChoicesSequencer sequence;
        private GainConsumablesSequencer consumables;
        private BuyPeltsSequencer buyPelts;

        /// <summary>
        /// Canvas root that owns this component; destroying it removes both the UI and this
        /// SkipButton.
        /// </summary>
        private GameObject uiRoot;
        /// <summary>
        /// Button rectangle that Update hit-tests clicks against.
        /// </summary>
        private RectTransform buttonRect;

        /// <summary>
        /// Reconciles the button with the room the game is in. It removes the button when the
        /// option is off or no skippable sequence is found, keeps it when it already targets the
        /// found sequencer, and otherwise replaces it. Any exception is logged rather than thrown.
        /// </summary>
        public static void UpdateAttach()
        {
            try
            {
                // When the option is turned off, an existing button is removed on the next call.
                if (!OnionQOLPlugin.EnableSkipButton.Value)
                {
                    if (current != null)
                    {
                        current.DestroyButton();
                    }
                    return;
                }

                var flow = Singleton<GameFlowManager>.Instance;
                // Without a flow manager the state is treated as Map, which matches neither check
                // below, so no button appears.
                var currentState = flow != null ? flow.CurrentGameState : GameState.Map;
                bool inRoom = currentState == GameState.SpecialCardSequence;
                bool inBattle = currentState == GameState.CardBattle;
                var currentData = GetCurrentNodeData();
                // Card choices are searched for in any battle, but in a special sequence only when
                // the current node is one of the card-choice node types.
                var sequencer = inBattle || (inRoom && IsCardChoiceRoom(currentData))
                    ? FindActiveCardSequencer()
                    : null;
                // Each later probe runs only when all earlier ones found nothing. This gives the
                // priority card choice, boulder, pelts, consumables, so at most one of the four
                // ends up non-null.
                var boulderSequence = sequencer == null && inRoom && currentData is BoulderChoiceNodeData
                    ? FindActiveBoulderSequencer()
                    : null;
                var buySequence = sequencer == null && boulderSequence == null && inRoom && currentData is BuyPeltsNodeData
                    ? FindActiveBuyPelts()
                    : null;
                // The consumables probe runs only when the inventory is already full, e.g. 3 items
                // with MaxConsumables 3.
                var consumablesSequence = sequencer == null && boulderSequence == null && buySequence == null && inRoom && currentData is GainConsumablesNodeData && IsConsumablesFull()
                    ? FindActiveGainSequencer()
                    : null;

                // Nothing skippable was found, so any leftover button is removed.
                if (sequencer == null && boulderSequence == null && buySequence == null && consumablesSequence == null)
                {
                    if (current != null)
                    {
                        current.DestroyButton();
                    }
                    return;
                }

                if (current != null)
                {
                    // Boulder sequencers are stored in the same sequence field as card sequencers,
                    // so both compare against it.
                    bool alreadyAttached =
                        (sequencer != null && current.sequence == sequencer)
                        || (boulderSequence != null && current.sequence == boulderSequence)
                        || (buySequence != null && current.buyPelts == buySequence)
                        || (consumablesSequence != null && current.consumables == consumablesSequence);

                    // Returning here keeps the existing button instead of rebuilding its canvas on
                    // each call while the same room stays open.
                    if (alreadyAttached)
                    {
                        return;
                    }
                    current.DestroyButton();
                }

                LogTrigger(sequencer, boulderSequence, buySequence, consumablesSequence, flow, currentData);

                // The boulder sequencer goes into the card-sequencer slot; Skip and DescribeTarget
                // later tell them apart by type.
                current = Create(
                    sequencer ?? boulderSequence,
                    buySequence,
                    consumablesSequence,
                    currentData
                );
            }
            catch (Exception ex)
            {
                OnionQOLPlugin.Log?.LogError("Onion QOL: 跳过按钮更新异常: " + ex);
            }
        }

        /// <summary>
        /// Returns the data of the map node whose nodeId equals the run's currentNodeId. Returns
        /// null when the manager, its node list or the run is missing, when no node matches, or
        /// when the lookup throws.
        /// </summary>
        private static NodeData GetCurrentNodeData()
        {
            try
            {
                var mapNodes = Singleton<MapNodeManager>.Instance;
                if (mapNodes == null || mapNodes.nodes == null || RunState.Run == null)
                {
                    return null;
                }

                var node = mapNodes.nodes.Find(n => n != null && n.nodeId == RunState.Run.currentNodeId);
                return node != null ? node.Data : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Battle and boss node types are listed too, so a special card sequence running while the
        /// current node is a battle node still qualifies.
        /// </summary>
        private static bool IsCardChoiceRoom(NodeData data)
        {
            return data is CardChoicesNodeData
                || data is CardBundleChoicesNodeData
                || data is ChooseRareCardNodeData
                || data is BossBattleNodeData
                || data is CardBattleNodeData
                || data is DeckTrialNodeData;
        }

        /// <summary>
        /// Stops every coroutine on the special node handler. The skip paths call this before
        /// DestroyCardPile, which starts its own coroutine on the same handler; reversing the order
        /// would stop that cleanup as well.
        /// </summary>
        private static void StopAllSequenceCoroutines()
        {
            try
            {
                var handler = Singleton<SpecialNodeHandler>.Instance;
                if (handler != null)
                {
                    handler.StopAllCoroutines();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only when a run and its consumable list exist and the count is at or above
        /// MaxConsumables.
        /// </summary>
        private static bool IsConsumablesFull()
        {
            return RunState.Run != null
                && RunState.Run.consumables != null
                && RunState.Run.consumables.Count >= RunState.Run.MaxConsumables;
        }

        /// <summary>
        /// Returns the first active single-choice sequencer, excluding trade sequencers, that still
        /// has selectable cards or already holds a chosen reward. Otherwise it falls back to the
        /// first active deck trial with cards, or null.
        /// </summary>
        private static CardChoicesSequencer FindActiveCardSequencer()
        {
            foreach (var single in FindObjectsOfType<CardSingleChoicesSequencer>())
            {
                if (single == null || !single.gameObject.activeInHierarchy || single is TradeCardsSequencer)
                {
                    continue;
                }
                if (GetCards(single).Count > 0)
                {
                    return single;
                }
                // A sequencer with no cards left still counts once a reward has been chosen.
                if (GetChosenReward(single) != null)
                {
                    return single;
                }
            }

            foreach (var trial in FindObjectsOfType<DeckTrialSequencer>())
            {
                if (trial != null && trial.gameObject.activeInHierarchy && GetCards(trial).Count > 0)
                {
                    return trial;
                }
            }

            return null;
        }

        /// <summary>
        /// An active boulder sequencer qualifies only while one of its selectable cards has
        /// Info.name equal to "Boulder".
        /// </summary>
        private static BoulderChoiceSequencer FindActiveBoulderSequencer()
        {
            foreach (var boulder in FindObjectsOfType<BoulderChoiceSequencer>())
            {
                if (boulder == null || !boulder.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (GetCards(boulder).Exists(c => c != null && c.Info != null && c.Info.name == "Boulder"))
                {
                    return boulder;
                }
            }
            return null;
        }

        /// <summary>
        /// A pelt shop qualifies only when its trap object is active and its purchasedPelts list
        /// holds at least one card.
        /// </summary>
        private static BuyPeltsSequencer FindActiveBuyPelts()
        {
            foreach (var buy in FindObjectsOfType<BuyPeltsSequencer>())
            {
                if (buy == null || !buy.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // trap is a private field read by reflection; a missing field leaves the value
                // null and the sequencer is skipped.
                var trap = AccessTools.Field(typeof(BuyPeltsSequencer), "trap")?.GetValue(buy) as GameObject;
                if (trap == null || !trap.activeSelf)
                {
                    continue;
                }
                var purchased = AccessTools.Field(typeof(BuyPeltsSequencer), "purchasedPelts")?.GetValue(buy) as List<SelectableCard>;
                if (purchased != null && purchased.Count > 0)
                {
                    return buy;
                }
            }
            return null;
        }

        /// <summary>
        /// Requires both the rat object and the rat card to be active in the hierarchy.
        /// </summary>
        private static GainConsumablesSequencer FindActiveGainSequencer()
        {
            foreach (var gain in FindObjectsOfType<GainConsumablesSequencer>())
            {
                if (gain == null || !gain.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var rat = AccessTools.Field(typeof(GainConsumablesSequencer), "rat")?.GetValue(gain) as GameObject;
                var ratCard = AccessTools.Field(typeof(GainConsumablesSequencer), "ratCard")?.GetValue(gain) as SelectableCard;
                if (rat != null && rat.activeInHierarchy && ratCard != null && ratCard.gameObject.activeInHierarchy)
                {
                    return gain;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the sequencer's own selectableCards list, so clearing the result clears the
        /// sequencer's list. When the field is missing, unset or the read throws, a fresh empty
        /// list is returned and clearing it has no effect.
        /// </summary>
        private static List<SelectableCard> GetCards(CardChoicesSequencer sequencer)
        {
            try
            {
                return AccessTools.Field(typeof(CardChoicesSequencer), "selectableCards")?.GetValue(sequencer) as List<SelectableCard>
                    ?? new List<SelectableCard>();
            }
            catch
            {
                return new List<SelectableCard>();
            }
        }

        /// <summary>
        /// Null for any sequencer that is not a single-choice one, or when the chosenReward field
        /// is absent or unset.
        /// </summary>
        private static SelectableCard GetChosenReward(CardChoicesSequencer sequencer)
        {
            try
            {
                if (!(sequencer is CardSingleChoicesSequencer))
                {
                    return null;
                }
                return AccessTools.Field(typeof(CardSingleChoicesSequencer), "chosenReward")?.GetValue(sequencer) as SelectableCard;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a screen-space overlay canvas with one dark button and a label, and attaches a
        /// SkipButton holding the given targets to the canvas root. It also shows the OS cursor.
        /// </summary>
        private static SkipButton Create(CardChoicesSequencer cardSequencer, BuyPeltsSequencer buySequencer, GainConsumablesSequencer consumablesSequencer, NodeData currentData)
        {
            var root = new GameObject("OnionQOL_SkipButton", typeof(RectTransform));
            // Keeps the canvas through scene loads; it goes away only through DestroyButton.
            DontDestroyOnLoad(root);

            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above canvases with lower orders.
            canvas.sortingOrder = 30000;

            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Layout values are in 1920x1080 reference units, scaled with a blend weighted equally
            // between screen width and height.
            scaler.matchWidthOrHeight = 0.5f;

            var button = new GameObject("Skip", typeof(RectTransform));
            button.transform.SetParent(root.transform, false);
            button.AddComponent<Image>().color = new Color(0.15f, 0.15f, 0.15f, 0.85f);

            var rect = button.GetComponent<RectTransform>();
            // Anchor and pivot sit at the bottom-right corner, so the 340x96 button lies 40 units
            // in from the right and bottom edges.
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 0f);
            rect.anchoredPosition = new Vector2(-40f, 40f);
            rect.sizeDelta = new Vector2(340f, 96f);

            var font = GetChineseFont();

            var label = new GameObject("Label", typeof(RectTransform));
            label.transform.SetParent(button.transform, false);
            var text = label.AddComponent<Text>();
            text.font = font;
            text.fontSize = 34;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            text.text = "跳过（不拿牌）";
            // The label does not catch raycasts; clicks are tested directly against the button
            // rectangle in Update.
            text.raycastTarget = false;

            var labelRect = label.GetComponent<RectTransform>();
            // Stretches the label over the whole button so its centered text lands in the middle.
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;

            var skip = root.AddComponent<SkipButton>();
            skip.sequence = cardSequencer;
            skip.buyPelts = buySequencer;
            skip.consumables = consumablesSequencer;
            skip.uiRoot = root;
            skip.buttonRect = rect;

            // Shows both the game's interaction cursor and the OS cursor; DestroyButton hides them
            // again.
            try
            {
                var cursor = Singleton<InteractionCursor>.Instance;
                if (cursor != null)
                {
                    cursor.OSCursorShown = true;
                }
                Cursor.visible = true;
            }
            catch
            {
            }

            OnionQOLPlugin.Log?.LogInfo("Onion QOL: skip button shown target=" + DescribeTarget(cardSequencer, buySequencer, consumablesSequencer)
                + " room=" + (currentData != null ? currentData.GetType().Name : "null"));
            return skip;
        }

        /// <summary>
        /// Writes one log line naming which probe matched, with the room type and game state.
        /// Errors while reading fields are swallowed so logging cannot stop the button from being
        /// created.
        /// </summary>
        private static void LogTrigger(CardChoicesSequencer cardSequencer, BoulderChoiceSequencer boulderSequencer, BuyPeltsSequencer buySequencer, GainConsumablesSequencer consumablesSequencer, GameFlowManager flow, NodeData currentData)
        {
            try
            {
                string state = flow != null ? flow.CurrentGameState.ToString() : "null";
                string room = currentData != null ? currentData.GetType().Name : "null";

                if (cardSequencer != null)
                {
                    OnionQOLPlugin.Log?.LogInfo("Onion QOL: skip trigger=cardchoice object=" + cardSequencer.name
                        + " type=" + cardSequencer.GetType().Name
                        + " cards=" + GetCards(cardSequencer).Count
                        + " chosen=" + (GetChosenReward(cardSequencer) != null)
                        + " room=" + room + " state=" + state);
                }
                else if (boulderSequencer != null)
                {
                    var pile = AccessTools.Field(typeof(CardChoicesSequencer), "deckPile")?.GetValue(boulderSequencer) as CardPile;
                    OnionQOLPlugin.Log?.LogInfo("Onion QOL: skip trigger=boulder object=" + boulderSequencer.name
                        + " pileActive=" + (pile != null && pile.gameObject.activeSelf)
                        + " room=" + room + " state=" + state);
                }
                else if (buySequencer != null)
                {
                    var trap = AccessTools.Field(typeof(BuyPeltsSequencer), "trap")?.GetValue(buySequencer) as GameObject;
                    OnionQOLPlugin.Log?.LogInfo("Onion QOL: skip trigger=buypelts object=" + buySequencer.name
                        + " trapActive=" + (trap != null && trap.activeSelf)
                        + " room=" + room + " state=" + state);
                }
                else if (consumablesSequencer != null)
                {
                    var rat = AccessTools.Field(typeof(GainConsumablesSequencer), "rat")?.GetValue(consumablesSequencer) as GameObject;
                    OnionQOLPlugin.Log?.LogInfo("Onion QOL: skip trigger=consumables object=" + consumablesSequencer.name
                        + " ratActive=" + (rat != null && rat.activeSelf)
                        + " room=" + room + " state=" + state);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps the target to a log tag. Boulder and deck-trial sequencers are also card
        /// sequencers, so they are tested before the generic case. With all three arguments null it
        /// still returns consumables.
        /// </summary>
        private static string DescribeTarget(CardChoicesSequencer cardSequencer, BuyPeltsSequencer buySequencer, GainConsumablesSequencer consumablesSequencer)
        {
            if (cardSequencer is BoulderChoiceSequencer)
            {
                return "boulder";
            }
            if (cardSequencer is DeckTrialSequencer)
            {
                return "decktrial";
            }
            if (cardSequencer != null)
            {
                return "cardchoice";
            }
            if (buySequencer != null)
            {
                return "buypelts";
            }
            return "consumables";
        }

        /// <summary>
        /// Polls each frame for a left-button press and calls Skip when the press lands inside the
        /// button. The null camera argument matches the screen-space overlay canvas.
        /// </summary>
        private void Update()
        {
            try
            {
                if (buttonRect == null)
                {
                    return;
                }
                if (!Input.GetMouseButtonDown(0))
                {
                    return;
                }
                if (RectTransformUtility.RectangleContainsScreenPoint(buttonRect, Input.mousePosition, null))
                {
                    Skip();
                }
            }
            catch (Exception ex)
            {
                OnionQOLPlugin.Log?.LogError("Onion QOL: skip button error: " + ex);
            }
        }

        /// <summary>
        /// The button is removed before the cleanup runs, so a failing cleanup cannot leave it on
        /// screen. Destroy is deferred to the end of the frame, so this instance's fields stay
        /// usable for the rest of the call. Pelts and consumables are checked first, then a boulder
        /// held in sequence, then any other card sequencer.
        /// </summary>
        private void Skip()
        {
            DestroyButton();
            try
            {
                if (buyPelts != null)
                {
                    SkipBuyPelts();
                }
                else if (consumables != null)
                {
                    SkipConsumables();
                }
                else if (sequence is BoulderChoiceSequencer boulder)
                {
                    SkipBoulder(boulder);
                }
                else if (sequence != null)
                {
                    SkipCardChoice();
                }
            }
            catch (Exception ex)
            {
                OnionQOLPlugin.Log?.LogError("Onion QOL: skip failed: " + ex);
            }
        }

        /// <summary>
        /// Stops the sequence, deletes every selectable card, and hides card packs, rare-card boxes
        /// and clover or reroll objects by name. It then destroys the deck pile, clears the card
        /// list and runs the deck-trial and rare-box cleanups before returning to the map.
        /// </summary>
        private void SkipCardChoice()
        {
            var seq = sequence;
            // Handler coroutines are stopped before the pile cleanup below starts a new one on the
            // same handler.
            StopAllSequenceCoroutines();
            seq.StopAllCoroutines();

            try
            {
                // CleanUpCards is looked up on CardSingleChoicesSequencer and called with true.
                // For a sequencer of another type, such as a deck trial, Invoke throws and the
                // empty catch moves on.
                AccessTools.Method(typeof(CardSingleChoicesSequencer), "CleanUpCards")?.Invoke(seq, new object[] { true });
            }
            catch
            {
            }

            DestroyAllSelectableCards();

            // Matching is by lowercase substring, so any object named like CardPack(Clone) or
            // containing rarecardbox is deactivated.
            foreach (var go in FindObjectsOfType<GameObject>())
            {
                if (go == null)
                {
                    continue;
                }
                string lower = go.name.ToLowerInvariant();
                if (lower.Contains("cardpack") || lower.Contains("rarecardbox"))
                {
                    go.SetActive(false);
                }
            }

            CleanUpClover();

            var pile = AccessTools.Field(typeof(CardChoicesSequencer), "deckPile")?.GetValue(seq) as CardPile;
            DestroyCardPile(pile);
            // Deck trials also hide the pile object itself; other choice rooms leave it active
            // while DestroyCards runs on the handler.
            if (pile != null && seq is DeckTrialSequencer)
            {
                pile.gameObject.SetActive(false);
            }

            // Clears the sequencer's own list so it no longer refers to the destroyed cards.
            GetCards(seq).Clear();

            if (seq is DeckTrialSequencer trial)
            {
                CleanUpDeckTrial(trial);
            }

            CleanUpRareCardBox(seq);
            // Diagnostic only: logs box-like objects still in the scene after the cleanup.
            LogBoxObjects();
            ReturnToMap();
            OnionQOLPlugin.Log?.LogInfo("Onion QOL: skipped card choice");
        }

        /// <summary>
        /// Applies only to rare-card sequencers. It rebinds the box animator and evaluates it at
        /// zero time, which returns it to its default pose, and then deactivates the box.
        /// </summary>
        private static void CleanUpRareCardBox(CardChoicesSequencer seq)
        {
            try
            {
                if (!(seq is RareCardChoicesSequencer))
                {
                    return;
                }
                var box = AccessTools.Field(typeof(RareCardChoicesSequencer), "box")?.GetValue(seq) as Transform;
                if (box == null)
                {
                    return;
                }
                var animator = box.GetComponentInChildren<Animator>(true);
                if (animator != null)
                {
                    animator.Rebind();
                    animator.Update(0f);
                }
                box.gameObject.SetActive(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts the pile's DestroyCards coroutine with 0.5 as its argument. It is hosted on the
        /// special node handler when one exists, so deactivating the pile right afterwards does not
        /// stop it. Without a handler it runs on the pile only while the pile is active, since an
        /// inactive object cannot start a coroutine.
        /// </summary>
        private static void DestroyCardPile(CardPile pile)
        {
            if (pile == null)
            {
                return;
            }
            try
            {
                var handler = Singleton<SpecialNodeHandler>.Instance;
                if (handler != null)
                {
                    handler.StartCoroutine(pile.DestroyCards(0.5f));
                }
                else if (pile.gameObject.activeInHierarchy)
                {
                    pile.StartCoroutine(pile.DestroyCards(0.5f));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs objects whose names contain box, cardpack or chest, stopping after 20 matches to
        /// bound the log output.
        /// </summary>
        private static void LogBoxObjects()
        {
            try
            {
                int logged = 0;
                foreach (var go in FindObjectsOfType<GameObject>())
                {
                    if (go == null)
                    {
                        continue;
                    }
                    string lower = go.name.ToLowerInvariant();
                    if (lower.Contains("box") || lower.Contains("cardpack") || lower.Contains("chest"))
                    {
                        OnionQOLPlugin.Log?.LogInfo("Onion QOL: box object name=" + go.name
                            + " active=" + go.activeSelf
                            + " path=" + GetTransformPath(go.transform));
                        logged++;
                        if (logged >= 20)
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the hierarchy path by walking up through the parents, e.g. a Lid under Box under
        /// Room gives Room/Box/Lid.
        /// </summary>
        private static string GetTransformPath(Transform t)
        {
            try
            {
                string path = t.name;
                while (t.parent != null)
                {
                    t = t.parent;
                    path = t.name + "/" + path;
                }
                return path;
            }
            catch
            {
                // On failure falls back to the object's own name, or the text null when the
                // transform is null.
                return t != null ? t.name : "null";
            }
        }

        /// <summary>
        /// Undoes the deck trial's staging in separate steps, each in its own try so one failing
        /// step does not block the rest. The steps reset the map camera view, the opponent head
        /// offset, the eye texture, the cave entrance animator and the cave light.
        /// </summary>
        private static void CleanUpDeckTrial(DeckTrialSequencer trial)
        {
            try
            {
                var view = Singleton<ViewManager>.Instance;
                if (view != null)
                {
                    view.SwitchToView(View.MapDefault, false, false);
                }
            }
            catch
            {
            }

            try
            {
                var opponent = Singleton<OpponentAnimationController>.Instance;
                if (opponent != null)
                {
                    opponent.ResetHeadOffset(false);
                }
            }
            catch
            {
            }

            try
            {
                var leshy = LeshyAnimationController.Instance;
                if (leshy != null)
                {
                    leshy.ResetEyesTexture();
                }
            }
            catch
            {
            }

            try
            {
                var caveAnim = AccessTools.Field(typeof(DeckTrialSequencer), "caveEntranceAnim")?.GetValue(trial) as Animator;
                if (caveAnim != null)
                {
                    // Jumps the cave animator to the start of its exit state before deactivating
                    // it.
                    caveAnim.Play("exit", 0, 0f);
                    caveAnim.gameObject.SetActive(false);
                }
            }
            catch
            {
            }

            try
            {
                var caveLight = AccessTools.Field(typeof(DeckTrialSequencer), "caveLight")?.GetValue(trial) as Light;
                if (caveLight != null)
                {
                    caveLight.gameObject.SetActive(false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Repeats the stop-and-destroy steps of a card choice, then deactivates the deck pile. It
        /// has LeshyAnimationController hide the arm, drop held objects and take off the mask
        /// before returning to the map.
        /// </summary>
        private void SkipBoulder(BoulderChoiceSequencer seq)
        {
            StopAllSequenceCoroutines();
            seq.StopAllCoroutines();
            DestroyAllSelectableCards();
            GetCards(seq).Clear();

            var pile = AccessTools.Field(typeof(CardChoicesSequencer), "deckPile")?.GetValue(seq) as CardPile;
            DestroyCardPile(pile);
            if (pile != null)
            {
                pile.gameObject.SetActive(false);
            }

            try
            {
                var leshy = LeshyAnimationController.Instance;
                if (leshy != null)
                {
                    leshy.RightArm.SetTrigger("prospector_hide");
                    leshy.ClearHeldObjects();
                    leshy.StartCoroutine(leshy.TakeOffMask());
                }
            }
            catch
            {
            }

            ReturnToMap();
            OnionQOLPlugin.Log?.LogInfo("Onion QOL: skipped boulder");
        }

        /// <summary>
        /// Hides the trap, knife and weights blocker and destroys the deck pile. HideObject and
        /// DestroyCardPile ignore null, so a missing field is simply skipped.
        /// </summary>
        private void SkipBuyPelts()
        {
            var seq = buyPelts;
            StopAllSequenceCoroutines();
            seq.StopAllCoroutines();
            DestroyAllSelectableCards();

            HideObject(AccessTools.Field(typeof(BuyPeltsSequencer), "trap")?.GetValue(seq) as GameObject);
            HideObject(AccessTools.Field(typeof(BuyPeltsSequencer), "knife")?.GetValue(seq) as GameObject);
            HideObject(AccessTools.Field(typeof(BuyPeltsSequencer), "weightsBlocker")?.GetValue(seq) as GameObject);
            DestroyCardPile(AccessTools.Field(typeof(BuyPeltsSequencer), "deckPile")?.GetValue(seq) as CardPile);

            try
            {
                var leshy = LeshyAnimationController.Instance;
                if (leshy != null)
                {
                    leshy.ClearHeldObjects();
                    leshy.StartCoroutine(leshy.TakeOffMask());
                }
            }
            catch
            {
            }

            ReturnToMap();
            OnionQOLPlugin.Log?.LogInfo("Onion QOL: skipped buypelts");
        }

        private static void HideObject(GameObject go)
        {
            if (go != null)
            {
                go.SetActive(false);
            }
        }

        /// <summary>
        /// Deactivates the rat and backpack objects and deletes all selectable cards; no pile is
        /// destroyed here before returning to the map.
        /// </summary>
        private void SkipConsumables()
        {
            var seq = consumables;
            StopAllSequenceCoroutines();
            seq.StopAllCoroutines();

            var rat = AccessTools.Field(typeof(GainConsumablesSequencer), "rat")?.GetValue(seq) as GameObject;
            if (rat != null)
            {
                rat.SetActive(false);
            }

            var backpack = AccessTools.Field(typeof(GainConsumablesSequencer), "backpack")?.GetValue(seq) as GameObject;
            if (backpack != null)
            {
                backpack.SetActive(false);
            }

            DestroyAllSelectableCards();
            ReturnToMap();
            OnionQOLPlugin.Log?.LogInfo("Onion QOL: skipped consumables");
        }

        /// <summary>
        /// Deletes every SelectableCard the scene search finds, not only those of the skipped
        /// sequence. Interaction is disabled first because Destroy only takes effect at the end of
        /// the frame.
        /// </summary>
        private static void DestroyAllSelectableCards()
        {
            foreach (var card in FindObjectsOfType<SelectableCard>())
            {
                if (card != null)
                {
                    card.SetInteractionEnabled(false);
                    Destroy(card.gameObject);
                }
            }
        }

        /// <summary>
        /// Deactivates any object whose lowercase name contains clover or reroll.
        /// </summary>
        private static void CleanUpClover()
        {
            foreach (var go in FindObjectsOfType<GameObject>())
            {
                if (go == null)
                {
                    continue;
                }
                string lower = go.name.ToLowerInvariant();
                if (lower.Contains("clover") || lower.Contains("reroll"))
                {
                    go.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Unlocks the camera view so it can move again, then asks the flow manager to switch to
        /// the Map state. Each step is skipped when its manager is missing.
        /// </summary>
        private static void ReturnToMap()
        {
            var view = Singleton<ViewManager>.Instance;
            if (view != null && view.Controller != null)
            {
                view.Controller.LockState = ViewLockState.Unlocked;
            }
            if (Singleton<GameFlowManager>.Instance != null)
            {
                Singleton<GameFlowManager>.Instance.TransitionToGameState(GameState.Map, null);
            }
        }

        /// <summary>
        /// Clears current only when it points at this instance, then destroys the canvas root
        /// together with this component. It also hides the OS and game cursors that Create showed.
        /// uiRoot is set to null so a second call does not destroy it again.
        /// </summary>
        private void DestroyButton()
        {
            if (current == this)
            {
                current = null;
            }
            if (uiRoot != null)
            {
                Destroy(uiRoot);
                uiRoot = null;
            }
            try
            {
                var cursor = Singleton<InteractionCursor>.Instance;
                if (cursor != null)
                {
                    cursor.OSCursorShown = false;
                }
                Cursor.visible = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first replacement font registered for simplified Chinese. Falls back to the
        /// built-in Arial resource when no such font is found or the lookup throws.
        /// </summary>
        private static Font GetChineseFont()
        {
            try
            {
                FontReplacementData.Initialize();
                if (FontReplacementData.instance != null)
                {
                    var replacements = FontReplacementData.instance.languageFontReplacements
                        .Find(x => x.languages.Contains(Language.ChineseSimplified));
                    if (replacements != null && replacements.fontReplacements != null && replacements.fontReplacements.Count > 0)
                    {
                        var font = replacements.fontReplacements[0].Font;
                        if (font != null)
                        {
                            return font;
                        }
                    }
                }
            }
            catch
            {
            }
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }
    }
}
