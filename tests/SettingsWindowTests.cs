/*
 * Drives the F1 settings panel with clicks at fixed screen points and with key presses, then
 * checks the texts shown, the plugin's live config values and the saved config file. A click on an
 * option row flips that option. A click on a key row starts a capture: AwaitingKeyBind is true,
 * and the next key press becomes the binding unless it is Escape or is already held by another
 * hotkey. Every change must appear in the config file straight after the click or key, while the
 * panel is still open.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace OnionQOL.Tests
{
    public class SettingsWindowTests : RunTest
    {
        // Row centres on the panel: the on/off value or key at x 1172.
        private const string DeckOnOff = "900 832", DeckKey = "900 742", DrawKey = "900 562", SkipOnOff = "900 472", SettingsKeyRow = "900 382";

        /// <summary>
        /// True while a key row is waiting for the next key press.
        /// </summary>
        private static bool Awaiting => OnionQOLPlugin.Instance.AwaitingKeyBind;

        [Fact]
        public void PanelFlipsAnOptionAndRebindsAKeyAndSavesBoth()
        {
            var screen = Do("key F1");
            Assert.Contains("text \"Onion QOL 设置\"", screen);
            Assert.Contains("text \"启用牌组查看\"", screen);
            // The deck viewer's on value is shown at the row's value point, 1172 832.
            Assert.Equal(new Vector2(1172f, 832f), PointOf(screen, "text \"开\""));

            screen = Do("click " + DeckOnOff);
            Assert.Equal(new Vector2(1172f, 832f), PointOf(screen, "text \"关\""));
            // The flipped option must already be saved while the panel is still open.
            Assert.Contains("EnableDeckViewer = false", File.ReadAllText(ConfigFile));

            // Clicking the draw-pile key row shows the capture prompt at 1172 562. R then becomes
            // the key, is shown there with a confirmation and is saved.
            Assert.Equal(new Vector2(1172f, 562f), PointOf(Do("click " + DrawKey), "text \"按任意键...（ESC 取消）\""));
            screen = Do("key R");
            Assert.Equal(new Vector2(1172f, 562f), PointOf(screen, "text \"R\""));
            Assert.Contains("text \"已设置为 R\"", screen);
            Assert.Contains("DrawPileKey = R", File.ReadAllText(ConfigFile));

            // Escape closes the panel. In battle, E no longer opens the draw pile, while R does.
            Do("key Escape", "enter 0", "key E");
            Assert.True(DeckWindow.Instance == null);
            Assert.Contains("抽牌堆", Do("key R"));
        }

        [Theory]
        [InlineData(DeckKey, "E")]
        [InlineData(DrawKey, "Q")]
        [InlineData(SettingsKeyRow, "Q")]
        public void AKeyHeldByAnotherHotkeyIsRefused(string row, string taken)
        {
            // Each row is offered a key held by another hotkey: E for the deck key, and Q for the
            // draw-pile and settings keys. The refusal ends the capture and leaves all three keys
            // at their defaults.
            var screen = Do("key F1", "click " + row, "key " + taken);
            Assert.Contains("text \"该按键已被其他功能占用\"", screen);
            Assert.False(Awaiting);
            Assert.Equal(KeyCode.Q, OnionQOLPlugin.DeckViewerKey.Value);
            Assert.Equal(KeyCode.E, OnionQOLPlugin.DrawPileKey.Value);
            Assert.Equal(KeyCode.F1, OnionQOLPlugin.SettingsKey.Value);
        }

        [Fact]
        public void ACaptureTakesNoMouseButtonAndFiresNoHotkey()
        {
            // A mouse click during a capture neither binds a key nor ends the capture. The
            // following Q is taken as the binding and does not also open the deck window.
            Do("key F1", "click " + DeckKey, "click 1 1");
            Assert.True(Awaiting);

            Do("key Q");
            Assert.False(Awaiting);
            Assert.True(DeckWindow.Instance == null);
        }

        [Fact]
        public void EscapeCancelsACaptureAndOnlyThenClosesThePanel()
        {
            // The first Escape only cancels the capture, keeping the panel and the old key; a
            // second Escape closes the panel and hides the cursor.
            Do("key F1", "click " + DeckKey, "key Escape");
            Assert.False(Awaiting);
            Assert.True(SettingsWindow.Instance != null);
            Assert.Equal(KeyCode.Q, OnionQOLPlugin.DeckViewerKey.Value);

            Do("key Escape");
            Assert.True(SettingsWindow.Instance == null);
            Assert.False(Cursor.visible);
        }

        [Fact]
        public void SettingsKeyGoesBeforeTheViewerKeys()
        {
            // With the deck key also set to F1, pressing F1 opens only the settings panel.
            OnionQOLPlugin.DeckViewerKey.Value = KeyCode.F1;
            Do("key F1");
            Assert.True(SettingsWindow.Instance != null);
            Assert.True(DeckWindow.Instance == null);
        }

        [Fact]
        public void AClickBetweenRowsDoesNothing()
        {
            // 787 lies midway between the rows at 832 and 742, and 517 midway between 562 and 472,
            // so neither click lands on a row.
            Do("key F1", "click 900 787", "click 900 517");
            Assert.True(OnionQOLPlugin.EnableDeckViewer.Value);
            Assert.True(OnionQOLPlugin.EnableSkipButton.Value);
            Assert.False(Awaiting);
        }

        [Fact]
        public void TheMessageClearsAfterItsTime()
        {
            // The confirmation is still shown after wait 149 and gone after 2 more, so it lasts
            // more than 149 and at most 151 wait units. The new key stays bound after the message
            // clears.
            Do("key F1", "click " + SettingsKeyRow, "key F2", "wait 149");
            Assert.Contains("已设置为 F2", Run.Screen());
            Assert.DoesNotContain("已设置为", Do("wait 2"));
            Assert.Equal(KeyCode.F2, OnionQOLPlugin.SettingsKey.Value);
        }

        [Fact]
        public void TurningTheDeckViewerOffClosesItsWindow()
        {
            // Switching the deck viewer off from the panel also closes its open window.
            Do("key Q", "key F1", "click " + DeckOnOff);
            Assert.True(DeckWindow.Instance == null);
            Assert.False(OnionQOLPlugin.EnableDeckViewer.Value);
        }
    }
}
