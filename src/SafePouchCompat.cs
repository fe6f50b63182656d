/*
 * Bridges by reflection to an optional Safe Pouch plugin, so the holster code can see items in the
 * pouch and pick shields from it. Init resolves the plugin's members once, and sets _plugin only
 * when every one resolves; until then the lookups return null or false. State gives access to the
 * local player's pouch only while it is unlocked, and InventoryFor, AllItems and Contains build on
 * it. A Harmony postfix on the pouch UI's Refresh redraws badges. ShieldAssist picks the strongest
 * marked shield across the main inventory and the pouch, then equips or removes it.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimHolster {
    internal static class SafePouchCompat {
        internal const string Guid = "local.valheim.safepouch";
        static object _plugin;
        static System.Reflection.MethodInfo _state, _store;
        static System.Reflection.FieldInfo _inventory, _ui, _slots;
        static System.Reflection.PropertyInfo _locked;
        static bool _warned;
        internal static System.Reflection.MethodInfo RefreshMethod;

        internal static void Init() {
            // Returns quietly when the plugin isn't loaded, so no warning is logged in that case.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || !info.Instance)
                return;
            try {
                System.Type type = info.Instance.GetType();
                _state = AccessTools.Method(type, nameof(State), new[] { typeof(Player) });
                _ui = AccessTools.Field(type, "_ui");
                System.Type stateType = type.Assembly.GetType("SafePouch.PouchState");
                System.Type uiType = type.Assembly.GetType("SafePouch.PouchUi");
                _inventory = AccessTools.Field(stateType, nameof(Inventory));
                _locked = AccessTools.Property(stateType, "Locked");
                _store = AccessTools.Method(stateType, "Store", System.Type.EmptyTypes);
                _slots = AccessTools.Field(uiType, "_slots");
                RefreshMethod = AccessTools.Method(uiType, "Refresh", new[] { stateType });
                // Any unresolved member aborts setup, and _plugin stays null, so State and Slots
                // keep returning null even though some fields may already hold members.
                if (_state == null || _ui == null || _inventory == null || _locked == null || _store == null
                    || _slots == null || RefreshMethod == null)
                    throw new System.MissingMemberException("Unsupported Safe Pouch API.");
                _plugin = info.Instance;
                Plugin.Log.LogInfo("Safe Pouch compatibility enabled.");
            }
            catch (System.Exception e) {
                // Clearing RefreshMethod makes the patch's Prepare return false, so the Refresh
                // postfix is never applied.
                RefreshMethod = null;
                Warn(e);
            }
        }

        static void Warn(System.Exception error) {
            // Only the first failure is logged, so repeated calls don't flood the log. The inner
            // message is preferred because reflective Invoke wraps thrown errors in a
            // TargetInvocationException.
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning("Safe Pouch compatibility unavailable: "
                + (error.InnerException?.Message ?? error.Message));
        }

        static object State(Player player) {
            // Only the local player's pouch is read, except in the main menu, where any player
            // passes. A locked state is treated as no pouch at all.
            if (_plugin == null || !player || player != Player.m_localPlayer && !MenuHelper.InMainMenu) return null;
            try {
                object state = _state.Invoke(_plugin, new object[] { player });
                return state != null && !(bool)_locked.GetValue(state) ? state : null;
            }
            catch (System.Exception e) {
                Warn(e);
                return null;
            }
        }

        internal static Inventory InventoryFor(Player player) => State(player) is object state
            ? (Inventory)_inventory.GetValue(state) : null;

        internal static System.Collections.Generic.IEnumerable<ItemDrop.ItemData> AllItems(
            Inventory main, Player owner = null) {
            if (main == null) yield break;
            foreach (ItemDrop.ItemData item in main.GetAllItems()) yield return item;
            // Pouch items are added only when main is the owner's own inventory; a null owner
            // falls back to the local player. Items already in main are skipped, so none is
            // yielded twice.
            if (!owner) owner = Player.m_localPlayer;
            if (!owner || main != owner.GetInventory()) yield break;
            Inventory pouch = InventoryFor(owner);
            if (pouch == null || pouch == main) yield break;
            foreach (ItemDrop.ItemData item in pouch.GetAllItems()) {
                if (!main.ContainsItem(item)) yield return item;
            }
        }

        internal static bool Contains(Humanoid owner, ItemDrop.ItemData item) {
            if (owner == null || item == null) return false;
            if (owner.GetInventory()?.ContainsItem(item) == true) {
                return true;
            }
            // Falls back to the pouch only for players, since other humanoids have none here.
            return owner is Player player && InventoryFor(player)?.ContainsItem(item) == true;
        }

        /// <summary>
        /// Yields null when compatibility is off or the plugin's UI field holds nothing.
        /// </summary>
        static InventoryElement[] Slots()
            => _plugin != null && _ui.GetValue(_plugin) is object ui
                ? (InventoryElement[])_slots.GetValue(ui) : null;

        internal static bool OwnsElement(InventoryElement element)
            => element && Slots()?.Contains(element) == true;

        internal static ItemDrop.ItemData HoveredItem(InventoryElement element) {
            if (!OwnsElement(element)) return null;
            // The element's grid position indexes the pouch inventory directly, so a slot at (2,1)
            // returns whatever item sits at x=2, y=1 of the pouch.
            Vector2i position = element.Position;
            return InventoryFor(Player.m_localPlayer)?.GetItemAt(position.x, position.y);
        }

        internal static void StoreMark(ItemDrop.ItemData item) {
            // Does nothing unless the item is in the current unlocked pouch; only then is Store
            // called on the pouch state, with no arguments.
            if (State(Player.m_localPlayer) is not object state
                || !((Inventory)_inventory.GetValue(state)).ContainsItem(item)) return;
            try {
                _store.Invoke(state, null);
            }
            catch (System.Exception e) {
                Warn(e);
            }
        }

        internal static void RefreshBadges(object ui) {
            try {
                if (InventoryFor(Player.m_localPlayer) is Inventory inventory) {
                    MarkBadge.RefreshSlots(inventory, (InventoryElement[])_slots.GetValue(ui));
                }
            }
            catch (System.Exception e) {
                Warn(e);
            }
        }
    }

    [HarmonyPatch]
    internal static class SafePouch_Refresh_Patch {
        /// <summary>
        /// Harmony evaluates Prepare at patch time, so Init must run before patching or the postfix
        /// is never applied.
        /// </summary>
        static bool Prepare() => SafePouchCompat.RefreshMethod != null;
        static System.Reflection.MethodBase TargetMethod() => SafePouchCompat.RefreshMethod;
        static void Postfix(object __instance) => SafePouchCompat.RefreshBadges(__instance);
    }

    internal static class ShieldAssist {
        public static ItemDrop.ItemData FindBest(Humanoid humanoid) {
            Inventory inventory = humanoid.GetInventory();
            if (inventory == null) return null;
            ItemDrop.ItemData best = null;
            float bestBlock = float.MinValue;
            foreach (ItemDrop.ItemData item in SafePouchCompat.AllItems(inventory, humanoid as Player)) {
                // Skips items that are not shields, shields that are not marked, and durable
                // shields worn down to zero.
                if (!HolsterLogic.IsShield(item) || !HolsterLogic.IsMarked(item)
                    || item.m_shared.m_useDurability && item.m_durability <= 0f) continue;
                float block = item.GetBaseBlockPower(item.m_quality);
                // The strict comparison keeps the first of equal shields. With two shields at
                // block 20, the earlier one stays, and main inventory items come before pouch
                // items.
                if (block > bestBlock) { best = item; bestBlock = block; }
            }
            return best;
        }

        public static void TryEquip(Humanoid humanoid, ItemDrop.ItemData weapon) {
            // Acts only for a one-handed weapon with an empty left hand, and not for axes when
            // NoShieldWithAxe is set.
            if (!HolsterConfig.AutoEquipShield.Value || !HolsterLogic.IsOneHandWeapon(weapon)
                || VanillaAccess.LeftItem(humanoid) != null
                || HolsterConfig.NoShieldWithAxe.Value && weapon.m_shared.m_skillType == Skills.SkillType.Axes)
                return;
            ItemDrop.ItemData shield = FindBest(humanoid);
            // If the best shield is already equipped, there is nothing to do.
            if (shield == null || shield.m_equipped) return;
            // The previous Busy value is restored rather than cleared, so a caller that had
            // already set it keeps it. The finally block restores it even if EquipItem throws.
            bool wasBusy = HolsterLogic.Busy;
            HolsterLogic.Busy = true;
            try {
                humanoid.EquipItem(shield, false);
            }
            finally {
                HolsterLogic.Busy = wasBusy;
            }
        }

        public static void TryUnequip(Humanoid humanoid) {
            if (!HolsterConfig.AutoUnequipShield.Value) return;
            ItemDrop.ItemData shield = VanillaAccess.LeftItem(humanoid);
            // Removes only a marked shield, and keeps it while the right hand still holds a
            // one-handed weapon.
            if (!HolsterLogic.IsShield(shield) || !HolsterLogic.IsMarked(shield)
                || HolsterLogic.IsOneHandWeapon(VanillaAccess.RightItem(humanoid))) return;
            bool wasBusy = HolsterLogic.Busy;
            HolsterLogic.Busy = true;
            try {
                humanoid.UnequipItem(shield, false);
            }
            finally {
                HolsterLogic.Busy = wasBusy;
            }
        }
    }
}
