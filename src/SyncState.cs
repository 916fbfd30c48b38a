/*
 * Process-wide statics shared by the receiver and all patches. The defaults are multiplier 1,
 * every switch off, and the separate bar on with a cap of 0.5.
 */
namespace PeakStaminaHost
{
    // 全房实际生效的数值：本地应用 / 房主广播写入，补丁读取。
    internal static class SyncState
    {
        internal static float MaxMultiplier = 1f;   // 体力上限倍率
        internal static bool Infinite;              // 全房无限体力
        internal static bool NoHunger;              // 免饥饿
        internal static bool GodMode;               // 免伤无敌
        internal static bool ExtraBar = true;       // 独立负面条
        internal static float ExtraBarCap = 0.5f;   // 独立负面条倒地阈值（0.1~1）
    }
}
