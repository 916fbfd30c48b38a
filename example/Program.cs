// 示例（启动入口）：代替 BepInEx 与游戏做宿主的那部分——建插件物体并挂上插件、生成本地角色，
// 然后每行一条命令、跑一帧，打印角色、房间，以及打开着的菜单。命令见 README。
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakStaminaHost.Example
{
    /// <summary>
    /// Feeds standard input to the host one line at a time until end of input. A command that
    /// throws, such as one missing an argument or holding a number that does not parse, is printed
    /// as an error, and the loop goes on with the next line.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Building the host sets up a fresh scene, so the first print already shows the loaded
            // plugin and a full stamina bar before any command is read.
            var host = new Host();
            host.Print();
            for (string line; (line = Console.ReadLine()) != null;)
            {
                // When input is piped, the terminal does not show the commands, so each one is
                // echoed to keep commands and their output together in the transcript.
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                try { host.Do(line); }
                catch (Exception e) { Console.WriteLine($"[示例] 命令有误：{e.Message}"); }
            }
        }
    }

    /// <summary>
    /// Plays the loader and the game for one session and owns the plugin and the local character.
    /// Each command is followed by one StubLoop frame, so the plugin's Update can react before the
    /// state is printed.
    /// </summary>
    public sealed class Host
    {
        public readonly StaminaHostPlugin Plugin;
        public readonly Character Character;

        /// <summary>
        /// The order matters: the scene is emptied before anything is built, and the character is
        /// made after the plugin, so Character.Awake already runs patched and gets the
        /// StaminaSyncReceiver that the rpc command needs.
        /// </summary>
        public Host()
        {
            // 新的游戏进程：场景、房间与补丁都从头开始
            StubLoop.Reset();
            // Drops every patch still registered under this id by an earlier host in the same
            // process, such as the previous test's host, so the plugin can patch again without
            // each prefix and postfix running twice.
            new Harmony("com.peakstaminahost.mod").UnpatchAll("com.peakstaminahost.mod");
            // A new local player carries no custom properties, so no mark from a previous session
            // survives.
            PhotonNetwork.LocalPlayer = new Player();
            Leave();
            // BepInEx：建插件物体，挂上插件（Awake）
            Plugin = new GameObject("BepInEx_Manager").AddComponent<StaminaHostPlugin>();
            // 游戏：生成本地玩家的角色
            Character = new GameObject("Character", typeof(PhotonView), typeof(CharacterAfflictions), typeof(Character)).GetComponent<Character>();
            // Character.Update clamps stamina and updates passedOut only for this character.
            Character.localCharacter = Character;
        }

        // 一条命令，然后跑一帧并打印
        public void Do(string line)
        {
            // Repeated spaces give no empty words. A blank line still runs a frame and prints,
            // which gives the plugin one more Update.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (w.Length == 0 ? "" : w[0])
            {
                case "": break;
                // The local player becomes master client of the new room.
                case "create": Join(PhotonNetwork.LocalPlayer); break;
                case "join":
                    var master = new Player();
                    // With the argument mod, the master carries the PSH_Mod_v property, so Print
                    // reports a modded master. A plain join gives a master without it.
                    if (w.Length > 1 && w[1] == "mod") master.CustomProperties["PSH_Mod_v"] = "1.11.1";
                    Join(master);
                    break;
                case "leave": Leave(); break;
                case "enter":
                    // Tells every active PUN callbacks behaviour that a new player arrived, as PUN
                    // does for each listener in the room.
                    foreach (var callbacks in UnityEngine.Object.FindObjectsOfType<MonoBehaviourPunCallbacks>()) callbacks.OnPlayerEnteredRoom(new Player());
                    break;
                case "rpc":
                    // Arguments follow StaminaSyncReceiver's order: multiplier, infinite, no
                    // hunger, god mode, separate bar, bar cap, e.g. rpc 2 true false true true
                    // 0.8. Fewer than six values throws before any call.
                    Character.refs.view.RPC("RPC_SetStaminaMultiplier", RpcTarget.All,
                        Number(w[1]), bool.Parse(w[2]), bool.Parse(w[3]), bool.Parse(w[4]), bool.Parse(w[5]), Number(w[6]));
                    break;
                case "climb": Character.UseStamina(Number(w[1])); break;
                case "status": Character.refs.afflictions.AddStatus(Enum.Parse<CharacterAfflictions.STATUSTYPE>(w[1], true), Number(w[2])); break;
                case "die": Character.DieInstantly(); break;
                // The key counts as pressed only in the frame that ends this command and is then
                // released.
                case "key": Input.Press(Enum.Parse<KeyCode>(w[1], true)); break;
                // The label may contain spaces, so the remaining words are joined back, as in
                // click 关闭 (ESC).
                case "click": Control(string.Join(" ", w[1..])).GetComponent<Button>().onClick.Invoke(); break;
                case "type":
                    // 输入时字段获得焦点（至少过一帧），离开字段时提交
                    TMP_InputField input = Control(w[1]).GetComponent<TMP_InputField>();
                    input.isFocused = true;
                    // Words after the field label are joined with single spaces; with none, the
                    // field is emptied.
                    input.text = w.Length > 2 ? string.Join(" ", w[2..]) : "";
                    StubLoop.RunFrame();
                    input.isFocused = false;
                    input.onEndEdit.Invoke(input.text);
                    break;
                // 像暂停菜单的 MOD SETTINGS 那样改配置项
                case "set": Plugin.Config[w[1], w[2]].SetSerializedValue(w.Length > 3 ? w[3] : ""); break;
                // An unknown command runs no frame and prints nothing more.
                default: Console.WriteLine($"[示例] 未知命令：{w[0]}"); return;
            }
            // Every handled command, even a blank line, is followed by exactly one frame, so what
            // the plugin does in Update shows in this print.
            StubLoop.RunFrame();
            Print();
        }

        // 进房（像服务器那样设置房间状态）
        private static void Join(Player master)
        {
            // 换房间：先离开当前房间，插件在房间外过一帧
            if (PhotonNetwork.InRoom)
            {
                // Leaving first and running a frame outside any room lets the plugin see the
                // change of room, instead of one room state silently replacing the other.
                Leave();
                StubLoop.RunFrame();
            }
            PhotonNetwork.InRoom = true;
            PhotonNetwork.MasterClient = master;
            // Only create, which passes the local player itself, makes this client master.
            PhotonNetwork.IsMasterClient = master == PhotonNetwork.LocalPlayer;
        }

        private static void Leave()
        {
            PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
            PhotonNetwork.MasterClient = null;
            // Clears the local mark, so creating a room after leaving marks the player again.
            PhotonNetwork.LocalPlayer.CustomProperties.Clear();
        }

        /// <summary>
        /// Invariant culture, so 0.5 parses the same under any system locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
        /// <summary>
        /// At most two decimals with trailing zeros dropped: 2.5 prints as 2.5, 1 as 1, 0.333 as
        /// 0.33.
        /// </summary>
        private static string Show(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        public void Print()
        {
            var statuses = new List<string>();
            foreach (CharacterAfflictions.STATUSTYPE type in Enum.GetValues<CharacterAfflictions.STATUSTYPE>())
            {
                float amount = Character.refs.afflictions.GetCurrentStatus(type);
                // Only afflictions above zero are listed; if there are none, 无 is printed.
                if (amount > 0f) statuses.Add($"{type}={Show(amount)}");
            }
            Console.WriteLine($"[角色] 体力 {Show(Character.data.currentStamina)}/{Show(Character.GetMaxStamina())} | 负面 {(statuses.Count == 0 ? "无" : string.Join(" ", statuses))} | 倒地={Character.data.passedOut} | 死亡={Character.data.dead}");
            if (!PhotonNetwork.InRoom) Console.WriteLine("[房间] 离线");
            else Console.WriteLine($"[房间] 房主={(PhotonNetwork.IsMasterClient ? "本机" : "他人")} 房主有mod={PhotonNetwork.MasterClient.CustomProperties.ContainsKey("PSH_Mod_v")} 本机标记={(PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue("PSH_Mod_v", out object mark) ? mark : "无")}");
            var rows = new List<string>();
            foreach (var (label, control) in Rows())
            {
                // 输入框显示其文字，按钮显示按钮上的字；无标签的按钮（关闭）只显示一次
                string value = control.GetComponent<TMP_InputField>()?.text ?? control.GetComponentInChildren<TMP_Text>().text;
                // A row whose label equals its shown text, such as the close button without a
                // label, is printed once, in brackets.
                rows.Add(label == value ? $"[{label}]" : $"{label}: {value}");
            }
            if (rows.Count > 0) Console.WriteLine("[菜单] " + string.Join(" | ", rows));
        }

        // 打开着的菜单面板：每个标签后面紧跟它的按钮或输入框；没有标签的按钮（关闭）用按钮上的字
        private static IEnumerable<(string label, GameObject control)> Rows()
        {
            GameObject root = GameObject.Find("PSH_QuickMenu");
            // Find only sees active objects, so a closed menu yields no rows and Print writes no
            // menu line.
            if (root == null) yield break;
            // Rows are read from the first child of the menu root, in child order.
            Transform panel = root.transform.GetChild(0);
            string label = null;
            for (int i = 0; i < panel.childCount; i++)
            {
                GameObject child = panel.GetChild(i).gameObject;
                if (child.GetComponent<Button>() == null && child.GetComponent<TMP_InputField>() == null)
                {
                    // A child that is neither a button nor an input field is a label and names the
                    // next control.
                    label = child.GetComponent<TMP_Text>().text;
                    continue;
                }
                // A control without a preceding label is named by its own text. A label is used up
                // after one control.
                yield return (label ?? child.GetComponentInChildren<TMP_Text>().text, child);
                label = null;
            }
        }

        private static GameObject Control(string label)
        {
            foreach (var (rowLabel, control) in Rows())
                if (rowLabel == label) return control;
            // Thrown when no row carries the label; Main prints the message and the session goes
            // on.
            throw new ArgumentException($"菜单里没有「{label}」（菜单打开了吗？）");
        }
    }
}
