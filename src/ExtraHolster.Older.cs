using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ValheimHolster
{
    /// <summary>
    /// The extras: everything holstered that is not in the hands, such as a second weapon set,
    /// a shield or a bow. Each item takes the first free joint among its candidates, up to
    /// the configured maximum.
    /// </summary>
    internal static class ExtraHolster
    {
        public const string ZdoKey = "ValheimHolster.Extra";
        public const string HideKey = "ValheimHolster.Hide";
        public const string QuiverKey = "ValheimHolster.Quiver";
        private static float _timer;
        private static string _lastWritten;
        private static float _stateTimer;
        private static int _lastHide = -1;
        private static int _lastQuiver = int.MinValue;
        private static readonly List<ExtraEntry> _entries = new List<ExtraEntry>();
        private static readonly HashSet<HolsterJoint> _used = new HashSet<HolsterJoint>();
        private static readonly HashSet<int> _unplacedLogged = new HashSet<int>();

        public static void MarkDirty() { _timer = 0f; _stateTimer = 0f; }

        /// <summary>
        /// Publishes the local player's extras to its ZDO.
        /// </summary>
        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // Reset to values no real state takes, so a later local player gets the hide flag,
                // quiver and extras written at least once, even when its extras string is empty.
                _lastWritten = null; _lastHide = -1; _lastQuiver = int.MinValue;
                return;
            }

            // The state is published more often than the extras.
            PublishState(player);

            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // Extras are recomputed at most every 0.25 s. MarkDirty zeroes both timers so a change
            // is published on the next tick.
            _timer = 0.25f;

            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            string data = HolsterConfig.Enabled.Value && HolsterConfig.ShowExtras.Value
                ? Compute(player, false)
                : ""; // empty = nothing drawn
            // After a reset _lastWritten is null, so this never matches and an empty string is
            // still written once to clear stale extras.
            if (data == _lastWritten) return; // nothing changed: do not write to the world data at all
            _lastWritten = data;
            nview.GetZDO().Set(ZdoKey, data);

            if (HolsterConfig.DebugLog.Value) Plugin.Log.LogInfo("Extras publicados: " + Describe());
        }

        /// <summary>
        /// Publishes whether the holstered gear should be hidden and what the quiver holds.
        /// </summary>
        private static void PublishState(Player player)
        {
            _stateTimer -= Time.deltaTime;
            if (_stateTimer > 0f) return;
            // The hide flag and quiver are checked every 0.1 s, and written only when the value
            // differs from the last one written.
            _stateTimer = 0.1f;

            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();

            int hide = HolsterConfig.Enabled.Value && ShouldHide(player) ? 1 : 0;
            if (hide != _lastHide)
            {
                _lastHide = hide;
                zdo.Set(HideKey, hide == 1);
            }

            // 0 = no quiver. -1 = there is one, but the arrows ran out.
            int quiver = HolsterConfig.Enabled.Value ? QuiverAmmo(player) : 0;
            if (quiver != _lastQuiver)
            {
                if (HolsterConfig.DebugLog.Value) Plugin.Log.LogInfo("Aljava: munição publicada = " + quiver);
                _lastQuiver = quiver;
                zdo.Set(QuiverKey, quiver);
            }
        }

        /// <summary>
        /// Whether the holstered gear should be hidden: in bed, seated, swimming or under a roof,
        /// each according to its setting.
        /// </summary>
        private static bool ShouldHide(Player p)
        {
            try
            {
                bool inBed = p.InBed() || p.IsSleeping();

                // Sitting only counts when not in bed.
                if (HolsterConfig.HideWhenSleeping.Value && inBed) return true;
                if (HolsterConfig.HideWhenSitting.Value && !inBed && (p.IsSitting() || p.IsAttached())) return true;
                if (HolsterConfig.HideWhenSwimming.Value && p.IsSwimming()) return true;

                if (HolsterConfig.HideIndoors.Value && p.InShelter()) return true;
            }
            catch { }
            // Any exception from the game's state checks counts as not hidden.
            return false;
        }

        /// <summary>
        /// The state of the quiver as a single number: the hash of the ammunition for the equipped
        /// or holstered bow, 0 for no quiver at all, -1 for an empty one (it is still drawn).
        /// </summary>
        public static int QuiverAmmo(Player p)
        {
            if (!HolsterConfig.QuiverEnabled.Value) return 0; // disabled: no quiver
            Inventory inv = p.GetInventory();
            if (inv == null) return 0;

            // The quiver follows the bow, equipped or holstered. An empty quiver still counts.
            ItemDrop.ItemData bow = null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item?.m_shared == null) continue;
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) continue;
                if (string.IsNullOrEmpty(item.m_shared.m_ammoType)) continue;
                // An equipped bow always wins and ends the search. Otherwise the first marked bow
                // found is kept.
                if (item.m_equipped) { bow = item; break; }
                if (bow == null && HolsterLogic.IsMarked(item)) bow = item;
            }
            if (bow == null) return 0;

            ItemDrop.ItemData ammo = p.GetAmmoItem();
            // The player's current ammunition is kept only if it fits this bow and is still in the
            // inventory. Otherwise the first ammunition of the bow's type is used, which may be
            // null.
            if (ammo == null || ammo.m_shared.m_ammoType != bow.m_shared.m_ammoType || !inv.ContainsItem(ammo))
                ammo = inv.GetAmmoItem(bow.m_shared.m_ammoType);

            // Empty quiver: -1, so it is still drawn.
            int hash = ammo != null ? HolsterLogic.ItemHash(ammo) : 0;
            // A null ammo item or a hash of 0 becomes -1, so 0 always means there is no quiver and
            // an empty quiver is still drawn.
            return hash != 0 ? hash : -1;
        }

        /// <summary>Decides what to put where; the rules live in HolsterLogic.</summary>
        public static string Compute(Player p, bool preview)
        {
            _entries.Clear();
            _used.Clear();

            Inventory inv = p.GetInventory();
            if (inv == null) return "";
            // The preview ignores the game's hidden hand items, so no joints are reserved for
            // them.
            var rightItem = preview ? null : VanillaAccess.HiddenRightItem.Invoke(p);
            var leftItem = preview ? null : VanillaAccess.HiddenLeftItem.Invoke(p);

            // Menu with free hands: the equipped weapons are drawn as extras too.
            bool freeHands = preview && HolsterConfig.MenuFreeHands.Value && MenuHelper.InMainMenu;

            // What the game already draws on its own joints is not drawn again: those joints are taken.
            if (rightItem != null)
                _used.Add(HolsterJoints.VanillaJoint(rightItem.m_shared, right: true));
            if (leftItem != null)
                _used.Add(HolsterJoints.VanillaJoint(leftItem.m_shared, right: false));

            int max = HolsterConfig.MaxExtras.Value;
            foreach (ItemDrop.ItemData item in HolsterLogic.PlacementOrder(inv))
            {
                // MaxExtras caps the entries. A value of 0 or less places nothing, which leaves
                // just the "1|" header.
                if (_entries.Count >= max) break;
                if (!HolsterLogic.IsMarked(item) || !HolsterLogic.CanHolster(item)) continue;
                // Outside the free-hands menu, equipped items are skipped because the hands
                // already show them.
                if (item.m_equipped && !freeHands) continue;        // in the hands: not drawn twice, unless the menu frees the hands
                if (item == rightItem || item == leftItem) continue; // already drawn by the game

                int hash = HolsterLogic.ItemHash(item);
                // A hash of 0 is skipped because Parse rejects entries with hash 0.
                if (hash == 0) continue;

                // The first free candidate joint wins; if none is free, the item is skipped
                // and logged once.
                bool placed = false;
                foreach (HolsterJoint joint in HolsterJoints.Candidates(item.m_shared))
                {
                    if (_used.Contains(joint)) continue;
                    _used.Add(joint);
                    _entries.Add(new ExtraEntry
                    {
                        Joint = joint, Hash = hash,
                        Variant = item.m_variant, Quality = item.m_quality
                    });
                    placed = true;
                    break;
                }

                // _unplacedLogged is never cleared, so each item hash is logged at most once while
                // the game runs.
                if (!placed && HolsterConfig.DebugLog.Value && _unplacedLogged.Add(hash))
                    Plugin.Log.LogInfo($"Sem encaixe livre pra {item.m_shared.m_name} (tipo={item.m_shared.m_itemType}). Usados: {string.Join(",", _used)}");
            }

            // "1|" marks the format version, so readers can reject strings they don't understand.
            var sb = new StringBuilder("1|");
            for (int i = 0; i < _entries.Count; i++)
            {
                if (i > 0) sb.Append(';');
                ExtraEntry e = _entries[i];
                // Entries are joint:hash:variant:quality separated by ';'. Two entries give
                // "1|3:12345:0:2;5:-678:1:1", and no entries give just "1|".
                sb.Append((int)e.Joint).Append(':').Append(e.Hash).Append(':').Append(e.Variant).Append(':').Append(e.Quality);
            }
            return sb.ToString();
        }

        private static string Describe()
        {
            if (_entries.Count == 0) return "(nenhuma)";
            var sb = new StringBuilder();
            foreach (ExtraEntry e in _entries)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(e.Hash) : null;
                sb.Append(prefab != null ? prefab.name : e.Hash.ToString()).Append('@').Append(e.Joint).Append(' ');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the string from the ZDO; entries that don't parse or fall outside the known
        /// joints are skipped.
        /// </summary>
        public static void Parse(string data, List<ExtraEntry> into)
        {
            into.Clear();
            // Strings without the "1|" prefix, as well as null or empty ones, yield an empty list,
            // so nothing is drawn.
            if (string.IsNullOrEmpty(data) || !data.StartsWith("1|")) return;
            string body = data.Substring(2);
            if (body.Length == 0) return;

            foreach (string part in body.Split(';'))
            {
                string[] f = part.Split(':');
                // Fields beyond the fourth are ignored, so extra fields can be added later without
                // breaking this reader.
                if (f.Length < 4) continue;
                if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int joint)) continue;
                if (!int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hash)) continue;
                // A bad variant or quality does not drop the entry; TryParse leaves it at 0.
                int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int variant);
                int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int quality);
                // Only joint values 1 to 10 are accepted. Values outside that range cannot name a
                // joint here and are dropped.
                if (joint <= 0 || joint > 10 || hash == 0) continue;

                into.Add(new ExtraEntry { Joint = (HolsterJoint)joint, Hash = hash, Variant = variant, Quality = quality });
            }
        }
    }

    /// <summary>
    /// Draws the extras listed under <see cref="ExtraHolster.ZdoKey"/> on any character, local or
    /// remote, along with the quiver. Rebuilt only when the string or the settings change.
    /// </summary>
    public class ExtraHolsterVisual : MonoBehaviour
    {
        private VisEquipment _vis;
        private ZNetView _nview;
        private int _lastRevision = -1;
        private string _last;
        private readonly List<ExtraEntry> _entries = new List<ExtraEntry>();
        private readonly List<GameObject> _instances = new List<GameObject>();
        private float _timer;
        private Player _player;
        private bool _handsFreed;
        private bool _hidden;
        private bool _wasHidden;

        private void Awake()
        {
            _vis = GetComponent<VisEquipment>();
            _nview = GetComponent<ZNetView>();
        }

        private void OnDestroy() { Clear(); if (_quiver != null) Destroy(_quiver); }

        /// <summary>
        /// Hides or shows everything drawn here, plus the game's back items, following the
        /// published hide flag.
        /// </summary>
        private void UpdateHidden()
        {
            if (_vis == null) return;
            bool owned = _nview != null && _nview.IsValid();
            // Without a valid network view, as in the character menu, nothing is ever hidden.
            _hidden = owned && HolsterConfig.Enabled.Value
                && _nview.GetZDO().GetBool(ExtraHolster.HideKey, false);

            // Only touched while hidden and on the frame it ends.
            if (!_hidden && !_wasHidden) return;
            // _wasHidden stays true until the frame the flag clears, and that last pass shows
            // everything again.
            _wasHidden = _hidden;

            foreach (GameObject go in _instances) SetShown(go, !_hidden);

            // The game's own back items are hidden too.
            if (VanillaAccess.LeftBackInstance != null)
                SetShown(VanillaAccess.LeftBackInstance(_vis), !_hidden);
            if (VanillaAccess.RightBackInstance != null)
                SetShown(VanillaAccess.RightBackInstance(_vis), !_hidden);

            SetShown(_quiver, !_hidden);
        }

        private static void SetShown(GameObject go, bool show)
        {
            if (go != null && go.activeSelf != show) go.SetActive(show);
        }

        /// <summary>
        /// The quiver is its own instance, driven by ExtraHolster.QuiverKey rather than the extras
        /// string, and rebuilt only when the ammunition or the settings change.
        /// </summary>
        private GameObject _quiver;
        private int _quiverHash;
        private float _quiverTimer;
        private int _quiverRevision = -1;

        private void UpdateQuiver()
        {
            _quiverTimer -= Time.deltaTime;
            if (_quiverTimer > 0f || _vis == null) return;

            bool owned = _nview != null && _nview.IsValid();
            int want;
            if (owned)
            {
                _quiverTimer = 0.2f;
                want = HolsterConfig.Enabled.Value && HolsterConfig.QuiverEnabled.Value
                    ? _nview.GetZDO().GetInt(ExtraHolster.QuiverKey, 0)
                    : 0;
            }
            else
            {
                // Without a network view the quiver is computed from the player's inventory, at a
                // slower rate.
                _quiverTimer = 0.5f;
                if (_player == null) _player = GetComponent<Player>();
                want = _player != null && HolsterConfig.Enabled.Value && HolsterConfig.ShowInMenu.Value
                    ? ExtraHolster.QuiverAmmo(_player) : 0;
            }

            // -1 (empty) is wanted too: the last ammunition running out must rebuild the quiver into
            // an empty one, not leave the old one drawn with arrows it no longer has.
            if (want == _quiverHash && _quiverRevision == HolsterConfig.VisualRevision && (want == 0 || _quiver != null)) return;
            _quiverHash = want;
            _quiverRevision = HolsterConfig.VisualRevision;

            if (_quiver != null) Destroy(_quiver);
            // A value of 0 destroys the quiver and builds none. Any other value, including -1,
            // builds one.
            _quiver = want != 0 ? Quiver.Build(_vis, want) : null;
            // Built hidden when everything else is hidden.
            if (_quiver != null && _hidden) _quiver.SetActive(false);
        }

        private void Update()
        {
            // Hiding runs every frame, before the timers, so the hide flag takes effect without
            // waiting for a rebuild.
            UpdateHidden();
            UpdateQuiver();

            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            if (_vis == null) return;

            string data;
            // No network view (character menu): preview from the inventory with the current settings.
            if (_nview == null || !_nview.IsValid())
            {
                _timer = 0.5f;
                if (_player == null) _player = GetComponent<Player>();
                if (_player == null) return;

                bool wantPreview = HolsterConfig.Enabled.Value && HolsterConfig.ShowInMenu.Value;
                data = wantPreview ? ExtraHolster.Compute(_player, preview: true) : "";
                // This is called on every preview tick, so leaving the free-hands state restores
                // the real equipment once.
                UpdateMenuHands(wantPreview && HolsterConfig.MenuFreeHands.Value && MenuHelper.InMainMenu);
            }
            else
            {
                // The owner's own view is polled every 0.05 s so local changes show quickly.
                // Remote characters are polled every 0.2 s.
                _timer = _nview.IsOwner() ? 0.05f : 0.2f;
                data = HolsterConfig.Enabled.Value ? _nview.GetZDO().GetString(ExtraHolster.ZdoKey, "") : "";
            }

            // An instance destroyed from outside forces a rebuild.
            bool lost = false;
            foreach (GameObject go in _instances)
                if (go == null) { lost = true; break; }

            // A rebuild happens only when the string or the settings revision changes, or when an
            // instance was lost.
            if (data == _last && _lastRevision == HolsterConfig.VisualRevision && !lost) return;
            _last = data;
            _lastRevision = HolsterConfig.VisualRevision;

            Rebuild();
        }

        private void Clear()
        {
            foreach (GameObject go in _instances)
                if (go != null) Destroy(go);
            _instances.Clear();
        }

        private void Rebuild()
        {
            // Everything is destroyed and rebuilt from _last, so no instance from an older string
            // survives.
            Clear();
            ExtraHolster.Parse(_last, _entries);
            // ObjectDB is needed to resolve item hashes to prefabs. Without it nothing is drawn
            // until the next change.
            if (_entries.Count == 0 || ObjectDB.instance == null) return;

            foreach (ExtraEntry e in _entries)
            {
                Transform attach = HolsterJoints.Resolve(_vis, e.Joint);
                if (attach == null)
                {
                    // Not every character has every joint
                    if (HolsterConfig.DebugLog.Value)
                        Plugin.Log.LogWarning($"Encaixe {e.Joint} não existe neste personagem");
                    continue;
                }

                GameObject instance = VanillaAccess.AttachItem(_vis, e.Hash, e.Variant, e.Quality, attach);
                if (instance == null)
                {
                    if (HolsterConfig.DebugLog.Value)
                        Plugin.Log.LogWarning($"Falha ao desenhar {e.Hash} em {e.Joint}");
                    continue;
                }

                // On the hips, the item gets an extra offset.
                if (e.Joint == HolsterJoint.HipRight || e.Joint == HolsterJoint.HipLeft)
                {
                    // The offset depends on the item's shared data. A missing prefab passes null
                    // to ApplyHipOffset.
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(e.Hash);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    HolsterLogic.ApplyHipOffset(instance.transform, e.Joint == HolsterJoint.HipLeft,
                        _vis.transform, drop?.m_itemData?.m_shared);
                }

                instance.AddComponent<MotionTween>().Init(e.Hash, Motion.Kind.Body);
                // Instances built while hidden start inactive. UpdateHidden shows them again when
                // the flag clears.
                if (_hidden) instance.SetActive(false);
                _instances.Add(instance);
            }
        }

        /// <summary>
        /// With free hands, the menu preview clears the hands; turning it off restores the
        /// real equipment.
        /// </summary>
        private void UpdateMenuHands(bool free)
        {
            if (free)
            {
                // Zero hashes empty both hands in the preview. This repeats on every preview tick
                // while free hands are on.
                _vis.SetRightItem(0, 0);
                _vis.SetLeftItem(0, 0, 0);
                _handsFreed = true;
            }
            else if (_handsFreed)
            {
                // The flag is cleared first, so the real equipment is restored only once per
                // free-hands period.
                _handsFreed = false;
                VanillaAccess.SetupVisEquipment(_player);
            }
        }
    }

    /// <summary>
    /// Whether the main menu is showing with no local player.
    /// </summary>
    internal static class MenuHelper
    {
        public static bool InMainMenu
        {
            get
            {
                // In the main menu, a character without a local player is only a preview.
                return FejdStartup.instance != null && Player.m_localPlayer == null;
            }
        }
    }
}
