using System.Collections.Generic;

namespace ValheimHolster
{
    /// <summary>
    /// The bridge to an appearance (transmog) mod, which would let such a mod swap the model an
    /// extra weapon is drawn with. No file names that mod or how it is reached, so this bridge has
    /// no provider: it is never Available, its signature is 0, and Resolve gives the hash and
    /// variant unchanged, so every extra is drawn with its own model.
    /// </summary>
    internal static class Transmog
    {
        public static bool Available => false;

        public static int Signature(VisEquipment vis, List<ExtraEntry> entries) => 0;

        public static int Resolve(VisEquipment vis, int hash, ref int variant) => hash;
    }
}
