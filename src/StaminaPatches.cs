using HarmonyLib;

namespace PeakStaminaHost
{
    // 全房无限体力：不消耗体力，体力条保持满格。
    [HarmonyPatch(typeof(Character), nameof(Character.UseStamina))]
    internal static class UseStaminaPatch
    {
        private static bool Prefix(Character __instance, ref bool __result)
        {
            if (!SyncState.Infinite) return true;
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
