// Stand-in for the game's network objects: ZNetView (an object's link to its shared data) and ZDO (that data,
// a key-value store the owner writes and every client reads). No network: views share ZDO instances directly.
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private bool m_owner;

    // Stand-in only: without a ZDO the view is invalid (as in the main menu, where there is no network).
    // A second character that shows another client's player gets that player's ZDO with owner false.
    public void StandInSetup(ZDO zdo, bool owner)
    {
        m_zdo = zdo;
        m_owner = owner;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_owner;
}

public class ZDO
{
    // Keyed by the stable hash of the name, as the game stores them; bools are kept as ints.
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public void Set(string name, int value) => m_ints[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => Set(name, value ? 1 : 0);
    public void Set(string name, string value) => m_strings[name.GetStableHashCode()] = value;

    public int GetInt(string name, int defaultValue = 0)
        => m_ints.TryGetValue(name.GetStableHashCode(), out int v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false)
        => m_ints.TryGetValue(name.GetStableHashCode(), out int v) ? v != 0 : defaultValue;
    public string GetString(string name, string defaultValue = "")
        => m_strings.TryGetValue(name.GetStableHashCode(), out string v) ? v : defaultValue;
}
