using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimHolster;

// ============================================================
// Reload while running.
//
// Valheim's CheckRun clears the whole action queue as soon as you move, and the reload
// animation is driven from that queue - so a reload requested mid-run is simply deleted.
// The fix is a one-frame gate: only while CheckRun is on the stack, and only for a local
// player with the option on.
//
// Each lever has its own option:
//   speed   - loading takes less time
//   run     - the reload survives movement (the gate above)
//   ammo    - the reload refuses to start without ammo loaded
//
// ReloadAmmo (toggling loaded ammo) is a different action type and is never exempted by
// the gate, so it still needs you standing still.
// ============================================================

internal static class ReloadTweaks
{
    private static readonly FieldInfo ActionQueue = AccessTools.Field(typeof(Player), "m_actionQueue");
    private static readonly MethodInfo IsReloadQueued = AccessTools.Method(typeof(Player), "IsReloadActionQueued");

    /// <summary>
    /// This is the m_type value kept by ClearExceptReload. It must match the game's reload action.
    /// </summary>
    internal const int ReloadActionType = 2;

    // Read by the ReloadTweaks_ClearActionQueue_Patch prefix: CheckRun's own clear vs any other caller.
    [ThreadStatic]
    internal static bool InCheckRun;

    internal static bool Active(Player p)
    {
        return p != null && p == Player.m_localPlayer
            && HolsterConfig.Enabled.Value && HolsterConfig.ReloadWhileRunning.Value;
    }

    internal static bool Reloading(Player p)
    {
        // If the method was not found, nothing counts as reloading and the slowdown is never
        // lifted.
        return IsReloadQueued != null && (bool)IsReloadQueued.Invoke(p, null);
    }

    internal static void ClearExceptReload(Player p)
    {
        // The queue is read as a plain IList, so the element type need not be known here.
        if (!(ActionQueue?.GetValue(p) is IList queue)) return;
        // Walking backwards keeps RemoveAt from shifting entries not yet visited.
        for (int i = queue.Count - 1; i >= 0; i--)
        {
            object element = queue[i];
            if (element == null) { queue.RemoveAt(i); continue; }

            // The field is looked up once from the first non-null element and reused. If it is
            // missing, nothing matches and every entry is removed, as in a full clear.
            if (_typeField == null) _typeField = AccessTools.Field(element.GetType(), "m_type");
            bool isReload = _typeField != null && Convert.ToInt32(_typeField.GetValue(element)) == ReloadActionType;
            if (!isReload) queue.RemoveAt(i);
        }
    }

    private static FieldInfo _typeField;
}

// Run: stamp the window before CheckRun, release it after (via finalizer).
[HarmonyPatch(typeof(Player), nameof(Player.CheckRun))]
internal static class ReloadTweaks_CheckRun_Patch
{
    /// <summary>
    /// The flag is set on every call, so it stays false for other players or when the option is
    /// off.
    /// </summary>
    private static void Prefix(Player __instance) { ReloadTweaks.InCheckRun = ReloadTweaks.Active(__instance); }
    /// <summary>
    /// The finalizer runs even if CheckRun throws, so the flag never leaks into a later clear from
    /// another caller.
    /// </summary>
    private static Exception Finalizer(Exception __exception) { ReloadTweaks.InCheckRun = false; return __exception; }
}

// Gate: during CheckRun (moving / auto-run / auto-walk), keep a reload in the queue.
[HarmonyPatch(typeof(Player), nameof(Player.ClearActionQueue))]
internal static class ReloadTweaks_ClearActionQueue_Patch
{
    private static bool Prefix(Player __instance)
    {
        if (!ReloadTweaks.InCheckRun) return true;
        ReloadTweaks.ClearExceptReload(__instance);
        // Returning false skips the original clear, and the filtered removal stands in for it.
        return false;
    }
}

// While a reload is queued, drop the minor-action slowdown so the player keeps moving
// at full speed. Only a queued reload lifts it - every other minor action still slows.
[HarmonyPatch(typeof(Player), nameof(Player.InMinorActionSlowdown))]
internal static class ReloadTweaks_Slowdown_Patch
{
    private static void Postfix(Player __instance, ref bool __result)
    {
        // This only turns true into false and never adds a slowdown.
        if (__result && ReloadTweaks.Active(__instance) && ReloadTweaks.Reloading(__instance))
            __result = false;
    }
}

// Reload speed: shorten GetWeaponLoadingTime for reload weapons only.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime))]
internal static class ReloadTweaks_LoadingTime_Patch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        if (!HolsterConfig.Enabled.Value) return;
        if (!__instance.m_shared.m_attack.m_requiresReload) return;
        float speed = HolsterConfig.ReloadSpeed.Value;
        // A speed at or below 0.01, or within 0.001 of 1, leaves the time alone. Speed 2 turns a 2
        // s load into 1 s.
        if (speed <= 0.01f || Mathf.Abs(speed - 1f) <= 0.001f) return;
        __result /= speed;
    }
}

// Needs ammo: Valheim starts the reload action whenever the weapon is equipped and not
// loaded, even with no ammo in the pack. Refuse to queue the action and say so instead.
[HarmonyPatch(typeof(Player), nameof(Player.QueueReloadAction))]
internal static class ReloadTweaks_NeedsAmmo_Patch
{
    /// <summary>
    /// This holds the weapon last warned about, so the message shows once per weapon and not on
    /// every retry.
    /// </summary>
    private static ItemDrop.ItemData _warned;

    private static bool Prefix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return true;
        if (!HolsterConfig.Enabled.Value || !HolsterConfig.ReloadNeedsAmmo.Value) return true;

        ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload) return true;

        string ammo = weapon.m_shared.m_ammoType;
        // A reload weapon with no ammo type is never gated.
        if (string.IsNullOrEmpty(ammo)) return true;
        if (__instance.GetInventory().GetAmmoItem(ammo, null) != null)
        {
            // Resetting the warning lets it show again the next time ammo runs out.
            _warned = null;
            return true;
        }

        if (_warned != weapon)
        {
            _warned = weapon;
            __instance.Message(MessageHud.MessageType.Center, "$msg_outof " + ammo, 0, null);
        }
        // Returning false skips QueueReloadAction, so no reload action is queued.
        return false;
    }
}
