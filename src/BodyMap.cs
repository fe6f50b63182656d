using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ValheimHolster
{
    /// <summary>
    /// Writes BodyMap.txt, measured in the player's own frame, when the configured key is pressed.
    /// Tick is meant to run every frame.
    /// </summary>
    internal static class BodyMap
    {
        public static void Tick()
        {
            // Checamos se a tecla de mapa esta ligada e se foi pressionada
            KeyCode key = HolsterConfig.BodyMapKey.Value;

            // KeyCode.None turns the feature off. GetKeyDown is true only on the frame the key
            // goes down, so holding it writes one file.
            if (key == KeyCode.None || !UnityInput.Current.GetKeyDown(key))
            {
                // Se nao pressionamos, paramos por aqui
                return;
            }

            // Procuramos nosso jogador local no jogo
            Player player = Player.m_localPlayer;

            // Se o jogador for nulo, paramos
            if (player == null)
            {
                return;
            }

            // So coletamos o mapa do corpo se nao estamos no chat, no console ou digitando texto
            if (Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() || TextInput.IsVisible())
            {
                return;
            }

            // Any exception from building or writing is only logged, so a failed dump never breaks
            // the frame.
            try
            {
                // Definimos o caminho, nome e onde salvar o arquivo do body map
                string path = Path.Combine(Paths.ConfigPath, Plugin.ModName, "BodyMap.txt");

                // Escrevemos o mapa no arquivo e avisamos o jogador
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, Build(player), Encoding.UTF8);
                // The player is told only after the write succeeds. Each press overwrites the same
                // file.
                player.Message(MessageHud.MessageType.TopLeft, "ValheimHolster: BodyMap.txt");

                // Registramos no log onde o arquivo foi salvo
                Plugin.Log.LogInfo("Mapa do corpo salvo em " + path);
            }
            catch (Exception exception)
            {
                // Caso falhe a gravacao, mostramos o erro no log
                Plugin.Log.LogError("Mapa do corpo falhou: " + exception);
            }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator on every system locale. 1.23456 is
        /// written as "1.235".
        /// </summary>
        private static string F(float v)
        {
            // Usamos a cultura invariante para escrever o float com tres casas decimais
            return v.ToString("0.000", CultureInfo.InvariantCulture);
        }

        private static string V(Vector3 v)
        {
            // Traduzimos o Vector3 para o formato "(x, y, z)" usando a funcao anterior
            return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
        }

        /// <summary>
        /// The sections are written in a fixed order: header, scale and state, body, joints, items.
        /// </summary>
        private static string Build(Player player)
        {
            VisEquipment vis = player.GetComponent<VisEquipment>();

            // Definimos a raiz do jogador e a rotacao inversa para converter para o espaco do personagem
            Transform root = player.transform;
            var inverseRotation = Quaternion.Inverse(root.rotation);

            // Converte uma posicao do mundo para o espaco do personagem
            Vector3 ToCharacter(Vector3 position)
            {
                // Offsets are rotated but not scaled, so results stay in world meters. A player at
                // (10,0,5) yawed 90° sees world point (11,1,5) as (0,1,1), one meter ahead.
                return inverseRotation * (position - root.position);
            }

            // Montamos o texto linha por linha no StringBuilder
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# ValheimHolster body map 1.0.9");

            // Definimos o espaco de coordenadas e a escala do jogador
            sb.AppendLine("# space: character (x right, y up from feet, z forward), meters");
            // Only the x component of lossyScale is printed. Slice steps below use the y scale and
            // x filters use the x scale.
            sb.AppendLine("scale " + F(root.lossyScale.x));

            // Any exception from these calls drops just the state line, and the rest of the map is
            // still written.
            try
            {
                // Definimos as informacoes de ataque, agachado, sentado, no chao e velocidade do jogador
                sb.AppendLine(
                    string.Format("state attack={0} crouch={1} sit={2} ground={3} vel={4}",
                        player.InAttack(),
                        player.IsCrouching(),
                        player.IsSitting(),
                        player.IsOnGround(),
                        F(player.GetVelocity().magnitude)));
            }
            catch
            {
                // O state eh opcional
            }

            if (vis != null && vis.m_bodyModel != null)
            {
                SkinnedMeshRenderer body = vis.m_bodyModel;

                // Geramos a malha do corpo na pose atual para coletar os vertices
                Mesh mesh = new Mesh();
                // BakeMesh fills a new native Mesh in the current pose. It is destroyed once its
                // vertices have been copied out.
                body.BakeMesh(mesh);

                Vector3[] vertices = mesh.vertices;

                // Starting the box at the first vertex keeps the origin out of it. An empty mesh
                // leaves a zero-size box at the origin.
                Bounds bounds = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);

                // Calculamos os limites que contem todos os vertices
                foreach (Vector3 vertex in vertices)
                {
                    bounds.Encapsulate(vertex);
                }

                Quaternion rendererRotation = body.transform.rotation;
                Bounds rendererBounds = body.bounds;

                // Comparamos o tamanho da malha gerada com os limites do renderizador
                Vector3 rotatedBakedSize = rendererRotation * bounds.size;

                // Calculamos o fator de escala da malha gerada
                float scaleFactor = Mathf.Abs(rotatedBakedSize.y) > 0.00001f
                    ? rendererBounds.size.y / Mathf.Abs(rotatedBakedSize.y)
                    : 1f;

                // Shifts the scaled mesh so its centre lands on the renderer's world bounds
                // centre. This puts the baked vertices where the renderer draws them.
                Vector3 center = rendererBounds.center - rendererRotation * (bounds.center * scaleFactor);
                List<Vector3> characterVertices = new List<Vector3>(vertices.Length);

                // Convertemos cada vertice para o espaco do personagem
                foreach (Vector3 vertex in vertices)
                {
                    characterVertices.Add(ToCharacter(rendererRotation * (vertex * scaleFactor) + center));
                }

                sb.AppendLine("# baked scale factor " + F(scaleFactor));

                // Destruimos a malha temporaria
                UnityEngine.Object.Destroy(mesh);

                float minimumY = float.MaxValue;
                float maximumY = float.MinValue;

                foreach (Vector3 vertex in characterVertices)
                {
                    // Atualizamos a altura minima e maxima do corpo
                    minimumY = Mathf.Min(minimumY, vertex.y);
                    maximumY = Mathf.Max(maximumY, vertex.y);
                }

                sb.AppendLine();
                sb.AppendLine(string.Format(
                    "[body] mesh={0} verts={1} height {2}..{3}",
                    body.sharedMesh?.name, characterVertices.Count, F(minimumY), F(maximumY)));
                sb.AppendLine("# slice y: torso width (xmin..xmax) and depth (zmin..zmax), only points near the middle (|x| < 0.35 for depth)");

                // Percorremos o torso em fatias horizontais
                for (float y = minimumY + (maximumY - minimumY) * 0.3f;
                     y <= minimumY + (maximumY - minimumY) * 0.8f;
                     y += 0.04f * root.lossyScale.y)
                {
                    float minimumX = float.MaxValue;
                    float maximumX = float.MinValue;
                    float minimumZ = float.MaxValue;
                    float maximumZ = float.MinValue;

                    int count = 0;

                    foreach (Vector3 vertex in characterVertices)
                    {
                        // Consideramos so os pontos proximos da altura da fatia e do meio do corpo
                        if (Mathf.Abs(vertex.y - y) <= 0.02f * root.lossyScale.y &&
                            Mathf.Abs(vertex.x) <= 0.45f * root.lossyScale.x)
                        {
                            minimumX = Mathf.Min(minimumX, vertex.x);
                            maximumX = Mathf.Max(maximumX, vertex.x);
                            minimumZ = Mathf.Min(minimumZ, vertex.z);
                            maximumZ = Mathf.Max(maximumZ, vertex.z);
                            count++;
                        }
                    }

                    // Fatias sem pontos nao sao escritas
                    if (count == 0)
                    {
                        continue;
                    }

                    sb.AppendLine(string.Format(
                        "slice y={0} n={1} x {2}..{3} z {4}..{5}",
                        F(y), count, F(minimumX), F(maximumX), F(minimumZ), F(maximumZ)));
                }

                // Medimos a superficie lateral do quadril
                sb.AppendLine("# hip side surface: for each side, outermost x and its z, per height");
                // Hip rows cover 40% to 62% of height in 0.02 steps with a ±0.01 band. Unlike
                // slices, every row is written, with "-" for a missing side.
                for (float y = minimumY + (maximumY - minimumY) * 0.4f;
                     y <= minimumY + (maximumY - minimumY) * 0.62f;
                     y += 0.02f * root.lossyScale.y)
                {
                    Vector3 leftVertex = Vector3.zero;
                    Vector3 rightVertex = Vector3.zero;
                    bool hasLeft = false;
                    bool hasRight = false;

                    foreach (Vector3 vertex in characterVertices)
                    {
                        if (Mathf.Abs(vertex.y - y) <= 0.01f * root.lossyScale.y &&
                            Mathf.Abs(vertex.x) <= 0.45f * root.lossyScale.x)
                        {
                            // A vertex at exactly x = 0 belongs to neither side.
                            if (vertex.x < 0f && (!hasLeft || vertex.x < leftVertex.x))
                            {
                                // Guardamos o ponto mais externo a esquerda
                                leftVertex = vertex;
                                hasLeft = true;
                            }

                            if (vertex.x > 0f && (!hasRight || vertex.x > rightVertex.x))
                            {
                                // Guardamos o ponto mais externo a direita
                                rightVertex = vertex;
                                hasRight = true;
                            }
                        }
                    }

                    sb.AppendLine(
                        "side y=" + F(y) +
                        " left " + (hasLeft ? V(leftVertex) : "-") +
                        " right " + (hasRight ? V(rightVertex) : "-"));
                }
            }
            else
            {
                sb.AppendLine("[body] not found");
            }

            // Posicoes dos joints
            sb.AppendLine();
            sb.AppendLine("[joints] name: position | forward | up | parent bone");

            if (vis != null)
            {
                foreach (HolsterJoint joint in Enum.GetValues(typeof(HolsterJoint)))
                {
                    if (joint == HolsterJoint.None)
                    {
                        continue;
                    }

                    Transform resolved = null;

                    // A joint that throws while resolving is printed as "-" in the joints section
                    // and left out of the items section.
                    try
                    {
                        resolved = HolsterJoints.Resolve(vis, joint);
                    }
                    catch
                    {
                        // Se o joint nao puder ser resolvido, seguimos sem ele
                    }

                    if (resolved == null)
                    {
                        sb.AppendLine(joint + ": -");
                        continue;
                    }

                    // Comparamos o quadro de repouso do joint com a rotacao do personagem
                    Quaternion restRotation = RestPose.Frame(root, resolved.parent);
                    // restFrameErr is the angle in degrees between RestPose.Frame and the player's
                    // rotation. It is 0 when they agree.
                    sb.AppendLine(string.Format(
                        "{0}: {1} | fwd {2} | up {3} | parent {4} | restFrameErr {5}deg",
                        joint, V(ToCharacter(resolved.position)), V(inverseRotation * resolved.forward),
                        V(inverseRotation * resolved.up), resolved.parent?.name, F(Quaternion.Angle(restRotation, root.rotation))));
                }
            }

            // Itens presos aos joints
            sb.AppendLine();
            sb.AppendLine("[items] joint/item: pivot | bounds min..max | blade dir (pivot -> farthest point)");

            if (vis != null)
            {
                foreach (HolsterJoint joint in Enum.GetValues(typeof(HolsterJoint)))
                {
                    if (joint == HolsterJoint.None)
                    {
                        continue;
                    }

                    Transform resolved = null;

                    try
                    {
                        resolved = HolsterJoints.Resolve(vis, joint);
                    }
                    catch
                    {
                        // Se o joint nao puder ser resolvido, seguimos sem ele
                    }

                    if (resolved == null)
                    {
                        continue;
                    }

                    // Only direct children are listed. The mod's own "ValheimHolster_" objects are
                    // excluded here, and the quiver is reported separately below.
                    for (int j = 0; j < resolved.childCount; j++)
                    {
                        Transform child = resolved.GetChild(j);

                        // Ignoramos objetos inativos e os criados por este mod
                        if (!child.gameObject.activeInHierarchy || child.name.StartsWith("ValheimHolster_"))
                        {
                            continue;
                        }

                        AppendItem(sb, joint.ToString(), child, ToCharacter);
                    }
                }

                // Procuramos a aljava (quiver) presa ao personagem
                Transform quiverTransform = vis.transform.Find("ValheimHolster_Quiver");

                if (quiverTransform != null)
                {
                    AppendItem(sb, "Quiver", quiverTransform, ToCharacter);
                }
            }

            return sb.ToString();
        }

        // Escreve o pivot, os limites e a direcao de um item
        private static void AppendItem(
            StringBuilder sb,
            string joint,
            Transform item,
            Func<Vector3, Vector3> toChar)
        {
            // If no renderer contributes, the bounds print as Infinity/-Infinity. The direction
            // comes out as the zero vector and the length as 0.
            Vector3 minimumPoint = Vector3.positiveInfinity;
            Vector3 maximumPoint = Vector3.negativeInfinity;

            Vector3 pivot = toChar(item.position);
            Vector3 farthest = pivot;
            float maxSqrDistance = -1f;

            // Passing false excludes renderers on inactive objects. Disabled renderers and
            // renderer types other than mesh or skinned are skipped too.
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(false))
            {
                if (!renderer.enabled || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                {
                    continue;
                }

                Mesh sharedMesh = null;

                if (renderer is MeshRenderer meshRenderer)
                {
                    MeshFilter filter = meshRenderer.GetComponent<MeshFilter>();

                    if (filter != null)
                    {
                        sharedMesh = filter.sharedMesh;
                    }
                }
                else if (renderer is SkinnedMeshRenderer skinnedMeshRenderer)
                {
                    sharedMesh = skinnedMeshRenderer.sharedMesh;
                }

                if (sharedMesh == null)
                {
                    continue;
                }

                // This box is in the mesh's own space, so each corner goes through the renderer
                // transform. For a skinned mesh it is the unskinned box.
                Bounds bounds = sharedMesh.bounds;

                // Bits 0, 1 and 2 of i pick the sign of x, y and z. For example, i = 5 gives (+x,
                // -y, +z).
                for (int i = 0; i < 8; i++)
                {
                    // Calculamos cada um dos oito cantos da caixa da malha
                    Vector3 localCorner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1,
                        (i & 2) == 0 ? -1 : 1,
                        (i & 4) == 0 ? -1 : 1));

                    Vector3 characterCorner = toChar(renderer.transform.TransformPoint(localCorner));

                    minimumPoint = Vector3.Min(minimumPoint, characterCorner);
                    maximumPoint = Vector3.Max(maximumPoint, characterCorner);
                    // Squared distance avoids a square root per corner. Because the maximum starts
                    // at -1, the first corner always wins, even at distance 0.
                    float sqrDistance = (characterCorner - pivot).sqrMagnitude;

                    if (sqrDistance > maxSqrDistance)
                    {
                        // Guardamos o canto mais distante do pivot
                        maxSqrDistance = sqrDistance;
                        farthest = characterCorner;
                    }
                }
            }

            // A direcao vai do pivot ate o ponto mais distante
            Vector3 direction = (farthest - pivot).normalized;

            string bladeInfo = "-";

            if (HolsterLogic.TryGetBladeAxes(item, out Vector3 bladeDirection, out Vector3 edgeDirection,
                out float length))
            {
                // Blade and edge are rotated by the inverse of item.root's rotation, not by
                // ToCharacter. Length uses |x scale| so a mirrored item still gives a positive
                // length.
                bladeInfo = "blade " + V(Quaternion.Inverse(item.root.rotation) * item.TransformDirection(bladeDirection).normalized)
                    + " edge " + V(Quaternion.Inverse(item.root.rotation) * item.TransformDirection(edgeDirection).normalized)
                    + " len " + F(length * Mathf.Abs(item.lossyScale.x));
            }

            sb.AppendLine(
                joint + "/" + item.name + ": pivot " + V(pivot) + " | " + V(minimumPoint) + ".." + V(maximumPoint) +
                " | dir " + V(direction) + " len " + F(Mathf.Sqrt(Mathf.Max(maxSqrDistance, 0f))) +
                " | " + bladeInfo);
        }
    }
}
