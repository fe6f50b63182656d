using UnityEngine;

namespace ValheimHolster
{
    // Menu inicial: há tela de início e ainda nenhum jogador local.
    internal static class MenuHelper
    {
        /// <summary>
        /// True only on the start screen with no local player.
        /// </summary>
        public static bool InMainMenu => FejdStartup.instance != null
            && Player.m_localPlayer == null;
    }
}
