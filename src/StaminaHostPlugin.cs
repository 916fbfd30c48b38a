/*
 * Keeps one set of stamina and affliction settings in BepInEx config entries, turns them into
 * SyncState values, and has the Photon master client send them to everyone through the RPC
 * "RPC_SetStaminaMultiplier". Each frame, Update first decides authority: offline, being master,
 * or being a client whose master lacks the PSH_Mod_v player property. With authority, config
 * changes found by polling set a pending flag, and Update then runs ApplyLocal and, on the master,
 * Broadcast. Without authority, the entries are rewritten from SyncState, so local edits snap
 * back. RoomCallbacks rebroadcasts when someone joins, and QuickMenuController's hotkey panel
 * writes the same entries, so its edits follow the same path.
 */
using System;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PeakStaminaHost
{
    /// <summary>
    /// The GUID also names the Harmony instance in Awake, and the version string is repeated as
    /// literals in the load log and in the PSH_Mod_v property value.
    /// </summary>
    [BepInPlugin("com.peakstaminahost.mod", "PeakStaminaHost", "1.11.1")]
    // 依赖 PEAKLib.ModConfig：装了它暂停菜单会自动收集并展示所有配置项（带滚动条），
    // 不装也不影响联机（联机不靠菜单，靠 RPC 广播）。
    [BepInDependency("com.github.PEAKModding.PEAKLib.ModConfig", BepInDependency.DependencyFlags.SoftDependency)]
    public class StaminaHostPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so the logger can be reached without the plugin instance; it is assigned at the
        /// start of Awake and is null before that.
        /// </summary>
        internal static new ManualLogSource Log;

        /// <summary>
        /// Kept as text so a decimal percentage can be typed; ParseMultiplier turns it into the
        /// multiplier. The entries are internal so QuickMenuController can bind its rows to them.
        /// </summary>
        internal ConfigEntry<string> _capPercent;
        internal ConfigEntry<bool> _hostInfinite;
        internal ConfigEntry<bool> _noHunger;
        internal ConfigEntry<bool> _godMode;
        internal ConfigEntry<bool> _extraBar;
        internal ConfigEntry<string> _extraBarCapPercent;

        // 呼出独立设置菜单的快捷键（游戏内不弹暂停菜单也能改；菜单一打开锁定人物，故同键/ESC 关闭）。
        internal ConfigEntry<KeyCode> _menuHotkey;

        /// <summary>
        /// Set on entering a room and on an authorized change; Update clears it right after
        /// ApplyLocal, whether or not a broadcast follows.
        /// </summary>
        private bool _pending;
        /// <summary>
        /// Holds last frame's PhotonNetwork.InRoom, so Update can act once on each entry to and
        /// exit from a room.
        /// </summary>
        private bool _wasInRoom;
        /// <summary>
        /// Makes ClearLocalHunger run once per off-to-on switch of SyncState.NoHunger, not every
        /// frame.
        /// </summary>
        private bool _noHungerApplied;
        /// <summary>
        /// True only while SyncConfigEntriesFromState writes entries, so SettingChanged raised by
        /// those writes is ignored.
        /// </summary>
        private bool _suppressConfigEvents;

        // 设备标记：房主/客机写入自定义属性 PSH_Mod_v，
        // 供他人识别设备是否装有本模组。
        private const string ModPropKey = "PSH_Mod_v";
        /// <summary>
        /// Reset when leaving a room, so the property is written again in the next room.
        /// </summary>
        private bool _propMarked;

        // ── 轮询式配置变更检测：
        // Update 每帧读 Value 缓存比较，不单靠 ConfigEntry.SettingChanged 事件
        // （菜单改了值但事件没触发 → 本地和广播都没跟上 → 客机一直发旧默认导致回弹）。
        private bool _pollInit;
        /// <summary>
        /// Snapshots of the entry values from the previous poll; PollConfigChanged compares against
        /// these, not against SyncState.
        /// </summary>
        private string _lastCap;
        private string _lastExtraCap;   // 独立负面条上限（百分数字符串）
        private bool _lastInfinite;
        private bool _lastNoHunger;
        private bool _lastGodMode;
        private bool _lastExtra;          // 独立负面条开关

        /// <summary>
        /// Binds the six settings and the hotkey, hooks change events, applies Harmony patches and
        /// adds the two helper components to the plugin's own GameObject.
        /// </summary>
        public void Awake()
        {
            Log = Logger;

            _capPercent = Config.Bind("体力上限", "上限倍率(%)", "100",
                new ConfigDescription("所有玩家体力上限倍率（房主改，全房生效）。文本框直接输入百分数：2.5=原版2.5%(一丝)、100=原版、200=2倍、500=5倍，每2.5都能调。输入值÷100即倍率。"));
            _hostInfinite = Config.Bind("体力上限", "全房无限体力", false,
                new ConfigDescription("开启后全房玩家攀爬不消耗体力（等效游戏内置无限体力），体力条保持满格。"));
            _noHunger = Config.Bind("免伤/免饥饿", "免饥饿", false,
                new ConfigDescription("开启后全房角色饥饿状态不再累加，且不因饥饿压体力上限、不晕倒/饿死。"));
            _godMode = Config.Bind("免伤/免饥饿", "免伤无敌", false,
                new ConfigDescription("开启后全房角色不受伤害性状态累加、不会死亡。适合配合一丝体力玩纯体力挑战。"));
            _extraBar = Config.Bind("独立负面条", "独立负面条", true,
                new ConfigDescription("开（默认）：负重/饥饿/伤害等负面条独立于体力条、不压体力上限，负面条满到下方「独立负面条上限」才倒地——拿再重的道具体力上限也不缩，更轻松爬山。\n关：贴体力条（原版）——负面条压体力上限，体力条低于负面条就倒地。"));
            _extraBarCapPercent = Config.Bind("独立负面条", "独立负面条上限(%)", "50",
                new ConfigDescription("仅独立负面条开启时生效。文本框输入负面条倒地阈值：50=负面条到一半倒下(默认)、100=几乎不因负面倒下(最宽松)、10=很严。范围10-100，输入超范围自动钳制。"));

            // 呼出独立设置菜单的快捷键（F8 默认，可改成任意键）。
            _menuHotkey = Config.Bind("快捷键", "设置菜单呼出键", KeyCode.F8,
                new ConfigDescription("游戏中按该键呼出本插件独立设置面板（开关/文本框直接调，自动锁定人物并显示鼠标），再按一次或按 ESC 关闭。默认 F8，可在此改成任意键。"));

            // These handlers only log and set _pending; PollConfigChanged in Update is the second
            // path, so a change is still applied if an event is not seen.
            _capPercent.SettingChanged += (_, e) => OnSettingChanged("上限倍率", e);
            _hostInfinite.SettingChanged += (_, e) => OnSettingChanged("全房无限", e);
            _noHunger.SettingChanged += (_, e) => OnSettingChanged("免饥饿", e);
            _godMode.SettingChanged += (_, e) => OnSettingChanged("免伤", e);
            _extraBar.SettingChanged += (_, e) => OnSettingChanged("独立负面条", e);
            _extraBarCapPercent.SettingChanged += (_, e) => OnSettingChanged("独立上限", e);

            Harmony harmony = new Harmony("com.peakstaminahost.mod");
            // PatchAll applies the attribute-marked patches in this assembly;
            // PeakStatsExPatch.Apply then receives the same Harmony instance.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            PeakStatsExPatch.Apply(harmony);

            // Both components find the plugin with GetComponent, so they must sit on this
            // GameObject.
            gameObject.AddComponent<RoomCallbacks>();
            // 独立设置菜单（快捷键呼出，游戏内也能改）。
            gameObject.AddComponent<QuickMenuController>();
            Log.LogInfo($"PeakStaminaHost v1.11.1 loaded。配置在 暂停菜单 → MOD SETTINGS（ModConfig 自动收集），或按 {_menuHotkey.Value} 呼出独立面板；联机仅房主改配置并广播全房。");
        }

        private void Update()
        {
            // 免饥饿：本地一次性清掉饥饿状态，维持无饥饿。
            if (SyncState.NoHunger && !_noHungerApplied)
            {
                // Reads SyncState, the applied value, not the config entry, so the clear follows
                // whatever ApplyLocal or Broadcast last set.
                _noHungerApplied = true;
                ClearLocalHunger();
            }
            else if (!SyncState.NoHunger)
            {
                _noHungerApplied = false;
            }

            bool inRoom = PhotonNetwork.InRoom;
            // Entering a room forces one apply pass and, on the master, a broadcast of the current
            // settings.
            if (inRoom && !_wasInRoom)
            {
                _wasInRoom = true;
                _pending = true; // 进房时推一次（房主会广播；客机会从房主属性读取）
            }
            if (!inRoom && _wasInRoom)
            {
                _wasInRoom = false;
                // Clearing the marker flag here makes EnsureModProperty run again after rejoining.
                _propMarked = false; // 退房后下次进房重新标记
            }

            // 标记设备：进房后写入自定义属性（一次）。
            if (inRoom && !_propMarked) EnsureModProperty();

            // 只有有权限同步的设备（房主 / 单房）才广播；
            // 非房主装 mod 时忽略本地改动，让房主为准并强制同步到本地。
            // 权限判定：用「房主是否装了 mod（MasterHasMod）」而非「本机有 mod」——
            // 只有房主装了 mod 时房主才是权威；房主没装时每人各自独立（客机也说了算）。
            bool hasAuthority = HasLocalAuthority();
            // PollConfigChanged runs only with authority, so its snapshots freeze while authority
            // is lost; entries rewritten from SyncState in that time count as changes once
            // authority returns.
            if (hasAuthority && PollConfigChanged())
                _pending = true;
            else if (!hasAuthority)
                SyncConfigEntriesFromState(); // 把本地配置框拉回实际生效值（非权威方忽略本地改动）

            // ApplyLocal comes before Broadcast so SyncState and the entries are normalized first;
            // the master broadcasts only when it has a local character, and otherwise waits for
            // the next change or joining player.
            if (!_pending) return;
            ApplyLocal();
            _pending = false;
            if (inRoom && PhotonNetwork.IsMasterClient && Character.localCharacter != null)
                Broadcast();
        }

        // 设置面板改动时记下日志（含新值，便于定位是否被覆盖）。
        // 真正的广播由 Update 里“始终按实际生效值”去广播，避免显示值与实际值不一致。
        private void OnSettingChanged(string label, EventArgs e)
        {
            // 非权威方时 Update 会把值同步回配置框，可能再次触发本回调；
            // 反馈阶段不再记「变更」日志/不再 _pending，避免误报 + 损耗。
            if (_suppressConfigEvents) return;

            // The new value is read only for the log; a cast that fails leaves it null.
            object newVal = (e as SettingChangedEventArgs)?.ChangedSetting?.BoxedValue;
            // A rejected edit is rewritten at once; Update would also revert it on the next frame.
            if (!HasLocalAuthority())
            {
                Log.LogInfo($"[权限] 非房主不可修改设置，已忽略 {label} 的本地改动（本地值={newVal}）");
                SyncConfigEntriesFromState(); // 立即把试图修改的值拉回、随后强制同步
                return;
            }
            Log.LogInfo($"[配置变更] {label} 新值={newVal}");
            _pending = true;
        }

        // 是否有权限同步配置：
        // 房主：总是权威。
        // 客机：若房主装了本模组 → 房主是权威（改设置无效，被强制同步）；
        //       若房主没装 → 每人各自独立（客机也能自己开无限/免伤等，不广播也不强制）。
        private bool HasLocalAuthority()
        {
            // 离线 / 单房也有权限：允许配置并应用到本地。
            if (!PhotonNetwork.InRoom) return true;
            // The master is always authoritative, even if it has not yet written its own marker
            // property.
            if (PhotonNetwork.IsMasterClient) return true;
            // Example: a client whose master shows PSH_Mod_v gets false and follows the master; if
            // the master lacks the key, every player decides locally and none broadcast.
            return !MasterHasMod();
        }

        // 房主是否装了本模组：读房主的玩家自定义属性 PSH_Mod_v（见 EnsureModProperty）。
        private static bool MasterHasMod()
        {
            // Only the presence of the key is tested; a missing master or property table counts as
            // not having the mod.
            var master = PhotonNetwork.MasterClient;
            return master != null
                && master.CustomProperties != null
                && master.CustomProperties.ContainsKey(ModPropKey);
        }

        // 房主/客机都在自己这边写入设备标记（仅首次），玩家自定义属性会自动同步给其他人，
        // 这样大家都能读到「房主装没装本模组」这一信息。
        private void EnsureModProperty()
        {
            // MasterHasMod checks only that the key exists; the version value is informational.
            // On a false return _propMarked stays false, so Update retries every frame while in
            // the room.
            if (PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [ModPropKey] = "1.11.1" }))
            {
                // Set only on success, so a failed call is retried on a later frame.
                _propMarked = true;
                Log.LogInfo("[标记] 已写入 mod 玩家属性 PSH_Mod_v=1.11.1");
            }
        }

        // 变更检测：比较「实际生效值」是否变化，而不是看事件。
        private bool PollConfigChanged()
        {
            // The first call only seeds the snapshots and reports no change, so startup values are
            // applied by entering a room or by a later edit.
            if (!_pollInit)
            {
                _pollInit = true;
                _lastCap = _capPercent.Value;
                _lastExtraCap = _extraBarCapPercent.Value;
                _lastInfinite = _hostInfinite.Value;
                _lastNoHunger = _noHunger.Value;
                _lastGodMode = _godMode.Value;
                _lastExtra = _extraBar.Value;
                return false;
            }
            // Every differing field updates its snapshot and logs; several can change in one frame
            // and still give a single true.
            bool changed = false;
            if (_capPercent.Value != _lastCap) { _lastCap = _capPercent.Value; Log.LogInfo($"[轮询检测] 上限倍率实际值变化={_lastCap}"); changed = true; }
            if (_hostInfinite.Value != _lastInfinite) { _lastInfinite = _hostInfinite.Value; Log.LogInfo($"[轮询检测] 全房无限实际值变化={_lastInfinite}"); changed = true; }
            if (_noHunger.Value != _lastNoHunger) { _lastNoHunger = _noHunger.Value; Log.LogInfo($"[轮询检测] 免饥饿实际值变化={_lastNoHunger}"); changed = true; }
            if (_godMode.Value != _lastGodMode) { _lastGodMode = _godMode.Value; Log.LogInfo($"[轮询检测] 免伤实际值变化={_lastGodMode}"); changed = true; }
            if (_extraBar.Value != _lastExtra) { _lastExtra = _extraBar.Value; Log.LogInfo($"[轮询检测] 独立负面条实际值变化={_lastExtra}"); changed = true; }
            if (_extraBarCapPercent.Value != _lastExtraCap) { _lastExtraCap = _extraBarCapPercent.Value; Log.LogInfo($"[轮询检测] 独立上限实际值变化={_lastExtraCap}"); changed = true; }
            return changed;
        }

        // 本地应用配置。无论房主还是客机都调用这里。
        private void ApplyLocal()
        {
            // Example: "250" becomes 2.5, "abc" becomes 1, and "900" is capped at 5.
            SyncState.MaxMultiplier = ParseMultiplier(_capPercent.Value);
            SyncState.Infinite = _hostInfinite.Value;
            SyncState.NoHunger = _noHunger.Value;
            SyncState.GodMode = _godMode.Value;
            SyncState.ExtraBar = _extraBar.Value;
            // Example: "5" becomes 0.05 and is clamped up to 0.1; "0" falls back to 0.5.
            SyncState.ExtraBarCap = ParseExtraCap(_extraBarCapPercent.Value);
            Log.LogInfo($"[ApplyLocal] 倍率={SyncState.MaxMultiplier} 无限={SyncState.Infinite} 免饥饿={SyncState.NoHunger} 免伤={SyncState.GodMode} 独立={SyncState.ExtraBar} 独立上限={SyncState.ExtraBarCap}");
            // Writes the normalized forms back, for example "900" to "500". The next poll sees
            // that as a change, so one extra apply pass runs before the values settle.
            SyncConfigEntriesFromState();           // 让设置面板显示与实际生效值一致
        }

        // 反馈阶段：把配置框改成当前 SyncState。
        // 注意只在值真的不同才写回，避免触发无意义的循环。
        private void SyncConfigEntriesFromState()
        {
            // The flag is reset in finally so an exception in a setter cannot leave events muted.
            _suppressConfigEvents = true;
            try
            {
                // Example: a multiplier of 0.025 is written as "2.5" and 1 as "100", because
                // PctFormat drops trailing zeros.
                SetString(_capPercent, (SyncState.MaxMultiplier * 100f).ToString(PctFormat, CultureInfo.InvariantCulture));
                SetString(_extraBarCapPercent, (SyncState.ExtraBarCap * 100f).ToString(PctFormat, CultureInfo.InvariantCulture));
                SetBool(_hostInfinite, SyncState.Infinite);
                SetBool(_noHunger, SyncState.NoHunger);
                SetBool(_godMode, SyncState.GodMode);
                SetBool(_extraBar, SyncState.ExtraBar);
            }
            finally
            {
                _suppressConfigEvents = false;
            }
        }

        // 只在值真的不同才写回 ConfigEntry（防循环）。
        private static void SetString(ConfigEntry<string> entry, string value)
        {
            // An entry is written only when its value differs, so unchanged entries are not
            // rewritten.
            if (entry.Value != value) entry.Value = value;
        }
        private static void SetBool(ConfigEntry<bool> entry, bool value)
        {
            if (entry.Value != value) entry.Value = value;
        }

        /// <summary>
        /// Sends the current entries to every player, including the sender, through the local
        /// character's PhotonView.
        /// </summary>
        private void Broadcast()
        {
            if (Character.localCharacter == null) return;
            // Uses refs.view when the refs object exists and falls back to the character's
            // photonView otherwise; either can be null, which aborts the send.
            var pv = Character.localCharacter.refs != null ? Character.localCharacter.refs.view : Character.localCharacter.photonView;
            if (pv == null) return;
            // Parsed from the entries rather than read from SyncState, so the send carries the
            // same clamping as ApplyLocal.
            float mult = ParseMultiplier(_capPercent.Value);
            float extraCap = ParseExtraCap(_extraBarCapPercent.Value);
            // The argument order float, four bools, float must match the RPC receiver's
            // parameters.
            pv.RPC(
                "RPC_SetStaminaMultiplier",
                RpcTarget.All,
                mult,
                _hostInfinite.Value,
                _noHunger.Value,
                _godMode.Value,
                _extraBar.Value,
                extraCap
            );
            // 顺带确保房主自己的值已更新
            SyncState.MaxMultiplier = mult;
            // SyncState is set here too, so the master holds the sent values even before its own
            // RPC call is handled.
            SyncState.Infinite = _hostInfinite.Value;
            SyncState.NoHunger = _noHunger.Value;
            SyncState.GodMode = _godMode.Value;
            SyncState.ExtraBar = _extraBar.Value;
            SyncState.ExtraBarCap = extraCap;
        }

        // 免饥饿：清掉本地饥饿状态
        private static void ClearLocalHunger()
        {
            // Does nothing if there is no local character or its afflictions reference is missing.
            Character ch = Character.localCharacter;
            if (ch != null && ch.refs != null && ch.refs.afflictions != null)
                ch.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0f, true);
        }

        // 百分数输入 → 倍率：2.5（单位 %）= 原版 2.5%（一丝），100=原版，200=2倍
        private static float ParseMultiplier(string s)
        {
            // Zero, negative and non-numeric text all fall through to 1; "NaN" parses but fails
            // the > 0 test.
            if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float pct)
                && pct > 0f)
            {
                // Example: "800" or "Infinity" both become 500, giving a multiplier of 5.
                if (pct > 500f) pct = 500f; // 上限 500% = 5 倍
                return pct / 100f;
            }
            return 1f; // 非法输入视为 原版
        }

        /// <summary>
        /// Up to two decimals with no trailing zeros, for example 2.5 and 100.
        /// </summary>
        private const string PctFormat = "0.##";

        // 负面条上限（独立负面条模式）：输入百分数字符串 → 倍率，钳制在 [0.1, 1.0]
        // （10%~100% 倒地阈值）；非法输入回落默认 0.5（50%）。
        private static float ParseExtraCap(string s)
        {
            // Unlike ParseMultiplier, there is no separate cap step; the clamp below sets both
            // limits.
            if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float pct)
                && pct > 0f)
            {
                // Example: "5" gives 0.05 and is raised to 0.1, and "150" is lowered to 1. Zero or
                // negative input skips the clamp and returns 0.5 instead of 0.1.
                return Mathf.Clamp(pct / 100f, 0.1f, 1f);
            }
            return 0.5f;
        }

        // 有玩家进房时重新广播给全房。
        internal void ReBroadcastToRoom() => Broadcast();
    }

    // 新玩家进房后房主重新广播配置，避免客机一直用默认值。
    internal sealed class RoomCallbacks : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// Rebroadcasts the full settings so the new player gets them; players already in the room
        /// receive them again.
        /// </summary>
        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            // Only the master's copy acts; other clients ignore joins.
            if (!PhotonNetwork.IsMasterClient) return;
            // Broadcast does not check _pending; it sends the current entries whenever a local
            // character exists.
            GetComponent<StaminaHostPlugin>()?.ReBroadcastToRoom();
        }
    }

    // ============================================================
    // 快捷键呼出的独立设置菜单（基于游戏 UI 基类 MenuWindow，
    // 锁人物 + 原版鼠标 + 黑底 Canvas）。
    // F8 呼出，开关/文本框直接调；改动走原配置框 → 权限校验（非房主不广播）→ 广播。
    // ============================================================
    internal sealed class QuickMenuController : MonoBehaviour
    {
        /// <summary>
        /// Found on the same GameObject in Awake; if it is missing, Update does nothing.
        /// </summary>
        private StaminaHostPlugin _plugin;
        private TMP_FontAsset _font;
        private GameObject _root;            // 菜单根（挂 QuickMenuWindow 组件）
        private RectTransform _panel;
        private QuickMenuWindow _window;     // game 的 MenuWindow 子类，负责锁人物 + 鼠标
        private BoolRow[] _bools;
        private TextRow[] _texts;
        /// <summary>
        /// Reads the window's own state, so closing through ESC in the base class is seen without
        /// going through CloseMenu.
        /// </summary>
        private bool _isOpen => _window != null && _window.isOpen; // 以窗口自身状态为准（ESC 经 MenuWindow 关闭时也对）

        // 反射拿 game 的 MenuWindow.Open/Close（非公开实例方法）。
        private static readonly MethodInfo OpenMethod  = typeof(MenuWindow).GetMethod("Open",  BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// If either reflection lookup fails, the field is null and the ?. calls below silently
        /// skip opening or closing.
        /// </summary>
        private static readonly MethodInfo CloseMethod = typeof(MenuWindow).GetMethod("Close", BindingFlags.NonPublic | BindingFlags.Instance);

        private void Awake()
        {
            _plugin = GetComponent<StaminaHostPlugin>();
        }

        private void Update()
        {
            // Without the plugin there is no hotkey entry to read, so the controller stays idle.
            if (_plugin == null) return;

            // 呼出 / 关闭（默认 F8，可在 Config 改）。
            if (Input.GetKeyDown(_plugin._menuHotkey.Value))
            {
                // The same key toggles the menu either way.
                if (_isOpen) CloseMenu();
                else OpenMenu();
            }

            // Runs every frame while open, so reverted or normalized values appear in the panel
            // within a frame.
            if (_isOpen) RefreshValues(); // 开着时同步配置框实际值（非权威方显示回弹值）
        }

        private void OpenMenu()
        {
            // Builds the UI on first use only; if no font is found, nothing is built and the next
            // key press tries again.
            BuildIfNeeded();
            if (_root == null || _window == null) return;
            RefreshValues();
            // Values are refreshed before opening, so the panel never shows stale text.
            OpenMethod?.Invoke(_window, null); // game 的 MenuWindow.Open：锁人物 + 鼠标
        }

        // 关掉菜单恢复游戏
        private void CloseMenu()
        {
            // Clears the UI selection so a button or field does not keep keyboard focus after the
            // menu closes.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            CloseMethod?.Invoke(_window, null); // MenuWindow.Close()：game 的原版关菜单（恢复人物 + 鼠标）
        }

        // ---------------- 构建 UI ----------------

        private void BuildIfNeeded()
        {
            // Built once and reused; later calls return at once.
            if (_root != null) return;
            _font = GetFont();
            // Stopping here leaves _root null, which makes OpenMenu return.
            if (_font == null) return;

            // 菜单自己开一个 Canvas（覆盖暂停菜单）。
            GameObject root = new GameObject("PSH_QuickMenu",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Parenting to the plugin object keeps the menu alive as long as the plugin.
            root.transform.SetParent(transform, false);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A screen-space overlay with sort order 9999 draws above canvases with lower order,
            // such as the pause menu.
            canvas.sortingOrder = 9999;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Scales from a 1920x1080 reference; 0.5 weights width and height equally.
            scaler.matchWidthOrHeight = 0.5f;

            // 用 game 的 MenuWindow 子类负责锁人物 + 恢复鼠标。
            _window = root.AddComponent<QuickMenuWindow>();

            // 面板 580x500，锚到 Canvas 中心。
            GameObject pObj = NewUIObject("Panel", root.transform);
            // The default RectTransform anchors are centered, so a zero anchored position puts the
            // 580x500 panel in the middle.
            _panel = pObj.GetComponent<RectTransform>();
            _panel.anchoredPosition = Vector2.zero;
            _panel.sizeDelta = new Vector2(580f, 500f);
            pObj.AddComponent<Image>().color = new Color(0.09f, 0.10f, 0.12f, 0.97f);

            // 标题
            MakeText("Title", _panel, "PeakStaminaHost 设置", 30f, new Vector2(0f, 205f), new Vector2(540f, 44f),
                TextAlignmentOptions.Center, Color.white);

            // 布尔开关（点击按钮切换）
            _bools = new[]
            {
                new BoolRow { label = "独立负面条",   entry = _plugin._extraBar },
                new BoolRow { label = "全房无限体力", entry = _plugin._hostInfinite },
                new BoolRow { label = "免饥饿",       entry = _plugin._noHunger },
                new BoolRow { label = "免伤无敌",     entry = _plugin._godMode },
            };
            // Rows are 52 units apart; this array must have one entry per item in _bools.
            float[] ys = { 140f, 88f, 36f, -16f };
            for (int i = 0; i < _bools.Length; i++)
            {
                MakeLabel(_panel, _bools[i].label, ys[i]);
                Button b = MakeButton(_panel, new Vector2(120f, ys[i]), new Vector2(200f, 44f), new Color(0.40f, 0.22f, 0.24f, 1f));
                _bools[i].button      = b;
                _bools[i].buttonImage = b.GetComponent<Image>();
                _bools[i].buttonText  = b.GetComponentInChildren<TextMeshProUGUI>();
                // Copying the row into a local makes each closure hold its own row instead of the
                // shared loop index.
                var row = _bools[i];
                // Toggling writes the config entry, so the change goes through OnSettingChanged
                // and the poll, and is reverted on non-authoritative clients.
                b.onClick.AddListener(() => { row.entry.Value = !row.entry.Value; });
            }

            // 文本框
            _texts = new[]
            {
                new TextRow { label = "体力上限(%)",  entry = _plugin._capPercent },
                new TextRow { label = "独立条上限(%)", entry = _plugin._extraBarCapPercent },
            };
            // Continues the same 52-unit spacing below the last toggle row.
            float[] tys = { -68f, -120f };
            for (int i = 0; i < _texts.Length; i++)
            {
                MakeLabel(_panel, _texts[i].label, tys[i]);
                TMP_InputField input = MakeInputField(_panel, new Vector2(120f, tys[i]), new Vector2(200f, 44f));
                _texts[i].input = input;
                var row = _texts[i];
                // The raw text goes into the entry; ApplyLocal later writes back the clamped form,
                // for example "900" to "500".
                input.onEndEdit.AddListener(v => { row.entry.Value = v; });
            }

            // 关闭
            Button close = MakeButton(_panel, new Vector2(0f, -195f), new Vector2(200f, 46f), new Color(0.20f, 0.28f, 0.42f, 1f));
            // The close button's text is set once; the toggle buttons get theirs from
            // RefreshValues.
            close.GetComponentInChildren<TextMeshProUGUI>().text = "关闭 (ESC)";
            close.onClick.AddListener(CloseMenu);

            // _root is assigned only at the end, and the canvas starts hidden until the window
            // opens.
            _root = root;
            _root.SetActive(false);
        }

        // 把本地配置框的实际值同步到面板（菜单开着时调用）
        private void RefreshValues()
        {
            // The off color matches the one given to MakeButton, so a refreshed off button looks
            // the same as a new one.
            foreach (var b in _bools)
            {
                bool v = b.entry.Value;
                b.buttonText.text = v ? "开 ON" : "关 OFF";
                b.buttonImage.color = v ? new Color(0.18f, 0.52f, 0.27f, 1f) : new Color(0.40f, 0.22f, 0.24f, 1f);
            }
            foreach (var t in _texts)
            {
                // A focused field is skipped so text being typed is not overwritten every frame.
                if (!t.input.isFocused && t.input.text != t.entry.Value)
                    t.input.text = t.entry.Value;
            }
        }

        // ---------------- UI 构件 ----------------

        private TMP_FontAsset GetFont()
        {
            // Borrows the font of a HUD text from the game when available, otherwise TMP's
            // default; both can be null.
            if (GUIManager.instance != null && GUIManager.instance.heroDayText != null)
                return GUIManager.instance.heroDayText.font;
            return TMP_Settings.defaultFontAsset;
        }

        private GameObject NewUIObject(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        // 行标签：垂直居中、行内左侧（pivot=(0,.5)，锚在行左边缘中心）
        private void MakeLabel(RectTransform parent, string text, float y)
        {
            // With pivot (0, 0.5), x = -270 is the label's left edge, 20 units inside the 580-wide
            // panel; the 240-wide label ends at -30, and the 200-wide control at x = 120 spans 20
            // to 220.
            MakeText(text, parent, text, 20f, new Vector2(-270f, y), new Vector2(240f, 44f),
                TextAlignmentOptions.Left, Color.white, new Vector2(0f, 0.5f));
        }

        /// <summary>
        /// All text objects use _font, so BuildIfNeeded must set it before any Make call.
        /// </summary>
        private TextMeshProUGUI MakeText(string name, Transform parent, string text, float fontSize,
            Vector2 anchoredPos, Vector2 size, TextAlignmentOptions align, Color color, Vector2 pivot = default)
        {
            GameObject go = NewUIObject(name, parent);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            t.font = _font;
            t.fontSize = fontSize;
            t.text = text;
            t.alignment = align;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.color = color;
            RectTransform rt = go.GetComponent<RectTransform>();
            // A pivot of (0, 0) equals the default argument, so it is treated as "not given" and
            // becomes the center.
            rt.pivot = pivot == default ? new Vector2(0.5f, 0.5f) : pivot;
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta = size;
            return t;
        }

        private Button MakeButton(Transform parent, Vector2 pos, Vector2 size, Color bgColor)
        {
            GameObject go = NewUIObject("Button", parent);
            Image img = go.AddComponent<Image>(); img.color = bgColor;
            Button b = go.AddComponent<Button>();
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchoredPosition = pos; rt.sizeDelta = size;

            GameObject lbl = NewUIObject("Label", go.transform);
            TextMeshProUGUI t = lbl.AddComponent<TextMeshProUGUI>();
            t.font = _font; t.fontSize = 20f; t.alignment = TextAlignmentOptions.Center;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            RectTransform lrt = lbl.GetComponent<RectTransform>();
            // The label is stretched over the whole button; its text starts empty.
            lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one; lrt.offsetMin = Vector2.zero; lrt.offsetMax = Vector2.zero;
            return b;
        }

        private TMP_InputField MakeInputField(Transform parent, Vector2 pos, Vector2 size)
        {
            GameObject go = NewUIObject("InputField", parent);
            go.AddComponent<Image>().color = new Color(0.13f, 0.14f, 0.16f, 1f);
            TMP_InputField input = go.AddComponent<TMP_InputField>();
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;

            // Text area
            GameObject textWrap = NewUIObject("Text", go.transform);
            TextMeshProUGUI txt = textWrap.AddComponent<TextMeshProUGUI>();
            txt.font = _font;
            txt.fontSize = 20f;
            txt.alignment = TextAlignmentOptions.Left;
            txt.textWrappingMode = TextWrappingModes.NoWrap;
            RectTransform txtRt = textWrap.GetComponent<RectTransform>();
            txtRt.anchorMin = Vector2.zero;
            txtRt.anchorMax = Vector2.one;
            // Insets the text 10 units left and right and 4 units top and bottom inside the field.
            txtRt.offsetMin = new Vector2(10f, 4f);
            txtRt.offsetMax = new Vector2(-10f, -4f);

            // Placeholder
            GameObject phWrap = NewUIObject("Placeholder", go.transform);
            TextMeshProUGUI ph = phWrap.AddComponent<TextMeshProUGUI>();
            ph.font = _font;
            ph.fontSize = 20f;
            ph.alignment = TextAlignmentOptions.Left;
            ph.textWrappingMode = TextWrappingModes.NoWrap;
            ph.fontStyle = FontStyles.Italic;
            ph.color = new Color(1f, 1f, 1f, 0.4f);
            ph.text = "输入百分数";
            RectTransform phRt = phWrap.GetComponent<RectTransform>();
            phRt.anchorMin = Vector2.zero;
            phRt.anchorMax = Vector2.one;
            phRt.offsetMin = new Vector2(10f, 4f);
            phRt.offsetMax = new Vector2(-10f, -4f);

            // These links tell the input field which texts to show; without them it has nothing to
            // display.
            input.textComponent = txt;
            input.placeholder = ph;
            // Restricts typing to a single-line decimal number; the parsers still handle anything
            // that gets through.
            input.contentType = TMP_InputField.ContentType.DecimalNumber;
            input.lineType = TMP_InputField.LineType.SingleLine;
            return input;
        }

        // ---------------- 行数据 ----------------

        private sealed class BoolRow
        {
            /// <summary>
            /// Pairs a label and its bool entry with the button, text and image made for it in
            /// BuildIfNeeded, which RefreshValues later updates.
            /// </summary>
            public string label;
            public ConfigEntry<bool> entry;
            public Button button;
            public TextMeshProUGUI buttonText;
            public Image buttonImage;
        }

        /// <summary>
        /// Pairs a label and its text entry with the input field made for it; onEndEdit writes to
        /// the entry and RefreshValues writes back from it.
        /// </summary>
        private sealed class TextRow
        {
            public string label;
            public ConfigEntry<string> entry;
            public TMP_InputField input;
        }
    }

    // 独立设置菜单窗口（game 的原版菜单基类）。
    // openOnStart=false：启动时关着，由 F8 控制。
    // closeOnUICancel=true：ESC / UICancel 可关菜单。
    internal sealed class QuickMenuWindow : MenuWindow
    {
        public override bool openOnStart => false;      // 启动时关着，由 F8 控制
        /// <summary>
        /// ESC closes through the base class, not through CloseMenu; the controller reads isOpen.
        /// </summary>
        public override bool closeOnUICancel => true;   // ESC / UICancel 可关菜单 + 恢复游戏
    }
}
