/*
 * Keeps the player's holster state: shared flags that mark the mod's own equip calls, the last
 * weapon used in each hand, and the hidden-hand slots reached through VanillaAccess. The swap,
 * equip, empty-hands and auto-shield routines share one pattern. They read the current hands and
 * hidden slots, set Busy, unequip, equip the new items, and recheck every hidden slot with
 * StillHolsterable. Then they refresh the visuals, and a finally block clears Busy. Predicates on
 * item type, skill and a custom-data mark decide what may be holstered or shown on the wheel.
 * ApplyHipOffset uses mesh bounds and config values to orient and place a holstered weapon on the
 * hip.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;

namespace ValheimHolster
{
    /// <summary>
    /// Toda a mecânica do coldre: guardar e tirar armas e escudos, marcar itens, trocar
    /// os visuais e posicionar as armas no quadril. Os hooks do Harmony chamam estes métodos.
    /// </summary>
    internal static class HolsterLogic
    {
        /// <summary>Guarda uma chamada interna do mod, para os hooks não se confundirem com o jogador.</summary>
        public static bool Busy;

        /// <summary>Tecla de ocultar armas pressionada neste frame.</summary>
        public static bool HideKeyThisFrame;

        /// <summary>Profundidade do EquipItem em execução.</summary>
        public static int EquipDepth;

        /// <summary>Chamada vinda do próprio mod (evita loop ao fazer a tecla de ocultar do mod).</summary>
        public static bool ModCall;

        /// <summary>Bloqueia o esconde/mostra do vanilla (tirar/guardar arma).</summary>
        public static bool SuppressVanillaHide;

        /// <summary>Última arma da direita usada.</summary>
        public static ItemDrop.ItemData LastRight;

        /// <summary>Última arma da esquerda usada.</summary>
        public static ItemDrop.ItemData LastLeft;

        /// <summary>Chave do CustomData que o mod dual wield usa para marcar o item da mão esquerda.</summary>
        public const string DualWieldLeftKey = "morgnar.dualwield.lefthand";

        /// <summary>GUID do mod Valheim Dual Wield.</summary>
        public const string DualWieldGuid = "morgnar.valheimdualwield";

        /// <summary>Chave do CustomData usada para marcar um item como "fica no corpo".</summary>
        public const string CustomDataKey = "ValheimHolster.Marked";

        /// <summary>True quando o personagem é o do jogador local.</summary>
        public static bool IsLocal(Humanoid h)
        {
            // The explicit null check matters: with no local player, a null h would otherwise
            // compare equal to a null m_localPlayer and return true.
            return h != null && h == Player.m_localPlayer;
        }

        /// <summary>True quando o mod deve agir (ligado e personagem do jogador).</summary>
        public static bool IsActive(Humanoid h)
        {
            // The config switch is read first, so with the mod off the player lookup is skipped
            // entirely.
            return HolsterConfig.Enabled.Value && IsLocal(h);
        }

        /// <summary>Ferramentas (tocha, ferramenta, picareta, vara de pesca) não contam como arma.</summary>
        public static bool IsTool(ItemDrop.ItemData item)
        {
            // A null item or one without shared data is never treated as a tool.
            var s = item?.m_shared;
            if (s == null)
            {
                return false;
            }

            // Items whose type is Torch or Tool count as tools by type alone.
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Torch ||
                s.m_itemType == ItemDrop.ItemData.ItemType.Tool)
            {
                return true;
            }

            // Pickaxes and fishing rods are caught by skill type, so they count as tools even when
            // their item type is not Torch or Tool.
            return s.m_skillType == Skills.SkillType.Pickaxes ||
                   s.m_skillType == Skills.SkillType.Fishing;
        }

        /// <summary>True quando o item é empunhável (arma, arco, escudo, tocha ou ferramenta).</summary>
        public static bool IsHandItem(ItemDrop.ItemData item)
        {
            var s = item?.m_shared;
            if (s == null)
            {
                return false;
            }

            // Only the listed hand types qualify; any other item type falls through and returns
            // false.
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True quando o item pode ser guardado no coldre: empunhável e, ligado o modo seletivo,
        /// marcado. Ferramentas dependem do toggle próprio (Segurar ferramentas).
        /// </summary>
        public static bool CanHolster(ItemDrop.ItemData item)
        {
            // Non-hand items are rejected before any config is consulted.
            if (!IsHandItem(item))
            {
                return false;
            }

            // Tools skip the marking rule: with HolsterTools on, an unmarked tool can be holstered
            // even when OnlyMarked is set.
            if (IsTool(item))
            {
                return HolsterConfig.HolsterTools.Value;
            }

            // Marks only matter in selective mode; with OnlyMarked off, every non-tool hand item
            // qualifies.
            if (HolsterConfig.OnlyMarked.Value && !IsMarked(item))
            {
                return false;
            }

            return true;
        }

        /// <summary>Arma de uma mão (ferramentas não contam).</summary>
        public static bool IsOneHandWeapon(ItemDrop.ItemData item)
        {
            // Requires the OneHandedWeapon type and rejects tools, so a one-handed item with the
            // Pickaxes or Fishing skill returns false.
            return item?.m_shared != null &&
                   item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon &&
                   !IsTool(item);
        }

        /// <summary>Escudo de qualquer tipo.</summary>
        public static bool IsShield(ItemDrop.ItemData item)
        {
            return item?.m_shared != null &&
                   item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        /// <summary>
        /// True quando a arma vai no quadril: arma de uma mão que não seja lança, picareta
        /// nem vara de pesca.
        /// </summary>
        public static bool GoesOnHip(ItemDrop.ItemData.SharedData s)
        {
            // Works on shared data rather than the item. Spears are excluded on top of the tool
            // skills, and torches and tool types already fail the type test.
            return s != null &&
                   s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon &&
                   s.m_skillType != Skills.SkillType.Spears &&
                   s.m_skillType != Skills.SkillType.Pickaxes &&
                   s.m_skillType != Skills.SkillType.Fishing;
        }

        /// <summary>True quando o item ainda está em posição de ser guardado sem causar problema.</summary>
        public static bool StillHolsterable(Humanoid h, ItemDrop.ItemData item)
        {
            // An equipped item is already in a hand, so it cannot also sit in a hidden slot.
            if (item == null || item.m_equipped)
            {
                return false;
            }

            // Rechecks the holster rules each time, so an item unmarked under OnlyMarked, or a
            // tool after HolsterTools is turned off, stops counting.
            if (!CanHolster(item))
            {
                return false;
            }

            // An item that was dropped or otherwise left the player's inventory is no longer
            // holsterable.
            Inventory inv = h.GetInventory();
            return inv != null && inv.ContainsItem(item);
        }

        /// <summary>Guarda a última arma de cada mão (ferramentas não contam).</summary>
        public static void RememberLast(Humanoid h, ItemDrop.ItemData right, ItemDrop.ItemData left)
        {
            // Only the local player's weapons are remembered; calls for other characters change
            // nothing.
            if (!IsLocal(h))
            {
                return;
            }

            // Tools and non-hand items never overwrite LastRight, so equipping a torch keeps the
            // previous right-hand weapon remembered.
            if (right != null && IsHandItem(right) && !IsTool(right))
            {
                LastRight = right;
            }

            // A real left-hand weapon replaces LastLeft directly.
            if (left != null && IsHandItem(left) && !IsTool(left))
            {
                LastLeft = left;
            }
            else if (right != null && IsHandItem(right) && !IsTool(right))
            {
                // When a real right weapon arrives with no usable left item, LastLeft is cleared.
                // For example, sword right and torch left gives LastRight = sword and LastLeft =
                // null, so a stale left item is not restored next to the new weapon.
                LastLeft = null;
            }
        }

        /// <summary>O item ainda é um "última arma" usável: não equipado e ainda no inventário do jogador.</summary>
        private static bool UsableLast(Humanoid h, ItemDrop.ItemData item)
        {
            // Unlike StillHolsterable, this skips CanHolster, so last-used weapons can come back
            // even after being unmarked or after a config change.
            if (item == null || item.m_equipped)
            {
                return false;
            }

            Inventory inv = h.GetInventory();
            return inv != null && inv.ContainsItem(item);
        }

        /// <summary>
        /// Guarda as armas da mão no coldre e tira as guardadas. Sem nada guardado, cai nas
        /// últimas armas usadas.
        /// </summary>
        public static bool SwapWithHolster(Humanoid h)
        {
            // Current hands and hidden slots are read up front, before any equip call changes
            // them.
            ItemDrop.ItemData right = VanillaAccess.RightItem(h);
            ItemDrop.ItemData left = VanillaAccess.LeftItem(h);
            ItemDrop.ItemData hiddenRight = VanillaAccess.HiddenRightItem(h);
            ItemDrop.ItemData hiddenLeft = VanillaAccess.HiddenLeftItem(h);

            // Arma guardada que sumiu do inventário não conta.
            if (!StillHolsterable(h, hiddenRight)) hiddenRight = null;
            // Hidden items that were equipped, dropped or no longer qualify are discarded before
            // deciding what to take out.
            if (!StillHolsterable(h, hiddenLeft)) hiddenLeft = null;

            // With nothing valid hidden, the last-used weapons act as the holster contents.
            if (hiddenRight == null && hiddenLeft == null)
            {
                hiddenRight = UsableLast(h, LastRight) ? LastRight : null;
                hiddenLeft = UsableLast(h, LastLeft) ? LastLeft : null;
                if (hiddenRight == null && hiddenLeft == null)
                {
                    // Returns false and leaves hands untouched when there is neither a hidden item
                    // nor a usable last weapon.
                    return false;
                }
            }

            // Busy covers the whole unequip/equip sequence, and the finally block resets it even
            // if one of the calls throws.
            Busy = true;
            try
            {
                if (right != null)
                {
                    h.UnequipItem(right, false);
                }

                if (left != null)
                {
                    h.UnequipItem(left, false);
                }

                // The hidden slots are cleared before equipping, so an item taken out of the
                // holster is not left recorded as hidden while in hand.
                VanillaAccess.HiddenRightItem(h) = null;
                VanillaAccess.HiddenLeftItem(h) = null;

                // The left item is equipped before the right one.
                if (hiddenLeft != null)
                {
                    h.EquipItem(hiddenLeft, true);
                }

                if (hiddenRight != null)
                {
                    h.EquipItem(hiddenRight, true);
                }

                // Items that were in hand become the new hidden items if still valid. One that was
                // re-equipped fails the check because it is equipped. Example: a sword in hand
                // with an axe hidden ends with the axe equipped and the sword hidden.
                VanillaAccess.HiddenRightItem(h) = StillHolsterable(h, right) ? right : null;
                VanillaAccess.HiddenLeftItem(h) = StillHolsterable(h, left) ? left : null;

                // Last values change only when something was in hand. An empty-hand swap keeps
                // them, and a null left hand is stored as null.
                if (right != null || left != null)
                {
                    LastRight = right;
                    LastLeft = left;
                }

                // Visuals are rebuilt only after the hidden slots hold their final values, and the
                // holster animation then plays.
                VanillaAccess.SetupVisEquipment(h);
                VanillaAccess.TriggerHolsterAnim(h);
            }
            finally
            {
                Busy = false;
            }

            return true;
        }

        /// <summary>
        /// Cached plugin check: -1 means not yet looked up, 1 installed, 0 absent. The first read
        /// fixes the answer for the rest of the session.
        /// </summary>
        private static int _dualWield = -1;

        /// <summary>True quando o mod Valheim Dual Wield está carregado.</summary>
        public static bool DualWieldInstalled
        {
            get
            {
                if (_dualWield < 0)
                {
                    _dualWield = Chainloader.PluginInfos.ContainsKey(DualWieldGuid) ? 1 : 0;
                }

                return _dualWield == 1;
            }
        }

        /// <summary>Arco e armas de duas mãos ocupam as duas mãos.</summary>
        private static bool UsesBothHands(ItemDrop.ItemData item)
        {
            // A null item or missing shared data counts as not two-handed.
            var s = item?.m_shared;
            if (s == null)
            {
                return false;
            }

            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
            }

            return false;
        }

        /// <summary>Marca ou desmarca o item como da mão esquerda para o mod dual wield.</summary>
        private static void SetDualLeftMark(ItemDrop.ItemData item, bool left)
        {
            // Null items are ignored, and the custom-data dictionary is created on demand so the
            // mark can always be written.
            if (item == null)
            {
                return;
            }

            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            if (left)
            {
                // The left mark is the key set to "1"; clearing it removes the key instead of
                // storing another value.
                item.m_customData[DualWieldLeftKey] = "1";
            }
            else
            {
                item.m_customData.Remove(DualWieldLeftKey);
            }
        }

        /// <summary>
        /// Equipa as armas escolhidas nas mãos, guardando no coldre as que saem. Escudo vai
        /// sempre para a esquerda; arma de uma mão só vai para a esquerda com o dual wield.
        /// </summary>
        public static void EquipHands(Player p, ItemDrop.ItemData pickR, ItemDrop.ItemData pickL)
        {
            // With nothing picked there is nothing to do.
            if (pickR == null && pickL == null)
            {
                return;
            }

            // Picks made during an attack or dodge are dropped, not queued.
            if (p.InAttack() || p.InDodge())
            {
                return;
            }

            ItemDrop.ItemData right = VanillaAccess.RightItem(p);
            ItemDrop.ItemData left = VanillaAccess.LeftItem(p);

            // The same item picked for both hands stays only in the right pick.
            if (pickR != null && pickR == pickL)
            {
                pickL = null;
            }

            // A shield picked for the right moves to the left pick. If a left item was already
            // picked, the shield is dropped from the picks: pickR = shield with pickL = axe leaves
            // only the axe.
            if (IsShield(pickR))
            {
                if (pickL == null)
                {
                    pickL = pickR;
                }

                pickR = null;
            }

            // Without the dual wield mod, a one-handed weapon cannot be held in the left. It moves
            // to the right pick when that is empty and is discarded otherwise.
            if (pickL != null && !DualWieldInstalled &&
                pickL.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
            {
                if (pickR == null)
                {
                    pickR = pickL;
                }

                pickL = null;
            }

            // A hand with no pick keeps whatever it holds now.
            ItemDrop.ItemData newRight = pickR ?? right;
            ItemDrop.ItemData newLeft = pickL ?? left;

            // A two-handed right item clears the left. The exception is when the only pick was for
            // the left, so the left pick survives to the check below.
            if (UsesBothHands(newRight))
            {
                newLeft = pickL != null && pickR == null ? pickL : null;
            }

            // A two-handed item that landed on the left is moved to the right. Example: picking a
            // bow for the left while holding a sword gives right = bow and left = empty.
            if (UsesBothHands(newLeft))
            {
                newRight = newLeft;
                newLeft = null;
            }

            // Guards against one item ending up in both hands after the moves above.
            if (newLeft != null && newLeft == newRight)
            {
                newLeft = null;
            }

            // Picking only a one-handed left item while a two-handed item is in hand drops the
            // two-hander, or the left pick would sit beside it.
            if (pickL != null && pickR == null && !UsesBothHands(pickL) && UsesBothHands(right))
            {
                // Example: holding a two-handed axe and picking a shield for the left keeps the
                // shield as newLeft and empties the right, so the axe goes to the holster.
                newRight = null;
            }

            // When the resolved hands match the current ones, nothing is unequipped and the hidden
            // slots stay as they are.
            if (newRight == right && newLeft == left)
            {
                return;
            }

            // The hidden slots are read before the changes so they can serve as fallbacks when
            // nothing new is holstered.
            ItemDrop.ItemData hiddenRight = VanillaAccess.HiddenRightItem(p);
            ItemDrop.ItemData hiddenLeft = VanillaAccess.HiddenLeftItem(p);

            Busy = true;
            try
            {
                // Both hands are emptied first, even when one item will be equipped again, so the
                // new layout starts from empty hands.
                if (right != null)
                {
                    p.UnequipItem(right, false);
                }

                if (left != null)
                {
                    p.UnequipItem(left, false);
                }

                if (newRight != null)
                {
                    // The right item loses any left mark before equipping, so an item that moved
                    // from left to right is no longer flagged for the left hand.
                    SetDualLeftMark(newRight, false);
                    p.EquipItem(newRight, true);
                }

                if (newLeft != null)
                {
                    SetDualLeftMark(newLeft, true);
                    // The second argument is true only when no right item was equipped just
                    // before.
                    p.EquipItem(newLeft, newRight == null);
                }

                // Leftovers are previous hand items that did not get re-equipped. An item that
                // only switched hands is equipped and is not a leftover.
                ItemDrop.ItemData leftOverRight = right != null && !right.m_equipped ? right : null;
                ItemDrop.ItemData leftOverLeft = left != null && !left.m_equipped ? left : null;

                // Each hidden slot prefers the item that just left that hand and otherwise keeps
                // the old hidden item if it is still valid. Example: swapping sword for axe with a
                // mace hidden puts the sword in the slot and drops the mace from it.
                VanillaAccess.HiddenRightItem(p) = StillHolsterable(p, leftOverRight) ? leftOverRight
                    : StillHolsterable(p, hiddenRight) ? hiddenRight : null;
                VanillaAccess.HiddenLeftItem(p) = StillHolsterable(p, leftOverLeft) ? leftOverLeft
                    : StillHolsterable(p, hiddenLeft) ? hiddenLeft : null;

                // Last weapons are updated only when something actually left the hands.
                if (leftOverRight != null || leftOverLeft != null)
                {
                    LastRight = leftOverRight;
                    LastLeft = leftOverLeft;
                }

                VanillaAccess.SetupVisEquipment(p);
            }
            finally
            {
                Busy = false;
            }

            // Runs only on the path that changed the hands; every early return skips it.
            ExtraHolster.MarkDirty();
        }

        /// <summary>Escudo do inventário com o maior bloqueio base, ignorando os quebrados.</summary>
        public static ItemDrop.ItemData FindBestShield(Humanoid h)
        {
            // Without an inventory there is no shield to return.
            Inventory inv = h.GetInventory();
            if (inv == null)
            {
                return null;
            }

            ItemDrop.ItemData best = null;
            // Starting from float.MinValue lets any intact shield win the first comparison.
            float bestBlock = float.MinValue;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (!IsShield(item))
                {
                    continue;
                }

                // Only shields that use durability can be excluded as broken; those with
                // durability 0 or below are skipped.
                if (item.m_shared.m_useDurability && item.m_durability <= 0f)
                {
                    continue;
                }

                // Blocks are compared using each shield's own quality. The strict comparison keeps
                // the first shield found on a tie, in the inventory's item order.
                float block = item.GetBaseBlockPower(item.m_quality);
                if (block > bestBlock)
                {
                    bestBlock = block;
                    best = item;
                }
            }

            return best;
        }

        /// <summary>Equipa o melhor escudo na esquerda quando uma arma de uma mão entra na direita.</summary>
        public static void TryAutoEquipShield(Humanoid h, ItemDrop.ItemData weapon)
        {
            // Fires only when the option is on and the incoming weapon is one-handed, which
            // excludes tools.
            if (!HolsterConfig.AutoEquipShield.Value || !IsOneHandWeapon(weapon))
            {
                return;
            }

            // An occupied left hand is never replaced.
            if (VanillaAccess.LeftItem(h) != null)
            {
                return;
            }

            // With NoShieldWithAxe on, axes are left without a shield.
            if (HolsterConfig.NoShieldWithAxe.Value && weapon.m_shared.m_skillType == Skills.SkillType.Axes)
            {
                return;
            }

            ItemDrop.ItemData shield = FindBestShield(h);
            // A shield that is already equipped is not equipped again.
            if (shield == null || shield.m_equipped)
            {
                return;
            }

            ItemDrop.ItemData hiddenRight = VanillaAccess.HiddenRightItem(h);
            ItemDrop.ItemData hiddenLeft = VanillaAccess.HiddenLeftItem(h);

            Busy = true;
            try
            {
                // If the chosen shield was the hidden left item, that slot must not keep pointing
                // at an item now in hand.
                if (hiddenLeft == shield)
                {
                    hiddenLeft = null;
                }

                h.EquipItem(shield, false);
                // Both hidden slots are rewritten from the values read before equipping, each
                // rechecked, so an invalid entry does not survive the equip.
                VanillaAccess.HiddenRightItem(h) = StillHolsterable(h, hiddenRight) ? hiddenRight : null;
                VanillaAccess.HiddenLeftItem(h) = StillHolsterable(h, hiddenLeft) ? hiddenLeft : null;
                VanillaAccess.SetupVisEquipment(h);
            }
            finally
            {
                Busy = false;
            }
        }

        /// <summary>Guarda o escudo no coldre quando a direita deixa de ter arma de uma mão.</summary>
        public static void TryAutoUnequipShield(Humanoid h)
        {
            // Nothing happens unless the auto-unequip option is on.
            if (!HolsterConfig.AutoUnequipShield.Value)
            {
                return;
            }

            ItemDrop.ItemData shield = VanillaAccess.LeftItem(h);
            // Only a shield in the left hand is put away; other left items stay.
            if (!IsShield(shield))
            {
                return;
            }

            // The shield stays while the right holds a one-handed weapon. An empty right hand, a
            // bow, a two-hander or a tool sends it to the holster.
            if (IsOneHandWeapon(VanillaAccess.RightItem(h)))
            {
                return;
            }

            Busy = true;
            try
            {
                h.UnequipItem(shield, false);
                // The shield goes to the hidden left slot only if it still qualifies; otherwise it
                // simply returns to the inventory and the visuals are not rebuilt here.
                if (StillHolsterable(h, shield))
                {
                    VanillaAccess.HiddenLeftItem(h) = shield;
                    VanillaAccess.SetupVisEquipment(h);
                }
            }
            finally
            {
                Busy = false;
            }
        }

        /// <summary>True quando o jogador está digitando ou com um menu aberto.</summary>
        private static bool TextBlocked()
        {
            // Any one of chat focus, console, text input or menu blocks the hotkey.
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return true;
            }

            if (Console.IsVisible())
            {
                return true;
            }

            if (TextInput.IsVisible())
            {
                return true;
            }

            if (Menu.IsVisible())
            {
                return true;
            }

            return false;
        }

        /// <summary>Trata a tecla de marcar item com o inventário aberto.</summary>
        public static void HandleHotkeys()
        {
            // Does nothing without a local player or with the mod switched off.
            Player player = Player.m_localPlayer;
            if (player == null || !HolsterConfig.Enabled.Value)
            {
                return;
            }

            // A mark key of KeyCode.None disables marking. The key only counts on the frame it
            // goes down, with the inventory open and no text field or menu active.
            KeyCode markKey = HolsterConfig.MarkKey.Value;
            if (markKey != KeyCode.None && InventoryGui.IsVisible() && !TextBlocked() &&
                UnityInput.Current.GetKeyDown(markKey))
            {
                ToggleMark(player);
            }
        }

        /// <summary>True quando o item está marcado como "fica no corpo".</summary>
        public static bool IsMarked(ItemDrop.ItemData item)
        {
            // Only the presence of the key counts as marked; its stored value is not read.
            return item?.m_customData != null && item.m_customData.ContainsKey(CustomDataKey);
        }

        /// <summary>Marca ou desmarca o item como "fica no corpo".</summary>
        public static void SetMarked(ItemDrop.ItemData item, bool marked)
        {
            if (item == null)
            {
                return;
            }

            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            if (marked)
            {
                // Marking stores "1"; unmarking removes the key rather than writing another value.
                item.m_customData[CustomDataKey] = "1";
            }
            else
            {
                item.m_customData.Remove(CustomDataKey);
            }
        }

        /// <summary>Hash estável do prefab do item (0 sem prefab).</summary>
        public static int ItemHash(ItemDrop.ItemData item)
        {
            // Items without a drop prefab all share the value 0.
            if (item?.m_dropPrefab == null)
            {
                return 0;
            }

            // The hash comes from the prefab name, so every item of the same prefab gets the same
            // value.
            return item.m_dropPrefab.name.GetStableHashCode();
        }

        /// <summary>Itens do inventário em ordem de linha e coluna.</summary>
        public static IEnumerable<ItemDrop.ItemData> SortedInventory(Inventory inv)
        {
            // Null entries are dropped, then items are ordered by row and then column: grid (3,0)
            // comes before (0,1).
            return inv.GetAllItems()
                .Where(i => i != null)
                .OrderBy(i => i.m_gridPos.y)
                .ThenBy(i => i.m_gridPos.x);
        }

        /// <summary>Ordem de posicionamento: armas duplas por último.</summary>
        public static IEnumerable<ItemDrop.ItemData> PlacementOrder(Inventory inv)
        {
            // LINQ OrderBy is stable, so dual weapons move to the end while each group keeps its
            // grid order.
            return SortedInventory(inv).OrderBy(i => HolsterJoints.IsDualWeapon(i.m_shared) ? 1 : 0);
        }

        /// <summary>Itens que aparecem na roda de armas (no máximo 12).</summary>
        public static List<ItemDrop.ItemData> WheelItems(Player p)
        {
            // An inventory lookup failure yields an empty list rather than null.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            Inventory inv = p.GetInventory();
            if (inv == null)
            {
                return items;
            }

            // Hidden items are read once to test membership inside the loop.
            ItemDrop.ItemData hiddenRight = VanillaAccess.HiddenRightItem(p);
            ItemDrop.ItemData hiddenLeft = VanillaAccess.HiddenLeftItem(p);

            foreach (ItemDrop.ItemData item in SortedInventory(inv))
            {
                // Items in hand and items that may not be holstered never appear.
                if (item.m_equipped || !CanHolster(item))
                {
                    continue;
                }

                // Shields are offered only when the dual wield mod is present.
                if (IsShield(item) && !DualWieldInstalled)
                {
                    continue;
                }

                // Items currently in the holster are shown even when the wheel is limited to
                // marked items and they are unmarked.
                bool holstered = item == hiddenRight || item == hiddenLeft;
                if (HolsterConfig.WheelOnlyMarked.Value && !IsMarked(item) && !holstered)
                {
                    continue;
                }

                items.Add(item);
                // The list stops at 12 entries, so only the first 12 qualifying items in grid
                // order appear.
                if (items.Count >= 12)
                {
                    break;
                }
            }

            return items;
        }

        /// <summary>
        /// Toque na tecla de ocultar: guarda o que está na mão, ou tira o que está guardado,
        /// ou na falta disso equipa as últimas armas usadas.
        /// </summary>
        public static void TapHide(Player p)
        {
            // Both flags hold for the whole call. HideKeyThisFrame is restored to its previous
            // value rather than cleared, and ModCall is reset in the finally block.
            ModCall = true;
            bool prevHideKey = HideKeyThisFrame;
            HideKeyThisFrame = true;
            try
            {
                // Anything in either hand means this tap hides; an attack or dodge turns the tap
                // into a no-op.
                if (VanillaAccess.RightItem(p) != null || VanillaAccess.LeftItem(p) != null)
                {
                    if (!p.InAttack() && !p.InDodge())
                    {
                        p.HideHandItems(false, true);
                    }
                }
                else if ((!p.IsSwimming() || p.IsOnGround()) && !p.InDodge())
                {
                    // Reached only when not swimming, or swimming but on the ground, and not
                    // dodging. Hidden items take priority over the last-used weapons.
                    if (VanillaAccess.HiddenRightItem(p) != null || VanillaAccess.HiddenLeftItem(p) != null)
                    {
                        VanillaAccess.ShowHandItems(p);
                        // Returning inside the outer try still runs its finally, so the flags are
                        // restored.
                        return;
                    }

                    // Fallback to the last weapons, kept only if they are unequipped and still in
                    // the inventory.
                    ItemDrop.ItemData left = UsableLast(p, LastLeft) ? LastLeft : null;
                    ItemDrop.ItemData right = UsableLast(p, LastRight) ? LastRight : null;
                    bool both = left != null && right != null;
                    // Busy is raised only when both hands will be equipped, and the previous value
                    // is restored afterwards instead of forced to false.
                    bool prevBusy = Busy;
                    if (both)
                    {
                        Busy = true;
                    }

                    try
                    {
                        if (left != null)
                        {
                            // The left item is equipped before the right one.
                            p.EquipItem(left, true);
                        }

                        if (right != null)
                        {
                            p.EquipItem(right, true);
                        }
                    }
                    finally
                    {
                        Busy = prevBusy;
                    }
                }
            }
            finally
            {
                ModCall = false;
                HideKeyThisFrame = prevHideKey;
            }
        }

        /// <summary>Machado ou clava.</summary>
        public static bool IsAxeOrMace(ItemDrop.ItemData.SharedData s)
        {
            // A null shared data counts as neither axe nor club.
            return s != null &&
                   (s.m_skillType == Skills.SkillType.Axes || s.m_skillType == Skills.SkillType.Clubs);
        }

        /// <summary>
        /// Posiciona a arma guardada no quadril: alinha a lâmina pela inclinação configurada
        /// (faca, machado de cabeça para cima ou padrão) e aplica os deslocamentos.
        /// </summary>
        public static void ApplyHipOffset(Transform t, bool left, Transform character, ItemDrop.ItemData.SharedData s)
        {
            // Without the character transform, the weapon transform is left untouched.
            if (character == null)
            {
                return;
            }

            // The knife settings take precedence, and head-up placement applies only to non-knife
            // axes and clubs with AxeHeadUp enabled.
            bool knife = IsKnife(s);
            bool headUp = !knife && HolsterConfig.AxeHeadUp.Value && IsAxeOrMace(s);
            // Tilt comes from the knife, axe or general hip setting, in that order of precedence.
            float tilt = knife ? HolsterConfig.KnifeTilt.Value
                : headUp ? HolsterConfig.AxeTilt.Value : HolsterConfig.HipTiltBack.Value;
            // Head-up weapons get no roll; the others use the knife or hip roll.
            float roll = knife ? HolsterConfig.KnifeRoll.Value
                : headUp ? 0f : HolsterConfig.HipRollOut.Value;
            // Head-up weapons add AxeUp on top of the normal hip height.
            float upOffset = knife ? HolsterConfig.KnifeUp.Value
                : headUp ? HolsterConfig.HipUp.Value + HolsterConfig.AxeUp.Value : HolsterConfig.HipUp.Value;
            float forwardOffset = knife ? HolsterConfig.KnifeForward.Value : HolsterConfig.HipForward.Value;
            float inwardOffset = knife ? HolsterConfig.KnifeInward.Value : HolsterConfig.HipInward.Value;
            // The side sign (+1 left, -1 right) mirrors the roll direction and the inward offset
            // between hips.
            float side = left ? 1f : -1f;

            Vector3 right = character.right;
            Vector3 up = character.up;
            Vector3 forward = character.forward;

            // The rightmost rotation applies first: tilt about the character's right axis, then
            // roll about its forward axis, with the roll mirrored per side.
            Quaternion tiltRotation = Quaternion.AngleAxis(roll * side, forward) * Quaternion.AngleAxis(tilt, right);
            // The blade points down the body by default and up for head-up weapons, and the edge
            // faces forward before the tilt.
            Vector3 bladeDir = tiltRotation * (headUp ? up : -up);
            Vector3 edgeDir = tiltRotation * forward;
            float bladeLength = 0f;

            if (TryGetBladeAxes(t, out Vector3 blade, out Vector3 edge, out float length))
            {
                // target * inverse(local) maps the weapon's own blade and edge axes onto the
                // desired directions, whatever rotation the model had.
                Quaternion target = Quaternion.LookRotation(bladeDir, edgeDir);
                Quaternion local = Quaternion.LookRotation(blade, edge);
                t.rotation = target * Quaternion.Inverse(local);
                // The blade length is converted to world units with the transform's x scale.
                bladeLength = length * Mathf.Abs(t.lossyScale.x);
            }
            else
            {
                // When no mesh axes are found, the tilt is applied on top of the current rotation
                // instead.
                t.rotation = tiltRotation * t.rotation;
            }

            Vector3 positionOffset = HolsterConfig.HipPositionOffset.Value;
            Vector3 rotationOffset = HolsterConfig.HipRotationOffset.Value;
            // For the left hip the configured offsets are mirrored: x position, and y and z
            // rotation, are negated.
            if (left)
            {
                positionOffset.x = -positionOffset.x;
                rotationOffset.y = -rotationOffset.y;
                rotationOffset.z = -rotationOffset.z;
            }

            // Multiplying on the right applies the rotation offset in the weapon's local space.
            t.rotation = t.rotation * Quaternion.Euler(rotationOffset);

            if (headUp && bladeLength > 0f)
            {
                // A head-up weapon is shifted against its blade direction by 75% of the blade
                // length: a 0.8-unit blade moves 0.6 units.
                t.position -= bladeDir * (bladeLength * 0.75f);
            }

            // All offsets are scaled by the character's x scale, so larger characters get
            // proportionally larger offsets.
            float scale = Mathf.Abs(character.lossyScale.x);
            t.position += (up * upOffset + forward * forwardOffset - side * right * inwardOffset +
                           right * positionOffset.x + up * positionOffset.y + forward * positionOffset.z) * scale;
        }

        /// <summary>
        /// Acha o eixo mais longo (lâmina) e o segundo mais longo (fio) da malha visível da arma,
        /// no espaço local da raiz, e o comprimento da lâmina a partir da origem.
        /// </summary>
        private static bool TryGetBladeAxes(Transform root, out Vector3 blade, out Vector3 edge, out float length)
        {
            // The outputs are zeroed first, so a false result leaves them at zero.
            blade = Vector3.zero;
            edge = Vector3.zero;
            length = 0f;

            bool found = false;
            // Infinite starting bounds let the first transformed corner set both min and max.
            Vector3 min = Vector3.positiveInfinity;
            Vector3 max = Vector3.negativeInfinity;

            // Inactive children are excluded, and disabled renderers are skipped below.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(false))
            {
                if (!renderer.enabled)
                {
                    continue;
                }

                Mesh mesh = null;
                // Meshes come from the MeshFilter for mesh renderers or from the skinned renderer
                // itself; any other renderer kind is skipped.
                if (renderer is MeshRenderer)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter != null)
                    {
                        mesh = filter.sharedMesh;
                    }
                }
                else if (renderer is SkinnedMeshRenderer skinned)
                {
                    mesh = skinned.sharedMesh;
                }

                if (mesh == null)
                {
                    continue;
                }

                Bounds bounds = mesh.bounds;
                // Each mesh's corners are brought from the renderer's space into the root's local
                // space, so child offsets and rotations are included.
                Matrix4x4 toRoot = root.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    // The three low bits of the corner index pick the sign on each axis: corner 5
                    // (binary 101) is +x, -y, +z.
                    Vector3 localCorner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1,
                        (corner & 2) == 0 ? -1 : 1,
                        (corner & 4) == 0 ? -1 : 1));
                    Vector3 point = toRoot.MultiplyPoint3x4(localCorner);
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                    found = true;
                }
            }

            // No usable mesh means no axes.
            if (!found)
            {
                return false;
            }

            // On equal sizes the lower axis wins (x, then y, then z), because the comparisons are
            // strict.
            Vector3 size = max - min;
            int longAxis = 0;
            if (size.y > size[longAxis])
            {
                longAxis = 1;
            }

            if (size.z > size[longAxis])
            {
                longAxis = 2;
            }

            // The edge axis is the longest of the other two. Example: size (0.1, 0.9, 0.3) gives
            // long = y and edge = z.
            int edgeAxis = longAxis == 0 ? 1 : 0;
            for (int axis = 0; axis < 3; axis++)
            {
                if (axis != longAxis && size[axis] > size[edgeAxis])
                {
                    edgeAxis = axis;
                }
            }

            // Meshes shorter than 0.01 units along their longest axis are rejected.
            if (size[longAxis] < 0.01f)
            {
                return false;
            }

            // The blade points toward the side that reaches farther from the root origin. With
            // min.y = -0.2 and max.y = 0.7 the blade is +y with length 0.7, measured from the
            // origin rather than the full 0.9 size.
            float sign = Mathf.Abs(max[longAxis]) >= Mathf.Abs(min[longAxis]) ? 1f : -1f;
            blade = Vector3.zero;
            blade[longAxis] = sign;
            edge = Vector3.zero;
            edge[edgeAxis] = 1f;
            length = Mathf.Max(Mathf.Abs(max[longAxis]), Mathf.Abs(min[longAxis]));
            return true;
        }

        /// <summary>Faca.</summary>
        public static bool IsKnife(ItemDrop.ItemData.SharedData s)
        {
            // A null shared data is not a knife.
            return s != null && s.m_skillType == Skills.SkillType.Knives;
        }

        /// <summary>Guarda no coldre tudo o que está nas mãos.</summary>
        public static void EmptyHands(Player p)
        {
            // Nothing is put away during an attack or dodge.
            if (p.InAttack() || p.InDodge())
            {
                return;
            }

            ItemDrop.ItemData right = VanillaAccess.RightItem(p);
            ItemDrop.ItemData left = VanillaAccess.LeftItem(p);
            // With empty hands, nothing changes, including the last weapons.
            if (right == null && left == null)
            {
                return;
            }

            ItemDrop.ItemData hiddenRight = VanillaAccess.HiddenRightItem(p);
            ItemDrop.ItemData hiddenLeft = VanillaAccess.HiddenLeftItem(p);
            // Last weapons are taken from the hands before unequipping; a null hand is stored as
            // null.
            LastRight = right;
            LastLeft = left;

            Busy = true;
            try
            {
                if (right != null)
                {
                    p.UnequipItem(right, false);
                }

                if (left != null)
                {
                    p.UnequipItem(left, false);
                }

                // Each hidden slot prefers the item just taken from that hand and otherwise keeps
                // the old hidden item if it is still valid.
                VanillaAccess.HiddenRightItem(p) = StillHolsterable(p, right) ? right
                    : StillHolsterable(p, hiddenRight) ? hiddenRight : null;
                VanillaAccess.HiddenLeftItem(p) = StillHolsterable(p, left) ? left
                    : StillHolsterable(p, hiddenLeft) ? hiddenLeft : null;
                VanillaAccess.SetupVisEquipment(p);
                // Visuals are rebuilt after the hidden slots are final, then the holster animation
                // plays.
                VanillaAccess.TriggerHolsterAnim(p);
            }
            finally
            {
                Busy = false;
            }

            ExtraHolster.MarkDirty();
        }

        /// <summary>Marca ou desmarca o item sob o mouse como "fica no corpo".</summary>
        private static void ToggleMark(Player player)
        {
            // With no hovered item, nothing changes; the hover details are logged only when debug
            // logging is on.
            ItemDrop.ItemData item = VanillaAccess.GetHoveredPlayerItem();
            if (item == null)
            {
                if (HolsterConfig.DebugLog.Value)
                {
                    Plugin.Log.LogInfo("Marcar: nenhum item sob o mouse (" + HoverTracker.Describe() + ")");
                }

                return;
            }

            // Uses the localized name when localization is available, or the raw name token
            // otherwise.
            string name = Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name)
                : item.m_shared.m_name;

            // Non-hand items cannot be marked; the player gets a message instead.
            if (!IsHandItem(item))
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("This item can't stay on your body.", "Esse item não pode ficar no corpo."));
                return;
            }

            // Tools cannot be marked while HolsterTools is off.
            if (IsTool(item) && !HolsterConfig.HolsterTools.Value)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("Tools never stay on your body.", "Ferramentas nunca são guardadas no corpo."));
                return;
            }

            // The new state is the opposite of the current mark.
            bool marked = !IsMarked(item);
            SetMarked(item, marked);

            // Under OnlyMarked an unmarked item no longer qualifies, so it is removed from
            // whichever hidden slot holds it. Visuals are rebuilt only if a slot changed.
            if (!marked && HolsterConfig.OnlyMarked.Value)
            {
                bool changed = false;
                if (VanillaAccess.HiddenRightItem(player) == item)
                {
                    VanillaAccess.HiddenRightItem(player) = null;
                    changed = true;
                }

                if (VanillaAccess.HiddenLeftItem(player) == item)
                {
                    VanillaAccess.HiddenLeftItem(player) = null;
                    changed = true;
                }

                if (changed)
                {
                    VanillaAccess.SetupVisEquipment(player);
                }
            }

            if (HolsterConfig.DebugLog.Value)
            {
                Plugin.Log.LogInfo(string.Format("Marcar: {0} tipo={1} attach={2} skill={3} -> {4}",
                    item.m_shared.m_name, item.m_shared.m_itemType, item.m_shared.m_attachOverride,
                    item.m_shared.m_skillType, marked ? "marcado" : "desmarcado"));
            }

            // The message uses the localized name, in the marked or unmarked form.
            player.Message(MessageHud.MessageType.TopLeft, marked
                ? Loc.T(name + ": stays on your body", name + ": fica no corpo")
                : Loc.T(name + ": won't stay on your body", name + ": não fica no corpo"));
            // Runs after every successful toggle, whether marking or unmarking.
            ExtraHolster.MarkDirty();
        }
    }
}
