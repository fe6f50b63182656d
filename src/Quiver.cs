/*
 * Builds a procedural quiver on a character: a leather tube with a closed bottom and a rim, both
 * generated as meshes, with copies of the ammo's arrow meshes pushed tip-down inside it. Build
 * wraps BuildInner, which picks a back anchor bone, attaches a QuiverFollow to keep the unparented
 * group in place, and then lays out arrows from the meshes gathered by ArrowParts and Collect and
 * measured by ArrowBounds. The tube and rim meshes, the two leather materials and the per-hash
 * arrow part lists live in static caches, so every quiver built afterwards shares them. Passing
 * Empty as the ammo hash yields a tube with no arrows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimHolster
{
    /// <summary>
    /// Modelo processual da aljava.
    ///
    /// O tubo e o aro saem de primitivas de couro. As setas dentro dele são as malhas do
    /// projétil da munição equipada (ou do item largado, se o projétil não tiver malha),
    /// enfiadas de ponta para baixo.
    /// </summary>
    internal static class Quiver
    {
        /// <summary>Sem munição: a aljava sai vazia.</summary>
        public const int Empty = -1;

        /// <summary>
        /// Base and dark leather shades, baked into solid textures by SolidTexture for the tube and
        /// the rim.
        /// </summary>
        private static readonly Color Leather = new Color(0.32f, 0.2f, 0.11f, 1f);
        private static readonly Color LeatherDark = new Color(0.18f, 0.11f, 0.06f, 1f);

        /// <summary>
        /// Tube size in the group's local units, before QuiverScale is applied; Segments is the
        /// number of wall faces around the circumference.
        /// </summary>
        private const float Height = 0.5f;
        private const float Radius = 0.065f;
        private const int Segments = 14;

        /// <summary>
        /// Created on first use, then shared by every quiver and never destroyed here.
        /// </summary>
        private static Mesh _tube, _rim;

        private static Material _leather, _leatherDark;

        /// <summary>
        /// Keyed by ammo prefab hash. An empty list is stored too, so a hash with no meshes is not
        /// searched again.
        /// </summary>
        private static readonly Dictionary<int, List<(Mesh, Material[], Matrix4x4)>> _arrowCache =
            new Dictionary<int, List<(Mesh, Material[], Matrix4x4)>>();

        /// <summary>
        /// Fills a 4x4 texture with one colour, so any UV samples the same value.
        /// DontUnloadUnusedAsset keeps Unity's unused-asset sweep from unloading it while a runtime
        /// material still uses it.
        /// </summary>
        private static Texture2D SolidTexture(Color c)
        {
            Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "ValheimHolster_Leather" };
            tex.wrapMode = TextureWrapMode.Repeat;
            Color[] pixels = new Color[16];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = c;
            tex.SetPixels(pixels);
            tex.Apply(false, false);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return tex;
        }

        /// <summary>
        /// Returns the cached material for the requested shade. Otherwise it builds one on the
        /// Standard shader, or clones the first sample material if Standard is not found. It
        /// returns null, and caches nothing, when neither is available, so a later call tries
        /// again. The sample only matters on that first successful call.
        /// </summary>
        internal static Material LeatherMaterial(Material[] sample, bool dark)
        {
            if (dark && _leatherDark != null)
                return _leatherDark;
            if (!dark && _leather != null)
                return _leather;

            Material mat = null;
            Shader std = Shader.Find("Standard");
            if (std != null)
            {
                mat = new Material(std);
            }
            else if (sample != null && sample.Length > 0 && sample[0] != null)
            {
                // The clone drops the sample's main texture, normal map and emission, so only the
                // solid leather colour set below shows.
                mat = new Material(sample[0]);
                if (mat.HasProperty("_MainTex"))
                    mat.SetTexture("_MainTex", null);
                if (mat.HasProperty("_BumpMap"))
                    mat.SetTexture("_BumpMap", null);
                if (mat.HasProperty("_EmissionColor"))
                    mat.SetColor("_EmissionColor", Color.black);
            }
            if (mat == null)
                return null;

            mat.name = dark ? "ValheimHolster_LeatherDark" : "ValheimHolster_Leather";
            Texture2D tex = SolidTexture(dark ? LeatherDark : Leather);
            // Both the built-in and URP-style texture and tint slots are set. A white tint leaves
            // the texture colour unchanged.
            if (mat.HasProperty("_MainTex"))
                mat.SetTexture("_MainTex", tex);
            if (mat.HasProperty("_BaseMap"))
                mat.SetTexture("_BaseMap", tex);
            if (mat.HasProperty("_Color"))
                mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_BaseColor"))
                mat.SetColor("_BaseColor", Color.white);
            if (mat.HasProperty("_Glossiness"))
                mat.SetFloat("_Glossiness", 0.15f);
            if (mat.HasProperty("_Metallic"))
                mat.SetFloat("_Metallic", 0f);

            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            if (dark)
                _leatherDark = mat;
            else
                _leather = mat;
            return mat;
        }

        /// <summary>
        /// Tapered tube: the bottom radius is 85% of the top, with a closed bottom.
        /// </summary>
        private static Mesh TubeMesh()
        {
            return _tube != null
                ? _tube
                : (_tube = Cylinder("ValheimHolster_QuiverTube",
                                    Radius, Radius * 0.85f, Height, true));
        }

        /// <summary>
        /// Open ring at 1.08 times the tube radius, so it sits just outside the tube wall; it is
        /// 0.05 tall.
        /// </summary>
        private static Mesh RimMesh()
        {
            return _rim != null
                ? _rim
                : (_rim = Cylinder("ValheimHolster_QuiverRim",
                                   Radius * 1.08f, Radius * 1.08f, 0.05f, false));
        }

        /// <summary>
        /// Makes a thick-walled cylinder from y=0 up to h. The outer wall is at full radius; the
        /// inner wall is at 94% radius, with inward normals and reversed winding so it is visible
        /// from inside. Each ring has Segments+1 columns, the last repeating the first so U runs
        /// 0..1 without wrapping. With 14 segments that gives 30 vertices and 28 triangles per
        /// wall.
        /// </summary>
        private static Mesh Cylinder(string name, float rTop, float rBottom, float h, bool bottom)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tri = new List<int>();

            for (int side = 0; side < 2; side++)
            {
                bool inside = side == 1;
                int baseIndex = v.Count;
                float wall = inside ? 0.94f : 1f;
                for (int i = 0; i <= Segments; i++)
                {
                    float a = i / (float)Segments * Mathf.PI * 2f;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    // Vertices come in pairs per column: bottom first, then top. That is why k+1
                    // and k+3 below are top vertices.
                    v.Add(dir * rBottom * wall);
                    n.Add(inside ? -dir : dir);
                    uv.Add(new Vector2(i / (float)Segments, 0f));
                    v.Add(dir * rTop * wall + Vector3.up * h);
                    n.Add(inside ? -dir : dir);
                    uv.Add(new Vector2(i / (float)Segments, 1f));
                }
                for (int i = 0; i < Segments; i++)
                {
                    int k = baseIndex + i * 2;
                    if (!inside)
                    {
                        tri.Add(k); tri.Add(k + 1); tri.Add(k + 2);
                        tri.Add(k + 2); tri.Add(k + 1); tri.Add(k + 3);
                    }
                    else
                    {
                        tri.Add(k); tri.Add(k + 2); tri.Add(k + 1);
                        tri.Add(k + 2); tri.Add(k + 3); tri.Add(k + 1);
                    }
                }
            }

            // Bottom caps: an outer disk at y=0 facing down and an inner disk facing up. The inner
            // disk is raised by 1% of h (0.005 for the tube) so the two disks are not coplanar.
            if (bottom)
            {
                int outerCenter = v.Count;
                v.Add(Vector3.zero);
                n.Add(Vector3.down);
                uv.Add(new Vector2(0.5f, 0.5f));
                for (int i = 0; i <= Segments; i++)
                {
                    float a = i / (float)Segments * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rBottom);
                    n.Add(Vector3.down);
                    // Every cap vertex uses the centre UV, which is enough for the solid texture.
                    uv.Add(new Vector2(0.5f, 0.5f));
                }
                for (int i = 0; i < Segments; i++)
                {
                    // The fan winding is swapped between the two disks so each faces its own
                    // normal.
                    tri.Add(outerCenter); tri.Add(outerCenter + 1 + i); tri.Add(outerCenter + 2 + i);
                }

                int innerCenter = v.Count;
                float pad = h * 0.01f;
                v.Add(Vector3.up * pad);
                n.Add(Vector3.up);
                uv.Add(new Vector2(0.5f, 0.5f));
                for (int i = 0; i <= Segments; i++)
                {
                    float a = i / (float)Segments * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rBottom * 0.94f + Vector3.up * pad);
                    n.Add(Vector3.up);
                    uv.Add(new Vector2(0.5f, 0.5f));
                }
                for (int i = 0; i < Segments; i++)
                {
                    tri.Add(innerCenter); tri.Add(innerCenter + 2 + i); tri.Add(innerCenter + 1 + i);
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
            // Tangents are derived from the normals and UVs set above.
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>Monta a aljava num corpo dado.</summary>
        public static GameObject Build(VisEquipment vis, int ammoHash)
        {
            try
            {
                return BuildInner(vis, ammoHash);
            }
            catch (Exception e)
            {
                if (HolsterConfig.DebugLog.Value)
                    Plugin.Log.LogWarning("Aljava: " + e.Message);
                return null;
            }
        }

        private static GameObject BuildInner(VisEquipment vis, int ammoHash)
        {
            // Prefers the back bow attach point and falls back to the back melee one. A parent and
            // a loaded ObjectDB are required.
            Transform anchor = vis.m_backBow != null ? vis.m_backBow : vis.m_backMelee;
            if (anchor == null || anchor.parent == null || ObjectDB.instance == null)
                return null;

            bool empty = ammoHash == Empty;
            List<(Mesh, Material[], Matrix4x4)> parts = empty ? null : ArrowParts(ammoHash);
            // Ammo that yields no meshes still gets a quiver, just an empty one.
            if (!empty && (parts == null || parts.Count == 0))
            {
                if (HolsterConfig.DebugLog.Value)
                    Plugin.Log.LogWarning("Aljava: munição sem modelo, montando vazia.");
                empty = true;
            }

            // These materials only feed LeatherMaterial's clone path. For an empty quiver they
            // come from the body's renderers; otherwise from the first arrow part.
            Material[] looks = empty ? SampleMaterials(vis) : parts[0].Item2;

            Transform bodyT = vis.transform;
            GameObject group = new GameObject("ValheimHolster_Quiver");
            Transform t = group.transform;
            // The group hangs off the character root, not the bone. QuiverFollow repositions it
            // after animation each frame, and the immediate Snap makes the first frame correct.
            t.SetParent(bodyT, false);
            t.localScale = Vector3.one * HolsterConfig.QuiverScale.Value;

            QuiverFollow follow = group.AddComponent<QuiverFollow>();
            follow.Anchor = anchor;
            follow.Character = bodyT;
            follow.Offset = HolsterConfig.QuiverPosition.Value;
            follow.Rotation = Quaternion.Euler(HolsterConfig.QuiverRotation.Value);
            follow.Snap();

            GameObject tubeGo = new GameObject("Tube");
            tubeGo.transform.SetParent(t, false);
            // The tube mesh starts at its base, so lowering it by half the height centres it on
            // the group origin.
            tubeGo.transform.localPosition = new Vector3(0f, -Height * 0.5f, 0f);
            AddMesh(tubeGo, TubeMesh(), LeatherMaterial(looks, false));

            GameObject rimGo = new GameObject("Rim");
            rimGo.transform.SetParent(tubeGo.transform, false);
            // The rim spans 0.45 to 0.5 of the 0.5-tall tube, so its top lines up with the tube
            // top.
            rimGo.transform.localPosition = new Vector3(0f, Height * 0.9f, 0f);
            AddMesh(rimGo, RimMesh(), LeatherMaterial(looks, true));

            if (empty)
                return group;

            Bounds b = ArrowBounds(parts);

            // A maior dimensão da seta é o seu eixo longitudinal.
            Vector3 size = b.size;
            // Z wins unless X is strictly longer, and then Y must beat the current winner. Sizes
            // (0.02, 0.03, 0.8) pick Z. The 0.05 floor keeps the scale division away from
            // near-zero lengths.
            int axis = 2;
            if (size.x > size[axis]) axis = 0;
            if (size.y > size[axis]) axis = 1;
            float longest = Mathf.Max(size[axis], 0.05f);

            Vector3 shaftAxis = Vector3.zero;
            shaftAxis[axis] = 1f;

            // A ponta da seta: o extremo da caixa no eixo longitudinal.
            Vector3 tip = b.center;
            // The positive end of the box on that axis is taken as the tip.
            tip[axis] = b.max[axis];

            const float Nock = 0.11f;
            // Scales the arrow to 0.56 long. For example, longest 1.4 gives 0.4, within the
            // 0.2..1.6 clamp. With the tip 0.03–0.06 above the floor, the other end reaches about
            // 0.59–0.62, above the 0.5 tube top.
            float scale = Mathf.Clamp((0.45f + Nock) / longest, 0.2f, 1.6f);

            // Points the positive end of the shaft axis straight down, so the tip ends up at the
            // bottom.
            Quaternion flip = Quaternion.FromToRotation(shaftAxis, Vector3.down);

            int count = Mathf.Clamp(HolsterConfig.QuiverArrows.Value, 1, 10);
            // Seeded with the ammo hash, so the same ammo always gives the same layout. The draws
            // happen in a fixed order: jitter angle, tilt, spin, depth. Reordering them changes
            // every layout.
            var rand = new System.Random(ammoHash);
            for (int i = 0; i < count; i++)
            {
                // a volta da aljava, e de onde cada flecha sai da tampa
                float a = i / (float)count * Mathf.PI * 2f + (float)rand.NextDouble() * 0.4f;
                // Arrows sit on a ring at 45% of the tube radius, spaced evenly with up to 0.4 rad
                // of jitter. A single arrow stays centred.
                float spread = count == 1 ? 0f : Radius * 0.45f;

                Transform arrow = new GameObject("Arrow" + i).transform;
                arrow.SetParent(tubeGo.transform, false);
                arrow.localScale = Vector3.one * scale;
                // A random tilt of ±4° about X and a spin about Y are applied on top of the flip.
                arrow.localRotation = Quaternion.Euler(Mathf.Lerp(-4f, 4f, (float)rand.NextDouble()),
                                                    (float)rand.NextDouble() * 360f, 0f) * flip;
                float depth = 0.03f + (float)rand.NextDouble() * 0.03f;
                // Subtracting the rotated, scaled tip makes the tip land exactly on the chosen
                // ring point at that depth.
                arrow.localPosition = new Vector3(Mathf.Cos(a) * spread, depth, Mathf.Sin(a) * spread)
                                 - arrow.localRotation * (tip * scale);

                foreach (var part in parts)
                {
                    GameObject partGo = new GameObject("part");
                    partGo.transform.SetParent(arrow, false);
                    // Each part's root-space matrix from Collect is split into position, rotation
                    // and scale on a child, so shear cannot be represented.
                    Matrix4x4 m = part.Item3;
                    partGo.transform.localPosition = m.MultiplyPoint3x4(Vector3.zero);
                    partGo.transform.localRotation = m.rotation;
                    partGo.transform.localScale = m.lossyScale;
                    AddMesh(partGo, part.Item1, part.Item2);
                }
            }
            return group;
        }

        private static Material[] SampleMaterials(VisEquipment vis)
        {
            // The first renderer that has a material supplies its whole material array. Null means
            // only the Standard shader path in LeatherMaterial can succeed.
            foreach (Renderer r in vis.GetComponentsInChildren<Renderer>())
            {
                if (r != null && r.sharedMaterial != null)
                    return r.sharedMaterials;
            }
            return null;
        }

        private static void AddMesh(GameObject go, Mesh mesh, Material[] mats)
        {
            // Shared assignment reuses the cached meshes and materials rather than per-renderer
            // copies.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        }

        private static void AddMesh(GameObject go, Mesh mesh, Material mat)
        {
            AddMesh(go, mesh, new Material[] { mat });
        }

        /// <summary>
        /// Tries three sources in turn: the attack projectile's active meshes, then the projectile
        /// including inactive ones, then the item prefab's own active meshes. The result is cached
        /// even when empty. Requires ObjectDB.instance, which BuildInner checks.
        /// </summary>
        private static List<(Mesh, Material[], Matrix4x4)> ArrowParts(int hash)
        {
            if (_arrowCache.TryGetValue(hash, out var cached))
                return cached;

            var parts = new List<(Mesh, Material[], Matrix4x4)>();
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            GameObject projectile = drop?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;

            string source = "projectile";
            if (projectile == null || !Collect(projectile.transform, parts, false))
            {
                parts.Clear();
                if (projectile == null || !Collect(projectile.transform, parts, true))
                {
                    parts.Clear();
                    source = "drop";
                    if (prefab != null)
                        Collect(prefab.transform, parts, false);
                }
            }

            if (HolsterConfig.DebugLog.Value)
                Plugin.Log.LogInfo(string.Format("Aljava: {0} -> {1} malha(s) ({2})",
                    prefab != null ? prefab.name : hash.ToString(), parts.Count, source));

            _arrowCache[hash] = parts;
            return parts;
        }

        /// <summary>
        /// Appends each mesh with its materials and a matrix into root's local space, so root's own
        /// transform is left out. The result is true when the list holds anything.
        /// </summary>
        private static bool Collect(Transform root, List<(Mesh, Material[], Matrix4x4)> into, bool includeInactive)
        {
            // Só o LOD mais detalhado: os renderers dos demais níveis ficam de fora.
            var lowerLods = new HashSet<Renderer>();
            foreach (LODGroup lodGroup in root.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = lodGroup.GetLODs();
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (Renderer r in lods[i].renderers)
                        if (r != null)
                            lowerLods.Add(r);
                }
                // A renderer listed in LOD 0 is kept even if it also appears in a lower level.
                if (lods.Length != 0)
                {
                    foreach (Renderer r in lods[0].renderers)
                        if (r != null)
                            lowerLods.Remove(r);
                }
            }

            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || mf.sharedMesh == null || lowerLods.Contains(mr))
                    continue;
                // When inactive objects are excluded, an object still counts if every activeSelf
                // flag up to root is on. That test does not depend on root being in a scene.
                if (includeInactive || mf.gameObject.activeInHierarchy || IsActiveInPrefab(mf.transform, root))
                {
                    Matrix4x4 m = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    into.Add((mf.sharedMesh, mr.sharedMaterials, m));
                }
            }
            return into.Count > 0;
        }

        /// <summary>
        /// Walks up to and including root; if t is not under root, the walk goes on to the top of
        /// the hierarchy.
        /// </summary>
        private static bool IsActiveInPrefab(Transform t, Transform root)
        {
            for (Transform cur = t; cur != null; cur = cur.parent)
            {
                if (!cur.gameObject.activeSelf)
                    return false;
                if (cur == root)
                    break;
            }
            return true;
        }

        /// <summary>
        /// Maps all eight corners of each mesh's local bounds through its part matrix and encloses
        /// them. For example, i=5 picks corner (+x, −y, +z). Rotated parts can make the box larger
        /// than the mesh. An empty list returns a zero-size default.
        /// </summary>
        private static Bounds ArrowBounds(List<(Mesh, Material[], Matrix4x4)> parts)
        {
            bool started = false;
            Bounds result = default(Bounds);
            foreach (var part in parts)
            {
                Bounds mb = part.Item1.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1,
                        (i & 2) == 0 ? -1 : 1,
                        (i & 4) == 0 ? -1 : 1));
                    Vector3 p = part.Item3.MultiplyPoint3x4(corner);
                    if (!started)
                    {
                        result = new Bounds(p, Vector3.zero);
                        started = true;
                    }
                    else
                    {
                        result.Encapsulate(p);
                    }
                }
            }
            return result;
        }
    }
}
