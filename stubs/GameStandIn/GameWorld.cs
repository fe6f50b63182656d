// Stand-in only (no such type in the game): the host's side of the game world. It spawns the local player and a
// second character that shows what the local player published, registers item prefabs and puts items into the
// inventory, sets a character's pose, and switches to the main menu with a preview character.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Two pieces of static state drive the world: s_characters holds every character spawned for play,
/// and s_preview holds the main-menu character. SpawnLocalPlayer and ShowMainMenu each tear down
/// what the other built. SpawnLocalPlayer drops the preview and FejdStartup, and ShowMainMenu
/// clears Player.m_localPlayer and destroys all tracked characters after copying the local player's
/// items onto the preview. AddItem finds an item prefab in ObjectDB by the stable hash of its name,
/// building and registering one only on the first call, and then adds a clone with the per-item
/// options applied. Every character comes from BuildCharacter, which lays out a bone chain, a tube
/// body mesh and the VisEquipment attach points before activating the object.
/// </summary>
public static class GameWorld
{
    private static readonly List<Player> s_characters = new List<Player>();
    private static Player s_preview;

    public static Player SpawnLocalPlayer()
    {
        LeaveMainMenu();
        EnsureObjectDB();
        Player player = BuildCharacter("Player", Vector3.zero, Quaternion.identity, new ZDO(), true);
        Player.m_localPlayer = player;
        s_characters.Add(player);
        return player;
    }

    // Another client's view of source: it shares source's ZDO without owning it, two metres to its right.
    public static Player SpawnPeer(Player source)
    {
        ZNetView view = source.GetComponent<ZNetView>();
        Player peer = BuildCharacter("Peer", source.transform.position + source.transform.right * 2f,
            source.transform.rotation, view != null ? view.GetZDO() : null, false);
        s_characters.Add(peer);
        return peer;
    }

