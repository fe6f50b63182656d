using System.Collections.Generic;
using UnityEngine;

namespace ValheimHolster
{
    /// <summary>
    /// Pontos de encaixe das armas: os do jogo e os espelhados que o holster cria. Os nomes destes
    /// começam com "ValheimHolster_" e por isso ficam de fora do cálculo de simetria.
    /// </summary>
    internal static class HolsterJoints
    {
        // Os espelhados são criados em runtime a partir do travado de cada boneco (RestPose.Frame).
        private const string HipLeftName = "ValheimHolster_HipLeft";
        private const string TwoHandCrossName = "ValheimHolster_TwoHandCross";
        private const string AtgeirCrossName = "ValheimHolster_AtgeirCross";
        private const string BowCrossName = "ValheimHolster_BowCross";

        public const HolsterJoint MaxJoint = HolsterJoint.BackBowCross;

        /// <summary>Recuo do espelhado na diagonal em direção às costas, em unidades do boneco.</summary>
        private const float CrossBackOffset = 0.04f;

        /// <summary>
        /// Only the three diagonal back mirrors count here; HipLeft is mirrored too, but it is not
        /// a cross.
        /// </summary>
        public static bool IsCross(HolsterJoint j) =>
            j == HolsterJoint.BackTwoHandCross || j == HolsterJoint.BackAtgeirCross || j == HolsterJoint.BackBowCross;

        /// <summary>
        /// Itens que não são escudos, mas que o jogo encaixa como escudo (m_attachOverride).
        /// </summary>
        public static bool IsDualWeapon(ItemDrop.ItemData.SharedData s) =>
            s != null && s.m_itemType != ItemDrop.ItemData.ItemType.Shield &&
            AttachType(s) == ItemDrop.ItemData.ItemType.Shield;

        /// <summary>
        /// Cajados (magia elemental ou de sangue). Eles nunca ficam no quadril: só entram nos encaixes
        /// das costas.
        /// </summary>
        public static bool IsStaff(ItemDrop.ItemData.SharedData s) =>
            s != null && (s.m_skillType == Skills.SkillType.ElementalMagic || s.m_skillType == Skills.SkillType.BloodMagic);

        /// <summary>O tipo que o jogo usa para decidir ONDE a arma fica (m_attachOverride vence m_itemType).</summary>
        public static ItemDrop.ItemData.ItemType AttachType(ItemDrop.ItemData.SharedData s) =>
            s.m_attachOverride != ItemDrop.ItemData.ItemType.None ? s.m_attachOverride : s.m_itemType;

        // ------------------------------------------------------------ regra padrão do jogo

        /// <summary>
        /// O ponto que o jogo escolhe sozinho. <paramref name="rightHand"/> diz se o item está na mão
        /// direita (ou nela por último)
        /// (ver <see cref="HolsterLogic.GoesOnHip"/>).
        /// </summary>
        public static HolsterJoint VanillaJoint(ItemDrop.ItemData.SharedData s, bool rightHand)
        {
            if (s == null) return HolsterJoint.None;

            // The club-on-back rule is checked before the hip rule, so it wins over it.
            if (HolsterLogic.ClubOnBack(s)) return HolsterJoint.BackAtgeir;

            if (HolsterConfig.OneHandOnHip.Value && HolsterLogic.GoesOnHip(s))
            {
                // When the side is chosen by type, the hand is ignored: axes and maces go on the
                // right hip, everything else on the left.
                if (HolsterConfig.UseLeftHip.Value && HolsterConfig.HipSideByType.Value)
                    return HolsterLogic.IsAxeOrMace(s) ? HolsterJoint.HipRight : HolsterJoint.HipLeft;
                // The left hip is used only for an item in the left hand, and only when the left
                // hip is enabled.
                return !rightHand && HolsterConfig.UseLeftHip.Value ? HolsterJoint.HipLeft : HolsterJoint.HipRight;
            }

            switch (AttachType(s))
            {
                case ItemDrop.ItemData.ItemType.Torch:
                    return rightHand ? HolsterJoint.BackMelee : HolsterJoint.HipRight;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    return HolsterJoint.BackMelee;
                case ItemDrop.ItemData.ItemType.Bow:
                    return HolsterJoint.BackBow;
                case ItemDrop.ItemData.ItemType.Shield:
                    return HolsterJoint.BackShield;
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return HolsterJoint.BackTwoHand;
                case ItemDrop.ItemData.ItemType.Tool:
                    return HolsterJoint.HipRight;
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    return HolsterJoint.BackAtgeir;
                default:
                    return HolsterJoint.None;
            }
        }

