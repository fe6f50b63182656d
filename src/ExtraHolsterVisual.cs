/*
 * Per-character component that draws the published loadout as attached weapon objects and also
 * manages the quiver and the hidden state. On a timer it reads the loadout string from the ZDO,
 * every 0.05 s for owners and 0.2 s for others. In the start menu, where there is no valid ZDO, it
 * computes a preview itself every 0.5 s. It rebuilds only when the string, the config visual
 * revision or the transmog signature changes, or when an instance was destroyed. Hiding and the
 * quiver are updated first in each Tick, so instances made by Rebuild can take the current hidden
 * state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimHolster
{
    // Desenha as armas publicadas pelo dono nos encaixes extras.
    //
    // Fonte da verdade é a ZDO — ela bate em todo mundo e também traz quem entra no mundo
    // depois.
    public class ExtraHolsterVisual : MonoBehaviour
    {
        private VisEquipment _vis;
        private ZNetView _nview;
        /// <summary>
        /// Config revision the instances were built for; a mismatch with VisualRevision triggers a
        /// rebuild.
        /// </summary>
        private int _lastRevision = -1;
        /// <summary>
        /// Loadout string the current instances were built from.
        /// </summary>
        private string _last;
        private readonly List<ExtraEntry> _entries = new List<ExtraEntry>();
        private readonly List<GameObject> _instances = new List<GameObject>();
        /// <summary>
        /// Right and left override joints packed as right*100+left, so 3 and 7 give 307; a change
        /// triggers a vanilla refresh.
        /// </summary>
        private int _lastVanillaJoints;
        private float _timer;
        private int _lastTransmog;
        private Player _player;
        /// <summary>
        /// Scratch list used only to compute the transmog signature, kept apart from _entries.
        /// </summary>
        private readonly List<ExtraEntry> _sigEntries = new List<ExtraEntry>();
        /// <summary>
        /// True while this component holds the hands empty for the menu, so the vanilla setup is
        /// restored once when that stops.
        /// </summary>
        private bool _handsFreed;

        // Corpo escondido (sync do ExtraHolster)
        private bool _hidden;

        // Munição na costa (Quiver) — do dono pra todo mundo, junto do Extra
        private GameObject _quiver;
        /// <summary>
        /// Ammo hash the current quiver was built for; 0 means no quiver.
        /// </summary>
        private int _quiverHash;
        private int _quiverRevision = -1;
        private float _quiverTimer;
        /// <summary>
        /// Static, so only the first exception across all characters is logged.
        /// </summary>
        private static bool _errorLogged;

        private void Awake()
        {
            _vis = GetComponent<VisEquipment>();
            _nview = GetComponent<ZNetView>();
        }

        private void OnDestroy()
        {
            Clear();
            if (_quiver != null) Destroy(_quiver);
        }

        private void Update()
        {
            // Errors are caught so one failing character does not throw every frame.
            try { Tick(); }
            catch (System.Exception e)
            {
                if (_errorLogged) return;
                _errorLogged = true;
                Plugin.Log.LogError("Armas no corpo: " + e);
            }
        }

        /// <summary>
        /// Hidden state already applied, so visibility is touched only while hidden or on the frame
        /// it ends.
        /// </summary>
        private bool _wasHidden;

        private void Tick()
        {
            // Hiding and the quiver run every frame, with their own timing, before the rebuild
            // timer check.
            UpdateHidden();
            UpdateQuiver();

            _timer -= Time.deltaTime;
            if (_timer > 0f) return;

            if (_vis == null) return;

            string data;
            int transmog = 0;

            if (_nview == null || !_nview.IsValid())
            {
                // Menu inicial: não há ZDO, o próprio visual calcula as armas.
                _timer = 0.5f;
                if (_player == null) _player = GetComponent<Player>();
                if (_player == null) return;
                bool showInMenu = HolsterConfig.Enabled.Value && HolsterConfig.ShowInMenu.Value;
                data = showInMenu ? ExtraHolster.Compute(_player, true) : "";
                // Hands are freed only in the main menu, with both ShowInMenu and MenuFreeHands
                // on.
                UpdateMenuHands(showInMenu && HolsterConfig.MenuFreeHands.Value && MenuHelper.InMainMenu);
            }
            else
            {
                _timer = _nview.IsOwner() ? 0.05f : 0.2f;
                ZDO z = _nview.GetZDO();
                // With the mod disabled locally, the string counts as empty, so Rebuild clears
                // every instance.
                data = HolsterConfig.Enabled.Value ? z.GetString(ExtraHolster.ZdoKey, "") : "";

                int vanilla = z.GetInt(ExtraHolster.VanillaRightKey) * 100
                    + z.GetInt(ExtraHolster.VanillaLeftKey);
                if (vanilla != _lastVanillaJoints)
                {
                    _lastVanillaJoints = vanilla;
                    VanillaAccess.RefreshOne(_vis);
                }
            }

            // Instância destruída por fora: remonta.
            bool destroyed = false;
            // An instance destroyed by other code forces a rebuild even when the data is
            // unchanged.
            foreach (GameObject go in _instances)
                if (go == null) { destroyed = true; break; }

            // The transmog signature joins the change check only when Transmog is available;
            // otherwise it stays 0.
            if (Transmog.Available)
            {
                ExtraHolster.Parse(data, _sigEntries);
                transmog = Transmog.Signature(_vis, _sigEntries);
            }

            if (data == _last && _lastRevision == HolsterConfig.VisualRevision
                && transmog == _lastTransmog && !destroyed)
                return;

            _last = data;
            _lastTransmog = transmog;
            _lastRevision = HolsterConfig.VisualRevision;
            Rebuild();
        }

        // Oculta a coldre inteira: os encaixes do mod, os das costas vanilla e a aljava.
        private void UpdateHidden()
        {
            if (_vis == null) return;
            bool valid = _nview != null && _nview.IsValid();
            // Hidden only with a valid ZDO and the mod enabled, so the menu character is never
            // hidden.
            _hidden = valid && HolsterConfig.Enabled.Value
                && _nview.GetZDO().GetBool(ExtraHolster.HideKey, false);
            // While hidden, this reapplies every frame, so vanilla back instances recreated later
            // are hidden too; when hiding ends it runs once more to show everything, then stops.
            if (!_hidden && !_wasHidden) return;
            _wasHidden = _hidden;

            bool show = !_hidden;
            foreach (GameObject go in _instances) SetShown(go, show);
            if (VanillaAccess.LeftBackInstance != null)
                SetShown(VanillaAccess.LeftBackInstance(_vis), show);
            if (VanillaAccess.RightBackInstance != null)
                SetShown(VanillaAccess.RightBackInstance(_vis), show);
            SetShown(_quiver, show);
        }

        private static void SetShown(GameObject go, bool show)
        {
            if (go != null && go.activeSelf != show) go.SetActive(show);
        }

        private void UpdateQuiver()
        {
            _quiverTimer -= Time.deltaTime;
            if (_quiverTimer > 0f || _vis == null) return;

            int want;
            if (_nview != null && _nview.IsValid())
            {
                _quiverTimer = 0.2f;
                want = HolsterConfig.Enabled.Value && HolsterConfig.QuiverEnabled.Value
                    ? _nview.GetZDO().GetInt(ExtraHolster.QuiverKey) : 0;
            }
            else
            {
                _quiverTimer = 0.5f;
                if (_player == null) _player = GetComponent<Player>();
                want = _player != null && HolsterConfig.Enabled.Value && HolsterConfig.ShowInMenu.Value
                    ? ExtraHolster.QuiverAmmo(_player) : 0;
            }

            // The quiver is rebuilt when the ammo hash or config revision changes, or when one is
            // wanted but the object is gone.
            if (want == _quiverHash && _quiverRevision == HolsterConfig.VisualRevision
                && (want == 0 || _quiver != null)) return;
            _quiverHash = want;
            _quiverRevision = HolsterConfig.VisualRevision;

            if (_quiver != null) Destroy(_quiver);
            // If Build returns null, the next check tries again, because want is still nonzero and
            // _quiver is null.
            _quiver = want != 0 ? Quiver.Build(_vis, want) : null;
            // Created inactive while hidden, since UpdateHidden already ran this frame.
            if (_quiver != null && _hidden) _quiver.SetActive(false);
        }

        // Menu inicial: solta as mãos pra mostrar a arma na coldre; ao desligar, remonta o vanilla.
        private void UpdateMenuHands(bool free)
        {
            if (free)
            {
                // Reapplied at every 0.5 s menu check, so the hands stay empty.
                _vis.SetRightItem(0, 0);
                _vis.SetLeftItem(0, 0, 0);
                _handsFreed = true;
            }
            else if (_handsFreed)
            {
                _handsFreed = false;
                // Restores the vanilla visual setup once, when freeing the hands stops.
                VanillaAccess.SetupVisEquipment(_player);
            }
        }

        private void Clear()
        {
            foreach (GameObject go in _instances)
            {
                if (go != null) Destroy(go);
            }
            _instances.Clear();
        }

        // Tira e recoloca as armas mesmo sem mudança de dados.
        public void ForceRebuild()
        {
            // Resets the cached revision and expires the timer, so the next Tick re-runs the
            // change check immediately.
            _lastRevision = -1;
            _timer = 0f;
        }

        private void Rebuild()
        {
            // Every existing instance is destroyed first; then one object is attached per entry
            // that resolves.
            Clear();
            ExtraHolster.Parse(_last, _entries);
            if (_entries.Count == 0) return;
            if (ObjectDB.instance == null) return;
            foreach (ExtraEntry e in _entries)
            {
                // An entry whose joint has no transform on this character is skipped.
                Transform parent = HolsterJoints.Resolve(_vis, e.Joint);
                if (parent == null)
                {
                    if (HolsterConfig.DebugLog.Value)
                        Plugin.Log.LogWarning($"Encaixe {e.Joint} não existe neste personagem");
                    continue;
                }

                int variant = e.Variant;
                // Transmog may replace the hash and variant; a result of 0 drops the entry.
                int hash = Transmog.Resolve(_vis, e.Hash, ref variant);
                if (hash == 0) continue;

                GameObject go = VanillaAccess.AttachItem(_vis, hash, variant, e.Quality, parent);
                if (go == null)
                {
                    if (HolsterConfig.DebugLog.Value)
                        Plugin.Log.LogWarning($"Falha ao desenhar {e.Hash} em {e.Joint}");
                    continue;
                }

                // The hip, club and shield poses read the original item's shared data through
                // e.Hash, not the transmog hash.
                if (e.Joint == HolsterJoint.HipRight || e.Joint == HolsterJoint.HipLeft)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(e.Hash);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    HolsterLogic.ApplyHipOffset(go.transform, e.Joint == HolsterJoint.HipLeft, _vis.transform,
                        drop != null ? drop.m_itemData.m_shared : null);
                }
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(e.Hash);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && HolsterLogic.ClubOnBack(drop.m_itemData.m_shared)
                        && e.Joint != HolsterJoint.HipLeft && e.Joint != HolsterJoint.HipRight)
                        HolsterLogic.ApplyClubBack(go.transform, _vis.transform, HolsterJoints.IsCross(e.Joint));
                }

                if (e.Joint == HolsterJoint.BackShield)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(e.Hash);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && ShieldPose.IsShield(drop.m_itemData.m_shared))
                        ShieldPose.Apply(go.transform, _vis.transform);
                }

                // The tween is keyed by the hash actually drawn, which may be the transmog one.
                go.AddComponent<MotionTween>().Init(hash, Motion.Kind.Body);

                // An object created while hidden is deactivated here, because UpdateHidden already
                // ran this frame.
                if (_hidden) go.SetActive(false);
                _instances.Add(go);
            }
        }
    }
}
