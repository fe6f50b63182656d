using HarmonyLib;
using UnityEngine;

namespace ValheimHolster
{
    /// <summary>
    /// Moves a freshly attached item model from the pose a previous model of the same item was
    /// recorded in to the pose it was given. With no recorded pose it grows in by scale instead.
    /// When finished it disables itself.
    /// </summary>
    internal class MotionTween : MonoBehaviour
    {
        public int Hash;
        public Motion.Kind Kind;
        private VisEquipment _vis;
        /// <summary>
        /// Stays -1 when Init was never called, and the age check in Start is then skipped.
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
            _vis = GetComponentInParent<VisEquipment>();
            // The target pose is read once, before this component moves anything.
            _toPos = transform.localPosition;
            _toRot = transform.localRotation;
            _toScale = transform.localScale;
            if (_vis == null || !Motion.On) { enabled = false; return; }
            if (RestPose.IsYoung(_vis)) { enabled = false; return; }
            // A tween that did not start within 0.5 s of Init would replay an old swap, so it is
            // dropped.
            if (_created >= 0f && Time.time - _created > 0.5f) { enabled = false; return; }

            // Only Body reads Body records. Every other kind reads Hand records.
            _from = Motion.Take(_vis, Hash, Kind == Motion.Kind.Body ? Motion.Kind.Body : Motion.Kind.Hand);
            if (_from == null)
            {
                // A body item with no record to take, but a Body entry within 0.6 s, is left in
                // place with no animation.
                if (Kind == Motion.Kind.Body && Motion.Recent(_vis, Hash, Motion.Kind.Body, 0.6f))
                {
                    enabled = false; return;
                }
                if (Kind == Motion.Kind.Body)
                {
                    // Body items wait up to 0.15 s for a record that may be stored after this
                    // Start. They are kept at 1% scale meanwhile rather than zero.
                    _waiting = true;
                    transform.localScale = _toScale * 0.01f;
                    return;
                }
                // Hand items with no source pose grow in by scale instead of travelling.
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
                _from = Motion.Take(_vis, Hash, Motion.Kind.Body);
                if (_from == null && _wait < 0.15f)
                {
                    transform.localScale = _toScale * 0.01f;
                    return;
                }
                _waiting = false;
                // After 0.15 s with no record, the item grows in instead.
                _pop = _from == null;
                transform.localScale = _toScale;
                _started = true;
                Apply(0f);
                return;
            }
            if (!_started) return;
            // Growing in takes 70% of Motion.Duration. For example, 0.3 s becomes 0.21 s.
            _t += Time.deltaTime / (_pop ? Motion.Duration * 0.7f : Motion.Duration);
            if (_t >= 1f) { Finish(); return; }
            Apply(_t);
        }

        private void Apply(float t)
        {
            if (_pop)
            {
                // EaseOutBack overshoots past 1 before settling, which gives a small bounce. Scale
                // never drops below 1% of the target.
                float s = UiUtil.EaseOutBack(Mathf.Clamp01(t));
                transform.localScale = _toScale * Mathf.Max(0.01f, s);
                return;
            }
            float k = Motion.EaseInOut(Mathf.Clamp01(t));
            Transform parent = _vis.transform;
            // The source pose is stored relative to the VisEquipment root. Converting it with the
            // root's current transform follows the character if it has moved.
            Vector3 fromPos = parent.TransformPoint(_from.LocalPos);
            Quaternion fromRot = parent.rotation * _from.LocalRot;
            Transform curParent = transform.parent;
            // Without a parent, the local target is used as world pose.
            Vector3 toPos = curParent != null ? curParent.TransformPoint(_toPos) : _toPos;
            Quaternion toRot = curParent != null ? curParent.rotation * _toRot : _toRot;
            // The sideways arc is sin(πk)·0.08·root x-scale. It is zero at both ends and peaks at
            // mid-tween, for example 0.08 units at scale 1.
            Vector3 pos = Vector3.Lerp(fromPos, toPos, k) + parent.forward
                        * (Mathf.Sin(k * Mathf.PI) * 0.08f * parent.lossyScale.x);
            transform.position = pos;
            transform.rotation = Quaternion.Slerp(fromRot, toRot, k);
        }

        /// <summary>
        /// Snaps to the exact target so easing rounding never leaves the item off its joint.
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
        /// A destroyed body model leaves its pose as a Body record for the next model of this hash.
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
        public VisEquipment Vis;
        public int Hash;
        private float _age, _shrink = -1f;
        private Vector3 _scale;

        private void Start()
        {
            _scale = transform.localScale;
        }

        /// <summary>
        /// The ghost holds full size for 0.12 s, then shrinks over 60% of Motion.Duration. It is
        /// removed at once if motion is off, its VisEquipment is gone, or Motion.Claimed reports
        /// its hash.
        /// </summary>
        private void LateUpdate()
        {
            _age += Time.deltaTime;
            if (Vis == null || !Motion.On || Motion.Claimed(Vis, Hash))
            {
                Object.Destroy(gameObject);
                return;
            }
            if (_shrink < 0f)
            {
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
        /// <summary>
        /// These field names must match the game's private fields. A mismatch fails when this class
        /// initializes.
        /// </summary>
        static readonly AccessTools.FieldRef<VisEquipment, int> CurHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> Inst = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

        /// <summary>
        /// Runs before the game replaces the hand model, so the old object still exists to record
        /// its pose and leave a ghost. Changed stays false when motion is off or the hash is
        /// unchanged, and then Postfix does nothing.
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
            // Hash 0 empties the hand, so there is nothing to animate. The component check
            // prevents stacking two tweens.
            if (!__state.Changed || hash == 0) return;
            GameObject obj = Inst(__instance);
            if (obj != null && obj.GetComponent<MotionTween>() == null)
                obj.AddComponent<MotionTween>().Init(hash, Motion.Kind.Hand);
        }
    }

    /// <summary>
    /// Same as the right-hand patch, using the left-hand fields.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "SetLeftHandEquipped")]
    internal static class Motion_LeftHand_Patch
    {
        static readonly AccessTools.FieldRef<VisEquipment, int> CurHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemHash");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> Inst = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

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
        /// Postfixes run even when the AttachBackItem prefix skips the original and supplies
        /// __result. This means models placed on custom joints or the hip are tweened too.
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