        // ------------------------------------------------------------ encaixes alternativos

        /// <summary>
        /// Pontos que servem a um item, na ordem de preferência, sempre começando pelo do jogo.
        /// </summary>
        public static IEnumerable<HolsterJoint> Candidates(ItemDrop.ItemData.SharedData s)
        {
            bool cross = HolsterConfig.CrossBigWeapons.Value;

            // itens encaixados como escudo: só o encaixe do escudo
            if (IsDualWeapon(s))
            {
                yield return HolsterJoint.BackShield;
                yield break;
            }

            if (IsStaff(s))
            {
                yield return HolsterJoint.BackAtgeir; // o mais fino
                if (cross) yield return HolsterJoint.BackAtgeirCross;
                yield return HolsterJoint.BackTwoHand;
                if (cross) yield return HolsterJoint.BackTwoHandCross;
                yield return HolsterJoint.BackBow;
                if (cross) yield return HolsterJoint.BackBowCross;
                yield break;
            }

            // Alternatives are always built as if the item were in the right hand.
            HolsterJoint first = VanillaJoint(s, rightHand: true);
            if (first == HolsterJoint.None) yield break;

            yield return first;
            switch (first)
            {
                case HolsterJoint.HipRight:
                    // A HipRight item that doesn't go on the hip, such as a tool, gets no
                    // alternatives.
                    if (HolsterLogic.GoesOnHip(s))
                    {
                        if (HolsterConfig.UseLeftHip.Value) yield return HolsterJoint.HipLeft;
                        yield return HolsterJoint.BackMelee;
                    }
                    break;
                case HolsterJoint.HipLeft:
                    yield return HolsterJoint.HipRight;
                    yield return HolsterJoint.BackMelee;
                    break;
                case HolsterJoint.BackMelee:
                    yield return HolsterJoint.BackAtgeir;
                    break;
                case HolsterJoint.BackTwoHand:
                    // A cruzada vem antes da outra coluna.
                    if (cross) yield return HolsterJoint.BackTwoHandCross;
                    yield return HolsterJoint.BackAtgeir;
                    if (cross) yield return HolsterJoint.BackAtgeirCross;
                    break;
                case HolsterJoint.BackBow:
                    if (cross) yield return HolsterJoint.BackBowCross;
                    break;
                case HolsterJoint.BackAtgeir:
                    if (cross) yield return HolsterJoint.BackAtgeirCross;
                    yield return HolsterJoint.BackTwoHand;
                    if (cross) yield return HolsterJoint.BackTwoHandCross;
                    break;
            }
        }

        /// <summary>
        /// O Transform do ponto de encaixe. Os espelhados são criados na primeira vez que são pedidos.
        /// </summary>
        public static Transform Resolve(VisEquipment vis, HolsterJoint joint)
        {
            switch (joint)
            {
                // The right hip is the game's own tool point.
                case HolsterJoint.HipRight: return vis.m_backTool;
                case HolsterJoint.HipLeft: return GetOrCreateMirror(vis, vis.m_backTool, HipLeftName, 0f);
                case HolsterJoint.BackTwoHandCross: return GetOrCreateMirror(vis, vis.m_backTwohandedMelee, TwoHandCrossName, CrossBackOffset);
                case HolsterJoint.BackAtgeirCross: return GetOrCreateMirror(vis, vis.m_backAtgeir, AtgeirCrossName, CrossBackOffset);
                case HolsterJoint.BackBowCross: return GetOrCreateMirror(vis, vis.m_backBow, BowCrossName, CrossBackOffset);
                case HolsterJoint.BackMelee: return vis.m_backMelee;
                case HolsterJoint.BackTwoHand: return vis.m_backTwohandedMelee;
                case HolsterJoint.BackAtgeir: return vis.m_backAtgeir;
                case HolsterJoint.BackBow: return vis.m_backBow;
                case HolsterJoint.BackShield: return vis.m_backShield;
                default: return null;
            }
        }

