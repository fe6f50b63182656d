/*
 * Keeps an object aligned to a bone without parenting it, by expressing the bone's current
 * rotation relative to a measured rest orientation. QuiverFollow.Snap asks RestPose.Frame for that
 * frame each LateUpdate. Until a bone is measured, Frame returns the character rotation and queues
 * the bone. RestPose.LateUpdate measures queued bones once the character has stayed calm for 0.4
 * s, then refreshes the equipment visuals. Rest values measured by the local player in a live
 * session are also written to a text file keyed by bone name, which previews outside a session
 * read.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ValheimHolster
{
    /// <summary>
    /// Acompanha um bone SEM ser filho dele.
    ///
    /// Roda no LateUpdate, depois da animação.
    /// </summary>
    internal class QuiverFollow : MonoBehaviour
    {
        /// <summary>
        /// Runs after animation so it reads this frame's posed bone.
        /// </summary>
        private void LateUpdate() { Snap(); }

        public Transform Anchor;
        public Transform Character;
        public Vector3 Offset;
        public Quaternion Rotation;

        public void Snap()
        {
            if (Anchor == null || Character == null)
                return;

            // Offset is scaled by the character's X scale, so a larger character pushes the object
            // farther from the bone.
            float scale = Mathf.Abs(Character.lossyScale.x);
            Quaternion frame = RestPose.Frame(Character, Anchor);
            transform.position = Anchor.position + frame * (Offset * scale);
            transform.rotation = frame * Rotation;
        }
    }

    /// <summary>
    /// Posição de repouso de cada bone: a ORIENTAÇÃO de quando o personagem está em pé e parado.
    /// </summary>
    public class RestPose : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; Young compares against it.
        /// </summary>
        public float SpawnTime { get; private set; }

        /// <summary>Nasceu há menos de um segundo.</summary>
        public bool Young
        {
            get { return Time.time - SpawnTime < 1f; }
        }

        private Character _char;
        private VisEquipment _vis;
        private ZNetView _nview;
        /// <summary>
        /// Position from the previous LateUpdate, used for horizontal speed.
        /// </summary>
        private Vector3 _lastPos;
        /// <summary>
        /// Seconds of uninterrupted calm; any non-calm frame resets it to zero.
        /// </summary>
        private float _calmFor;
        /// <summary>
        /// Per-instance rest rotations, stored relative to the character root.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> _rest = new Dictionary<Transform, Quaternion>();
        private readonly HashSet<Transform> _pending = new HashSet<Transform>();

        /// <summary>
        /// No ZNetView, or an invalid one, is treated as being outside a session.
        /// </summary>
        private bool IsPreview { get { return _nview == null || !_nview.IsValid(); } }

        private void Awake()
        {
            SpawnTime = Time.time;
            _char = GetComponent<Character>();
            _vis = GetComponent<VisEquipment>();
            _lastPos = transform.position;
            _nview = GetComponent<ZNetView>();
        }

        // O valor COMPARTILHADO, gravado em disco por nome de bone. Na pré-visualização (fora de
        // uma partida) só ele serve.
        private static Dictionary<string, Quaternion> _shared;

        private static string SharedPath
        {
            get { return Path.Combine(Paths.ConfigPath, "ValheimHolster", "restpose.dat"); }
        }

        /// <summary>
        /// Loaded once per process. Lines look like name|x|y|z|w in invariant culture, and lines
        /// without five fields or with unparsable numbers are skipped. On a read error, whatever
        /// was parsed so far stays and the file is not read again.
        /// </summary>
        private static Dictionary<string, Quaternion> Shared
        {
            get
            {
                if (_shared != null)
                    return _shared;

                _shared = new Dictionary<string, Quaternion>();
                try
                {
                    if (File.Exists(SharedPath))
                    {
                        foreach (string line in File.ReadAllLines(SharedPath))
                        {
                            string[] fields = line.Split('|');
                            if (fields.Length != 5)
                                continue;
                            var invariant = CultureInfo.InvariantCulture;
                            if (float.TryParse(fields[1], NumberStyles.Float, invariant, out float x)
                                && float.TryParse(fields[2], NumberStyles.Float, invariant, out float y)
                                && float.TryParse(fields[3], NumberStyles.Float, invariant, out float z)
                                && float.TryParse(fields[4], NumberStyles.Float, invariant, out float w))
                                _shared[fields[0]] = new Quaternion(x, y, z, w);
                        }
                    }
                }
                catch
                {
                    // sem cache: calcula e grava de novo
                }
                return _shared;
            }
        }

        /// <summary>
        /// Rewrites the whole file. The "R" format lets floats read back exactly, and any failure
        /// is ignored.
        /// </summary>
        private static void SaveShared()
        {
            try
            {
                var sb = new StringBuilder();
                var invariant = CultureInfo.InvariantCulture;
                foreach (var kv in Shared)
                    sb.Append(kv.Key).Append('|')
                      .Append(kv.Value.x.ToString("R", invariant)).Append('|')
                      .Append(kv.Value.y.ToString("R", invariant)).Append('|')
                      .Append(kv.Value.z.ToString("R", invariant)).Append('|')
                      .Append(kv.Value.w.ToString("R", invariant)).AppendLine();
                Directory.CreateDirectory(Path.GetDirectoryName(SharedPath));
                File.WriteAllText(SharedPath, sb.ToString());
            }
            catch { /* o arquivo é cache, não é obrigatório */ }
        }

        // O frame do bone relativo ao seu repouso. Enquanto o repouso não foi medido, devolve a
        // rotação do corpo e deixa o bone pendente para o LateUpdate.
        public static Quaternion Frame(Transform character, Transform bone)
        {
            // Preview characters use the saved value first; otherwise the instance's own
            // measurement is used. Because rest is Inverse(root)*bone, a bone still at rest with
            // root rotation R gives bone = R*rest, so the frame is R. That matches the fallback,
            // and the switch is seamless in that pose.
            if (character == null)
                return Quaternion.identity;

            var rp = character.GetComponent<RestPose>();
            if (rp == null || bone == null)
                return character.rotation;

            if (rp.IsPreview && Shared.TryGetValue(bone.name, out Quaternion savedRest))
                return bone.rotation * Quaternion.Inverse(savedRest);

            if (rp._rest.TryGetValue(bone, out Quaternion rest))
                return bone.rotation * Quaternion.Inverse(rest);

            rp._pending.Add(bone);
            return character.rotation;
        }

        public static bool IsYoung(Component c)
        {
            // Searches the component's parents, so bones and attached objects work too.
            var rp = c != null ? c.GetComponentInParent<RestPose>() : null;
            return rp != null && rp.Young;
        }

        private void LateUpdate()
        {
            // Position is sampled every frame, even with nothing pending, so the speed below is
            // always fresh.
            float dt = Time.deltaTime;
            Vector3 pos = transform.position;
            Vector3 move = pos - _lastPos;
            move.y = 0f;
            _lastPos = pos;

            if (_pending.Count == 0)
            {
                _calmFor = 0f;
                return;
            }

            // Só mede com o personagem parado e fora de ataque, bloqueio, agachamento, nado,
            // cama, assento ou gesto.
            bool calm = dt > 0f && move.magnitude / dt < 0.3f;
            if (calm && _char != null)
            {
                try
                {
                    calm = !_char.InAttack() && !_char.IsBlocking() && !_char.IsCrouching()
                        && !_char.IsSwimming() && !_char.IsAttached() && !_char.InDodge();
                    var player = _char as Player;
                    if (calm && player != null)
                        calm = !player.InBed() && !player.IsSitting() && !player.InEmote();
                }
                catch
                {
                }
            }
            _calmFor = calm ? _calmFor + dt : 0f;
            if (_calmFor < 0.4f)
                return;

            Quaternion root = transform.rotation;
            bool dirty = false;
            foreach (Transform bone in _pending)
            {
                if (bone == null)
                    continue;

                // Stores the bone's rotation relative to the character root, which Frame undoes.
                Quaternion rest = Quaternion.Inverse(root) * bone.rotation;
                _rest[bone] = rest;
                // Só o personagem local, numa partida, grava o valor compartilhado.
                if (!IsPreview && _char == Player.m_localPlayer)
                {
                    // The file is rewritten only for a new bone, or when the rest moved more than
                    // 1°.
                    if (!Shared.TryGetValue(bone.name, out Quaternion old) || Quaternion.Angle(old, rest) > 1f)
                    {
                        Shared[bone.name] = rest;
                        dirty = true;
                    }
                }
            }
            // Every pending bone is measured in the same calm frame.
            _pending.Clear();
            if (dirty)
                SaveShared();

            // Visuals built while the frame was still falling back are rebuilt now that rest
            // values exist.
            if (_vis != null)
            {
                VanillaAccess.RefreshOne(_vis);
                var extraVisual = GetComponent<ExtraHolsterVisual>();
                if (extraVisual != null)
                    extraVisual.ForceRebuild();
            }
        }
    }
}
