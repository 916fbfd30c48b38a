/*
 * Hooks postfixes onto the game's stamina maximum and pass-out check. Both read SyncState after
 * the original has run, so the room-wide values replace the game's own results.
 */
using HarmonyLib;

namespace PeakStaminaHost
{
    // 体力数值补丁（在 PatchAll 之后手动应用）：体力上限倍率 + 独立负面条。
    internal static class PeakStatsExPatch
    {
        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.GetMaxStamina)),
                postfix: new HarmonyMethod(typeof(PeakStatsExPatch), nameof(MaxStaminaPostfix)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(CharacterAfflictions), nameof(CharacterAfflictions.shouldPassOut)),
                postfix: new HarmonyMethod(typeof(PeakStatsExPatch), nameof(ShouldPassOutPostfix)));
        }

        // 独立负面条开：负面不再压体力上限（基数为 1）；再乘上限倍率。
        private static void MaxStaminaPostfix(ref float __result)
        {
            // With the bar on and a multiplier of 2.5, the max is 2.5 whatever the afflictions.
            // With it off, afflictions of 0.5 and a multiplier of 1 leave 0.5.
            if (SyncState.ExtraBar) __result = 1f;
            __result *= SyncState.MaxMultiplier;
        }

        // 独立负面条开：负面总和到达独立上限才倒地；关：沿用游戏原判定。
        private static void ShouldPassOutPostfix(CharacterAfflictions __instance, ref bool __result)
        {
            if (SyncState.ExtraBar) __result = __instance.statusSum >= SyncState.ExtraBarCap;
        }
    }
}