        // ------------------------------------------------------------ espelhados (HipLeft, cruzadas)

        /// <summary>
        /// O plano de simetria do osso: o eixo do par de filhos Left e Right. É ele que diz em qual
        /// eixo do boneco a lateral muda de sinal. Os filhos que o próprio holster cria não entram no
        /// cálculo.
        /// </summary>
        private static bool SymmetryOf(Transform bone, out Vector3 normal, out Vector3 point)
        {
            normal = Vector3.zero;
            point = Vector3.zero;

            // Etapa 1: olhar só os filhos diretos deste osso.
            var roots = new List<Transform>();
            for (int i = 0; i < bone.childCount; i++)
            {
                Transform c = bone.GetChild(i);
                // Points this class creates, such as ValheimHolster_HipLeft, are skipped so they
                // never enter the pair search.
                if (!c.name.StartsWith("ValheimHolster_")) roots.Add(c);
            }

            // Etapa 2: se os filhos diretos NÃO formam par Left/Right, descer um nível a mais.
            if (!HasPair(roots))
            {
                for (int i = 0; i < bone.childCount; i++)
                {
                    Transform c = bone.GetChild(i);
                    for (int k = 0; k < c.childCount; k++)
                    {
                        if (!c.GetChild(k).name.StartsWith("ValheimHolster_")) roots.Add(c.GetChild(k));
                    }
                }
            }

            // O par escolhido é o que fica mais afastado entre si e mais perto do centro do osso.
            Transform left = null, right = null;
            float best = 0f;
            foreach (Transform x in roots)
            {
                string key = SideKey(x.name, out int side);
                // x is always the Left member and y the Right one, so each pair is tested once, in
                // a fixed direction.
                if (side >= 0 || key == null) continue;
                foreach (Transform y in roots)
                {
                    if (y == x) continue;
                    string otherKey = SideKey(y.name, out int otherSide);
                    if (otherSide <= 0 || otherKey != key) continue;
                    Vector3 px = bone.InverseTransformPoint(x.position);
                    Vector3 py = bone.InverseTransformPoint(y.position);
                    float diff = (py - px).sqrMagnitude;
                    // Favors pairs that are far apart and centered on the bone. |px+py| is twice
                    // the midpoint's distance. Children at (-1,0,0)/(1,0,0) score 4/1 = 4, while
                    // (0,1,0)/(2,1,0) score 4/9 ≈ 0.44.
                    float score = diff / (1f + (px + py).sqrMagnitude);
                    // best starts at 0, so a pair needs a positive score. Children at the same
                    // spot are never chosen, because their normal would be zero.
                    if (diff > 1e-8f && score > best) { best = score; left = x; right = y; }
                }
            }
            if (left == null) return false;

            Vector3 pa = bone.InverseTransformPoint(left.position);
            Vector3 pb = bone.InverseTransformPoint(right.position);
            // The normal is bone-local and points from the Left child toward the Right one. The
            // plane passes through their midpoint.
            normal = (pb - pa).normalized;
            point = (pa + pb) * 0.5f;
            Plugin.Log.LogInfo($"Simetria de {bone.name}: {left.name} / {right.name}");
            return true;
        }

