// Stand-in for the game's UI: the inventory window with the player's grid (elements, tooltips), the Hud, the
// message list, and the menus / chat / console / text field that block keys (never open in the stand-in).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    private GameObject m_root;

    private void Awake()
    {
        instance = this;
        m_root = new GameObject("root", typeof(RectTransform));
        m_root.transform.SetParent(transform, false);
        GameObject grid = new GameObject("PlayerGrid", typeof(RectTransform));
        grid.transform.SetParent(m_root.transform, false);
        m_playerGrid = grid.AddComponent<InventoryGrid>();
        m_root.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;

    public void Show()
    {
        m_root.SetActive(true);
        UpdatePlayerGrid();
    }

    public void Hide() => m_root.SetActive(false);

    private void Update()
    {
        if (IsVisible()) UpdatePlayerGrid();
    }

    private void UpdatePlayerGrid()
    {
        Player player = Player.m_localPlayer;
        m_playerGrid.UpdateInventory(player != null ? player.GetInventory() : null);
    }
}

public class InventoryGrid : MonoBehaviour
{
    private const float Spacing = 70f;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    private int m_width = 8;
    private int m_height = 4;
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    internal void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        if (inventory != null)
        {
            m_width = inventory.GetWidth();
            m_height = inventory.GetHeight();
        }
        UpdateGui();
    }

    // One element per grid slot, row by row, built once; each shows the icon of the item in its slot.
    private void UpdateGui()
    {
        if (m_elements.Count != m_width * m_height)
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    m_elements.Add(CreateElement(x, y));
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory?.GetItemAt(element.Position.x, element.Position.y);
            element.m_icon.enabled = item != null;
            element.m_icon.sprite = item?.GetIcon();
        }
    }

    private InventoryElement CreateElement(int x, int y)
    {
        GameObject go = new GameObject("Element " + x + "," + y, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        ((RectTransform)go.transform).anchoredPosition = new Vector2(x * Spacing, -y * Spacing);
        InventoryElement element = go.AddComponent<InventoryElement>();
        element.Position = new Vector2i(x, y);
        go.AddComponent<UITooltip>();
        GameObject icon = new GameObject("icon", typeof(RectTransform));
        icon.transform.SetParent(go.transform, false);
        element.m_icon = icon.AddComponent<Image>();
        return element;
    }

    // The grid position of an element's button, or (-1, -1) when it is not one of this grid's.
    private Vector2i GetButtonPos(GameObject go)
    {
        for (int i = 0; i < m_elements.Count; i++)
            if (m_elements[i].gameObject == go) return m_elements[i].Position;
        return new Vector2i(-1, -1);
    }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position { get; internal set; }
    internal Image m_icon;
}

// The stand-in draws no tooltip window: the host calls these as the pointer enters and leaves a slot.
public class UITooltip : MonoBehaviour
{
    public void OnPointerEnter() { }
    public void OnPointerExit() { }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The stand-in has no radial menu.
    public static bool InRadial() => false;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance;

    // Stand-in only: every message shown, as "TYPE: text", for the host to print.
    public readonly List<string> StandInMessages = new List<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text);
        StandInMessages.Add(type + ": " + (amount > 0 ? shown + " x" + amount : shown));
    }
}

// The pause menu, chat, console and text field never open in the stand-in.
public static class Menu
{
    public static bool IsVisible() => false;
}

public class Chat
{
    public static Chat instance;
    public bool HasFocus() => false;
}

public static class Console
{
    public static bool IsVisible() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}
