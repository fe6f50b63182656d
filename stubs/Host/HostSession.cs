// Stand-in host: does the mod loader's part (config path, plug-in registration and creation) and the game's
// part (the local player, the UI, the frame loop), then plays the player's actions given as script commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

public class HostSession
{
    /// <summary>
    /// Every frame advances by exactly this time, so a run is repeatable; in Unity the frame time
    /// varies from frame to frame.
    /// </summary>
    private const float FrameTime = 1f / 60f;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly AccessTools.FieldRef<GameCamera, float> CameraDistance =
        AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeftItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
    private static readonly AccessTools.FieldRef<Player, ItemDrop.ItemData> WeaponLoaded =
        AccessTools.FieldRefAccess<Player, ItemDrop.ItemData>("m_weaponLoaded");
    private static readonly MethodInfo ReloadQueued = AccessTools.Method(typeof(Player), "IsReloadActionQueued");

    private readonly List<BaseUnityPlugin> m_plugins = new List<BaseUnityPlugin>();
    private Player m_peer;
    private UITooltip m_hovered;
    private int m_messagesShown;

    private HostSession() { }

    /// <summary>The local player (none in the main menu).</summary>
    public Player Player => Player.m_localPlayer;

    /// <summary>The plug-ins the loader created.</summary>
    public IReadOnlyList<BaseUnityPlugin> Plugins => m_plugins;

    /// <summary>How many commands failed.</summary>
    public int Errors { get; private set; }

