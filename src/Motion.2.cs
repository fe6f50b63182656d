using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHolster;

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
    /// Records older than this are pruned and can no longer be taken.
    /// </summary>
    private const float Window = 1f;

    internal static bool On { get { return HolsterConfig.Enabled.Value && HolsterConfig.SmoothMotion.Value; } }
    /// <summary>
    /// The 0.05 s floor keeps the tween step positive when the config is zero or negative.
    /// </summary>
    internal static float Duration { get { return Mathf.Max(0.05f, HolsterConfig.MotionDuration.Value); } }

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
    /// Keyed by VisEquipment instance ID, one record list per character.
    /// </summary>
    private static readonly Dictionary<int, List<Record>> _records = new Dictionary<int, List<Record>>();
    private static readonly List<int> _dead = new List<int>();

    // --- records ---

    internal static void Remember(VisEquipment vis, int hash, Kind kind, Transform t)
    {
        // Hash 0 is never recorded.
        if (vis == null || t == null || hash == 0) return;
        List<Record> list = Get(vis);
        Prune(list);
        Transform holder = vis.transform;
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
        // Searching newest first takes the latest unclaimed pose, and each record can be claimed
        // only once.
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
        // This does no pruning and checks the age against seconds directly.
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
        // Only the newest hand record counts. An older claimed one does not.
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
            // Past 64 characters, lists emptied by pruning are dropped, so characters that are
            // gone don't pile up.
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
        // Removal happens in a second pass because the dictionary can't change while it is being
        // enumerated.
        foreach (int key in _dead) _records.Remove(key);
    }

    /// <summary>
    /// Smoothstep maps 0 to 0, 0.5 to 0.5 and 1 to 1, with zero slope at both ends.
    /// </summary>
    internal static float EaseInOut(float t) { return t * t * (3f - 2f * t); }

    // --- ghost ---

    // The departing weapon, copied under the hand it left and shrunk to nothing. The
    // game destroys its instance at once, so its meshes are copied.
    internal static void SpawnGhost(VisEquipment vis, GameObject source, int hash, Transform hand)
    {
        if (source == null || hand == null) return;
        GameObject ghost = new GameObject("ValheimHolster_Ghost");
        ghost.transform.SetParent(hand, false);
        // The world pose is set after parenting, so the ghost starts exactly where the source
        // stood.
        ghost.transform.position = source.transform.position;
        ghost.transform.rotation = source.transform.rotation;
        ghost.transform.localScale = Vector3.one;

        int parts = 0;
        MeshFilter[] filters = source.GetComponentsInChildren<MeshFilter>();
        for (int i = 0; i < filters.Length; i++)
        {
            MeshFilter f = filters[i];
            MeshRenderer r = f.GetComponent<MeshRenderer>();
            // Disabled renderers and empty filters are skipped, so hidden parts don't appear on
            // the ghost.
            if (r == null || !r.enabled || f.sharedMesh == null) continue;

            GameObject part = new GameObject("part");
            part.transform.SetParent(ghost.transform, false);
            part.transform.position = f.transform.position;
            part.transform.rotation = f.transform.rotation;
            // This keeps the part's world scale. A source at world scale 2 under a ghost at 0.5
            // gets local scale 4.
            part.transform.localScale = Divide(f.transform.lossyScale, ghost.transform.lossyScale);
            part.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
            MeshRenderer mr = part.AddComponent<MeshRenderer>();
            mr.sharedMaterials = r.sharedMaterials;
            mr.shadowCastingMode = r.shadowCastingMode;
            parts++;
        }
        if (parts == 0) { Object.Destroy(ghost); return; }
        MotionGhost mg = ghost.AddComponent<MotionGhost>();
        mg.Vis = vis; mg.Hash = hash;
    }

    private static Vector3 Divide(Vector3 a, Vector3 b)
    {
        // A zero component is left undivided to avoid infinities.
        return new Vector3(b.x != 0f ? a.x / b.x : a.x, b.y != 0f ? a.y / b.y : a.y, b.z != 0f ? a.z / b.z : a.z);
    }
}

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