    // Options: ammo=TYPE (ammo type of a bow or of ammunition), reload=1, block=POWER, durability=VALUE,
    // quality=N, variant=N, stack=N, mesh=crooked (a model not lined up with its axes),
    // attach=ITEMTYPE (carried like another type, e.g. Shield). The first item of a name fixes the shared data.
    public static ItemDrop.ItemData AddItem(Player player, string name, ItemDrop.ItemData.ItemType type,
        Skills.SkillType skill, IDictionary<string, string> options)
    {
        EnsureObjectDB();
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name.GetStableHashCode())
            ?? CreateItemPrefab(name, type, skill, options);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        if (Option(options, "quality") is string q) item.m_quality = int.Parse(q, CultureInfo.InvariantCulture);
        if (Option(options, "variant") is string v) item.m_variant = int.Parse(v, CultureInfo.InvariantCulture);
        if (Option(options, "stack") is string s) item.m_stack = int.Parse(s, CultureInfo.InvariantCulture);
        if (Option(options, "durability") is string d) item.m_durability = float.Parse(d, CultureInfo.InvariantCulture);
        if (!player.GetInventory().AddItem(item)) throw new InvalidOperationException("inventory full");
        return item;
    }

    public static void SetPose(Player player, string pose)
    {
        switch (pose)
        {
            case "sit": case "sleep": case "swim": case "shelter": case "attack": case "dodge": case "run": case "none":
                player.m_pose = pose;
                break;
            default:
                throw new ArgumentException("unknown pose: " + pose);
        }
    }

    // The start screen: the world's characters go, and a preview character wears what the local player had.
    public static void ShowMainMenu()
    {
        Player local = Player.m_localPlayer;
        Player.m_localPlayer = null;
        if (FejdStartup.instance == null) new GameObject("FejdStartup").AddComponent<FejdStartup>();
        if (s_preview != null) UnityEngine.Object.Destroy(s_preview.gameObject);
        s_preview = BuildCharacter("PlayerPreview", Vector3.zero, Quaternion.identity, null, false);
        if (local != null)
        {
            List<ItemDrop.ItemData> equipped = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in local.GetInventory().GetAllItems())
            {
                ItemDrop.ItemData copy = item.Clone();
                s_preview.GetInventory().AddItem(copy);
                if (item.m_equipped) equipped.Add(copy);
            }
            foreach (ItemDrop.ItemData item in equipped) s_preview.EquipItem(item, false);
        }
        foreach (Player p in s_characters)
            if (p != null) UnityEngine.Object.Destroy(p.gameObject);
        s_characters.Clear();
    }

    private static void LeaveMainMenu()
    {
        if (s_preview != null) UnityEngine.Object.Destroy(s_preview.gameObject);
        s_preview = null;
        if (FejdStartup.instance != null) UnityEngine.Object.Destroy(FejdStartup.instance.gameObject);
    }

    private static string Option(IDictionary<string, string> options, string key)
        => options != null && options.TryGetValue(key, out string value) ? value : null;

    private static void EnsureObjectDB()
    {
        if (ObjectDB.instance != null) return;
        GameObject go = new GameObject("ObjectDB");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<ObjectDB>();
    }

    // ---------- characters ----------

    // The components are added to an inactive object and wake up together when it is activated, as a
    // prefab's do: ZNetView, ZSyncAnimation, Player, VisEquipment.
    private static Player BuildCharacter(string name, Vector3 position, Quaternion rotation, ZDO zdo, bool owner)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        go.transform.rotation = rotation;

        Transform visual = Child("Visual", go.transform, 0f, 0f, 0f);
        Transform armature = Child("Armature", visual, 0f, 0f, 0f);
        Transform hips = Child("Hips", armature, 0f, 1f, 0f);
        Transform spine = Child("Spine", hips, 0f, 0.12f, 0f);
        Transform chest = Child("Chest", spine, 0f, 0.2f, 0f);
        Transform neck = Child("Neck", chest, 0f, 0.18f, 0f);
        Child("Head", neck, 0f, 0.1f, 0f);
        Transform leftHand = Arm("Left", chest, -1f);
        Transform rightHand = Arm("Right", chest, 1f);
        Leg("Left", hips, -1f);
        Leg("Right", hips, 1f);

        Transform body = Child("Body", visual, 0f, 0f, 0f);
        SkinnedMeshRenderer bodyRenderer = body.gameObject.AddComponent<SkinnedMeshRenderer>();
        bodyRenderer.sharedMesh = BodyMesh();

        go.AddComponent<ZNetView>().StandInSetup(zdo, owner);
        go.AddComponent<ZSyncAnimation>();
        Player player = go.AddComponent<Player>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_bodyModel = bodyRenderer;
        // Hands hold items pointing forward; the back joints sit 15-20 cm behind the chest, the tool joint on
        // the right hip.
        vis.m_rightHand = Child("RightHand_Attach", rightHand, 0f, -0.08f, 0.02f, 90f, 0f, 0f);
        vis.m_leftHand = Child("LeftHand_Attach", leftHand, 0f, -0.08f, 0.02f, 90f, 0f, 0f);
        vis.m_backMelee = Child("BackOneHanded_Attach", chest, 0.15f, 0.15f, -0.15f, 0f, 0f, 150f);
        vis.m_backTwohandedMelee = Child("BackTwoHanded_Attach", chest, 0.12f, 0.18f, -0.17f, 0f, 0f, 150f);
        vis.m_backBow = Child("BackBow_Attach", chest, 0f, 0.05f, -0.14f, 0f, 0f, -145f);
        vis.m_backAtgeir = Child("BackAtgeir_Attach", chest, 0.1f, -0.1f, -0.16f, 0f, 0f, 20f);
        vis.m_backShield = Child("BackShield_Attach", chest, 0f, -0.05f, -0.2f, 0f, 180f, 0f);
        vis.m_backTool = Child("BackTool_Attach", hips, 0.2f, -0.02f, 0f, 0f, 0f, 180f);

        go.SetActive(true);
        return player;
    }

    private static Transform Child(string name, Transform parent, float x, float y, float z,
        float pitch = 0f, float yaw = 0f, float roll = 0f)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = new Vector3(x, y, z);
        t.localRotation = Quaternion.Euler(pitch, yaw, roll);
        return t;
    }

    // Shoulder at chest height, the arm hanging down to the hand at about 0.9 m; side -1 left, 1 right.
    private static Transform Arm(string side, Transform chest, float sign)
    {
        Transform shoulder = Child(side + "Shoulder", chest, 0.08f * sign, 0.12f, 0f);
        Transform arm = Child(side + "Arm", shoulder, 0.1f * sign, 0f, 0f);
        Transform foreArm = Child(side + "ForeArm", arm, 0f, -0.28f, 0f);
        return Child(side + "Hand", foreArm, 0f, -0.26f, 0f);
    }

    private static void Leg(string side, Transform hips, float sign)
    {
        Transform upLeg = Child(side + "UpLeg", hips, 0.1f * sign, -0.05f, 0f);
        Transform leg = Child(side + "Leg", upLeg, 0f, -0.45f, 0f);
        Child(side + "Foot", leg, 0f, -0.42f, 0f);
    }

    // A 1.8 m body of elliptic tubes (legs, torso, arms, neck, head), a ring of vertices every 2 cm.
    private static Mesh BodyMesh()
    {
        List<Vector3> vertices = new List<Vector3>();
        List<int> triangles = new List<int>();
        foreach (float side in new[] { -1f, 1f })
        {
            Tube(vertices, triangles, 0.1f * side, 0f, 0f, 0.92f, y => 0.075f, y => 0.08f);
            Tube(vertices, triangles, 0.23f * side, 0f, 0.82f, 1.44f, y => 0.045f, y => 0.045f);
        }
        // Hips 0.17 wide each side, waist 0.15, chest and shoulders 0.19-0.2.
        Tube(vertices, triangles, 0f, 0f, 0.88f, 1.48f,
            y => y < 1.1f ? Mathf.Lerp(0.17f, 0.15f, (y - 0.88f) / 0.22f) : Mathf.Lerp(0.15f, 0.2f, (y - 1.1f) / 0.38f),
            y => y < 1.1f ? 0.11f : Mathf.Lerp(0.11f, 0.13f, (y - 1.1f) / 0.38f));
        Tube(vertices, triangles, 0f, 0f, 1.48f, 1.56f, y => 0.05f, y => 0.05f);
        Tube(vertices, triangles, 0f, 0.01f, 1.56f, 1.8f, y => 0.09f, y => 0.1f);
        Mesh mesh = new Mesh();
        mesh.name = "body";
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void Tube(List<Vector3> vertices, List<int> triangles, float cx, float cz, float y0, float y1,
        Func<float, float> rx, Func<float, float> rz)
    {
        const int Segments = 12;
        int rings = Mathf.RoundToInt((y1 - y0) / 0.02f) + 1;
        int start = vertices.Count;
        for (int r = 0; r < rings; r++)
        {
            float y = Mathf.Lerp(y0, y1, r / (float)(rings - 1));
            for (int i = 0; i < Segments; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                vertices.Add(new Vector3(cx + Mathf.Cos(a) * rx(y), y, cz + Mathf.Sin(a) * rz(y)));
            }
        }
        for (int r = 0; r + 1 < rings; r++)
            for (int i = 0; i < Segments; i++)
            {
                int a = start + r * Segments + i, b = start + r * Segments + (i + 1) % Segments;
                triangles.AddRange(new[] { a, a + Segments, b, b, a + Segments, b + Segments });
            }
    }

    // ---------- items ----------

    // An item prefab: ItemDrop on the root, the model under an "attach" child, the grip at the origin and the
    // blade (the longest side) along +y. Ammunition also gets a projectile prefab with the arrow's model.
    private static GameObject CreateItemPrefab(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill,
        IDictionary<string, string> options)
    {
        GameObject prefab = new GameObject(name);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        ItemDrop.ItemData data = drop.m_itemData;
        ItemDrop.ItemData.SharedData s = data.m_shared;
        s.m_name = name;
        s.m_itemType = type;
        s.m_skillType = skill;
        s.m_useDurability = true;
        s.m_maxStackSize = type == ItemDrop.ItemData.ItemType.Ammo ? 100 : 1;
        bool ranged = type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.Ammo;
        s.m_ammoType = Option(options, "ammo") ?? (ranged ? (skill == Skills.SkillType.Crossbows ? "bolts" : "arrows") : "");
        s.m_attack.m_requiresReload = Option(options, "reload") is string r && (r == "1" || r == "true");
        s.m_blockPower = Option(options, "block") is string b ? float.Parse(b, CultureInfo.InvariantCulture)
            : type == ItemDrop.ItemData.ItemType.Shield ? 10f : 0f;
        s.m_blockPowerPerLevel = type == ItemDrop.ItemData.ItemType.Shield ? 5f : 0f;
        if (Option(options, "attach") is string carried)
            s.m_attachOverride = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), carried, true);
        else if (skill == Skills.SkillType.Polearms && type == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
            s.m_attachOverride = ItemDrop.ItemData.ItemType.Attach_Atgeir;
        s.m_icons = new[] { Icon(name) };
        data.m_dropPrefab = prefab;

        ModelSize(type, skill, out Vector3 size, out float below);
        Transform attach = Child("attach", prefab.transform, 0f, 0f, 0f);
        GameObject model = attach.gameObject;
        if (Option(options, "mesh") == "crooked") model = Child("mesh", attach, 0.05f, 0.02f, 0f, 20f, 0f, 30f).gameObject;
        AddBox(model, name, size, below);

        if (type == ItemDrop.ItemData.ItemType.Ammo)
        {
            GameObject projectile = new GameObject(name + "_projectile");
            AddBox(Child("model", projectile.transform, 0f, 0f, 0f).gameObject, name, size, below);
            s.m_attack.m_attackProjectile = projectile;
            ObjectDB.instance.Register(projectile, false);
        }
        ObjectDB.instance.Register(prefab, true);
        return prefab;
    }

    // Model size in metres (x width, y length, z thickness) and how far the model reaches below the grip.
    private static void ModelSize(ItemDrop.ItemData.ItemType type, Skills.SkillType skill, out Vector3 size, out float below)
    {
        below = 0.1f;
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                switch (skill)
                {
                    case Skills.SkillType.Knives: size = new Vector3(0.04f, 0.35f, 0.015f); break;
                    case Skills.SkillType.Swords: size = new Vector3(0.07f, 0.95f, 0.02f); break;
                    case Skills.SkillType.Axes: size = new Vector3(0.18f, 0.75f, 0.03f); break;
                    case Skills.SkillType.Clubs: size = new Vector3(0.1f, 0.8f, 0.1f); break;
                    case Skills.SkillType.Spears: size = new Vector3(0.05f, 1.8f, 0.05f); below = 0.6f; break;
                    case Skills.SkillType.Pickaxes: size = new Vector3(0.35f, 0.9f, 0.05f); break;
                    case Skills.SkillType.Fishing: size = new Vector3(0.02f, 1.5f, 0.02f); break;
                    default: size = new Vector3(0.08f, 0.8f, 0.03f); break;
                }
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                switch (skill)
                {
                    case Skills.SkillType.Polearms: size = new Vector3(0.15f, 2f, 0.03f); below = 0.9f; break;
                    case Skills.SkillType.Axes: size = new Vector3(0.3f, 1.3f, 0.04f); below = 0.3f; break;
                    case Skills.SkillType.Clubs: size = new Vector3(0.22f, 1.3f, 0.22f); below = 0.3f; break;
                    case Skills.SkillType.ElementalMagic:
                    case Skills.SkillType.BloodMagic: size = new Vector3(0.08f, 1.7f, 0.08f); below = 0.5f; break;
                    default: size = new Vector3(0.1f, 1.5f, 0.03f); below = 0.3f; break;
                }
                break;
            case ItemDrop.ItemData.ItemType.Bow:
                size = skill == Skills.SkillType.Crossbows ? new Vector3(0.6f, 0.8f, 0.15f) : new Vector3(0.06f, 1.4f, 0.2f);
                below = size.y * 0.5f;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                size = new Vector3(0.7f, 0.7f, 0.06f);
                below = 0.35f;
                break;
            case ItemDrop.ItemData.ItemType.Torch: size = new Vector3(0.06f, 0.6f, 0.06f); break;
            case ItemDrop.ItemData.ItemType.Tool: size = new Vector3(0.2f, 0.55f, 0.06f); break;
            case ItemDrop.ItemData.ItemType.Ammo: size = new Vector3(0.02f, 0.8f, 0.02f); below = 0f; break;
            default: size = new Vector3(0.2f, 0.2f, 0.2f); below = 0.1f; break;
        }
    }

    private static void AddBox(GameObject go, string name, Vector3 size, float below)
    {
        float x = size.x * 0.5f, z = size.z * 0.5f, y0 = -below, y1 = size.y - below;
        List<Vector3> v = new List<Vector3>
        {
            new Vector3(-x, y0, -z), new Vector3(x, y0, -z), new Vector3(x, y1, -z), new Vector3(-x, y1, -z),
            new Vector3(-x, y0, z), new Vector3(x, y0, z), new Vector3(x, y1, z), new Vector3(-x, y1, z)
        };
        List<int> t = new List<int>
        {
            0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5
        };
        Mesh mesh = new Mesh();
        mesh.name = name;
        mesh.SetVertices(v);
        mesh.SetTriangles(t, 0);
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>();
    }

    // A 32 x 32 icon in a colour of the item's name.
    private static Sprite Icon(string name)
    {
        int h = name.GetStableHashCode();
        Color c = new Color(((h >> 16) & 0xff) / 255f, ((h >> 8) & 0xff) / 255f, (h & 0xff) / 255f, 1f);
        Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name };
        Color[] pixels = new Color[32 * 32];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
        tex.SetPixels(pixels);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
    }
}