        /// <summary>Há um par Left/Right entre esses filhos?</summary>
        private static bool HasPair(List<Transform> list)
        {
            foreach (Transform x in list)
            {
                string key = SideKey(x.name, out int side);
                if (side >= 0 || key == null) continue;
                foreach (Transform y in list)
                {
                    if (y == x) continue;
                    if (SideKey(y.name, out int otherSide) == key && otherSide > 0) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parte do nome sem o lado; <paramref name="side"/> é -1 Left, +1 Right, 0 sem lado.
        /// </summary>
        private static string SideKey(string name, out int side)
        {
            side = 0;
            if (string.IsNullOrEmpty(name)) return null;
            // "Left" is tested before "Right", case-insensitively, and only its first occurrence
            // is removed. Keys are lowercased, so "LeftHand" and "righthand" match as a pair.
            int i = name.IndexOf("Left", System.StringComparison.OrdinalIgnoreCase);
            if (i >= 0) { side = -1; return name.Remove(i, "Left".Length).ToLowerInvariant(); }
            i = name.IndexOf("Right", System.StringComparison.OrdinalIgnoreCase);
            if (i >= 0) { side = +1; return name.Remove(i, "Right".Length).ToLowerInvariant(); }
            string low = name.ToLowerInvariant();
            // Suffix forms such as "_L"/"_R" are tried only when the name has no Left or Right
            // word. A name with no side gives null.
            foreach (var (leftSuffix, rightSuffix) in new[] { ("_l", "_r"), (".l", ".r"), (" l", " r") })
            {
                if (low.EndsWith(leftSuffix)) { side = -1; return low.Substring(0, low.Length - leftSuffix.Length); }
                if (low.EndsWith(rightSuffix)) { side = +1; return low.Substring(0, low.Length - rightSuffix.Length); }
            }
            return null;
        }

        /// <summary>
        /// O espelhado do ponto do jogo (ver <see cref="RestPose"/>): reflexão pelo plano de simetria
        /// do osso e, se <paramref name="backOffset"/> não for zero, um recuo dessa distância no
        /// sentido das costas (o <c>HipLeft</c> usa 0).
        /// </summary>
        private static Transform GetOrCreateMirror(VisEquipment vis, Transform source, string name, float backOffset)
        {
            // The mirror is made as a sibling of the game's point. Without a source or a parent,
            // nothing is created.
            if (source == null || source.parent == null) return null;
            Transform parent = source.parent;

            // The mirror is looked up by name under the same parent. Once created, it is reused as
            // it is, whatever the offset passed later.
            Transform existing = parent.Find(name);
            if (existing != null) return existing;

            Transform root = vis.transform;
            Quaternion rest = RestPose.Frame(root, parent); // frame do boneco travado, nunca do atual

            if (!SymmetryOf(parent, out Vector3 n, out Vector3 p0))
            {
                Plugin.Log.LogInfo($"Encaixe espelhado {name}: sem par esquerdo/direito em {parent.name}, usando o eixo do osso");
                // With no Left/Right pair, the plane is the bone axis closest to the body's right,
                // through the bone origin. Ties go to x, then y.
                Vector3 local = parent.InverseTransformDirection(root.right);
                int axis = 0;
                float best = Mathf.Abs(local.x);
                if (Mathf.Abs(local.y) > best) { axis = 1; best = Mathf.Abs(local.y); }
                if (Mathf.Abs(local.z) > best) axis = 2;
                n = Vector3.zero; n[axis] = 1f;
                p0 = Vector3.zero;
            }

            Vector3 pos = source.localPosition;
            // Reflects the position across the plane through p0 with normal n. For example, with
            // pos = (0.3,0,0), p0 = (0.1,0,0) and n = (1,0,0), the result is (-0.1,0,0).
            pos -= 2f * (Vector3.Dot(pos - p0, n) * n); // reflexão pelo plano do osso

            Quaternion rot = source.localRotation;
            Vector3 v = new Vector3(rot.x, rot.y, rot.z);
            // Mirrors the rotation to match the position: the vector part keeps its component
            // along n and flips the rest, and w stays. For example, with n = (1,0,0) and v = (0.1,
            // 0.2, 0.3), mv = (0.1, -0.2, -0.3).
            Vector3 mv = -v + 2f * (Vector3.Dot(v, n) * n); // a mesma reflexão, na rotação
            rot = new Quaternion(mv.x, mv.y, mv.z, rot.w);

            if (backOffset != 0f)
                pos += parent.InverseTransformDirection(rest * Vector3.back) * backOffset / Mathf.Max(parent.lossyScale.x, 0.0001f);

            var mirror = new GameObject(name).transform;
            mirror.SetParent(parent, false);
            mirror.localPosition = pos;
            mirror.localRotation = rot;
            mirror.localScale = source.localScale;

            // O mesmo ponto em coordenadas do boneco, antes e depois do espelhamento.
            try
            {
                Quaternion toBody = Quaternion.Inverse(root.rotation);
                Plugin.Log.LogInfo($"Encaixe espelhado {name}: origem {toBody * (source.position - root.position)} -> {toBody * (mirror.position - root.position)}");
            }
            catch { /* só o log */ }

            return mirror;
        }
    }
}