    public static HostSession Start(string workingFolder)
    {
        var session = new HostSession();
        Paths.ConfigPath = Path.Combine(workingFolder, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        session.LoadPlugins();
        session.StartGame();
        StandInLoop.Frame(FrameTime);
        return session;
    }

    // As the loader does: every plug-in class of the assemblies built against it is listed under its metadata,
    // then created on one object kept across scene loads.
    private void LoadPlugins()
    {
        // Plug-ins are found among the DLLs beside the host assembly and created in file-name
        // order, then type order, with no dependency checks. BepInEx scans its plugins folder and
        // orders plug-ins by their declared dependencies.
        List<Type> types = PluginTypes().ToList();
        foreach (Type type in types)
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
        }
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        foreach (Type type in types)
        {
            PluginInfo info = Chainloader.PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID];
            info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            m_plugins.Add(info.Instance);
        }
    }

    private static IEnumerable<Type> PluginTypes()
    {
        string loader = typeof(BaseUnityPlugin).Assembly.GetName().Name;
        string folder = Path.GetDirectoryName(typeof(HostSession).Assembly.Location);
        foreach (string path in Directory.GetFiles(folder, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
        {
            if (!References(path, loader)) continue;
            foreach (Type type in Assembly.Load(AssemblyName.GetAssemblyName(path)).GetTypes())
                if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null)
                    yield return type;
        }
    }

    private static bool References(string path, string assembly)
    {
        try
        {
            using var pe = new PEReader(File.OpenRead(path));
            if (!pe.HasMetadata) return false;
            MetadataReader md = pe.GetMetadataReader();
            return md.AssemblyReferences.Any(h => md.GetString(md.GetAssemblyReference(h).Name) == assembly);
        }
        catch (BadImageFormatException) { return false; }
    }

    private void StartGame()
    {
        new GameObject("Hud").AddComponent<Hud>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        new GameObject("GameCamera").AddComponent<GameCamera>();
        GameWorld.SpawnLocalPlayer();
    }

    /// <summary>Runs one script line; returns what it prints (nothing, the state, or "error: ...").</summary>
    public string Run(string line)
    {
        int comment = line.IndexOf('#');
        if (comment >= 0) line = line.Substring(0, comment);
        line = line.Trim();
        string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return "";
        try
        {
            return Execute(a, line.Substring(a[0].Length).Trim()) ?? "";
        }
        catch (Exception e)
        {
            Errors++;
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            return "error: " + line + ": " + (e is CommandException ? e.Message : e.GetType().Name + ": " + e.Message);
        }
    }

    private string Execute(string[] a, string rest)
    {
        switch (a[0].ToLowerInvariant())
        {
            case "item":
                if (a.Length < 4) throw new CommandException("usage: item NAME TYPE SKILL [option=value...]");
                GameWorld.AddItem(LocalPlayer(), a[1], Parse<ItemDrop.ItemData.ItemType>(a[2]),
                    Parse<Skills.SkillType>(a[3]), Options(a.Skip(4)));
                return null;
            case "equip": LocalPlayer().EquipItem(FindItem(a)); return null;
            case "unequip": LocalPlayer().UnequipItem(FindItem(a)); return null;
            case "hotbar": LocalPlayer().ToggleEquipped(FindItem(a)); return null;
            case "press": Input.SetKey(Key(a), true); return null;
            case "release": Input.SetKey(Key(a), false); return null;
            // The key is held down for exactly one frame before it is released.
            case "tap":
                KeyCode key = Key(a);
                Input.SetKey(key, true);
                Frames(1);
                Input.SetKey(key, false);
                return null;
            case "mouse": Input.mouseDelta = new Vector2(Number(a, 1), Number(a, 2)); return null;
            case "scroll": Input.AddScroll(Number(a, 1)); return null;
            case "frames": Frames((int)Number(a, 1)); return null;
            case "wait": Frames((int)Math.Round(Number(a, 1) * 60f)); return null;
            case "inventory": Inventory(Arg(a, 1)); return null;
            case "hover": Hover(a); return null;
            case "tooltip": return Tooltip(FindItem(a));
            case "pose": GameWorld.SetPose(LocalPlayer(), Arg(a, 1)); return null;
            case "language": Localization.instance.SetLanguage(Arg(a, 1)); return null;
            case "config": SetConfig(rest); return null;
            case "plugin":
                // This entry only lists the GUID and has no Instance or component behind it,
                // unlike a plug-in that BepInEx actually loads.
                Chainloader.PluginInfos[Arg(a, 1)] = new PluginInfo { Metadata = new BepInPlugin(a[1], a[1], "1.0.0") };
                return null;
            case "menu":
                Hover(null);
                InventoryGui.instance.Hide();
                m_peer = null;
                GameWorld.ShowMainMenu();
                return null;
            case "peer": m_peer = GameWorld.SpawnPeer(LocalPlayer()); return null;
            case "show": return Show();
            default: throw new CommandException("unknown command");
        }
    }

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) StandInLoop.Frame(FrameTime);
    }

    private void Inventory(string action)
    {
        if (action == "open")
        {
            LocalPlayer();
            InventoryGui.instance.Show();
        }
        else if (action == "close")
        {
            Hover(null);
            InventoryGui.instance.Hide();
        }
        else throw new CommandException("usage: inventory open|close");
    }

    // The pointer leaves the slot it was over, then enters the named item's slot ("hover" alone: leaves only).
    private void Hover(string[] a)
    {
        if (m_hovered != null) m_hovered.OnPointerExit();
        m_hovered = null;
        if (a == null || a.Length < 2 || a[1] == "none") return;
        if (!InventoryGui.IsVisible()) throw new CommandException("the inventory is closed");
        ItemDrop.ItemData item = FindItem(a);
        InventoryElement element = InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>()
            .FirstOrDefault(e => e.Position.x == item.m_gridPos.x && e.Position.y == item.m_gridPos.y);
        if (element == null) throw new CommandException("no slot shows " + a[1]);
        m_hovered = element.GetComponent<UITooltip>();
        m_hovered.OnPointerEnter();
    }

    private static string Tooltip(ItemDrop.ItemData item)
    {
        return Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false));
    }

    // As a configuration manager does: the entry is found in the plug-in's config and given the text value.
    private void SetConfig(string spec)
    {
        string[] p = spec.Split('|', 3);
        if (p.Length != 3) throw new CommandException("usage: config SECTION|KEY|VALUE");
        var definition = new ConfigDefinition(p[0].Trim(), p[1].Trim());
        ConfigEntryBase entry = m_plugins.Select(plugin => plugin.Config)
            .Where(config => config.ContainsKey(definition)).Select(config => config[definition]).FirstOrDefault();
        if (entry == null) throw new CommandException("no config entry [" + definition.Section + "] " + definition.Key);
        entry.SetSerializedValue(p[2].Trim());
    }

    private Player LocalPlayer()
        => Player.m_localPlayer ?? throw new CommandException("no local player (main menu)");

    private ItemDrop.ItemData FindItem(string[] a)
    {
        string name = Arg(a, 1);
        ItemDrop.ItemData item = Items(LocalPlayer()).FirstOrDefault(i =>
            string.Equals(ItemName(i), name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(i.m_shared.m_name, name, StringComparison.OrdinalIgnoreCase));
        return item ?? throw new CommandException("no item " + name + " in the inventory");
    }

    private static IEnumerable<ItemDrop.ItemData> Items(Player player)
        => player.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x);

    private static string ItemName(ItemDrop.ItemData item)
        => item == null ? "-" : item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;

    private static KeyCode Key(string[] a)
    {
        string name = Arg(a, 1);
        if (ZInput.StandInButtonKey(name, out KeyCode key)) return key;
        if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
        if (!char.IsDigit(name[0]) && Enum.TryParse(name, true, out key)) return key;
        throw new CommandException("unknown key or button " + name);
    }

    private static T Parse<T>(string name) where T : struct, Enum
    {
        if (!char.IsDigit(name[0]) && Enum.TryParse(name, true, out T value)) return value;
        throw new CommandException("unknown " + typeof(T).Name + " " + name);
    }

    private static Dictionary<string, string> Options(IEnumerable<string> args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string arg in args)
        {
            int eq = arg.IndexOf('=');
            if (eq <= 0) throw new CommandException("expected option=value, got " + arg);
            options[arg.Substring(0, eq)] = arg.Substring(eq + 1);
        }
        return options;
    }

    private static string Arg(string[] a, int i)
        => i < a.Length ? a[i] : throw new CommandException("missing argument");

    private static float Number(string[] a, int i)
        => float.TryParse(Arg(a, i), NumberStyles.Float, Inv, out float v) ? v : throw new CommandException("not a number: " + a[i]);

    // ------------------------------------------------------------------ show

    private string Show()
    {
        var sb = new StringBuilder();
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            sb.Append("hands: right=").Append(ItemName(RightItem(player))).Append(" left=").Append(ItemName(LeftItem(player))).AppendLine();
            sb.Append("hidden: right=").Append(ItemName(HiddenRightItem(player))).Append(" left=").Append(ItemName(HiddenLeftItem(player))).AppendLine();
            sb.AppendLine("items:");
            foreach (ItemDrop.ItemData item in Items(player))
            {
                sb.Append("  ").Append(ItemName(item)).Append(" (").Append(item.m_gridPos.x).Append(',').Append(item.m_gridPos.y).Append(')');
                if (item.m_equipped) sb.Append(" equipped");
                if (item.m_customData != null)
                    foreach (KeyValuePair<string, string> data in item.m_customData.OrderBy(d => d.Key, StringComparer.Ordinal))
                        sb.Append(' ').Append(data.Key).Append('=').Append(data.Value);
                sb.AppendLine();
            }
            bool queued = ReloadQueued != null && (bool)ReloadQueued.Invoke(player, null);
            sb.Append("reload: loaded=").Append(ItemName(WeaponLoaded(player))).Append(" queued=").Append(queued ? "yes" : "no").AppendLine();
        }
        else sb.AppendLine("main menu: no local player");

        foreach (IMonoUpdater updater in VisEquipment.Instances)
            if (updater is VisEquipment vis && vis != null) ShowCharacter(sb, vis);

        if (GameCamera.instance != null)
            sb.Append("camera: distance=").Append(CameraDistance(GameCamera.instance).ToString("0.000", Inv)).AppendLine();

        sb.AppendLine("overlays:");
        foreach (Canvas canvas in Resources.FindObjectsOfTypeAll<Canvas>().Where(c => c != null && c.enabled && c.gameObject.activeInHierarchy)
                     .OrderBy(c => c.name, StringComparer.Ordinal))
        {
            IEnumerable<string> texts = canvas.GetComponentsInChildren<TMP_Text>(false)
                .Where(t => t.enabled && !string.IsNullOrEmpty(t.text)).Select(t => t.text.Replace("\n", " / "));
            sb.Append("  ").Append(canvas.name).Append(": ").AppendJoin(" | ", texts).AppendLine();
        }

        sb.AppendLine("messages:");
        List<string> messages = MessageHud.instance != null ? MessageHud.instance.StandInMessages : new List<string>();
        for (; m_messagesShown < messages.Count; m_messagesShown++)
            sb.Append("  ").AppendLine(messages[m_messagesShown]);
        return sb.ToString().TrimEnd();
    }

    // One character: what its published state says (gear hidden, quiver ammunition), then every item model
    // attached under its body (joint, world position, rotation, scale) and the plug-ins' own objects on it.
    private void ShowCharacter(StringBuilder sb, VisEquipment vis)
    {
        Player owner = vis.GetComponent<Player>();
        string who = owner != null && owner == Player.m_localPlayer ? "local player"
            : owner != null && owner == m_peer ? "peer"
            : FejdStartup.instance != null && Player.m_localPlayer == null ? "menu preview" : vis.name;
        sb.Append("character ").Append(who).Append(':');
        ZNetView view = vis.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            ZDO zdo = view.GetZDO();
            string hideKey = PluginConstant("ExtraHolster", "HideKey"), quiverKey = PluginConstant("ExtraHolster", "QuiverKey");
            if (hideKey != null) sb.Append(" gear=").Append(zdo.GetBool(hideKey) ? "hidden" : "shown");
            if (quiverKey != null) sb.Append(" quiver=").Append(PrefabName(zdo.GetInt(quiverKey)));
        }
        sb.AppendLine();

        var joints = new Dictionary<Transform, string>();
        var slots = new Dictionary<GameObject, string>();
        foreach (FieldInfo field in AccessTools.GetDeclaredFields(typeof(VisEquipment)))
        {
            if (field.IsStatic) continue;
            if (field.FieldType == typeof(Transform) && field.GetValue(vis) is Transform joint && joint != null) joints[joint] = field.Name;
            if (field.FieldType == typeof(GameObject) && field.GetValue(vis) is GameObject slot && slot != null) slots[slot] = field.Name;
        }
        ShowAttached(sb, vis.transform, joints, slots);
    }

    private void ShowAttached(StringBuilder sb, Transform parent, Dictionary<Transform, string> joints, Dictionary<GameObject, string> slots)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            string item = ItemModelName(child);
            string[] own = child.GetComponents<MonoBehaviour>()
                .Where(c => c != null && m_plugins.Any(p => p.GetType().Assembly == c.GetType().Assembly))
                .Select(c => c.GetType().Name).ToArray();
            if (item != null)
            {
                string at = joints.TryGetValue(parent, out string joint) ? joint : parent.name;
                sb.Append("  ").Append(at).Append(": ").Append(item)
                  .Append(" (").Append(slots.TryGetValue(child.gameObject, out string slot) ? slot : "extra").Append(')');
                AppendPose(sb, child);
            }
            else if (own.Length > 0 && child.GetComponent<Renderer>() == null)
            {
                sb.Append("  ").Append(child.name).Append(" [").AppendJoin(", ", own).Append(']');
                AppendPose(sb, child);
            }
            else ShowAttached(sb, child, joints, slots);
        }
    }

    private static void AppendPose(StringBuilder sb, Transform t)
    {
        Vector3 p = t.position, r = t.rotation.eulerAngles, s = t.lossyScale;
        sb.Append(" pos=(").Append(F(p.x, 3)).Append(", ").Append(F(p.y, 3)).Append(", ").Append(F(p.z, 3))
          .Append(") rot=(").Append(Angle(r.x)).Append(", ").Append(Angle(r.y)).Append(", ").Append(Angle(r.z))
          .Append(") scale=(").Append(F(s.x, 3)).Append(", ").Append(F(s.y, 3)).Append(", ").Append(F(s.z, 3)).Append(')');
        if (!t.gameObject.activeInHierarchy) sb.Append(" hidden");
        sb.AppendLine();
    }

    // Rounded, with no negative zero, so equal poses print alike.
    private static string F(double v, int decimals)
    {
        double r = Math.Round(v, decimals);
        return (r == 0 ? 0 : r).ToString("F" + decimals, Inv);
    }

    private static string Angle(float degrees)
    {
        double r = Math.Round(degrees, 1);
        return F(r >= 360 ? r - 360 : r, 1);
    }

    // An attached item model is named after its item's prefab (Unity adds "(Clone)" to copies).
    private static string ItemModelName(Transform t)
    {
        string name = t.name.EndsWith("(Clone)", StringComparison.Ordinal) ? t.name.Substring(0, t.name.Length - 7) : t.name;
        return ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(name.GetStableHashCode()) != null ? name : null;
    }

    private static string PrefabName(int hash)
    {
        if (hash == 0) return "-";
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        return prefab != null ? prefab.name : hash == -1 ? "empty" : hash.ToString(Inv);
    }

    // A public constant of a plug-in class (the published keys), read as the plug-in stores its state.
    private string PluginConstant(string typeName, string field)
    {
        foreach (BaseUnityPlugin plugin in m_plugins)
        {
            Type type = plugin.GetType().Assembly.GetTypes().FirstOrDefault(t => t.Name == typeName);
            if (type?.GetField(field, BindingFlags.Public | BindingFlags.Static)?.GetRawConstantValue() is string value) return value;
        }
        return null;
    }

    private sealed class CommandException : Exception
    {
        public CommandException(string message) : base(message) { }
    }
}
