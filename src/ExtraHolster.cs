/*
 * Picks which marked weapons go into extra holster joints on the local player and publishes the
 * result to the player's ZDO. It also publishes a hide flag, the quiver ammo and replacement
 * joints for the vanilla hand items. Tick runs PublishState on a 0.1 s timer and the loadout on a
 * 0.25 s timer, and writes only when the owner's values change; MarkDirty zeroes both timers.
 * Compute fills shared static collections in one pass and serialises the result, and Parse turns
 * that string back into entries for viewers. VanillaOverride answers from Compute for the local
 * player and from the ZDO ints for everyone else.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ValheimHolster
{
    // Sincroniza os encaixes extras: o dono do player publica o loadout na ZDO, e quem
    // enxerga desenha os mesmos itens.
    internal static class ExtraHolster
    {
        /// <summary>
        /// Entries chosen by the last Compute, kept in markedOnly order and capped at MaxExtras;
        /// both the serialised string and Describe read this list.
        /// </summary>
        private static readonly List<ExtraEntry> _entries = new List<ExtraEntry>();
        /// <summary>
        /// Joints claimed during the current Compute; cleared at its start and filled by the
        /// FirstFree helpers, so those helpers never hand the same joint to two items.
        /// </summary>
        private static readonly HashSet<HolsterJoint> _used = new HashSet<HolsterJoint>();
        /// <summary>
        /// Hashes of items already reported as having no joint, so debug logging names each one
        /// once instead of every 0.25 s; nothing here ever clears it.
        /// </summary>
        private static readonly HashSet<int> _unplacedLogged = new HashSet<int>();
        private static readonly List<ItemDrop.ItemData> _pending = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Item-to-joint map for the current Compute, used there through the local alias placed;
        /// FirstFree removes an item from it when it evicts that item.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, HolsterJoint> _placed =
            new Dictionary<ItemDrop.ItemData, HolsterJoint>();

        /// <summary>
        /// ZDO string for the serialised loadout: empty when the feature is off, "1|" when it is on
        /// with nothing to show.
        /// </summary>
        public const string ZdoKey = "ValheimHolster.Extra";
        /// <summary>
        /// Countdown to the next loadout publish; MarkDirty zeroes it.
        /// </summary>
        private static float _timer;
        /// <summary>
        /// Last loadout string written, compared by value to skip redundant ZDO writes; reset to
        /// null when there is no local player, so a new player always gets a first write.
        /// </summary>
        private static string _lastWritten;

        // Preferência de esconder a coldre, publicada na ZDO do dono.
        public const string HideKey = "ValheimHolster.Hide";

        // Munição da aljava publicada na ZDO.
        public const string QuiverKey = "ValheimHolster.Quiver";

        /// <summary>
        /// Separate countdown for PublishState, so hide and quiver changes go out every 0.1 s.
        /// </summary>
        private static float _stateTimer;

        // Encaixe de casa da arma no customData (ENCAIXE|LAYOUT).
        private const string HomeKey = "ValheimHolster.Home";

        /// <summary>
        /// ZDO ints holding the joint that replaces the vanilla right or left hand joint; 0 (None)
        /// means the vanilla joint stays.
        /// </summary>
        public const string VanillaRightKey = "ValheimHolster.VJR";
        public const string VanillaLeftKey = "ValheimHolster.VJL";

        /// <summary>
        /// Set only by non-preview Compute, and only when the right hand item ended up somewhere
        /// other than its vanilla joint.
        /// </summary>
        public static HolsterJoint VanillaRight { get; private set; }

        public static HolsterJoint VanillaLeft { get; private set; }

        /// <summary>
        /// Expires both timers, so the next Tick publishes state and loadout at once.
        /// </summary>
        public static void MarkDirty()
        {
            _timer = 0f;
            _stateTimer = 0f;
        }

        public static void Tick()
        {
            Player local = Player.m_localPlayer;
            if (local == null)
            {
                // With no local player, the change caches go back to sentinel values so the next
                // player's first publish always writes.
                _lastWritten = null;
                _lastHide = -1;
                _lastQuiver = int.MinValue;
                return;
            }

            // State publishing has its own timer and runs before the loadout timer check, so the
            // early return below does not delay it.
            PublishState(local);

            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = 0.25f;

            ZNetView nview = local.GetComponent<ZNetView>();
            // Only the owner of the player's ZDO writes; remote copies stop here.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            // Compute runs only when both toggles are on; otherwise an empty string is published,
            // which Parse turns into no entries.
            string data = HolsterConfig.Enabled.Value && HolsterConfig.ShowExtras.Value
                ? Compute(local, false) : "";

            // Compute is what clears the vanilla overrides, so when it is skipped they are cleared
            // here rather than left stale.
            if (!HolsterConfig.Enabled.Value || !HolsterConfig.ShowExtras.Value)
            {
                VanillaRight = HolsterJoint.None;
                VanillaLeft = HolsterJoint.None;
            }

            ZDO z = nview.GetZDO();
            int vr = (int)VanillaRight;
            int vl = (int)VanillaLeft;
            // The override ints are compared against the ZDO's current value, not a cache, so a
            // write happens only when the value changes.
            if (z.GetInt(VanillaRightKey) != vr) z.Set(VanillaRightKey, vr);
            if (z.GetInt(VanillaLeftKey) != vl) z.Set(VanillaLeftKey, vl);

            // An unchanged string skips both the write and the debug log.
            if (data == _lastWritten) return;
            _lastWritten = data;
            z.Set(ZdoKey, data);

            if (HolsterConfig.DebugLog.Value)
                Plugin.Log.LogInfo("Extras publicados: " + Describe());
        }

        private static int _lastHide = -1;
        private static int _lastQuiver = int.MinValue;

        /// <summary>
        /// Writes the hide flag and the quiver ammo to the ZDO, each only when it differs from what
        /// this method last wrote.
        /// </summary>
        private static void PublishState(Player player)
        {
            _stateTimer -= Time.deltaTime;
            if (_stateTimer > 0f) return;
            _stateTimer = 0.1f;

            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            ZDO z = nview.GetZDO();

            // Publishes false whenever the mod is disabled, whatever the hide rules say.
            int hide = HolsterConfig.Enabled.Value && ShouldHide(player) ? 1 : 0;
            if (hide != _lastHide)
            {
                _lastHide = hide;
                // Stored in the ZDO as a bool but cached as 0/1, with -1 meaning nothing has been
                // written yet.
                z.Set(HideKey, hide == 1);
            }

            int quiver = HolsterConfig.Enabled.Value ? QuiverAmmo(player) : 0;
            if (quiver != _lastQuiver)
            {
                if (HolsterConfig.DebugLog.Value)
                    Plugin.Log.LogInfo("Aljava: munição publicada = " + quiver);
                _lastQuiver = quiver;
                z.Set(QuiverKey, quiver);
            }
        }

        /// <summary>
        /// Checks each enabled hide rule in turn and returns true at the first match.
        /// </summary>
        private static bool ShouldHide(Player p)
        {
            try
            {
                // Being in bed counts as sleeping, which keeps the sitting rule from firing: with
                // HideWhenSleeping off and HideWhenSitting on, a player in bed stays visible.
                bool isSleeping = p.InBed() || p.IsSleeping();

                if (HolsterConfig.HideWhenSleeping.Value && isSleeping) return true;

                if (HolsterConfig.HideWhenSitting.Value && !isSleeping)
                {
                    if (p.IsSitting() || p.IsAttached()) return true;
                }

                if (HolsterConfig.HideWhenSwimming.Value && p.IsSwimming()) return true;

                if (HolsterConfig.HideIndoors.Value && p.InShelter()) return true;
            }
            catch { }

            return false;
        }

        // Munição do arco equipado (ou marcado) que a aljava mostra: 0 = nada, -1 = sem munição.
        public static int QuiverAmmo(Player p)
        {
            // 0 is returned when the quiver is off, when there is no inventory, or when no bow has
            // an ammo type.
            if (!HolsterConfig.QuiverEnabled.Value) return 0;

            Inventory inv = p.GetInventory();
            if (inv == null) return 0;

            ItemDrop.ItemData bow = null;
            // Scans once: the first equipped bow wins immediately; otherwise the first marked bow
            // seen is kept.
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it?.m_shared == null) continue;
                if (it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) continue;
                if (string.IsNullOrEmpty(it.m_shared.m_ammoType)) continue;

                if (it.m_equipped) { bow = it; break; }
                if (bow == null && HolsterLogic.IsMarked(it)) bow = it;
            }
            if (bow == null) return 0;

            // The player's current ammo is kept only if it matches the bow's ammo type and is
            // still in the inventory; otherwise the inventory's ammo of that type is used.
            ItemDrop.ItemData ammo = p.GetAmmoItem();
            if (ammo == null || ammo.m_shared.m_ammoType != bow.m_shared.m_ammoType
                || !inv.ContainsItem(ammo))
                ammo = inv.GetAmmoItem(bow.m_shared.m_ammoType, null);

            int hash = ammo != null ? HolsterLogic.ItemHash(ammo) : 0;
            // Both a missing ammo item and a hash of 0 become Quiver.Empty.
            return hash != 0 ? hash : Quiver.Empty;
        }

        private static string Layout()
        {
            return (HolsterConfig.OneHandOnHip.Value ? "1" : "0")
                + (HolsterConfig.UseLeftHip.Value ? "1" : "0")
                + (HolsterConfig.HipSideByType.Value ? "1" : "0")
                + (HolsterConfig.CrossBigWeapons.Value ? "1" : "0")
                + (HolsterConfig.ClubsOnBack.Value ? "1" : "0")
                + "v3";
        }

        private static bool GetHome(ItemDrop.ItemData item, out HolsterJoint joint)
        {
            joint = HolsterJoint.None;
            if (item?.m_customData == null || !item.m_customData.TryGetValue(HomeKey, out string raw)
                || string.IsNullOrEmpty(raw)) return false;

            int sep = raw.IndexOf('|');
            if (sep <= 0 || raw.Substring(sep + 1) != Layout()) return false;

            if (!int.TryParse(raw.Substring(0, sep), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int v) || v <= 0 || v > (int)HolsterJoints.MaxJoint)
                return false;

            joint = (HolsterJoint)v;
            return true;
        }

        private static void SetHome(ItemDrop.ItemData item, HolsterJoint joint)
        {
            if (item?.m_customData == null || joint == HolsterJoint.None) return;
            string value = ((int)joint).ToString(CultureInfo.InvariantCulture) + "|" + Layout();

            if (item.m_customData.TryGetValue(HomeKey, out string current) && current == value) return;
            item.m_customData[HomeKey] = value;
        }

        private static bool Valid(ItemDrop.ItemData item, HolsterJoint j, bool rightHand)
        {
            if (j == HolsterJoint.None) return false;
            if (j == HolsterJoints.VanillaJoint(item.m_shared, rightHand)) return true;
            foreach (HolsterJoint c in HolsterJoints.Candidates(item.m_shared))
                if (c == j) return true;
            return false;
        }

        private static bool TryHome(ItemDrop.ItemData item, bool rightHand, out HolsterJoint joint)
        {
            joint = HolsterJoint.None;
            if (!GetHome(item, out HolsterJoint j) || _used.Contains(j) || !Valid(item, j, rightHand))
                return false;

            joint = j;
            _used.Add(j);
            return true;
        }

        /// <summary>
        /// Builds the loadout string. Hand items and marked items compete for joints in priority
        /// order. Equipped marked items hold joints only outside preview, and they can lose those
        /// joints to stored items that found none. Only stored marked items are serialised. With
        /// preview false, VanillaRight and VanillaLeft are also set.
        /// </summary>
        public static string Compute(Player p, bool preview)
        {
            // All shared working state is reset, because the class holds one Compute's data at a
            // time.
            _entries.Clear();
            _used.Clear();
            _pending.Clear();
            _placed.Clear();
            if (!preview)
            {
                VanillaRight = HolsterJoint.None;
                VanillaLeft = HolsterJoint.None;
            }

            Inventory inv = p.GetInventory();
            if (inv == null) return "";

            // Arma na mão fica no osso vanilla; no preview do menu as mãos não contam.
            ItemDrop.ItemData hiddenRight = preview ? null : VanillaAccess.HiddenRightItem(p);
            ItemDrop.ItemData hiddenLeft = preview ? null : VanillaAccess.HiddenLeftItem(p);

            // In the main menu with MenuFreeHands on, equipped marked items are treated as stored,
            // so they show in the holster while the hands are emptied.
            bool freeHands = preview && HolsterConfig.MenuFreeHands.Value && MenuHelper.InMainMenu;

            int max = HolsterConfig.MaxExtras.Value;
            var candidates = new List<ItemDrop.ItemData>();
            var seen = new HashSet<ItemDrop.ItemData>();
            // Hand items enter the candidate list first; the left one is added only when it is a
            // different item from the right.
            if (hiddenRight != null) candidates.Add(hiddenRight);
            if (hiddenLeft != null && hiddenLeft != hiddenRight) candidates.Add(hiddenLeft);
            var markedOnly = new List<ItemDrop.ItemData>();      // marcado e guardado
            foreach (ItemDrop.ItemData item in HolsterLogic.PlacementOrder(inv))
            {
                if (!HolsterLogic.IsMarked(item)) continue;
                if (!HolsterLogic.CanHolster(item)) continue;
                if (item == hiddenRight || item == hiddenLeft) continue;
                // A hash of 0 is skipped because Parse would reject an entry with that hash.
                if (HolsterLogic.ItemHash(item) == 0) continue;
                // Equipped marked items claim joints only outside preview. They are recorded in
                // seen so a stored item can take their joint later, and they are never serialised.
                if (item.m_equipped && !freeHands)
                {
                    if (!preview) { candidates.Add(item); seen.Add(item); }
                    continue;
                }
                markedOnly.Add(item);
                candidates.Add(item);
            }

            candidates.Sort((x, y) => Priority(x).CompareTo(Priority(y)));

            var order = new Dictionary<ItemDrop.ItemData, int>();
            int n = 0;
            foreach (ItemDrop.ItemData item in HolsterLogic.PlacementOrder(inv))
                if (!order.ContainsKey(item)) order[item] = n++;

            // Lower priority values place first. Ties fall back to inventory placement order, and
            // an item missing from order counts as position 0.
            candidates.Sort((x, y) =>
            {
                int px = Priority(x), py = Priority(y);
                if (px != py) return px.CompareTo(py);
                order.TryGetValue(x, out int ox);
                order.TryGetValue(y, out int oy);
                return ox.CompareTo(oy);
            });

            Dictionary<ItemDrop.ItemData, HolsterJoint> placed = _placed;
            placed.Clear();
            HolsterJoint rightJoint = HolsterJoint.None, leftJoint = HolsterJoint.None;

            foreach (ItemDrop.ItemData item in candidates)
            {
                // Only the left hand item looks up the left vanilla joint; every other candidate
                // uses the right one.
                bool rightHand = item != hiddenLeft;
                // Hand items may evict whoever holds their vanilla joint; marked items never
                // evict.
                HolsterJoint joint = item == hiddenRight || item == hiddenLeft
                    ? FirstFree(item, rightHand)
                    : FirstFreeNoBump(item, rightHand);
                // An item with no free joint is left out of placed and goes to the take-over pass
                // below.
                if (joint == HolsterJoint.None) continue;
                placed[item] = joint;
                if (item == hiddenRight) rightJoint = joint;
                else if (item == hiddenLeft) leftJoint = joint;
            }

            // Arma guardada que ficou de fora toma o encaixe de uma arma equipada.
            foreach (ItemDrop.ItemData item in markedOnly)
            {
                // Each stored item that is still unplaced walks its candidate joints and takes the
                // first one held by an equipped item from seen; that equipped item simply loses
                // its entry. Example: if an equipped axe holds the only joint a stored axe can
                // use, the stored axe gets that joint and the equipped one drops out.
                if (placed.ContainsKey(item)) continue;
                foreach (HolsterJoint cand in HolsterJoints.Candidates(item.m_shared))
                {
                    ItemDrop.ItemData holder = null;
                    foreach (var kv in placed)
                        if (kv.Value == cand && seen.Contains(kv.Key)) { holder = kv.Key; break; }
                    if (holder != null)
                    {
                        placed.Remove(holder);
                        placed[item] = cand;
                        break;
                    }
                }
                // An item that is still unplaced is logged once per item hash, and only when debug
                // logging is on.
                if (!placed.ContainsKey(item) && HolsterConfig.DebugLog.Value
                    && !_unplacedLogged.Contains(HolsterLogic.ItemHash(item)))
                {
                    _unplacedLogged.Add(HolsterLogic.ItemHash(item));
                    Plugin.Log.LogInfo($"Sem encaixe livre pra {item.m_shared.m_name} (tipo={item.m_shared.m_itemType}).");
                }
            }

            // A hand item that got no joint falls back to its vanilla joint, which yields no
            // override below.
            if (hiddenRight != null && rightJoint == HolsterJoint.None)
                rightJoint = HolsterJoints.VanillaJoint(hiddenRight.m_shared, true);
            if (hiddenLeft != null && leftJoint == HolsterJoint.None)
                leftJoint = HolsterJoints.VanillaJoint(hiddenLeft.m_shared, false);

            if (!preview)
            {
                // An override is published only when the hand item ended up off its vanilla joint.
                // A right hand item moved to a candidate joint publishes that joint; one left on
                // its vanilla joint publishes None.
                VanillaRight = hiddenRight != null && rightJoint != HolsterJoints.VanillaJoint(hiddenRight.m_shared, true)
                    ? rightJoint : HolsterJoint.None;
                VanillaLeft = hiddenLeft != null && leftJoint != HolsterJoints.VanillaJoint(hiddenLeft.m_shared, false)
                    ? leftJoint : HolsterJoint.None;
            }

            foreach (ItemDrop.ItemData item in markedOnly)
            {
                // The MaxExtras cap cuts the list in markedOnly order, which is inventory
                // placement order, not priority.
                if (_entries.Count >= max) break;
                if (!placed.TryGetValue(item, out HolsterJoint joint)) continue;
                _entries.Add(new ExtraEntry
                {
                    Joint = joint,
                    Hash = HolsterLogic.ItemHash(item),
                    Variant = item.m_variant,
                    Quality = item.m_quality
                });
            }

            // "1|" is the format prefix, followed by joint:hash:variant:quality entries joined by
            // ';'. For example, two entries give "1|3:12345:0:2;5:-987:1:1", and no entries give
            // "1|".
            var sb = new StringBuilder("1|");
            for (int i = 0; i < _entries.Count; i++)
            {
                if (i > 0) sb.Append(';');
                ExtraEntry e = _entries[i];
                sb.Append((int)e.Joint).Append(':').Append(e.Hash).Append(':')
                  .Append(e.Variant).Append(':').Append(e.Quality);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sort key for Compute: non-hip items 0 (or 5 for dual weapons), hip items 1, axes or
        /// maces 2, knives 3.
        /// </summary>
        private static int Priority(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (!HolsterLogic.GoesOnHip(shared))
                return HolsterJoints.IsDualWeapon(shared) ? 5 : 0;
            if (HolsterLogic.IsKnife(shared)) return 3;
            if (HolsterLogic.IsAxeOrMace(shared)) return 2;
            return 1;
        }

        // Arma na mão: se o encaixe vanilla estiver tomado e não houver outro, tira quem está nele.
        private static HolsterJoint FirstFree(ItemDrop.ItemData item, bool rightHand)
        {
            HolsterJoint vanilla = HolsterJoints.VanillaJoint(item.m_shared, rightHand);
            if (vanilla != HolsterJoint.None && !_used.Contains(vanilla))
            {
                _used.Add(vanilla);
                return vanilla;
            }

            HolsterJoint cand = FirstFreeCandidate(item);
            if (cand != HolsterJoint.None) return cand;
            // There is no vanilla joint and no free candidate, so there is nothing to evict and
            // None is returned.
            if (vanilla == HolsterJoint.None) return vanilla;

            // The evicted item is removed from _placed but gets no new joint here; if it is a
            // stored item, the take-over pass in Compute may still find it one.
            ItemDrop.ItemData holder = null;
            foreach (var kv in _placed)
                if (kv.Value == vanilla) { holder = kv.Key; break; }
            if (holder != null) _placed.Remove(holder);
            _used.Add(vanilla);
            return vanilla;
        }

        /// <summary>
        /// Works like FirstFree without eviction: returns None once the vanilla joint and all
        /// candidates are taken.
        /// </summary>
        private static HolsterJoint FirstFreeNoBump(ItemDrop.ItemData item, bool rightHand)
        {
            HolsterJoint vanilla = HolsterJoints.VanillaJoint(item.m_shared, rightHand);
            if (vanilla != HolsterJoint.None && !_used.Contains(vanilla))
            {
                _used.Add(vanilla);
                return vanilla;
            }
            return FirstFreeCandidate(item);
        }

        /// <summary>
        /// Claims the first candidate not yet in _used, in the order HolsterJoints.Candidates
        /// yields them.
        /// </summary>
        private static HolsterJoint FirstFreeCandidate(ItemDrop.ItemData item)
        {
            foreach (HolsterJoint c in HolsterJoints.Candidates(item.m_shared))
            {
                if (_used.Contains(c)) continue;
                _used.Add(c);
                return c;
            }
            return HolsterJoint.None;
        }

        /// <summary>
        /// Returns the joint on which to draw a hand item instead of its vanilla one, or None to
        /// keep vanilla. The local player recomputes immediately, so it does not wait on the ZDO.
        /// Remote players read the owner's published int, and values outside 1..MaxJoint are
        /// rejected.
        /// </summary>
        public static HolsterJoint VanillaOverride(VisEquipment vis, bool rightHand)
        {
            if (vis == null || !HolsterConfig.Enabled.Value || !HolsterConfig.ShowExtras.Value)
                return HolsterJoint.None;

            Player player = vis.GetComponent<Player>();
            if (player == null) return HolsterJoint.None;

            if (player == Player.m_localPlayer)
            {
                Compute(player, false);
                return rightHand ? VanillaRight : VanillaLeft;
            }

            ZNetView nview = vis.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return HolsterJoint.None;

            int v = nview.GetZDO().GetInt(rightHand ? VanillaRightKey : VanillaLeftKey);
            if (v <= 0 || v > (int)HolsterJoints.MaxJoint) return HolsterJoint.None;
            return (HolsterJoint)v;
        }

        /// <summary>
        /// Debug text listing entries as name@Joint, using the prefab name when ObjectDB knows the
        /// hash and the raw hash otherwise.
        /// </summary>
        private static string Describe()
        {
            if (_entries.Count == 0) return "(nenhuma)";

            var sb = new StringBuilder();
            foreach (ExtraEntry e in _entries)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(e.Hash) : null;
                sb.Append(prefab != null ? prefab.name : e.Hash.ToString())
                  .Append('@').Append(e.Joint).Append(' ');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fills into from a published string, clearing it first so an empty or unprefixed string
        /// leaves it empty. A part is skipped when it has fewer than four fields, when its joint or
        /// hash fails to parse, when its joint is outside 1..MaxJoint, or when its hash is 0; extra
        /// fields are ignored.
        /// </summary>
        public static void Parse(string data, List<ExtraEntry> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(data) || !data.StartsWith("1|")) return;

            string body = data.Substring(2);
            if (body.Length == 0) return;

            foreach (string part in body.Split(';'))
            {
                string[] fields = part.Split(':');
                if (fields.Length < 4) continue;
                if (!int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int joint)) continue;
                if (!int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hash)) continue;
                // Variant and quality fall back to 0 when they fail to parse, and the entry is
                // kept.
                int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int variant);
                int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int quality);
                if (joint <= 0 || joint > (int)HolsterJoints.MaxJoint || hash == 0) continue;

                into.Add(new ExtraEntry
                {
                    Joint = (HolsterJoint)joint,
                    Hash = hash,
                    Variant = variant,
                    Quality = quality
                });
            }
        }
    }
}
