/*
 * Animates weapon models as they trade places between hand and body. Before a hand model is
 * replaced, the hand patches save its pose as a Hand record and leave a shrinking MotionGhost copy
 * behind. Each new hand or back model gets a MotionTween. A back tween claims the Hand record, and
 * a hand tween claims the Body record that a destroyed back tween leaves in OnDestroy. Records
 * live in a static dictionary keyed by VisEquipment instance ID, expire after Window seconds, and
 * are consumed by claiming.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimHolster
{
    // ============================================================
    // Anchor motion: a weapon moving between hand and back glides there instead of popping
    // between two fixed spots. The pose of the instance being replaced is recorded first, and
    // the new instance tweens from there. Visual only.
    //
    // A pose stays claimable for a second. A hand instance with no pose to start from waits a
    // moment for one; a weapon with nothing to glide from pops in.
    // ============================================================
    internal static class Motion
    {
        /// <summary>
        /// Records older than this are pruned whenever Remember or Take touches their list.
        /// </summary>
        private const float Window = 1f;

        internal static bool On { get { return HolsterConfig.Enabled.Value && HolsterConfig.SmoothMotion.Value; } }
        /// <summary>
        /// Clamped to at least 0.05 s, so a zero or negative setting cannot stall or reverse the
        /// tween step in LateUpdate.
        /// </summary>
        internal static float Duration { get { return Mathf.Max(0.05f, HolsterConfig.MotionDuration.Value); } }

        /// <summary>
        /// A pose is stored in the VisEquipment root's space rather than the joint's, so it stays
        /// valid while the character moves. Claimed stops one record from feeding two tweens.
        /// </summary>
        internal class Record
        {
            public int Hash;
            public Kind Kind;
            public Vector3 LocalPos;
            public Quaternion LocalRot;
            public float Time;
            public bool Claimed;
        }

        internal enum Kind { Hand, Body }

        /// <summary>
        /// Each list keeps insertion order, so the backward scans below find the newest match
        /// first.
        /// </summary>
        private static readonly Dictionary<int, List<Record>> _records = new Dictionary<int, List<Record>>();
        /// <summary>
        /// A reused buffer, because Cleanup cannot remove dictionary entries while enumerating it.
        /// </summary>
        private static readonly List<int> _dead = new List<int>();

        // --- records ---

        internal static void Remember(VisEquipment vis, int hash, Kind kind, Transform t)
        {
            // A zero hash is never stored, which matches the patches that treat zero as an empty
            // slot.
            if (vis == null || t == null || hash == 0) return;
            List<Record> list = Get(vis);
            Prune(list);
            Transform holder = vis.transform;
            // Apply undoes this mapping: it rebuilds the rotation as root.rotation * LocalRot and
            // the position with TransformPoint.
            list.Add(new Record
            {
                Hash = hash, Kind = kind,
                LocalPos = holder.InverseTransformPoint(t.position),
                LocalRot = Quaternion.Inverse(holder.rotation) * t.rotation,
                Time = Time.time
            });
        }

        internal static Record Take(VisEquipment vis, int hash, Kind kind)
        {
            List<Record> list = Get(vis);
            Prune(list);
            // A claimed record is marked rather than removed, so Claimed and Recent can still see
            // it until it expires.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Record r = list[i];
                if (r.Hash == hash && r.Kind == kind && !r.Claimed) { r.Claimed = true; return r; }
            }
            return null;
        }

        // Whether a pose of this kind was left for the hash within the last seconds.
        internal static bool Recent(VisEquipment vis, int hash, Kind kind, float seconds)
        {
            // Unlike Take, this neither prunes nor skips claimed records; only the age test limits
            // the match.
            List<Record> list = Get(vis);
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Record r = list[i];
                if (r.Hash == hash && r.Kind == kind && Time.time - r.Time <= seconds) return true;
            }
            return false;
        }

        // Whether the newest hand pose for the hash has been taken by a new instance.
        internal static bool Claimed(VisEquipment vis, int hash)
        {
            List<Record> list;
            // This lookup creates no list for an unknown instance.
            if (!_records.TryGetValue(vis.GetInstanceID(), out list)) return false;
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i].Hash == hash && list[i].Kind == Kind.Hand) return list[i].Claimed;
            return false;
        }

        private static List<Record> Get(VisEquipment vis)
        {
            int key = vis.GetInstanceID();
            List<Record> list;
            if (!_records.TryGetValue(key, out list))
            {
                // Once more than 64 instances are tracked, entries whose records have all expired
                // are swept before a new list is added.
                if (_records.Count > 64) Cleanup();
                list = new List<Record>();
                _records[key] = list;
            }
            return list;
        }

        private static void Prune(List<Record> list)
        {
            float now = Time.time;
            list.RemoveAll(r => now - r.Time > Window);
        }

        private static void Cleanup()
        {
            _dead.Clear();
            foreach (KeyValuePair<int, List<Record>> kv in _records)
            {
                Prune(kv.Value);
                if (kv.Value.Count == 0) _dead.Add(kv.Key);
            }
            foreach (int key in _dead) _records.Remove(key);
        }

        /// <summary>
        /// Smoothstep: 0 and 1 map to themselves and 0.5 to 0.5, while 0.25 gives 0.15625.
        /// </summary>
        internal static float EaseInOut(float t) { return t * t * (3f - 2f * t); }

        // --- ghost ---

        // The departing weapon, copied under the hand it left and shrunk to nothing. The
        // game destroys its instance at once, so its meshes are copied.
        internal static void SpawnGhost(VisEquipment vis, GameObject source, int hash, Transform hand)
        {
            if (source == null || hand == null) return;
            GameObject ghost = new GameObject("ValheimHolster_Ghost");
            // The ghost is parented without keeping its world pose and then given the source's
            // world pose. It starts where the old model was and afterwards follows the hand.
            ghost.transform.SetParent(hand, false);
            ghost.transform.position = source.transform.position;
            ghost.transform.rotation = source.transform.rotation;
            ghost.transform.localScale = Vector3.one;

            int parts = 0;
            // Only parts that have a MeshFilter, an enabled MeshRenderer and a mesh are copied;
            // meshes and materials are shared by reference.
            MeshFilter[] filters = source.GetComponentsInChildren<MeshFilter>();
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter f = filters[i];
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                if (r == null || !r.enabled || f.sharedMesh == null) continue;

                GameObject part = new GameObject("part");
                part.transform.SetParent(ghost.transform, false);
                part.transform.position = f.transform.position;
                part.transform.rotation = f.transform.rotation;
                // The local scale is the source's world scale divided by the ghost's, so each part
                // keeps its size. For example, world scale 2 under a ghost of world scale 0.5
                // gives local scale 4.
                part.transform.localScale = Divide(f.transform.lossyScale, ghost.transform.lossyScale);
                part.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                MeshRenderer mr = part.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;
                mr.shadowCastingMode = r.shadowCastingMode;
                parts++;
            }
            // A source with nothing to copy leaves no ghost.
            if (parts == 0) { Object.Destroy(ghost); return; }
            MotionGhost mg = ghost.AddComponent<MotionGhost>();
            mg.Vis = vis; mg.Hash = hash;
        }

        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            // A zero component in b leaves the matching component of a unchanged instead of
            // dividing by zero.
            return new Vector3(b.x != 0f ? a.x / b.x : a.x, b.y != 0f ? a.y / b.y : a.y, b.z != 0f ? a.z / b.z : a.z);
        }
    }

    /// <summary>
    /// Added to each new hand or back model. Start takes the model's resting local pose as the
    /// target. The tween then slides from a claimed record, grows in by scale, waits briefly (hand
    /// models only), or disables itself. LateUpdate advances it, and Finish snaps back to the
    /// target.
    /// </summary>
    internal class MotionTween : MonoBehaviour
    {
        public int Hash;
        public Motion.Kind Kind;
        private VisEquipment _vis;
        /// <summary>
        /// -1 means Init was never called, which skips the age check in Start.
        /// </summary>
        private float _created = -1f;
        private Vector3 _toPos, _toScale;
        private Quaternion _toRot;
        private Motion.Record _from;
        private bool _pop, _started, _waiting;
        private float _t, _wait;

        public void Init(int hash, Motion.Kind kind)
        {
            Hash = hash;
            Kind = kind;
            _created = Time.time;
        }

        private void Start()
        {
            // The target is the pose vanilla gave the model, read on its first frame before any
            // early exit.
            _vis = GetComponentInParent<VisEquipment>();
            _toPos = transform.localPosition;
            _toRot = transform.localRotation;
            _toScale = transform.localScale;
            // The tween disables itself when motion is off, while RestPose.IsYoung holds for this
            // VisEquipment, or when more than 0.5 s passed between Init and Start.
            if (_vis == null || !Motion.On) { enabled = false; return; }
            if (RestPose.IsYoung(_vis)) { enabled = false; return; }
            if (_created >= 0f && Time.time - _created > 0.5f) { enabled = false; return; }

            // A body item reads the Hand record its hand model left, and a hand item the Body
            // record of its back model. Taking a Hand record also ends the hand's ghost.
            _from = Motion.Take(_vis, Hash, Kind == Motion.Kind.Body ? Motion.Kind.Hand : Motion.Kind.Body);
            if (_from == null)
            {
                // A fresh Body record for the same hash means a back model of this item was just
                // destroyed, so this replacement appears in place without animating.
                if (Kind == Motion.Kind.Body && Motion.Recent(_vis, Hash, Motion.Kind.Body, 0.6f))
                {
                    enabled = false; return;
                }
                if (Kind == Motion.Kind.Hand)
                {
                    // Hand items wait up to 0.15 s for a Body record that may be stored after this
                    // Start. They are kept at 1% scale meanwhile rather than zero.
                    _waiting = true;
                    transform.localScale = _toScale * 0.01f;
                    return;
                }
                // Body items with no source pose grow in by scale instead of travelling.
                _pop = true;
            }
            _started = true;
            Apply(0f);
        }

        private void LateUpdate()
        {
            if (_waiting)
            {
                _wait += Time.deltaTime;
                // Each frame retries the claim. After 0.15 s with no record, the model pops in at
                // full target scale instead.
                _from = Motion.Take(_vis, Hash, Motion.Kind.Body);
                if (_from == null && _wait < 0.15f)
                {
                    transform.localScale = _toScale * 0.01f;
                    return;
                }
                _waiting = false;
                _pop = _from == null;
                transform.localScale = _toScale;
                _started = true;
                Apply(0f);
                return;
            }
            if (!_started) return;
            // Pops run at 70% of Duration, so a Duration of 0.3 s gives a 0.21 s pop. The step
            // ends in Finish rather than Apply(1).
            _t += Time.deltaTime / (_pop ? Motion.Duration * 0.7f : Motion.Duration);
            if (_t >= 1f) { Finish(); return; }
            Apply(_t);
        }

        private void Apply(float t)
        {
            if (_pop)
            {
                // The scale follows UiUtil.EaseOutBack and is kept at least 1% of the target.
                float s = UiUtil.EaseOutBack(Mathf.Clamp01(t));
                transform.localScale = _toScale * Mathf.Max(0.01f, s);
                return;
            }
            float k = Motion.EaseInOut(Mathf.Clamp01(t));
            Transform root = _vis.transform;
            // The start pose comes from the record, relative to the VisEquipment root. The target
            // is the parent-local rest pose converted to world space every frame, so both ends
            // follow the moving character.
            Vector3 fromPos = root.TransformPoint(_from.LocalPos);
            Quaternion fromRot = root.rotation * _from.LocalRot;
            Transform parent = transform.parent;
            Vector3 toPos = parent != null ? parent.TransformPoint(_toPos) : _toPos;
            Quaternion toRot = parent != null ? parent.rotation * _toRot : _toRot;
            // The sin(k·π) term adds a forward arc that is zero at both ends and peaks halfway at
            // 0.08 times the root's x scale.
            Vector3 pos = Vector3.Lerp(fromPos, toPos, k) + root.forward
                        * (Mathf.Sin(k * Mathf.PI) * 0.08f * root.lossyScale.x);
            transform.position = pos;
            transform.rotation = Quaternion.Slerp(fromRot, toRot, k);
        }

        /// <summary>
        /// Also called from OnDestroy. It restores the exact rest pose captured in Start, including
        /// full scale after a wait.
        /// </summary>
        private void Finish()
        {
            _waiting = false;
            transform.localPosition = _toPos;
            transform.localRotation = _toRot;
            transform.localScale = _toScale;
            _started = false;
            enabled = false;
        }

        /// <summary>
        /// A destroyed body model leaves its pose as a Body record, which the hand model of this hash
        /// that replaces it slides from.
        /// Finish runs first so a half-moved or 1%-scaled object is never recorded.
        /// </summary>
        private void OnDestroy()
        {
            if (Kind == Motion.Kind.Body && _vis != null)
            {
                if (_started || _waiting) Finish();
                Motion.Remember(_vis, Hash, Motion.Kind.Body, transform);
            }
        }
    }

    /// <summary>Shrink the old model when it's replaced in hand so the exchange is visible.</summary>
    internal class MotionGhost : MonoBehaviour
    {
        /// <summary>
        /// Vis and Hash are set by SpawnGhost right after the component is added.
        /// </summary>
        public VisEquipment Vis;
        public int Hash;
        private float _age, _shrink = -1f;
        private Vector3 _scale;

        private void Start()
        {
            _scale = transform.localScale;
        }

        private void LateUpdate()
        {
            _age += Time.deltaTime;
            // The ghost is removed at once when motion is turned off, its VisEquipment is gone, or
            // the newest Hand record for its hash has been claimed by a back tween.
            if (Vis == null || !Motion.On || Motion.Claimed(Vis, Hash))
            {
                Object.Destroy(gameObject);
                return;
            }
            if (_shrink < 0f)
            {
                // The ghost holds full size for 0.12 s, and _shrink stays negative until then;
                // after that it shrinks over 60% of Duration.
                if (_age < 0.12f) return;
                _shrink = 0f;
            }
            _shrink += Time.deltaTime / (Motion.Duration * 0.6f);
            if (_shrink >= 1f) { Object.Destroy(gameObject); return; }
            float s = 1f - Motion.EaseInOut(_shrink);
            transform.localScale = _scale * Mathf.Max(0.01f, s);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetRightHandEquipped")]
    internal static class Motion_RightHand_Patch
    {
        static readonly AccessTools.FieldRef<VisEquipment, int> CurHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> Inst = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

        /// <summary>
        /// Runs before vanilla swaps the right-hand model. When the hash changes and an old model
        /// exists, its pose is recorded and a ghost is left under the right hand; Changed tells the
        /// postfix to tween the new model.
        /// </summary>
        private static void Prefix(VisEquipment __instance, int hash, out HandState __state)
        {
            __state = default;
            if (!Motion.On) return;
            int prev = CurHash(__instance);
            if (prev == hash) return;
            __state = new HandState { OldHash = prev, Changed = true };
            GameObject obj = Inst(__instance);
            if (prev != 0 && obj != null)
            {
                Motion.Remember(__instance, prev, Motion.Kind.Hand, obj.transform);
                Motion.SpawnGhost(__instance, obj, prev, __instance.m_rightHand);
            }
        }

        private static void Postfix(VisEquipment __instance, int hash, HandState __state)
        {
            // A zero hash means the hand was emptied, so there is no new model to tween.
            if (!__state.Changed || hash == 0) return;
            GameObject obj = Inst(__instance);
            // The component check keeps a model from getting a second tween.
            if (obj != null && obj.GetComponent<MotionTween>() == null)
                obj.AddComponent<MotionTween>().Init(hash, Motion.Kind.Hand);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetLeftHandEquipped")]
    internal static class Motion_LeftHand_Patch
    {
        static readonly AccessTools.FieldRef<VisEquipment, int> CurHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemHash");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> Inst = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

        /// <summary>
        /// Mirrors the right-hand patch, using the left-hand fields and the left-hand joint.
        /// </summary>
        private static void Prefix(VisEquipment __instance, int hash, out HandState __state)
        {
            __state = default;
            if (!Motion.On) return;
            int prev = CurHash(__instance);
            if (prev == hash) return;
            __state = new HandState { OldHash = prev, Changed = true };
            GameObject obj = Inst(__instance);
            if (prev != 0 && obj != null)
            {
                Motion.Remember(__instance, prev, Motion.Kind.Hand, obj.transform);
                Motion.SpawnGhost(__instance, obj, prev, __instance.m_leftHand);
            }
        }

        private static void Postfix(VisEquipment __instance, int hash, HandState __state)
        {
            if (!__state.Changed || hash == 0) return;
            GameObject obj = Inst(__instance);
            if (obj != null && obj.GetComponent<MotionTween>() == null)
                obj.AddComponent<MotionTween>().Init(hash, Motion.Kind.Hand);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "AttachBackItem")]
    internal static class Motion_BackItem_Patch
    {
        /// <summary>
        /// Harmony postfixes also run after a prefix skips the original, so back models placed by
        /// the holster prefix get a Body tween as well.
        /// </summary>
        private static void Postfix(int hash, GameObject __result)
        {
            if (__result == null || hash == 0) return;
            if (__result.GetComponent<MotionTween>() == null)
                __result.AddComponent<MotionTween>().Init(hash, Motion.Kind.Body);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class Motion_Equip_Patch
    {
        private static void Postfix(Humanoid __instance)
        {
            // The postfix runs after every call, so ExtraHolster is marked dirty even when the
            // equip fails.
            if (__instance == Player.m_localPlayer) ExtraHolster.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class Motion_Unequip_Patch
    {
        private static void Postfix(Humanoid __instance)
        {
            if (__instance == Player.m_localPlayer) ExtraHolster.MarkDirty();
        }
    }
}
