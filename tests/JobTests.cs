/*
 * Runs each plugin feature through the example Host, feeding command lines and checking the
 * character, the config entries and the captured console output. Each test builds its own Host in
 * a fresh temporary config folder. Scene, room and patches are static, so the tests run one at a
 * time.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using PeakStaminaHost.Example;
using Xunit;

// 插件、场景与房间都是静态的，测试逐个运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakStaminaHost.Tests
{
    // 每个任务一条短测试，都经由示例的宿主（与 dotnet run --project example 同一条路）
    public class JobTests
    {
        /// <summary>
        /// A new folder per test, so no test reads a config file that another one saved.
        /// </summary>
        private static string NewGameDir() => Path.Combine(Path.GetTempPath(), "psh-" + Guid.NewGuid().ToString("N"));

        private static Host Start(string configDir = null)
        {
            // Must be set before the Host exists, since the plugin's config file path is fixed
            // when the plugin is constructed.
            Paths.ConfigPath = configDir ?? NewGameDir();
            return new Host();
        }

        // 返回期间打印到控制台的全部内容
        private static string Capture(Action action)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            // The console is restored even when a command throws, and the exception then fails the
            // test.
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        /// <summary>
        /// Do does not catch, so a bad command throws here instead of being printed as in Main.
        /// </summary>
        private static string Run(Host host, params string[] lines) => Capture(() => Array.ForEach(lines, host.Do));

        private static string Entry(Host host, string section, string key) => host.Plugin.Config[section, key].GetSerializedValue();

        [Fact]
        public void Load_WritesTheSevenEntries_AndAnEditedFileIsInForceAfterCreate()
        {
            string dir = NewGameDir();
            Assert.Contains("PeakStaminaHost v1.11.1 loaded", Capture(() => Start(dir)));
            string file = Path.Combine(dir, "com.peakstaminahost.mod.cfg");
            // Each entry is written as key = value, so seven such lines mean seven entries.
            Assert.Equal(7, File.ReadAllLines(file).Count(line => line.Contains(" = ")));

            // A second Host on the same folder reads the edited 300 at Bind, so the max becomes 3.
            File.WriteAllText(file, File.ReadAllText(file).Replace("上限倍率(%) = 100", "上限倍率(%) = 300"));
            Host host = Start(dir);
            Run(host, "create");
            Assert.Equal(3f, host.Character.GetMaxStamina());
        }

        [Fact]
        public void CapPercent_ScalesTheMax_AndBadInputIsWrittenBack()
        {
            Host host = Start();
            Run(host, "create", "set 体力上限 上限倍率(%) 250");
            Assert.Equal(2.5f, host.Character.GetMaxStamina());

            // Unparsable text is not kept: the max returns to 1 and the entry is written back as
            // 100.
            Run(host, "set 体力上限 上限倍率(%) abc");
            Assert.Equal(1f, host.Character.GetMaxStamina());
            Assert.Equal("100", Entry(host, "体力上限", "上限倍率(%)"));

            // 900 is above the allowed range and comes back as 500, a max of 5.
            Run(host, "set 体力上限 上限倍率(%) 900");
            Assert.Equal(5f, host.Character.GetMaxStamina());
            Assert.Equal("500", Entry(host, "体力上限", "上限倍率(%)"));
        }

        [Fact]
        public void ExtraBar_LeavesTheMax_AndPassesOutAtItsCap()
        {
            Host host = Start();
            // With the separate bar on, Injury 0.3 leaves the max at 1 and stays below the 0.5
            // cap.
            Run(host, "create", "status Injury 0.3");
            Assert.Equal(1f, host.Character.GetMaxStamina());
            Assert.False(host.Character.data.passedOut);

            // Hunger 0.2 brings the sum to 0.5, equal to the cap, which is enough to pass out.
            Run(host, "status Hunger 0.2");
            Assert.True(host.Character.data.passedOut);

            // A cap of 80% is 0.8, above the sum of 0.5, so the character is no longer passed out.
            Run(host, "set 独立负面条 独立负面条上限(%) 80");
            Assert.False(host.Character.data.passedOut);
            // 超出 10~100 的输入被钳制
            Run(host, "set 独立负面条 独立负面条上限(%) 150");
            Assert.Equal("100", Entry(host, "独立负面条", "独立负面条上限(%)"));

            // 关：负面压体力上限，近满条才倒地
            Run(host, "set 独立负面条 独立负面条 false");
            // With the bar off, the max drops to 1 − 0.5 = 0.5, and the game's rule needs a sum
            // above 0.99 to pass out.
            Assert.Equal(0.5f, host.Character.GetMaxStamina(), 3);
            Assert.False(host.Character.data.passedOut);
            // Cold 0.5 lifts the sum to 1.0, past 0.99.
            Run(host, "status Cold 0.5");
            Assert.True(host.Character.data.passedOut);
        }

        [Fact]
        public void InfiniteStamina_KeepsTheBarFull()
        {
            Host host = Start();
            Run(host, "create", "set 体力上限 上限倍率(%) 250", "set 体力上限 全房无限体力 true", "climb 0.4");
            // The 0.4 climb is refilled to the 2.5 max.
            Assert.Equal(2.5f, host.Character.data.currentStamina);

            Run(host, "set 体力上限 全房无限体力 false", "climb 0.4");
            // Without infinite stamina the climb costs: 2.5 − 0.4 = 2.1.
            Assert.Equal(2.1f, host.Character.data.currentStamina, 3);
        }

        [Fact]
        public void NoHunger_ClearsHungerOnce_AndStopsOnlyHunger()
        {
            Host host = Start();
            // The blank line runs one more frame; hunger already at 0.3 is cleared once the switch
            // is on.
            Run(host, "create", "status Hunger 0.3", "set 免伤/免饥饿 免饥饿 true", "");
            Assert.Equal(0f, host.Character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger));

            // Later hunger is blocked while cold still adds.
            Run(host, "status Hunger 0.3", "status Cold 0.2");
            Assert.Equal(0f, host.Character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger));
            Assert.Equal(0.2f, host.Character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold));

            Run(host, "set 免伤/免饥饿 免饥饿 false", "status Hunger 0.1");
            Assert.Equal(0.1f, host.Character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger));
        }

        [Fact]
        public void GodMode_StopsHarmAndDeath_ButNotHungerOrWeight()
        {
            Host host = Start();
            // Injury and Poison are blocked and death is ignored. Hunger 0.1 plus Weight 0.1 leave
            // a sum of 0.2.
            Run(host, "create", "set 免伤/免饥饿 免伤无敌 true", "status Injury 0.5", "status Poison 0.2", "status Hunger 0.1", "status Weight 0.1", "die");
            Assert.Equal(0.2f, host.Character.refs.afflictions.statusSum, 3);
            Assert.False(host.Character.data.dead);

            // With god mode off, Injury 0.5 lifts the sum to 0.7 and die takes effect.
            Run(host, "set 免伤/免饥饿 免伤无敌 false", "status Injury 0.5", "die");
            Assert.Equal(0.7f, host.Character.refs.afflictions.statusSum, 3);
            Assert.True(host.Character.data.dead);
        }

        /// <summary>
        /// Splitting on the text gives one more piece than the number of times it occurs.
        /// </summary>
        private static int Count(string log, string text) => log.Split(text).Length - 1;

        [Fact]
        public void Master_MarksItself_AndBroadcastsOnJoinChangeAndEnter()
        {
            Host host = Start();
            // Creating a room marks the local player and broadcasts once.
            string log = Run(host, "create");
            Assert.Contains("[标记]", log);
            Assert.Equal(1, Count(log, "[同步]"));
            // A changed value is broadcast once, carrying the new multiplier 2.5.
            Assert.Equal(1, Count(Run(host, "set 体力上限 上限倍率(%) 250"), "[同步] 收到房主广播 倍率=2.5"));
            // A player entering triggers one more broadcast.
            Assert.Equal(1, Count(Run(host, "enter"), "[同步]"));
            Assert.Contains("[标记]", Run(host, "leave", "create"));
        }

        [Fact]
        public void Client_TakesTheModdedMastersValues()
        {
            Host host = Start();
            // A modded master's broadcast gives multiplier 2 with infinite stamina, so a 0.5 climb
            // leaves 2. The local entries then show the received values as percent and switches.
            Run(host, "join mod", "rpc 2 true false true true 0.8", "climb 0.5");
            Assert.Equal(2f, host.Character.data.currentStamina);
            Assert.Equal("200", Entry(host, "体力上限", "上限倍率(%)"));
            Assert.Equal("80", Entry(host, "独立负面条", "独立负面条上限(%)"));
            Assert.Equal("true", Entry(host, "免伤/免饥饿", "免伤无敌"));
        }

        [Fact]
        public void Authority_OnlyAModdedMasterOverridesLocalEdits()
        {
            Host host = Start();
            // Under a modded master, a local edit is refused with a [权限] log and the entry goes
            // back to 100.
            Assert.Contains("[权限]", Run(host, "create", "join mod", "set 体力上限 上限倍率(%) 300"));
            Assert.Equal("100", Entry(host, "体力上限", "上限倍率(%)"));
            Assert.Equal(1f, host.Character.GetMaxStamina());

            // 房主没装：本机说了算，但不广播
            Assert.DoesNotContain("[同步]", Run(host, "join", "set 体力上限 上限倍率(%) 300"));
            // Under the unmodded master, the local 300% gives a max of 3.
            Assert.Equal(3f, host.Character.GetMaxStamina());

            // Outside a room the local edit applies as well: 150% is a max of 1.5.
            Run(host, "leave", "set 体力上限 上限倍率(%) 150");
            Assert.Equal(1.5f, host.Character.GetMaxStamina());
        }

        [Fact]
        public void Menu_OpensOnTheHotkey_EditsEntries_ClosesOnEscape_AndReopens()
        {
            Host host = Start();
            // F8 opens the menu in the same frame, so the first print already lists its rows.
            Assert.Contains("[菜单] 独立负面条: 开 ON | 全房无限体力: 关 OFF", Run(host, "create", "key F8"));
            // Clicking toggles the switch, and typing 250 into the field sets the multiplier to
            // 250%.
            Run(host, "click 全房无限体力", "type 体力上限(%) 250");
            Assert.Equal("true", Entry(host, "体力上限", "全房无限体力"));
            Assert.Equal(2.5f, host.Character.GetMaxStamina());

            // Escape closes the menu, so Print finds no menu root and writes no menu line.
            Assert.DoesNotContain("[菜单]", Run(host, "key Escape"));
            // Reopened, the menu shows the toggled switch.
            Assert.Contains("[菜单] 独立负面条: 开 ON | 全房无限体力: 开 ON", Run(host, "key F8"));
            // The close button, which has no label row, shuts the menu as well.
            Assert.DoesNotContain("[菜单]", Run(host, "click 关闭 (ESC)"));
        }
    }
}
