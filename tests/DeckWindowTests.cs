/*
 * Drives the game with scripted commands through the inherited Do and Click helpers, then checks
 * the deck and draw-pile windows against both the screen listing those helpers return and live
 * scene objects and settings. The tests expect a starting deck of 12 cards and, after entering
 * node 0's battle, a draw pile of 7. Each open window is read back by its title, its close-key
 * hint and its count of card lines. Several tests change plugin settings or the save's deck before
 * a command, so the order of statements inside a test matters.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DiskCardGame;
using UnityEngine;
using Xunit;

namespace OnionQOL.Tests
{
    public class DeckWindowTests : RunTest
    {
        /// <summary>
        /// With Multiline, ^ matches at every line start, so each line beginning with "card "
        /// counts once: an open deck window gives 12 and a closed one gives 0.
        /// </summary>
        private static int CardCount(string screen) => Regex.Matches(screen, "^card ", RegexOptions.Multiline).Count;

        [Fact]
        public void DeckViewerShowsTheRunsDeckAndClosesOnItsKey()
        {
            var screen = Do("key Q");

            Assert.Contains("text \"本局牌组（12 张）\"", screen);
            Assert.Contains("text \"[Q] 关闭\"", screen);
            Assert.Equal(12, CardCount(screen));
            // Every card in the window must sit on layer 31, and opening the window must lock the
            // view.
            Assert.True(Object.FindObjectsOfType<SelectableCard>().All(c => c.gameObject.layer == 31));
            Assert.Equal(ViewLockState.Locked, ViewManager.Instance.Controller.LockState);

            // The same key closes the window. The instance is gone, no card lines remain, the view
            // is unlocked again and the cursor is hidden.
            screen = Do("key Q");
            Assert.True(DeckWindow.Instance == null);
            Assert.Equal(0, CardCount(screen));
            Assert.Equal(ViewLockState.Unlocked, ViewManager.Instance.Controller.LockState);
            Assert.False(Cursor.visible);
        }

        [Fact]
        public void HoverLiftsACardAndRightClickOnItsIconShowsTheAbility()
        {
            // Moving to 1 1 first puts the pointer off every card, so the hover starts from the
            // card's resting pose.
            var screen = Do("key Q", "move 1 1");
            var owl = Object.FindObjectsOfType<SelectableCard>().Single(c => c.Info.name == "BarnOwl").transform;
            var resting = owl.localPosition;

            Click("move", screen, "card \"Barn Owl\"");
            // Hovering must raise the card 0.4 in local y and scale it to 1.12, both checked to 3
            // decimal places.
            Assert.Equal(resting.y + 0.4f, owl.localPosition.y, 3);
            Assert.Equal(1.12f, owl.localScale.x, 3);
            // In the stub, materials hands back this renderer's own copies, so the queue checked
            // here is the one set on those copies, not on sharedMaterials.
            Assert.All(owl.GetComponent<Renderer>().materials, m => Assert.Equal(9000, m.renderQueue));

            // A right click on the Flying icon shows the ability's name and rules text, and a
            // right click away from it at 1 1 removes them.
            screen = Click("rclick", screen, "icon Flying");
            Assert.Contains("text \"Airborne\"", screen);
            Assert.Contains("text \"This card strikes over the card that faces it.\"", screen);
            Assert.DoesNotContain("Airborne", Do("rclick 1 1"));

            // Moving the pointer off the card restores its resting position, a scale of 1 and
            // render queue 3020.
            Do("move 1 1");
            Assert.Equal(resting, owl.localPosition);
            Assert.Equal(1f, owl.localScale.x, 3);
            Assert.All(owl.GetComponent<Renderer>().materials, m => Assert.Equal(3020, m.renderQueue));
        }

        [Fact]
        public void DrawPileViewerOpensOnlyInBattle()
        {
            // Outside a battle the draw-pile key opens nothing. After entering node 0, the same
            // key shows the 7-card pile with its own close hint.
            Do("key E");
            Assert.True(DeckWindow.Instance == null);

            var screen = Do("enter 0", "key E");
            Assert.Contains("text \"抽牌堆（7 张）\"", screen);
            Assert.Contains("text \"[E] 关闭\"", screen);
            Assert.Equal(7, CardCount(screen));

            // The deck key also closes the draw-pile window.
            Do("key Q");
            Assert.True(DeckWindow.Instance == null);
        }

        [Fact]
        public void GameInputIsBlockedWhileAWindowIsOpen()
        {
            // With no window open, Space holds Select; this is the baseline the loop compares
            // against.
            Do("key Space");
            Assert.True(InputButtons.GetButton(InputButtons.Button.Select));

            // For both the settings panel (F1) and the deck window (Q), an open window hides
            // Select from all three reads and stops D from moving the axis. Pressing the same key
            // again closes the window, after which D gives an axis of 1.
            foreach (var open in new[] { "F1", "Q" })
            {
                Do("key " + open, "key Space");
                Assert.False(InputButtons.GetButton(InputButtons.Button.Select));
                Assert.False(InputButtons.GetButtonDown(InputButtons.Button.Select));
                Assert.False(InputButtons.GetButtonRepeating(InputButtons.Button.Select));
                Do("key D");
                Assert.Equal(0f, InputButtons.GetAxis());
                Do("key " + open, "key D");
                Assert.Equal(1f, InputButtons.GetAxis());
            }
        }

        [Fact]
        public void AFirstOpenInASceneWithoutTheDeckReviewSequencerLeavesLaterOpensWorking()
        {
            // As at the process's first window: no layout read yet.
            typeof(DeckWindow).GetField("layoutLoaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // Clearing the static cardPrefab field, together with layoutLoaded, returns the window
            // to its first-use state. Destroying the DeckReviewSequencer then leaves this first
            // open nothing to build from, so it shows nothing.
            typeof(DeckWindow).GetField("cardPrefab", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Object.Destroy(DeckReviewSequencer.Instance.gameObject);
            Do("enter 0", "key E");
            Assert.True(DeckWindow.Instance == null);

            // Reloading Part1 and opening again must still show all 7 draw-pile cards, so a failed
            // first open must not leave the statics blocking later opens.
            Assert.Equal(7, CardCount(Do("scene Part1", "enter 0", "key E")));
        }

        [Fact]
        public void WindowClosesOnASceneChange()
        {
            // A scene change while the window is open removes it, and the following wait shows no
            // card lines.
            Do("key Q", "scene Battle");
            Assert.True(DeckWindow.Instance == null);
            Assert.Equal(0, CardCount(Do("wait 1")));
        }

        [Fact]
        public void DisabledViewerAndAnEmptyDeckOpenNothing()
        {
            // Q opens nothing when EnableDeckViewer is off or when the deck has been emptied; the
            // empty-deck case must also leave the view unlocked.
            OnionQOLPlugin.EnableDeckViewer.Value = false;
            Do("key Q");
            Assert.True(DeckWindow.Instance == null);

            OnionQOLPlugin.EnableDeckViewer.Value = true;
            SaveManager.SaveFile.CurrentDeck.Cards.Clear();
            Do("key Q");
            Assert.True(DeckWindow.Instance == null);
            Assert.Equal(ViewLockState.Unlocked, ViewManager.Instance.Controller.LockState);
        }

        [Fact]
        public void DrawPileKeyNeverFiresWhenItIsTheDeckKey()
        {
            // With the draw-pile key also set to Q, Q in battle opens the deck viewer. Even after
            // the deck viewer is disabled, Q still opens no draw-pile window.
            OnionQOLPlugin.DrawPileKey.Value = KeyCode.Q;
            Assert.Contains("本局牌组", Do("enter 0", "key Q"));

            Do("key Q");
            OnionQOLPlugin.EnableDeckViewer.Value = false;
            Do("key Q");
            Assert.True(DeckWindow.Instance == null);
        }

        [Fact]
        public void ElevenCardsAreLaidOutInTwoRowsOfFiveAndSix()
        {
            // Removing one card leaves 11. They must fall into two rows at rounded local z of -1
            // and 1, holding 5 and 6 cards in that order of z.
            SaveManager.SaveFile.CurrentDeck.Cards.RemoveAt(0);
            Do("key Q");

            var rows = Object.FindObjectsOfType<SelectableCard>().GroupBy(c => System.Math.Round(c.transform.localPosition.z)).OrderBy(r => r.Key).ToList();
            Assert.Equal(new[] { -1.0, 1.0 }, rows.Select(r => r.Key));
            Assert.Equal(new[] { 5, 6 }, rows.Select(r => r.Count()));
            // Each row keeps the deck's order from left to right.
            foreach (var row in rows)
                Assert.Equal(row.OrderBy(c => c.name.Length).ThenBy(c => c.name), row.OrderBy(c => c.transform.localPosition.x));
        }
    }
}
