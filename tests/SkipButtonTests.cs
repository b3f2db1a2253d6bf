/*
 * Drives a run through the RunTest commands, which return a text description of the screen, and
 * checks whether the skip button's label appears in it. The tests cover where the button sits and
 * which rooms get it. They check that clicking it returns to an unlocked map with no card taken
 * and the room's props hidden. They also check that rooms with nothing to skip and the config
 * option both suppress it.
 */
using System.Linq;
using DiskCardGame;
using UnityEngine;
using Xunit;

namespace OnionQOL.Tests
{
    public class SkipButtonTests : RunTest
    {
        /// <summary>
        /// Presence checks match this exact text, quotes included, against the screen string.
        /// </summary>
        private const string Button = "text \"跳过（不拿牌）\"";

        /// <summary>
        /// Single throws unless exactly one found Transform has the name, so each looked-up prop
        /// must be unique in the scene.
        /// </summary>
        private static GameObject Find(string name) =>
            Object.FindObjectsOfType<Transform>().Single(t => t.name == name).gameObject;

        [Fact]
        public void SkipLeavesACardChoiceRoomWithoutACard()
        {
            var screen = Do("enter 1");
            Assert.Equal(new Vector2(1710f, 88f), PointOf(screen, Button));
            // These are captured before the click because Find only reaches objects that are still
            // active.
            var pile = Object.FindObjectOfType<CardPile>();
            var pack = Find("CardPack");
            var clover = Find("Clover");

            // A click at x 1500 on the same row misses the button, so the room stays open.
            Assert.Contains(Button, Do("click 1500 88"));
            screen = Do("click 1710 88");
            Assert.StartsWith("state Map  view Map  lock Unlocked", screen);
            Assert.DoesNotContain(Button, screen);
            Assert.Empty(Object.FindObjectsOfType<SelectableCard>());
            Assert.Empty(pile.cards);
            Assert.False(pack.activeSelf);
            Assert.False(clover.activeSelf);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(2, true)]
        [InlineData(3, true)]
        [InlineData(4, true)]
        [InlineData(5, true)]
        [InlineData(6, true)]
        [InlineData(7, true)]
        [InlineData(0, false)]
        [InlineData(8, false)]
        public void RewardRoomsGetAButton(int node, bool shown)
        {
            Assert.Equal(shown, Do("enter " + node).Contains(Button));
        }

        [Fact]
        public void RoomsWithNothingToSkipGetNone()
        {
            // Each block empties what its room offers, then checks that no button appears.
            RunState.Run.consumables.RemoveAt(0);
            Assert.DoesNotContain(Button, Do("enter 7"));

            Do("enter 6");
            Object.FindObjectOfType<BuyPeltsSequencer>().purchasedPelts.Clear();
            Assert.DoesNotContain(Button, Do("wait 1"));

            Do("enter 5");
            foreach (var card in Object.FindObjectOfType<BoulderChoiceSequencer>().selectableCards)
                card.Info.name = "Pebble";
            Assert.DoesNotContain(Button, Do("wait 1"));

            Do("enter 1");
            var choices = Object.FindObjectOfType<CardSingleChoicesSequencer>();
            // The trade sequencer receives the same cards, so only the sequencer type differs from
            // the normal room.
            choices.gameObject.AddComponent<TradeCardsSequencer>().selectableCards.AddRange(choices.selectableCards);
            // The destroy takes effect at the end of the first frame.
            Object.Destroy(choices);
            Assert.DoesNotContain(Button, Do("wait 2"));
        }

        [Fact]
        public void TurningTheOptionOffRemovesTheButton()
        {
            Do("enter 1");
            // Turning the option off mid-room hides the button within one frame and keeps it off
            // in a newly entered room.
            OnionQOLPlugin.EnableSkipButton.Value = false;
            Assert.DoesNotContain(Button, Do("wait 1"));
            Assert.DoesNotContain(Button, Do("enter 3"));
        }

        /// <summary>
        /// Each node is paired with a scene object that its skip must deactivate.
        /// </summary>
        [Theory]
        [InlineData(3, "RareCardBox")]
        [InlineData(4, "CaveEntrance")]
        [InlineData(5, "DeckPile")]
        [InlineData(6, "Trap")]
        [InlineData(7, "Rat")]
        public void EachSkipPathEndsOnTheMap(int node, string hidden)
        {
            Do("enter " + node);
            var part = Find(hidden);

            Assert.StartsWith("state Map", Do("click 1710 88"));
            Assert.False(part.activeSelf);
            Assert.Empty(Object.FindObjectsOfType<SelectableCard>());
        }
    }
}
