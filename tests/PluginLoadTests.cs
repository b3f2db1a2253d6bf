/*
 * Runs the example twice in a fresh temporary folder. The first run must write the default
 * settings file and the room-meanings file. The second run, after both files are edited, must use
 * the new deck key W and the edited boss line, and must leave the edited file unchanged.
 */
using System.IO;
using Xunit;

namespace OnionQOL.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void LoadWritesDefaultsAndARestartReadsTheEditedFiles()
        {
            var dir = Directory.CreateTempSubdirectory("onionqol").FullName;
            var config = Path.Combine(dir, "BepInEx", "config");
            RunTest.RunExample(dir);

            var cfg = File.ReadAllText(Path.Combine(config, "onion.qol.cfg"));
            foreach (var setting in new[] { "EnableDeckViewer = true", "DeckViewerKey = Q", "EnableDrawPileViewer = true", "DrawPileKey = E", "SettingsKey = F1", "EnableSkipButton = true" })
                Assert.Contains(setting, cfg);
            var meanings = Path.Combine(config, "Onion QOL", "room_meanings.txt");
            Assert.Contains("BossBattleNodeData=这里是 Boss 战", File.ReadAllText(meanings));

            File.WriteAllText(Path.Combine(config, "onion.qol.cfg"), cfg.Replace("DeckViewerKey = Q", "DeckViewerKey = W"));
            File.WriteAllText(meanings, "BossBattleNodeData=edited\n");
            // 1381.5 423.1 is the boss node's point, so Leshy's line shows whether the edited
            // meanings file was read.
            var screen = RunTest.RunExample(dir, "key W", "screen", "key W", "rclick 1381.5 423.1", "screen");

            Assert.Contains("本局牌组（12 张）", screen);
            Assert.Contains("[W] 关闭", screen);
            Assert.Contains("Leshy: edited", screen);
            // The file must stay byte for byte as edited, so loading it must not rewrite it.
            Assert.Equal("BossBattleNodeData=edited\n", File.ReadAllText(meanings));
            Directory.Delete(dir, true);
        }
    }
}
