using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHolster;

// ============================================================
// The tween. Lives on the instance VisEquipment just created, captures the placement it
// was given, and eases from where the previous one stood.
// ============================================================
internal class MotionTween : MonoBehaviour
{
    public int Hash;
    public Motion.Kind Kind;

    private VisEquipment _vis;
    private Vector3 _toPos, _toScale;
    private Quaternion _toRot;
    private Motion.Record _from;
    private bool _pop;
    private float _t;
    private bool _started;
    private bool _waiting;
    private float _wait;

    /// <summary>
    /// The creation time lets Start tell whether it ran too late to catch its pose.
    /// </summary>
    public void Init(int hash, Motion.Kind kind) { Hash = hash; Kind = kind; _created = Time.time; }

    private float _created = -1f;

    private void Start()
    {
        _vis = GetComponentInParent<VisEquipment>();
        // This is the placement VisEquipment gave the instance. Finish snaps back to it.
        _toPos = transform.localPosition;
        _toRot = transform.localRotation;
        _toScale = transform.localScale;
        if (_vis == null || !Motion.On) { enabled = false; return; }

        // A tween started long after it was created has missed its pose.
        if (_created >= 0f && Time.time - _created > 0.5f) { enabled = false; return; }

        // A hand instance starts from a back pose, a back instance from a hand pose.
        Motion.Kind recorded = Kind == Motion.Kind.Body ? Motion.Kind.Hand : Motion.Kind.Body;
        // When a back instance takes a hand pose, the ghost for that hash sees it as claimed and
        // disappears.
        _from = Motion.Take(_vis, Hash, recorded);

        if (_from == null)
        {
            // A back instance recreated in place stays where it is.
            if (Kind == Motion.Kind.Body && Motion.Recent(_vis, Hash, Motion.Kind.Body, 0.6f))
            { enabled = false; return; }

            if (Kind == Motion.Kind.Hand)
            {
                // The back pose may be recorded only after this instance starts: wait for it.
                _waiting = true; transform.localScale = _toScale * 0.01f; return;
            }
            // A back instance with nothing to glide from scales in instead.
            _pop = true;
        }
        _started = true;
        // Applying now means the first rendered frame shows the start pose, not the end pose.
        Apply(0f);
    }

    private void LateUpdate()
    {
        if (_waiting)
        {
            // The instance waits at most 0.15 s at 1% scale. If no back pose appears, it pops in.
            _wait += Time.deltaTime;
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

        // A pop runs in 70% of Duration, so 0.4 s becomes 0.28 s.
        _t += Time.deltaTime / (_pop ? Motion.Duration * 0.7f : Motion.Duration);
        if (_t >= 1f) { Finish(); return; }
        Apply(_t);
    }

    private void Apply(float t)
    {
        if (_pop)
        {
            float v = UiUtil.EaseOutBack(Mathf.Clamp01(t));
            // Scale is floored at 1% and never reaches zero.
            transform.localScale = _toScale * Mathf.Max(0.01f, v);
            return;
        }

        float e = Motion.EaseInOut(Mathf.Clamp01(t));
        Transform holder = _vis.transform;
        // The start pose is rebuilt from the root every frame, so it follows the moving character.
        Vector3 fromPos = holder.TransformPoint(_from.LocalPos);
        Quaternion fromRot = holder.rotation * _from.LocalRot;
        Transform parent = transform.parent;
        Vector3 toPos = parent != null ? parent.TransformPoint(_toPos) : _toPos;
        Quaternion toRot = parent != null ? parent.rotation * _toRot : _toRot;

        // World space: the hand and the body sit under different parent chains, and a
        // localPosition tween would slide along the holder's own axes, off the holster.
        Vector3 pos = Vector3.Lerp(fromPos, toPos, e) + holder.forward * (Mathf.Sin(e * Mathf.PI) * 0.08f * holder.lossyScale.x);
        // The arc bulges along the root's forward axis and peaks at e = 0.5, where it is 0.08
        // units at scale 1.
        transform.position = pos;
        transform.rotation = Quaternion.Slerp(fromRot, toRot, e);
    }

    private void Finish()
    {
        _waiting = false;
        // The tween ends exactly on the given local placement, dropping drift from the world-space
        // blend.
        transform.localPosition = _toPos;
        transform.localRotation = _toRot;
        transform.localScale = _toScale;
        _started = false;
        enabled = false;
    }

    private void OnDestroy()
    {
        // Only back instances leave a pose on destroy. That pose is what a waiting hand tween
        // takes.
        if (Kind != Motion.Kind.Body || _vis == null) return;
        // A tween destroyed mid-flight never reaches Finish, so a body pose is snapped to
        // its end position before it is recorded.
        if (_started || _waiting) Finish();

        Motion.Remember(_vis, Hash, Motion.Kind.Body, transform);
    }
}

// The ghost's own timer: it waits a moment, then shrinks away.
internal class MotionGhost : MonoBehaviour
{
    public VisEquipment Vis;
    public int Hash;
    private float _age;
    private Vector3 _scale;

    private float _shrink = -1f;   // -1 until the shrink starts

    private void Start() { _scale = transform.localScale; }

    private void LateUpdate()
    {
        _age += Time.deltaTime;
        // Once a new instance has taken the pose, the weapon glides instead of fading.
        if (Vis == null || !Motion.On || Motion.Claimed(Vis, Hash)) { Destroy(gameObject); return; }
        if (_shrink < 0f)
        {
            // The ghost holds full size for 0.12 s, giving a new instance time to claim the pose
            // first.
            if (_age < 0.12f) return;
            _shrink = 0f;
        }
        // The shrink lasts 60% of Duration.
        _shrink += Time.deltaTime / (Motion.Duration * 0.6f);
        if (_shrink >= 1f) { Destroy(gameObject); return; }
        float v = 1f - Motion.EaseInOut(_shrink);
        transform.localScale = _scale * Mathf.Max(0.01f, v);
    }
}
