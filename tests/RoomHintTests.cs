/*
 * Checks that right-clicking a map node makes Leshy say the line for that node's type, taken from
 * the room-meanings file, and checks the cases where he stays silent. The Leshy property reads the
 * game's text displayer and gives null when nothing is displayed, so each assertion sees what is
 * on screen after the commands. Node points come either from the screen listing or from fixed
 * coordinates such as node 1 at 779.3 640.2.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DiskCardGame;
using Xunit;

namespace OnionQOL.Tests
{
    public class RoomHintTests : RunTest
    {
        private string Leshy => TextDisplayer.Instance.Displaying ? TextDisplayer.Instance.CurrentText : null;

        [Fact]
        public void RightClickOnARoomMakesLeshySayItsLineUntilInput()
        {
            var screen = Do("rclick " + At(PointOf(Run.Screen(), "node 1 CardChoicesNodeData.Random")));
            Assert.Contains("Leshy: 你可以从三张随机造物中选择一张加入牌组", screen);

            // The boss line must survive a wait 3 and be cleared only by input such as Space.
            Click("rclick", screen, "node 9 BossBattleNodeData");
            Assert.Equal("这里是 Boss 战", Leshy);
            Do("wait 3");
            Assert.Equal("这里是 Boss 战", Leshy);
            Do("key Space");
            Assert.Null(Leshy);
        }

        [Fact]
        public void TheCampfireLineFollowsTheSurvivors()
        {
            var campfire = At(PointOf(Run.Screen(), "node 8 CardStatBoostNodeData"));
            Do("rclick " + campfire);
            Assert.Equal("温暖的篝火……你可以强化一个造物的属性", Leshy);
            // Setting survivorsDead switches the campfire node to its other line.
            RunState.Run.survivorsDead = true;
            Do("rclick " + campfire);
            Assert.Equal("温暖的篝火……十分安静", Leshy);
        }

        [Fact]
        public void TheNearestNodeWithin110PixelsAnswers()
        {
            // Node 1 is at (779.3, 640.2) and node 2 at (960, 640.2).
            Do("rclick 900 640");
            // Node 2 is 60.0 away from 900 640 and node 1 is 120.7 away, so node 2 answers. The
            // point 960 760 is 119.8 from node 2, beyond 110, so no node answers.
            Assert.Equal("你可以获取一张指定族群的随机造物", Leshy);
            Do("key Space", "rclick 960 760");
            Assert.Null(Leshy);
        }

        [Fact]
        public void LeshyIsSilentOverAWindowOffTheMapOrWhileTheViewIsLocked()
        {
            // The node 1 click must give nothing with the settings panel open, with the deck
            // window open, while the view is locked, and after switching to the Default view.
            const string Node = "rclick 779.3 640.2";
            Do("key F1", Node);
            Assert.Null(Leshy);
            Do("key F1", "key Q", Node);
            Assert.Null(Leshy);
            Do("key Q");
            ViewManager.Instance.Controller.LockState = ViewLockState.Locked;
            Do(Node);
            Assert.Null(Leshy);
            ViewManager.Instance.Controller.LockState = ViewLockState.Unlocked;
            ViewManager.Instance.SwitchToView(View.Default);
            Do(Node);
            Assert.Null(Leshy);
        }

        [Fact]
        public void TheFileFallsBackToTheBareTypeThenToDefault()
        {
            var config = Path.Combine(Dir, "restart", "BepInEx", "config", "Onion QOL");
            Directory.CreateDirectory(config);
            // The lines cover a comment, an empty value, a bare type, a value holding "=", a line
            // with no key, a duplicated key and the _default entry.
            File.WriteAllText(Path.Combine(config, "room_meanings.txt"), string.Join("\n",
                "# a comment=with text", "CardChoicesNodeData.Random=", "CardChoicesNodeData=bare line", "CardBattleNodeData=a=b",
                "=no key", "BossBattleNodeData=first", "BossBattleNodeData=second", "_default=fallback"));

            var output = RunExample(Path.Combine(Dir, "restart"), "rclick 779.3 640.2", "screen", "rclick 960 640.2", "screen",
                "rclick 598.7 640.2", "screen", "rclick 1381.5 423.1", "screen", "rclick 1140.7 640.2", "screen");

            var lines = Regex.Matches(output, "^Leshy: (.*)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
            // In click order, the expected lines show several rules. An empty value falls back to
            // the bare type's line. A value is cut at its first "=" only. The last duplicate wins.
            // A node type with no line of its own gets _default.
            Assert.Equal(new[] { "bare line", "bare line", "a=b", "second", "fallback" }, lines);
        }
    }
}
