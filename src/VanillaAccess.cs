/*
 * Reaches private fields and methods of game classes by name through Harmony's AccessTools,
 * caching field references and MethodInfo objects so the rest of the plugin can read hand slots,
 * invoke equipment and animation routines, and query the inventory grid. Init must run before the
 * public FieldRef fields and the wrappers that use them, since they stay null until then. When a
 * method is not found its MethodInfo stays null, and each wrapper returns early or falls back to a
 * default. The two grid accessors build their references lazily on first call instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimHolster
{
    /// <summary>Acesso via reflection a campos/métodos vanilla (por NOME).</summary>
    internal static class VanillaAccess
    {
        public static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem;
        public static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem;
        public static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItem;
        public static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeftItem;
        public static AccessTools.FieldRef<Humanoid, VisEquipment> VisEquipment;
        public static AccessTools.FieldRef<Character, ZSyncAnimation> ZAnim;
        private static MethodInfo _setupVisEquipment;
        private static MethodInfo _showHandItems;
        private static MethodInfo _takeInput;
        private static MethodInfo _getButtonPos;

        private static MethodInfo _attachItem;
        private static AccessTools.FieldRef<VisEquipment, int> _currentLeftBackHash;
        private static AccessTools.FieldRef<VisEquipment, int> _currentRightBackHash;
        public static AccessTools.FieldRef<VisEquipment, GameObject> LeftBackInstance;
        public static AccessTools.FieldRef<VisEquipment, GameObject> RightBackInstance;
        private static ParameterInfo[] _attachParams;

        // Inventory grid (acesso direto para hover preciso, independente de eventos de hover do jogo)
        private static AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> _gridElements;
        private static AccessTools.FieldRef<InventoryGrid, int> _gridWidth;

        /// <summary>
        /// Fills the cached references by member name: hand slots and the animator through
        /// FieldRefAccess directly, the back-item fields through TryRef. Only a missing
        /// SetupVisEquipment or AttachItem is logged as an error.
        /// </summary>
        public static void Init()
        {
            RightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
            LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
            HiddenRightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
            HiddenLeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
            VisEquipment = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
            ZAnim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

            _setupVisEquipment = AccessTools.Method(typeof(Humanoid), "SetupVisEquipment");
            _showHandItems = AccessTools.Method(typeof(Humanoid), "ShowHandItems");
            _takeInput = AccessTools.Method(typeof(Character), "TakeInput");
            // The parameter-type array selects the GetButtonPos overload that takes a GameObject.
            _getButtonPos = AccessTools.Method(typeof(InventoryGrid), "GetButtonPos", new Type[] { typeof(GameObject) });

            _attachItem = AccessTools.Method(typeof(VisEquipment), "AttachItem");
            // The parameter list is cached once so AttachItem can build its argument array by name
            // on every call; it stays null when the method was not found.
            _attachParams = _attachItem?.GetParameters();
            LeftBackInstance = TryRef<VisEquipment, GameObject>("m_leftBackItemInstance");
            RightBackInstance = TryRef<VisEquipment, GameObject>("m_rightBackItemInstance");
            _currentLeftBackHash = TryRef<VisEquipment, int>("m_currentLeftBackItemHash");
            _currentRightBackHash = TryRef<VisEquipment, int>("m_currentRightBackItemHash");

            if (_setupVisEquipment == null) Plugin.Log.LogError("Humanoid.SetupVisEquipment não encontrado.");
            if (_attachItem == null) Plugin.Log.LogError("VisEquipment.AttachItem não encontrado.");
        }

        /// <summary>Acesso seguro a campos privados: retorna null se o campo não existe mais (Valheim
        /// atualizado/renomeado/strip-ado). Chamadores precisam checar null antes de usar como .Invoke/.Value.</summary>
        private static AccessTools.FieldRef<T, F> TryRef<T, F>(string name)
        {
            try { return AccessTools.FieldRefAccess<T, F>(name); }
            catch { return null; }
        }

        public static void SetupVisEquipment(Humanoid h)
        {
            VisEquipment vis = VisEquipment.Invoke(h);
            if (vis == null || _setupVisEquipment == null) return;
            _setupVisEquipment.Invoke(h, new object[] { vis, false });
        }

        public static void TriggerHolsterAnim(Humanoid h)
        {
            ZSyncAnimation anim = ZAnim.Invoke(h);
            if (anim == null) return;
            // Only sets the trigger on the synced animator; no item is moved here.
            anim.SetTrigger("equip_hip");
        }

        /// <summary>
        /// Fills arguments by parameter name rather than position. Known names get the given
        /// values, with equip effects off and back attachment on; any other parameter gets its
        /// declared default or, lacking one, the type's zero value or null.
        /// </summary>
        public static GameObject AttachItem(VisEquipment vis, int hash, int variant, int quality, Transform joint)
        {
            if (_attachItem == null || joint == null) return null;
            object[] args = new object[_attachParams.Length];
            for (int i = 0; i < _attachParams.Length; i++)
            {
                ParameterInfo p = _attachParams[i];
                switch (p.Name)
                {
                    case "itemHash": args[i] = hash; break;
                    case "variant": args[i] = variant; break;
                    case "joint": args[i] = joint; break;
                    case "enableEquipEffects": args[i] = false; break;
                    case "backAttach": args[i] = true; break;
                    case "quality": args[i] = quality; break;
                    default:
                        // For example, an extra int parameter with no default becomes 0, and an
                        // extra reference-type parameter becomes null.
                        args[i] = p.HasDefaultValue ? p.DefaultValue : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : default);
                        break;
                }
            }

            // Reflection wraps exceptions thrown inside the method in a TargetInvocationException,
            // so the inner message is logged when present; a failure returns null, as a missing
            // method or joint does.
            try { return _attachItem.Invoke(vis, args) as GameObject; }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Falha ao anexar item {hash}: {e.InnerException?.Message ?? e.Message}");
                return null;
            }
        }

        /// <summary>Zera os hashes de itens das costas de todos os VisEquipment, forçando o jogo a
        /// re-anexá-los no próximo update.</summary>
        public static void RefreshAllVisuals()
        {
            // Does nothing unless both hash fields were found; Instances holds IMonoUpdater
            // entries, so each one is type-tested before it is refreshed.
            if (_currentLeftBackHash == null || _currentRightBackHash == null) return;
            foreach (IMonoUpdater updater in global::VisEquipment.Instances)
            {
                if (!(updater is global::VisEquipment vis) || vis == null) continue;
                RefreshOne(vis);
            }
        }

        /// <summary>
        /// The same for one character: its back items are re-attached on its next update.
        /// </summary>
        public static void RefreshOne(global::VisEquipment vis)
        {
            if (_currentLeftBackHash == null || _currentRightBackHash == null || vis == null) return;
            _currentLeftBackHash(vis) = 0;
            _currentRightBackHash(vis) = 0;
        }

        public static void ShowHandItems(Humanoid h)
        {
            if (_showHandItems == null) return;
            // Unlike in AttachItem, the parameters are read again on every call.
            ParameterInfo[] parameters = _showHandItems.GetParameters();
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
                args[i] = parameters[i].Name == "animation" ? (object)true : (parameters[i].ParameterType == typeof(bool) ? (object)false : null);
            _showHandItems.Invoke(h, args);
        }

        public static bool TakeInput(Character c)
        {
            // When TakeInput is missing or the call throws, input counts as allowed and true is
            // returned.
            if (_takeInput == null) return true;
            try { return (bool)_takeInput.Invoke(c, null); } catch { return true; }
        }

        /// <summary>Obtém o item atualmente apontado diretamente do grid (player), sem depender do cache
        /// de hover do vanilla.</summary>
        public static ItemDrop.ItemData GetHoveredPlayerItem()
        {
            // Works only for the player grid, and only while HoverTracker holds a valid element of
            // that same grid; in every other case the result is null.
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_playerGrid == null) return null;
            InventoryGrid grid = gui.m_playerGrid;
            if (!HoverTracker.IsValid || HoverTracker.Grid != grid) return null;
            Inventory inv = grid.GetInventory();
            if (inv == null) return null;

            GameObject go = HoverTracker.Element.gameObject;
            // First asks the game's GetButtonPos for the element's cell. A negative x, an empty
            // cell or any exception falls through to the Position stored on the element.
            if (_getButtonPos != null)
            {
                try
                {
                    Vector2i buttonPos = (Vector2i)_getButtonPos.Invoke(grid, new object[] { go });
                    if (buttonPos.x >= 0)
                    {
                        ItemDrop.ItemData item = inv.GetItemAt(buttonPos.x, buttonPos.y);
                        if (item != null) return item;
                    }
                }
                catch { }
            }

            Vector2i pos = HoverTracker.Element.Position;
            return inv.GetItemAt(pos.x, pos.y);
        }

        /// <summary>
        /// Creates the field reference on first use; if the field is missing it returns null, and
        /// because the cache stays null the lookup is tried again on the next call.
        /// </summary>
        public static List<InventoryElement> GridElements(InventoryGrid g)
        {
            if (_gridElements == null)
            {
                try { _gridElements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements"); }
                catch { return null; }
            }
            return _gridElements(g);
        }

        /// <summary>
        /// Uses the same lazy lookup as GridElements, returning 0 when the width field cannot be
        /// found.
        /// </summary>
        public static int GridWidth(InventoryGrid g)
        {
            if (_gridWidth == null)
            {
                try { _gridWidth = AccessTools.FieldRefAccess<InventoryGrid, int>("m_width"); }
                catch { return 0; }
            }
            return _gridWidth(g);
        }
    }
}
