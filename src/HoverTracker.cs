using UnityEngine;

namespace ValheimHolster
{
    // Remembers which inventory element (and its grid) the pointer is over, fed by the
    // tooltip objects being enabled and disabled.
    //
    // Exit only clears when it comes from the same tooltip object that set the hover,
    // so a late disable of an old tooltip doesn't wipe a newer one.
    internal static class HoverTracker
    {
        public static InventoryGrid Grid { get; private set; }
        public static InventoryElement Element { get; private set; }

        public static void Enter(GameObject tooltipGo)
        {
            // Ignores tooltips that do not sit under an inventory element, leaving the current
            // hover as it was.
            var el = tooltipGo.GetComponentInParent<InventoryElement>();
            if (el == null) return;
            _source = tooltipGo;
            Element = el;
            Grid = el.GetComponentInParent<InventoryGrid>();
        }

        public static void Exit(GameObject tooltipGo)
        {
            // A disable from any other tooltip object is ignored, so an older tooltip closing late
            // cannot wipe the current hover.
            if (tooltipGo != _source) return;
            _source = null;
            Element = null;
            Grid = null;
        }

        private static GameObject _source;

        /// <summary>
        /// The element must also be active in the hierarchy, because a hidden inventory keeps its
        /// references.
        /// </summary>
        public static bool IsValid => Grid != null && Element != null && Element.gameObject.activeInHierarchy;
        public static string Describe() => $"grid={(Grid != null ? Grid.name : "null")} element={(Element != null ? Element.name : "null")}";
    }
}
