/*
 * Harmony patches that carry out the synced switches, plus the receiver that writes the master's
 * broadcast into SyncState. Every patch reads SyncState each time the patched method is called, so
 * a change takes effect on the next call.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakStaminaHost
{
    // 每个角色挂上接收房主广播的组件（PUN 在 view 所在物体的组件上找 [PunRPC] 方法）。
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class CharacterAwakePatch
    {
        /// <summary>
        /// Added to every character, so an RPC sent through any character's view finds a receiver.
        /// </summary>
        private static void Postfix(Character __instance) => __instance.gameObject.AddComponent<StaminaSyncReceiver>();
    }

    // 接收房主广播（参数顺序与 Broadcast 一致），写入全房实际生效值。
    internal sealed class StaminaSyncReceiver : MonoBehaviour
    {
        [PunRPC]
        private void RPC_SetStaminaMultiplier(float mult, bool infinite, bool noHunger, bool godMode, bool extraBar, float extraCap)
        {
            // SyncState is static, so a broadcast received on any one character sets the values
            // for the whole client.
            SyncState.MaxMultiplier = mult;
            SyncState.Infinite = infinite;
            SyncState.NoHunger = noHunger;
            SyncState.GodMode = godMode;
            SyncState.ExtraBar = extraBar;
            SyncState.ExtraBarCap = extraCap;
            StaminaHostPlugin.Log.LogInfo($"[同步] 收到房主广播 倍率={mult} 无限={infinite} 免饥饿={noHunger} 免伤={godMode} 独立={extraBar} 独立上限={extraCap}");
        }
    }

    // 全房无限体力：不消耗体力，体力条保持满格。
    [HarmonyPatch(typeof(Character), nameof(Character.UseStamina))]
    internal static class UseStaminaPatch
    {
        private static bool Prefix(Character __instance, ref bool __result)
        {
            if (!SyncState.Infinite) return true;
            // Refills to the current max, which already includes the multiplier postfix: at 250%
            // the bar stays at 2.5.
            __instance.data.currentStamina = __instance.GetMaxStamina();
            __result = true;
            return false;
        }
    }

    // 免饥饿：饥饿不再累加；免伤无敌：除饥饿与负重外的负面都不再累加。
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
    internal static class AddStatusPatch
    {
        private static bool Prefix(CharacterAfflictions.STATUSTYPE statusType)
        {
            bool hunger = statusType == CharacterAfflictions.STATUSTYPE.Hunger;
            if (SyncState.NoHunger && hunger) return false;
            // With god mode on, Poison is skipped while Weight and Hunger still add. Hunger is
            // stopped only by the no-hunger switch.
            return !(SyncState.GodMode && !hunger && statusType != CharacterAfflictions.STATUSTYPE.Weight);
        }
    }

    // 免伤无敌：不会死亡。
    [HarmonyPatch(typeof(Character), nameof(Character.DieInstantly))]
    internal static class DieInstantlyPatch
    {
        private static bool Prefix() => !SyncState.GodMode;
    }
}
