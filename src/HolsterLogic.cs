using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimHolster
{
    // Estado compartilhado e a logica central do holster. A troca de
    // maos usa os metodos publicos do Humanoid: EquipItem / UnequipItem.
    internal static class HolsterLogic
    {
        /// <summary>
        /// True only while this class equips or unequips items itself, and always reset in a
        /// finally. TapHide restores the earlier value instead of clearing it.
        /// </summary>
        public static bool Busy;
        public static bool HideKeyThisFrame;
        public static int EquipDepth;
        public static bool ModCall;         // true enquanto dentro de TapHide
        public static bool SuppressVanillaHide;

        // Ultimo par equipado.
        public static ItemDrop.ItemData LastRight;
        public static ItemDrop.ItemData LastLeft;

        // Marca interna de item do dual-wield, mesma do mod de dual wield.
        public const string DualWieldLeftKey = "morgnar.dualwield.lefthand";
        public const string DualWieldGuid = "morgnar.valheimdualwield";
        public const string CustomDataKey = "ValheimHolster.Marked"; // marcado para a roda

        public static bool IsLocal(Humanoid h)
        {
            return h != null && h == Player.m_localPlayer;
        }

        public static bool IsActive(Humanoid h)
        {
            return HolsterConfig.Enabled.Value && IsLocal(h);
        }

        // Tocha, ferramentas, picaretas e varas de pesca.
        public static bool IsTool(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData s = item == null ? null : item.m_shared;
            if (s == null) return false;
            ItemDrop.ItemData.ItemType t = s.m_itemType;
            if (t == ItemDrop.ItemData.ItemType.Torch || t == ItemDrop.ItemData.ItemType.Tool)
                return true;
            // Pickaxe and fishing items count as tools whatever their item type.
            return s.m_skillType == Skills.SkillType.Pickaxes
                || s.m_skillType == Skills.SkillType.Fishing;
        }

        // Item de mao (armas, escudo, tocha, ferramenta).
        public static bool IsHandItem(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData s = item == null ? null : item.m_shared;
            if (s == null) return false;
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

        // Item que o mod pode mandar para o holster.
        public static bool CanHolster(ItemDrop.ItemData item)
        {
            if (!IsHandItem(item)) return false;
            // Tools skip the marking rule. Only HolsterTools decides for them.
            if (IsTool(item)) return HolsterConfig.HolsterTools.Value;
            if (HolsterConfig.OnlyMarked.Value && !IsMarked(item)) return false;
            return true;
        }

        // Arma de uma mao, sem ser ferramenta.
        public static bool IsOneHandWeapon(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                && !IsTool(item);
        }

        public static bool IsShield(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        // Clava (skill Clubs, de uma ou duas maos) vai no costado quando ligado.
        public static bool ClubOnBack(ItemDrop.ItemData.SharedData s)
        {
            return s != null && HolsterConfig.ClubsOnBack.Value
                && s.m_skillType == Skills.SkillType.Clubs
                && (s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                    || s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        }

        // Lado do quadril deste item. Com os dois flags ligados, machados
        // vao a esquerda e todo o resto a direita. Senao o lado e fixo.
        public static float HipSide(bool axe = false)
        {
            // With both flags on, an axe gives -1 and anything else gives 1. Otherwise the result
            // is always -1.
            return (HolsterConfig.UseLeftHip.Value && HolsterConfig.HipSideByType.Value)
                ? (axe ? -1f : 1f)
                : -1f;
        }

        // Clava no costado: aplica o override de posicao/rotacao sobre a
        // pose atual. No espelhado inverte x da posicao e y/z da rotacao.
        public static void ApplyClubBack(Transform t, Transform character, bool crossed)
        {
            if (t == null || character == null) return;
            Vector3 pos = HolsterConfig.ClubBackPosition.Value;
            Vector3 rot = HolsterConfig.ClubBackRotation.Value;
            // Both the position and rotation offsets must be zero to skip.
            if (pos == Vector3.zero && rot == Vector3.zero) return; // sem override: segue o default
            if (crossed)
            {
                pos.x = -pos.x;
                rot.y = -rot.y;
                rot.z = -rot.z;
            }
            Quaternion cf = RestPose.Frame(character, t.parent);
            if (rot != Vector3.zero)
                t.rotation = cf * Quaternion.Euler(rot) * Quaternion.Inverse(cf) * t.rotation;
            // The offset is in the character frame and scaled by the character's absolute x scale.
            t.position += (cf * pos) * Mathf.Abs(character.lossyScale.x);
        }

        // Arma de uma mao que vai no quadril, em qualquer lado.
        public static bool GoesOnHip(ItemDrop.ItemData.SharedData s)
        {
            // Spears, pickaxes, fishing items and clubs carried on the back never go on the hip.
            return s != null && !ClubOnBack(s)
                && s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                && s.m_skillType != Skills.SkillType.Spears
                && s.m_skillType != Skills.SkillType.Pickaxes
                && s.m_skillType != Skills.SkillType.Fishing;
        }

        // O item segue guardavel: fora da mao, aceito na marcacao e ainda
        // no inventario. Item que foi dado, movido ou descartado sai do
        // holster de vez.
        public static bool StillHolsterable(Humanoid h, ItemDrop.ItemData item)
        {
            // An item currently in a hand is never holsterable, and neither is null.
            if (item == null || item.m_equipped) return false;
            if (!CanHolster(item)) return false;
            Inventory inv = h.GetInventory();
            if (inv == null || !inv.ContainsItem(item)) return false;
            return true;
        }

        // Guarda o ultimo par de armas que esteve nas maos do jogador local.
        public static void RememberLast(Humanoid h, ItemDrop.ItemData right, ItemDrop.ItemData left)
        {
            if (!IsLocal(h)) return;
            // An equip that touches only the right clears LastLeft, so a stale left item is not
            // brought back with a new right weapon. An equip that touches only the left keeps
            // LastRight.
            if (right != null && IsHandItem(right) && !IsTool(right)) LastRight = right;
            if (left != null && IsHandItem(left) && !IsTool(left))
            {
                LastLeft = left;
                return;
            }
            if (right != null && IsHandItem(right) && !IsTool(right)) LastLeft = null;
        }

        // Item do last ainda mandavel de volta: fora da mao e no inventario.
        private static bool UsableLast(Humanoid h, ItemDrop.ItemData item)
        {
            // Unlike StillHolsterable, this ignores CanHolster, so the last pair can return even
            // when it is unmarked.
            if (item == null || item.m_equipped) return false;
            Inventory inv = h.GetInventory();
            return inv != null && inv.ContainsItem(item);
        }

        // Troca as maos com o que esta guardado (ou com o ultimo par).
        public static bool SwapWithHolster(Humanoid h)
        {
            ItemDrop.ItemData right = VanillaAccess.RightItem(h);
            ItemDrop.ItemData left = VanillaAccess.LeftItem(h);
            ItemDrop.ItemData hr = VanillaAccess.HiddenRightItem(h);
            ItemDrop.ItemData hl = VanillaAccess.HiddenLeftItem(h);

            // guardado que deixou de servir (dado/movido/largado) nao volta
            if (!StillHolsterable(h, hr)) hr = null;
            if (!StillHolsterable(h, hl)) hl = null;
            // The last pair is used only when both hidden slots are empty or no longer valid.
            if (hr == null && hl == null)
            {
                hr = UsableLast(h, LastRight) ? LastRight : null;
                hl = UsableLast(h, LastLeft) ? LastLeft : null;
                if (hr == null && hl == null) return false;
            }

            Busy = true;
            try
            {
                // Both hands are emptied and the hidden slots cleared before anything is equipped.
                if (right != null) h.UnequipItem(right, false);
                if (left != null) h.UnequipItem(left, false);
                VanillaAccess.HiddenRightItem(h) = null;
                VanillaAccess.HiddenLeftItem(h) = null;
                if (hl != null) h.EquipItem(hl, true);
                if (hr != null) h.EquipItem(hr, true);
                // Items just taken off become hidden only if they can still be holstered. Tools
                // with HolsterTools off, unmarked items with OnlyMarked on, and items no longer in
                // the inventory leave the slot empty.
                VanillaAccess.HiddenRightItem(h) = StillHolsterable(h, right) ? right : null;
                VanillaAccess.HiddenLeftItem(h) = StillHolsterable(h, left) ? left : null;
                // Swapping from empty hands keeps the previous last pair.
                if (right != null || left != null)
                {
                    LastRight = right;
                    LastLeft = left;
                }
                VanillaAccess.SetupVisEquipment(h);
                VanillaAccess.TriggerHolsterAnim(h); // mesma animacao do holster vanilla
            }
            finally
            {
                Busy = false;
            }
            return true;
        }

        // ---------- dual wield ----------

        public static bool DualWieldInstalled
        {
            get
            {
                // The value is computed on first read and cached: -1 means not yet checked, 1
                // installed, 0 absent.
                if (_dualWield < 0)
                    _dualWield = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(DualWieldGuid) ? 1 : 0;
                return _dualWield == 1;
            }
        }

        private static bool UsesBothHands(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData s = item == null ? null : item.m_shared;
            if (s == null) return false;
            return s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || s.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }

        private static void SetDualLeftMark(ItemDrop.ItemData item, bool left)
        {
            if (item == null) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            if (left) item.m_customData[DualWieldLeftKey] = "1";
            else item.m_customData.Remove(DualWieldLeftKey);
        }

        // Equipa o par no padrao do dual wield. Seguro contra
        // reentrada: os patches nao recebem a requisicao do mod.
        public static void EquipHands(Player p, ItemDrop.ItemData pickR, ItemDrop.ItemData pickL)
        {
            if (pickR == null && pickL == null) return;
            // Ignored during an attack or dodge, like EmptyHands.
            if (p.InAttack() || p.InDodge()) return;

            ItemDrop.ItemData curR = VanillaAccess.RightItem(p);
            ItemDrop.ItemData curL = VanillaAccess.LeftItem(p);

            // Picks are normalized first. The same item in both picks goes right only. A shield
            // picked for the right moves left, and is dropped if a left pick already exists.
            if (pickR != null && pickR == pickL) pickL = null;
            if (IsShield(pickR))
            {
                if (pickL == null) pickL = pickR;
                pickR = null;
            }
            // Sem o Dual Wield: um arma na esquerda sem par vai para a direita.
            if (pickL != null && !DualWieldInstalled
                && pickL.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
            {
                if (pickR == null) pickR = pickL;
                pickL = null;
            }

            ItemDrop.ItemData rRes = pickR != null ? pickR : curR;
            ItemDrop.ItemData lRes = pickL != null ? pickL : curL;

            // A two-hander on the right keeps a left result only when the left was the sole pick.
            // A two-hander ending up on the left moves to the right with the left empty.
            if (UsesBothHands(rRes)) lRes = pickL != null && pickR == null ? pickL : null;
            if (UsesBothHands(lRes))
            {
                rRes = lRes;
                lRes = null;
            }
            if (lRes != null && lRes == rRes) lRes = null;
            // Escolha so para a esquerda, de uma mao, com um two-hander na direita:
            // a direita fica vazia.
            if (pickL != null && pickR == null && !UsesBothHands(pickL) && UsesBothHands(curR)) rRes = null;

            // When nothing would change, the method returns here, so no unequip or equip happens
            // and MarkDirty is not called.
            if (rRes == curR && lRes == curL) return;

            ItemDrop.ItemData hr = VanillaAccess.HiddenRightItem(p);
            ItemDrop.ItemData hl = VanillaAccess.HiddenLeftItem(p);

            Busy = true;
            try
            {
                if (curR != null) p.UnequipItem(curR, false);
                if (curL != null) p.UnequipItem(curL, false);
                // The dual-wield left mark is set or cleared before each equip, so an item that
                // was on the left earlier does not keep the mark on the right.
                if (rRes != null) { SetDualLeftMark(rRes, false); p.EquipItem(rRes, true); }
                // The second argument is true only when the right stayed empty, so a pair passes
                // true once, on the right.
                if (lRes != null) { SetDualLeftMark(lRes, true); p.EquipItem(lRes, rRes == null); }

                // m_equipped is read after the equips, so an item that was re-equipped in the same
                // hand is not treated as removed.
                ItemDrop.ItemData actR = curR != null && !curR.m_equipped ? curR : null;
                ItemDrop.ItemData actL = curL != null && !curL.m_equipped ? curL : null;
                // The hidden slot prefers the item just taken off. Otherwise it keeps the old
                // hidden item if that is still holsterable, or else stays empty.
                VanillaAccess.HiddenRightItem(p) = actR != null && StillHolsterable(p, actR) ? actR
                    : StillHolsterable(p, hr) ? hr : null;
                VanillaAccess.HiddenLeftItem(p) = actL != null && StillHolsterable(p, actL) ? actL
                    : StillHolsterable(p, hl) ? hl : null;
                if (actR != null || actL != null)
                {
                    LastRight = actR;
                    LastLeft = actL;
                }
                VanillaAccess.SetupVisEquipment(p); // aplica os visuais
            }
            finally
            {
                Busy = false;
            }
            ExtraHolster.MarkDirty();
        }

        // ---------- escudo ----------

        // Melhor escudo do inventario: maior bloqueio, ignorando os quebrados.
        public static ItemDrop.ItemData FindBestShield(Humanoid h)
        {
            Inventory inv = h.GetInventory();
            if (inv == null) return null;
            ItemDrop.ItemData best = null;
            // Starting at float.MinValue lets a shield with zero block power still be chosen. On a
            // tie, the earlier item in GetAllItems wins.
            float bestPower = float.MinValue;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (!IsShield(item)) continue;
                // Durability is checked only on shields that use it.
                if (item.m_shared.m_useDurability && item.m_durability <= 0f) continue;
                float power = item.GetBaseBlockPower(item.m_quality);
                if (power > bestPower)
                {
                    bestPower = power;
                    best = item;
                }
            }
            return best;
        }

        // Pega o melhor escudo do inventario e coloca na esquerda sem
        // mexer na arma que continua na direita. Chamado quando o player
        // engata na mao com arma so de um lado.
        public static void TryAutoEquipShield(Humanoid h, ItemDrop.ItemData weapon)
        {
            if (!HolsterConfig.AutoEquipShield.Value || !IsOneHandWeapon(weapon)) return;
            if (VanillaAccess.LeftItem(h) != null) return;
            // com o machado na direita a esquerda fica livre
            if (HolsterConfig.NoShieldWithAxe.Value
                && weapon.m_shared.m_skillType == Skills.SkillType.Axes) return;
            ItemDrop.ItemData shield = FindBestShield(h);
            if (shield == null || shield.m_equipped) return;
            // The hidden slots are read before EquipItem and written back afterwards, filtered by
            // StillHolsterable.
            ItemDrop.ItemData hr0 = VanillaAccess.HiddenRightItem(h);
            ItemDrop.ItemData hl0 = VanillaAccess.HiddenLeftItem(h);
            Busy = true;
            try
            {
                // The shield leaves the left holster, so it is never both held and stored.
                if (hl0 == shield) hl0 = null;
                h.EquipItem(shield, false); // na esquerda, one-hand segue na direita
                VanillaAccess.HiddenRightItem(h) = StillHolsterable(h, hr0) ? hr0 : null;
                VanillaAccess.HiddenLeftItem(h) = StillHolsterable(h, hl0) ? hl0 : null;
                VanillaAccess.SetupVisEquipment(h);
            }
            finally
            {
                Busy = false;
            }
        }

        // Tira o escudo da esquerda quando a direita nao tem arma de uma
        // mao; o escudo vai para o holster da esquerda.
        public static void TryAutoUnequipShield(Humanoid h)
        {
            if (!HolsterConfig.AutoUnequipShield.Value) return;
            ItemDrop.ItemData left = VanillaAccess.LeftItem(h);
            if (!IsShield(left)) return;
            // A one-handed weapon in the right keeps the shield in place.
            if (IsOneHandWeapon(VanillaAccess.RightItem(h))) return;
            Busy = true;
            try
            {
                h.UnequipItem(left, false);
                // When the shield cannot be holstered, it is only unequipped and the left holster
                // stays as it was.
                if (StillHolsterable(h, left))
                {
                    VanillaAccess.HiddenLeftItem(h) = left;
                    VanillaAccess.SetupVisEquipment(h);
                }
            }
            finally
            {
                Busy = false;
            }
        }

        // Hotkeys globais (uma vez por frame): so a marcacao na aba do
        // inventario, bloqueada enquanto ha campo de texto ou menu aberto.
        private static bool TextBlocked()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible()) return true;
            if (TextInput.IsVisible()) return true;
            if (Menu.IsVisible()) return true;
            return false;
        }

        public static void HandleHotkeys()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !HolsterConfig.Enabled.Value) return;
            KeyCode mk = HolsterConfig.MarkKey.Value;
            // Setting MarkKey to None turns marking off.
            if (mk != KeyCode.None && InventoryGui.IsVisible() && !TextBlocked()
                && BepInEx.UnityInput.Current.GetKeyDown(mk))
            {
                ToggleMark(p);
            }
        }

        // ---------- marcacao + ordem da roda ----------

        public static bool IsMarked(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData != null
                && item.m_customData.ContainsKey(CustomDataKey);
        }

        public static void SetMarked(ItemDrop.ItemData item, bool marked)
        {
            if (item == null) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            if (marked) item.m_customData[CustomDataKey] = "1";
            else item.m_customData.Remove(CustomDataKey);
        }

        // Hash estavel do nome do prefab do item (0 sem prefab).
        public static int ItemHash(ItemDrop.ItemData item)
        {
            if (item != null && item.m_dropPrefab != null)
                return item.m_dropPrefab.name.GetStableHashCode();
            return 0;
        }

        // Ordem do grid (linha, coluna).
        public static IEnumerable<ItemDrop.ItemData> SortedInventory(Inventory inv)
        {
            // Row comes first: (x 3, y 0) sorts before (x 0, y 1).
            return inv.GetAllItems().Where(i => i != null)
                .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x);
        }

        // Ordem de colocacao: armas comuns primeiro e depois as do
        // dual wield. O inventario nao muda, so a sequencia.
        public static IEnumerable<ItemDrop.ItemData> PlacementOrder(Inventory inv)
        {
            // OrderBy is stable, so grid order is kept inside the normal group and inside the
            // dual-wield group.
            return SortedInventory(inv)
                .OrderBy(i => HolsterJoints.IsDualWeapon(i.m_shared) ? 1 : 0);
        }

        // Itens da roda, na ordem do grid do inventario (no maximo 12).
        public static List<ItemDrop.ItemData> WheelItems(Player p)
        {
            List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
            Inventory inv = p.GetInventory();
            if (inv == null) return list;
            ItemDrop.ItemData hr = VanillaAccess.HiddenRightItem(p);
            ItemDrop.ItemData hl = VanillaAccess.HiddenLeftItem(p);
            foreach (ItemDrop.ItemData item in SortedInventory(inv))
            {
                if (item.m_equipped) continue;
                if (!CanHolster(item)) continue;
                // Escudo so entra na roda com o Dual Wield.
                if (IsShield(item) && !DualWieldInstalled) continue;
                // Marcacao ligada: so aparece o que estiver marcado, mais o
                // que esta guardado do holster das maos.
                bool handSlot = item == hr || item == hl;
                // Hidden hand items stay in the wheel even when unmarked.
                if (HolsterConfig.WheelOnlyMarked.Value && !IsMarked(item) && !handSlot)
                    continue;
                list.Add(item);
                // At most 12 entries. A hidden item past the twelfth eligible slot in grid order
                // does not appear.
                if (list.Count >= 12) break;
            }
            return list;
        }

        // Tecla de esconder: com arma na mao segue o vanilla; sem arma
        // mostra o guardado ou reequipa o ultimo par.
        public static void TapHide(Player p)
        {
            // Both flags are restored in the finally block, including on the early returns.
            ModCall = true;
            bool prev = HideKeyThisFrame;
            HideKeyThisFrame = true;
            try
            {
                if (VanillaAccess.RightItem(p) != null || VanillaAccess.LeftItem(p) != null)
                {
                    // With something in hand, the key is consumed even during an attack or dodge,
                    // where nothing happens.
                    if (!p.InAttack() && !p.InDodge()) p.HideHandItems(false, true);
                    return;
                }
                // Swimming off the ground does nothing.
                if (p.IsSwimming() && !p.IsOnGround()) return;
                if (p.InDodge()) return;
                if (VanillaAccess.HiddenRightItem(p) != null || VanillaAccess.HiddenLeftItem(p) != null)
                {
                    VanillaAccess.ShowHandItems(p);
                    return;
                }
                // Left is equipped before right, the same order used in SwapWithHolster.
                ItemDrop.ItemData wantLeft = UsableLast(p, LastLeft) ? LastLeft : null;
                ItemDrop.ItemData wantRight = UsableLast(p, LastRight) ? LastRight : null;
                // Com o par completo, Busy protege a troca dos patches.
                bool pair = wantLeft != null && wantRight != null;
                // Only a full pair sets Busy. A single item goes through the patches as a normal
                // equip.
                bool prevBusy = Busy;
                if (pair) Busy = true;
                try
                {
                    if (wantLeft != null) p.EquipItem(wantLeft, true);
                    if (wantRight != null) p.EquipItem(wantRight, true);
                }
                finally
                {
                    Busy = prevBusy;
                }
            }
            finally
            {
                ModCall = false;
                HideKeyThisFrame = prev;
            }
        }

        public static bool IsAxeOrMace(ItemDrop.ItemData.SharedData s)
        {
            return s != null && (s.m_skillType == Skills.SkillType.Axes
                || s.m_skillType == Skills.SkillType.Clubs);
        }

        // Quadril, em qualquer lado (tilt no plano do corpo, roll no
        // lateral, os dois em graus). Os eixos vem da pose atual: ver
        // RestPose. No lado esquerdo o sentido do roll espelha.
        public static void ApplyHipOffset(Transform t, bool left, Transform character, ItemDrop.ItemData.SharedData s)
        {
            if (character == null) return;
            bool knife = IsKnife(s);
            bool axeHipHeadUp = !knife && HolsterConfig.AxeHeadUp.Value && IsAxeOrMace(s);
            float tilt = knife ? HolsterConfig.KnifeTilt.Value : axeHipHeadUp ? HolsterConfig.AxeTilt.Value : HolsterConfig.HipTiltBack.Value;
            float roll = knife ? HolsterConfig.KnifeRoll.Value : axeHipHeadUp ? HolsterConfig.AxeRoll.Value : HolsterConfig.HipRollOut.Value;
            float up = knife ? HolsterConfig.KnifeUp.Value : axeHipHeadUp ? HolsterConfig.AxeUp.Value : HolsterConfig.HipUp.Value;
            float fwd = knife ? HolsterConfig.KnifeForward.Value : axeHipHeadUp ? HolsterConfig.AxeForward.Value : HolsterConfig.HipForward.Value;
            float inward = knife ? HolsterConfig.KnifeInward.Value : axeHipHeadUp ? HolsterConfig.AxeInward.Value : HolsterConfig.HipInward.Value;
            float side = left ? 1f : -1f;
            Quaternion cf = RestPose.Frame(character, t.parent);
            Vector3 x = cf * Vector3.right, y = cf * Vector3.up, z = cf * Vector3.forward;
            // Tilt about the frame's x is applied first, then roll about z. The side sign mirrors
            // only the roll.
            Quaternion drop = Quaternion.AngleAxis(roll * side, z) * Quaternion.AngleAxis(tilt, x);
            // The blade hangs down (-y) unless the weapon is an axe or club carried head-up.
            Vector3 bladeDir = drop * (axeHipHeadUp ? y : -y), edgeDir = drop * z;
            float tipDistance = 0f;
            Vector3 blade, edge;
            float bladeLen;
            if (TryGetBladeAxes(t, out blade, out edge, out bladeLen))
            {
                // alinha lamina e fio do mesh com a direcao desejada
                Quaternion want = Quaternion.LookRotation(bladeDir, edgeDir);
                Quaternion have = Quaternion.LookRotation(blade, edge);
                t.rotation = want * Quaternion.Inverse(have);
                // This is the pivot-to-tip distance from TryGetBladeAxes, in world units.
                tipDistance = bladeLen * Mathf.Abs(t.lossyScale.x);
            }
            else
            {
                // fallback: mesh sem renderer, gira a arma o mesmo angulo
                t.rotation = drop * t.rotation;
            }
            // Offsets extras; no lado esquerdo espelha x da posicao e y/z da rotacao.
            Vector3 p = HolsterConfig.HipPositionOffset.Value;
            Vector3 r = HolsterConfig.HipRotationOffset.Value;
            if (left)
            {
                p.x = -p.x;
                r.y = -r.y;
                r.z = -r.z;
            }
            // The extra rotation multiplies on the right, so its Euler angles act in the weapon's
            // own axes after alignment.
            t.rotation = t.rotation * Quaternion.Euler(r);
            // A head-up axe is pulled back along the blade by three quarters of that length. For
            // example, length 0.8 at scale 1 moves it 0.6 against bladeDir.
            if (axeHipHeadUp && tipDistance > 0f) t.position -= bladeDir * (tipDistance * 0.75f);
            float ls = Mathf.Abs(character.lossyScale.x);
            // Offsets are in frame axes and scaled by the character's absolute x scale. The inward
            // term flips with side: -x on the left, +x on the right.
            t.position += (y * up + z * fwd - side * x * inward + x * p.x + y * p.y + z * p.z) * ls;
        }

        /// <summary>
        /// Finds the blade axes from the mesh bounds in root-local space: the longest axis is the
        /// blade, the next longest is the edge. It fails when no enabled renderer has a mesh.
        /// </summary>
        internal static bool TryGetBladeAxes(Transform root, out Vector3 blade, out Vector3 edge, out float length)
        {
            blade = Vector3.zero;
            edge = Vector3.zero;
            length = 0f;
            bool any = false;
            // Every corner of each mesh's local bounds is brought into root space, so child
            // offsets and rotations count. Inactive objects and disabled renderers are left out.
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
            {
                if (!r.enabled) continue;
                Mesh m = null;
                if (r is MeshRenderer)
                {
                    MeshFilter f = r.GetComponent<MeshFilter>();
                    if (f != null) m = f.sharedMesh;
                }
                else if (r is SkinnedMeshRenderer smr)
                {
                    m = smr.sharedMesh;
                }
                if (m == null) continue;
                Bounds b = m.bounds;
                Matrix4x4 localToRoot = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = localToRoot.MultiplyPoint3x4(corner);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                    any = true;
                }
            }
            if (!any) return false;
            Vector3 size = max - min;
            // Ties go to x, then y. For example, size (0.1, 0.9, 0.3) gives tip = y and edge = z.
            int tip = 0;
            if (size.y > size[tip]) tip = 1;
            if (size.z > size[tip]) tip = 2;
            int edgeAxis = tip == 0 ? 1 : 0;
            for (int i = 0; i < 3; i++)
                if (i != tip && size[i] > size[edgeAxis]) edgeAxis = i;
            // A longest side under 0.01 counts as no usable mesh, and the caller falls back to a
            // plain rotation.
            if (size[tip] < 0.01f) return false;
            // Handle attaches at one face; use the farther (blade tip) face on axis to avoid baked pitch from corner averaging
            float sign = Mathf.Abs(max[tip]) >= Mathf.Abs(min[tip]) ? 1f : -1f;
            blade = Vector3.zero;
            blade[tip] = sign;
            edge = Vector3.zero;
            edge[edgeAxis] = 1f;
            // The length runs from the root origin to the farther face, not across the whole
            // bounds. For example, min -0.1 and max 0.7 on the tip axis give sign +1 and length
            // 0.7.
            length = Mathf.Max(Mathf.Abs(max[tip]), Mathf.Abs(min[tip]));
            return true;
        }

        public static bool IsKnife(ItemDrop.ItemData.SharedData s)
        {
            return s != null && s.m_skillType == Skills.SkillType.Knives;
        }
        // ---------- empty hands ----------

        // Esvazia as duas maos, guardando o que estava nelas.
        public static void EmptyHands(Player p)
        {
            if (p.InAttack() || p.InDodge()) return;
            ItemDrop.ItemData r = VanillaAccess.RightItem(p);
            ItemDrop.ItemData l = VanillaAccess.LeftItem(p);
            if (r == null && l == null) return;
            ItemDrop.ItemData hr = VanillaAccess.HiddenRightItem(p);
            ItemDrop.ItemData hl = VanillaAccess.HiddenLeftItem(p);
            // Set before the unequips, and set on both sides, so an empty hand stores null.
            LastRight = r;
            LastLeft = l;
            Busy = true;
            try
            {
                if (r != null) p.UnequipItem(r, false);
                if (l != null) p.UnequipItem(l, false);
                // Each hidden slot takes the item from that hand if it is holsterable. Otherwise
                // it keeps the previous hidden item if that is still valid.
                VanillaAccess.HiddenRightItem(p) = StillHolsterable(p, r) ? r
                    : StillHolsterable(p, hr) ? hr : null;
                VanillaAccess.HiddenLeftItem(p) = StillHolsterable(p, l) ? l
                    : StillHolsterable(p, hl) ? hl : null;
                VanillaAccess.SetupVisEquipment(p);
                VanillaAccess.TriggerHolsterAnim(p);
            }
            finally
            {
                Busy = false;
            }
            ExtraHolster.MarkDirty();
        }
        // ---------- marcacao ----------

        private static void ToggleMark(Player player)
        {
            ItemDrop.ItemData item = VanillaAccess.GetHoveredPlayerItem();
            if (item == null)
            {
                if (HolsterConfig.DebugLog.Value)
                    Plugin.Log.LogInfo("Marcar: nenhum item sob o mouse (" + HoverTracker.Describe() + ")");
                return;
            }
            // The localized name is only for the message. The debug log uses the raw name.
            string name = Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name)
                : item.m_shared.m_name;
            if (!IsHandItem(item))
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.Get("mark_cant"), 0, null);
                return;
            }
            // Marking does not depend on OnlyMarked. Only hand items, and tools when HolsterTools
            // is on, can be toggled.
            if (IsTool(item) && !HolsterConfig.HolsterTools.Value)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.Get("mark_tools"), 0, null);
                return;
            }
            bool nowMarked = !IsMarked(item);
            SetMarked(item, nowMarked);
            // visual do marcador atualiza no ato, antes do proximo refresh do inventario
            MarkBadge.Dirty();
            // ao tirar a marca, o item sai do holster: so estado + setup visual,
            // sem equip/unequip.
            if (!nowMarked && HolsterConfig.OnlyMarked.Value)
            {
                bool changed = false;
                if (VanillaAccess.HiddenRightItem(player) == item)
                { VanillaAccess.HiddenRightItem(player) = null; changed = true; }
                if (VanillaAccess.HiddenLeftItem(player) == item)
                { VanillaAccess.HiddenLeftItem(player) = null; changed = true; }
                if (changed) VanillaAccess.SetupVisEquipment(player);
            }
            if (HolsterConfig.DebugLog.Value)
                Plugin.Log.LogInfo("Marcar: " + item.m_shared.m_name + " tipo=" + item.m_shared.m_itemType
                    + " attach=" + item.m_shared.m_attachOverride + " skill=" + item.m_shared.m_skillType
                    + " -> " + (nowMarked ? "marcado" : "desmarcado"));
            player.Message(MessageHud.MessageType.TopLeft, Loc.Get(nowMarked ? "mark_on" : "mark_off", name), 0, null);
            ExtraHolster.MarkDirty();
        }

        /// <summary>
        /// A value of -1 means DualWieldInstalled has not checked yet.
        /// </summary>
        private static int _dualWield = -1;
    }
}
