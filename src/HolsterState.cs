/*
 * Defines the attachment points on the player's body and three small records: an item to draw at a
 * joint, a hand's change flag, and a snapshot of four hand slots.
 */
using UnityEngine;

namespace ValheimHolster
{
    /// <summary>Pontos de fixação de holster no jogador.</summary>
    public enum HolsterJoint
    {
        None,
        HipRight,
        HipLeft,
        BackMelee,
        BackTwoHand,
        BackAtgeir,
        BackBow,
        BackShield,
        BackTwoHandCross,
        BackAtgeirCross,
        BackBowCross,
    }

    /// <summary>
    /// Hash, Variant and Quality mirror the values VanillaAccess.AttachItem takes when an item is
    /// drawn at Joint.
    /// </summary>
    internal struct ExtraEntry
    {
        public HolsterJoint Joint;
        public int Hash;
        public int Variant;
        public int Quality;
    }

    internal struct HandState
    {
        public int OldHash;
        public bool Changed;
    }

    /// <summary>Instantâneo dos 4 slots de mão.</summary>
    internal struct EquipState
    {
        public bool Track;
        public ItemDrop.ItemData Right;
        public ItemDrop.ItemData Left;
        public ItemDrop.ItemData HiddenRight;
        public ItemDrop.ItemData HiddenLeft;
    }
}
