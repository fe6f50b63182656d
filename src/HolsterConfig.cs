/*
 * Declares the mod's BepInEx settings, carries values saved under earlier section and key names
 * over to the current ones, and throttles visual refreshes when a setting that affects appearance
 * changes. Bind must run before anything else here. It reads the raw .cfg into a snapshot that
 * maps section to key to text, then binds each entry through B, which copies an old value when the
 * new key is missing from the file. DropMigrated then removes the copied old names and saves the
 * file. Last, Bind attaches a handler to the visual entries that only raises a pending flag, and
 * TickVisual later turns that flag into one refresh.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimHolster
{
    public static class HolsterConfig
    {
        /// <summary>
        /// Each of these entries is assigned only inside Bind. Until Bind runs they are null, so
        /// reading .Value on any of them earlier throws a NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<string> Language;
        public static ConfigEntry<bool> DebugLog;
        public static ConfigEntry<KeyCode> AdjustKey;
        public static ConfigEntry<KeyCode> BodyMapKey;
        public static ConfigEntry<KeyCode> MarkKey;
        public static ConfigEntry<bool> OnlyMarked;
        public static ConfigEntry<bool> HolsterOnSwap;
        public static ConfigEntry<bool> ShowExtras;
        public static ConfigEntry<int> MaxExtras;
        public static ConfigEntry<bool> CrossBigWeapons;
        public static ConfigEntry<bool> HolsterTools;
        public static ConfigEntry<bool> ShowTooltip;
        public static ConfigEntry<bool> SmoothMotion;
        public static ConfigEntry<float> MotionDuration;
        public static ConfigEntry<bool> HideWhenSitting;
        public static ConfigEntry<bool> HideWhenSleeping;
        public static ConfigEntry<bool> HideWhenSwimming;
        public static ConfigEntry<bool> HideIndoors;
        public static ConfigEntry<bool> SwapWithHideKey;
        public static ConfigEntry<bool> DoubleTapEmpty;
        public static ConfigEntry<float> DoubleTapWindow;
        public static ConfigEntry<bool> WheelEnabled;
        public static ConfigEntry<float> WheelHoldTime;
        public static ConfigEntry<bool> WheelOnlyMarked;
        public static ConfigEntry<bool> WheelGamepad;
        public static ConfigEntry<bool> OneHandOnHip;
        public static ConfigEntry<bool> UseLeftHip;
        public static ConfigEntry<bool> HipSideByType;
        public static ConfigEntry<bool> ClubsOnBack;
        public static ConfigEntry<Vector3> ClubBackPosition;
        public static ConfigEntry<Vector3> ClubBackRotation;
        public static ConfigEntry<float> HipTiltBack;
        public static ConfigEntry<float> HipRollOut;
        public static ConfigEntry<float> HipUp;
        public static ConfigEntry<float> HipForward;
        public static ConfigEntry<float> HipInward;
        public static ConfigEntry<bool> AxeHeadUp;
        public static ConfigEntry<float> AxeTilt;
        public static ConfigEntry<float> AxeUp;
        public static ConfigEntry<float> AxeForward;
        public static ConfigEntry<float> AxeInward;
        public static ConfigEntry<float> AxeRoll;
        public static ConfigEntry<float> KnifeTilt;
        public static ConfigEntry<float> KnifeRoll;
        public static ConfigEntry<float> KnifeInward;
        public static ConfigEntry<float> KnifeUp;
        public static ConfigEntry<float> KnifeForward;
        public static ConfigEntry<Vector3> HipPositionOffset;
        public static ConfigEntry<Vector3> HipRotationOffset;
        public static ConfigEntry<bool> AutoEquipShield;
        public static ConfigEntry<bool> NoShieldWithAxe;
        public static ConfigEntry<bool> AutoUnequipShield;
        public static ConfigEntry<bool> ShieldStraighten;
        public static ConfigEntry<Vector3> ShieldPosition;
        public static ConfigEntry<Vector3> ShieldRotation;
        public static ConfigEntry<bool> LockHotbar;
        public static ConfigEntry<bool> ShowInMenu;
        public static ConfigEntry<bool> MenuFreeHands;
        public static ConfigEntry<bool> KeepLoaded;
        public static ConfigEntry<bool> ReloadWhileRunning;
        public static ConfigEntry<bool> ReloadNeedsAmmo;
        public static ConfigEntry<float> ReloadSpeed;
        public static ConfigEntry<bool> QuiverEnabled;
        public static ConfigEntry<int> QuiverArrows;
        public static ConfigEntry<Vector3> QuiverPosition;
        public static ConfigEntry<Vector3> QuiverRotation;
        public static ConfigEntry<float> QuiverScale;

        /// <summary>
        /// Grows by one for each refresh that TickVisual actually performs. A reader that stored an
        /// older number can compare it with this one to tell that the look settings changed since
        /// then.
        /// </summary>
        public static int VisualRevision { get; private set; }
        /// <summary>
        /// Set by the handler that Bind attaches to the visual entries, and cleared only by
        /// TickVisual. Several changes made before the next tick therefore collapse into a single
        /// refresh.
        /// </summary>
        private static bool _visualPending;
        /// <summary>
        /// Starts far in the past so the first pending request passes the interval check at once.
        /// At game time 0, for example, 0 minus -10 is 10 s, which is well over the 0.25 s limit.
        /// </summary>
        private static float _visualLast = -10f;
        /// <summary>
        /// Does nothing unless a change is pending and enough unscaled time has passed since the
        /// last refresh. Unscaled time keeps counting while the game's time scale is slowed or set
        /// to zero.
        /// </summary>
        public static void TickVisual()
        {
            if (!_visualPending) return;
            float now = Time.unscaledTime;
            // The interval is 0.1 s while adjust mode is on and 0.25 s otherwise. Example in
            // normal mode, with the last refresh at 4.90: changes arrive at 5.00, 5.05 and 5.10.
            // Each tick before 5.15 returns here, and the first tick at or after 5.15 refreshes
            // once for all three changes.
            if (now - _visualLast < (AdjustMode.Active ? 0.1f : 0.25f)) return;
            // The flag is cleared and the time stamped before the refresh calls. A change raised
            // while those calls run stays pending for the next interval instead of being lost.
            _visualPending = false;
            _visualLast = now;
            VisualRevision++;
            // Rebuilds the visuals first and then marks ExtraHolster dirty, so both pick up the
            // settings that are current at this moment.
            VanillaAccess.RefreshAllVisuals();
            ExtraHolster.MarkDirty();
        }
        /// <summary>
        /// Holds the old definitions whose values were copied, plus the old axe height key. Bind
        /// fills it and DropMigrated uses it to strip those names from the saved file.
        /// </summary>
        private static readonly List<ConfigDefinition> _migrated = new List<ConfigDefinition>();
        /// <summary>
        /// Assigned at the start of Bind. B and DropMigrated both use it, so neither can run before
        /// Bind.
        /// </summary>
        private static ConfigFile _cfg;
        /// <summary>
        /// A copy of the file as text, taken before any entry is bound. Migration therefore sees
        /// the values the player had saved, not the values produced by this session's bindings.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _oldValues;

        /// <summary>
        /// The order of steps matters. The snapshot is read first, then every entry is bound and
        /// migrated, then old names are dropped and saved, and handlers are attached last.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Only raises the flag. The actual redraw waits for TickVisual, which keeps a burst of
            // setting changes from rebuilding the visuals once per change.
            void RequestRedraw() { _visualPending = true; }
            _cfg = cfg;
            // Must come before the first call to B, because B and Has decide whether to migrate by
            // looking up this snapshot.
            _oldValues = ReadFile(cfg.ConfigFilePath);

            // 1 - Geral
            Enabled = B("1 - General", "Enabled", "1 - Geral", "Ativado", true,
                "Turns the mod on/off.",
                "Liga/desliga o mod.");
            // Passing null as the old section turns migration off for this entry. Language
            // therefore comes only from its own saved key, or falls back to Auto.
            Language = B<string>("1 - General", "Language",
                null, null, "Auto",
                "Language of the in-game texts (messages, tooltip, wheel). Auto = follows the game language. Or the name of a file in BepInEx/config/ValheimHolster/Translations (e.g. English, Portuguese_Brazilian, Spanish). Anyone can add a translation there.",
                "Idioma dos textos do jogo (mensagens, tooltip, roda). Auto = segue o idioma do jogo. Ou o nome de um arquivo em BepInEx/config/ValheimHolster/Translations (ex.: English, Portuguese_Brazilian, Spanish). Qualquer um pode adicionar uma tradução lá.");
            DebugLog = B("1 - General", "Debug log", "1 - Geral", "Log detalhado", false,
                "Writes what the mod is doing (marking, attach points) to LogOutput.log. Useful for bug reports.",
                "Escreve no LogOutput.log o que o mod está fazendo (marcação, encaixes). Útil pra reportar problemas.");
            AdjustKey = B("1 - General", "Adjust mode key", null, null,
                KeyCode.F7,
                "Turns the in-game adjust mode on/off: move and rotate the hip weapons, quiver and shield with the mouse (PgUp/PgDn picks what to adjust).",
                "Liga/desliga o modo de ajuste no jogo: mexe e gira as armas da cintura, a aljava e o escudo com o mouse (PgUp/PgDn escolhe o que ajustar).");
            BodyMapKey = B("1 - General", "Body map key", null, null, KeyCode.F8,
                "Writes a map of your character's body and the holstered weapons to BepInEx/config/ValheimHolster/BodyMap.txt (stand still first). Used to fix weapon positions for your model.",
                "Grava um mapa do corpo do personagem e das armas guardadas em BepInEx/config/ValheimHolster/BodyMap.txt (fique parado antes). Serve pra acertar a posição das armas no seu modelo.");

            // 2 - Corpo
            MarkKey = B("2 - Body", "Mark key", "2 - Corpo", "Tecla marcar", KeyCode.H,
                "With the inventory open, hover a weapon and press this key to mark/unmark it. Marked weapons stay on your body and show up in the wheel.",
                "Com o inventário aberto, passe o mouse numa arma e aperte essa tecla pra marcar/desmarcar. Armas marcadas ficam no corpo e entram na roda.");
            // Old names are looked up with an exact, case-sensitive match, so the old key must be
            // spelled exactly as it was written to the file. Here that is without accents.
            OnlyMarked = B("2 - Body", "Only marked weapons on body", "2 - Corpo", "So armas marcadas ficam no corpo", true,
                "On: only marked weapons hang on your body; the rest just leave your hands. Off: any swapped weapon stays on the body.",
                "Ligado: só armas marcadas ficam penduradas no corpo; as outras simplesmente saem da mão. Desligado: qualquer arma trocada fica no corpo.");
            HolsterOnSwap = B("2 - Body", "Holster on swap", "2 - Corpo", "Guardar ao trocar de arma", true,
                "When you equip another weapon, the one in your hand goes to your body instead of vanishing.",
                "Ao equipar outra arma, a que estava na mão vai pro corpo em vez de sumir.");
            ShowExtras = B("2 - Body", "Show all marked weapons", "2 - Corpo", "Mostrar todas as marcadas", true,
                "Shows every marked weapon on your body, not just the two the game keeps.",
                "Mostra no corpo todas as armas marcadas, não só as duas que o jogo guarda.");
            // The range is stored in the entry's description. Neither this class nor the redraw
            // path checks it again; the subscription loop lists MaxExtras so that a change
            // triggers a redraw.
            MaxExtras = B("2 - Body", "Max extra weapons", "2 - Corpo", "Maximo de armas extras", 10,
                "How many extra marked weapons can show on your body (one per free spot).",
                "Quantas armas marcadas extras podem aparecer no corpo (uma por encaixe livre).",
                new AcceptableValueRange<int>(0, 10));
            ClubsOnBack = B("2 - Body", "Maces and sledges on the back", null, null, true,
                "Maces and sledgehammers hang diagonally on the back, like atgeirs (crossed in an X if there are two). Off: mace on the hip, sledge where the game puts it.",
                "Maças e marretas ficam na diagonal nas costas, igual atgeir (cruzadas em X se tiver duas). Desligado: maça na cintura, marreta onde o jogo coloca.");
            ClubBackPosition = B("2 - Body", "Maces on the back - position", null, null, Vector3.zero,
                "Fine position tweak for maces/sledges on the back, in meters (x = right, y = up, z = forward). Mirrored on the crossed one.",
                "Ajuste da posição das maças/marretas nas costas, em metros (x = direita, y = cima, z = frente). Espelhado na cruzada.");
            ClubBackRotation = B("2 - Body", "Maces on the back - rotation", null, null, Vector3.zero,
                "Fine rotation tweak for maces/sledges on the back, in degrees. Mirrored on the crossed one.",
                "Ajuste da rotação das maças/marretas nas costas, em graus. Espelhado na cruzada.");
            CrossBigWeapons = B("2 - Body", "Cross big weapons", "2 - Corpo", "Cruzar armas grandes", true,
                "Two big weapons (staff, greatsword, atgeir, bow...) on the same spot are crossed in an X on your back.",
                "Duas armas grandes (cajado, espadão, atgeir, arco...) no mesmo lugar ficam cruzadas em X nas costas.");
            HolsterTools = B("2 - Body", "Tools on body", "2 - Corpo", "Ferramentas no corpo", false,
                "Tools (hammer, hoe, cultivator, pickaxe, fishing rod, torch) can also stay on your body. Off: tools never stay on the body.",
                "Ferramentas (martelo, enxada, cultivador, picareta, vara de pesca, tocha) também podem ficar no corpo. Desligado: ferramentas nunca ficam no corpo.");
            ShowTooltip = B("2 - Body", "Show in tooltip", "2 - Corpo", "Mostrar no tooltip", true,
                "Shows in the weapon tooltip whether it is marked.",
                "Mostra no tooltip da arma se ela está marcada.");
            SmoothMotion = B("2 - Body", "Smooth motion", "2 - Corpo", "Animacao suave", true,
                "Weapons slide from your hand to your body (and back), grow in when they come from the inventory and shrink out when they go back.",
                "A arma desliza da mão pro corpo (e do corpo pra mão), cresce quando sai do inventário e encolhe quando volta pra ele.");
            // This entry is not in the list of entries that request a redraw, so changing it never
            // bumps VisualRevision.
            MotionDuration = B("2 - Body", "Motion duration", "2 - Corpo", "Duracao da animacao", 0.3f,
                "Seconds a weapon takes to go from your hand to your body.",
                "Segundos que a arma leva pra ir da mão pro corpo.",
                new AcceptableValueRange<float>(0.1f, 1f));
            HideWhenSitting = B("2 - Body", "Hide when sitting", null, null, true,
                "Weapons on the body disappear while you sit (chair, bench, ground or ship).",
                "As armas do corpo somem enquanto você está sentado (cadeira, banco, chão ou barco).");
            HideWhenSleeping = B("2 - Body", "Hide when sleeping", null, null, true,
                "Weapons on the body disappear while you lie in bed.",
                "As armas do corpo somem enquanto você está deitado na cama.");
            HideWhenSwimming = B("2 - Body", "Hide when swimming", null, null, false,
                "Weapons on the body disappear while you swim.",
                "As armas do corpo somem enquanto você nada.");
            HideIndoors = B("2 - Body", "Hide indoors", null, null, false,
                "Weapons on the body disappear while you are under a roof (inside a house).",
                "As armas do corpo somem enquanto você está debaixo de um teto (dentro de casa).");

            // 3 - Tecla R
            SwapWithHideKey = B("3 - Hide key (R)", "Tap swaps weapon", "3 - Tecla R", "Toque troca de arma", true,
                "A tap on R swaps the weapon in your hand with the one you used before.",
                "Um toque no R troca a arma da mão pela que estava antes.");
            DoubleTapEmpty = B("3 - Hide key (R)", "Double tap empties hands", "3 - Tecla R", "Dois toques esvaziam a mao", true,
                "Two quick taps on R empty your hands (marked weapons go to your body). When on, a single tap waits a moment to see if a second one comes.",
                "Dois toques rápidos no R tiram tudo da mão (o que estiver marcado vai pro corpo). Ligado, o toque simples espera um instante pra ver se vem o segundo.");
            // The window is limited to 0.15–0.6 s. The same setting also decides how long a single
            // tap waits before it acts, as the description says.
            DoubleTapWindow = B("3 - Hide key (R)", "Double tap window", "3 - Tecla R", "Tempo entre os dois toques", 0.28f,
                "Seconds between the two taps.",
                "Segundos entre os dois toques.",
                new AcceptableValueRange<float>(0.15f, 0.6f));
            WheelEnabled = B("3 - Hide key (R)", "Hold opens wheel", "3 - Tecla R", "Segurar abre a roda", true,
                "Holding R opens the weapon wheel: move the mouse sideways (or scroll) to spin, release to equip, right click cancels. With ValheimDualWield: left/right click picks the hand, middle click cancels.",
                "Segurar o R abre a roda de armas: mouse pros lados (ou scroll) gira, soltar equipa, botão direito cancela. Com o ValheimDualWield: botão esquerdo/direito escolhe a mão, o do meio cancela.");
            WheelHoldTime = B("3 - Hide key (R)", "Hold time", "3 - Tecla R", "Tempo segurando", 0.25f,
                "Seconds holding R until the wheel opens.",
                "Segundos segurando o R até a roda abrir.",
                new AcceptableValueRange<float>(0.1f, 1f));
            WheelOnlyMarked = B("3 - Hide key (R)", "Wheel only marked weapons", "3 - Tecla R", "Roda so com armas marcadas", true,
                "On: the wheel shows marked weapons (and the ones on your body). Off: every weapon in the inventory.",
                "Ligado: a roda mostra as armas marcadas (e as que estão guardadas). Desligado: todas as armas do inventário.");
            WheelGamepad = B("3 - Hide key (R)", "Gamepad wheel", null, null, true,
                "Gamepad: hold the hide button to open the wheel, aim with the right stick, release to equip, B cancels.",
                "Controle: segure o botão de guardar pra abrir a roda, aponte com o analógico direito, solte pra equipar, B cancela.");

            // 4 - Quadril
            OneHandOnHip = B("4 - Hip", "One-handed on hip", "4 - Quadril", "Arma de uma mao no quadril", true,
                "Swords, axes, maces and knives (not spears) sit on your hip instead of your back.",
                "Espadas, machados, maças e facas (lanças não) ficam na cintura em vez das costas.");
            UseLeftHip = B("4 - Hip", "Use both sides", "4 - Quadril", "Usar os dois lados", true,
                "The second marked one-handed weapon goes on the other hip.",
                "A segunda arma de uma mão marcada vai pro outro lado do quadril.");
            HipSideByType = B("4 - Hip", "Side by weapon type", null, null, true,
                "Swords and knives always hang on the left side, axes and maces on the right (needs \"Use both sides\"). Off: first weapon on the right, second on the left.",
                "Espadas e facas sempre do lado esquerdo, machados e maças do direito (precisa de \"Use both sides\"). Desligado: primeira arma na direita, segunda na esquerda.");
            // The four hip entries that follow also migrate from the Portuguese section names. A
            // player's old values in "4 - Quadril" therefore carry over when the English keys are
            // still absent.
            HipTiltBack = B("4 - Hip", "Tilt back", "4 - Quadril", "Inclinacao pra tras", 0.5f,
                "Tilt in degrees. Positive = tip back and handle forward; 0 = straight.",
                "Graus de inclinação. Positivo = ponta pra trás e cabo pra frente; 0 = reta.",
                new AcceptableValueRange<float>(-90f, 90f));
            HipRollOut = B("4 - Hip", "Roll out", "4 - Quadril", "Giro pra fora", 1.66f,
                "Sideways roll in degrees. Positive = tip away from the leg (mirrored on both sides); 0 = straight.",
                "Graus de giro lateral. Positivo = ponta se afasta da perna (espelhado nos dois lados); 0 = reta.",
                new AcceptableValueRange<float>(-45f, 45f));
            HipUp = B("4 - Hip", "Height", "4 - Quadril", "Altura", 0.141f,
                "Meters to raise (positive) or lower the hip weapon.",
                "Metros pra subir (positivo) ou descer a arma da cintura.",
                new AcceptableValueRange<float>(-0.3f, 0.3f));
            HipForward = B("4 - Hip", "Forward", "4 - Quadril", "Frente", 0.01f,
                "Meters to move the hip weapon forward (positive) or back.",
                "Metros pra levar a arma da cintura pra frente (positivo) ou pra trás.",
                new AcceptableValueRange<float>(-0.3f, 0.3f));
            HipInward = B("4 - Hip", "Closer to body", "4 - Quadril", "Aproximar do corpo", -0.004f,
                "Meters the hip weapon is pulled toward the body (positive) or pushed away.",
                "Metros que a arma da cintura é puxada pra perto do corpo (positivo) ou afastada.",
                new AcceptableValueRange<float>(-0.3f, 0.3f));
            AxeHeadUp = B("4 - Hip", "Axe and mace - head up", null, null, true,
                "Axes and maces hang head up, like through a belt loop. Off: same pose as swords.",
                "Machados e maças ficam com a cabeça pra cima, como num passador do cinto. Desligado: mesma posição das espadas.");
            AxeTilt = B("4 - Hip", "Axe and mace - tilt", null, null, -10f,
                "Tilt in degrees for head-up axes and maces. Positive = head forward, handle back.",
                "Inclinação dos machados e maças de cabeça pra cima. Positivo = cabeça pra frente, cabo pra trás.",
                new AcceptableValueRange<float>(-90f, 90f));
            // Has no old name given to B. Its migration is done by the block below, because the
            // earlier saved value depends on the hip height.
            AxeUp = B("4 - Hip", "Axe and mace - height from belt", null, null, 0.124f,
                "Meters to raise (positive) or lower head-up axes and maces. Independent from swords.",
                "Metros pra subir (positivo) ou descer os machados e maças. Independente da espada.",
                new AcceptableValueRange<float>(-0.3f, 0.3f));
            // migra o valor antigo de "altura" dos machados sem contar o da espada duas vezes
            if (!Has("4 - Hip", "Axe and mace - height from belt"))
            {
                // The base height is the saved text of the hip "Height" key when it parses with
                // invariant culture. Otherwise the base is HipUp's current value, which is either
                // its default of 0.141 or whatever B migrated into it.
                float hipBase = TryOld("4 - Hip", "Height", out string hipText)
                    && float.TryParse(hipText, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float hipValue)
                    ? hipValue : HipUp.Value;
                // The old axe height was an offset on top of the hip height. Example: hip 0.141
                // plus offset -0.02 gives 0.121. A sum such as 0.25 + 0.1 is clamped to the range
                // limit of 0.3.
                if (TryOld("4 - Hip", "Axe and mace - height", out string axeText)
                    && float.TryParse(axeText, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float axeOffset))
                    AxeUp.Value = Mathf.Clamp(hipBase + axeOffset, -0.3f, 0.3f);
                else if (Has("4 - Hip", "Height"))
                    AxeUp.Value = Mathf.Clamp(hipBase, -0.3f, 0.3f);
            }
            // The old offset key is queued for removal whenever it appears in the file, even when
            // the new key already exists and no value was copied.
            if (Has("4 - Hip", "Axe and mace - height"))
                _migrated.Add(new ConfigDefinition("4 - Hip", "Axe and mace - height"));
            // The old name given here is the key that HipForward binds under the same section.
            // When the axe key is missing, AxeForward therefore starts from the saved hip forward
            // text, because TryOld reads the snapshot even though HipForward is already bound.
            AxeForward = B("4 - Hip", "Axe and mace - forward", "4 - Hip", "Forward", 0.06f,
                "Meters to move head-up axes and maces forward (positive) or back.",
                "Metros pra levar os machados e maças pra frente (positivo) ou pra trás.",
                new AcceptableValueRange<float>(-0.3f, 0.3f));
            // Same pattern as AxeForward. With a saved "Closer to body" of -0.004 and no axe key,
            // AxeInward starts at -0.004 instead of its default of 0.002.
            AxeInward = B("4 - Hip", "Axe and mace - closer to body", "4 - Hip", "Closer to body", 0.002f,
                "Meters head-up axes and maces are pulled toward the body (positive) or pushed away.",
                "Metros que os machados e maças são puxados pra perto do corpo (positivo) ou afastados.",
                new AcceptableValueRange<float>(-0.3f, 0.3f));
            AxeRoll = B("4 - Hip", "Axe and mace - roll out", null, null, -2.4f,
                "Sideways roll in degrees for head-up axes and maces (mirrored on both sides).",
                "Giro lateral dos machados e maças de cabeça pra cima (espelhado nos dois lados).",
                new AcceptableValueRange<float>(-45f, 45f));
            // Knife entries have their own Portuguese old names. Unlike the axe entries, they
            // never inherit the shared hip values.
            KnifeTilt = B("4 - Hip", "Knife - tilt", "4 - Quadril", "Faca - inclinacao", 15f,
                "Tilt for knives only (positive = tip back).",
                "Inclinação só da faca (positivo = ponta pra trás).",
                new AcceptableValueRange<float>(-90f, 90f));
            KnifeRoll = B("4 - Hip", "Knife - roll out", "4 - Quadril", "Faca - giro pra fora", -4f,
                "Sideways roll for knives only (positive = tip away from the leg).",
                "Giro lateral só da faca (positivo = ponta se afasta da perna).",
                new AcceptableValueRange<float>(-45f, 45f));
            KnifeInward = B("4 - Hip", "Knife - closer to thigh", "4 - Quadril", "Faca - aproximar da coxa", -0.035f,
                "Meters the knife is pulled toward the leg.",
                "Metros que a faca é puxada pra perto da perna.",
                new AcceptableValueRange<float>(-0.3f, 0.3f));
            KnifeUp = B("4 - Hip", "Knife - height", "4 - Quadril", "Faca - altura", 0.2f,
                "Meters to raise (positive) or lower the knife.",
                "Metros pra subir (positivo) ou descer a faca.",
                new AcceptableValueRange<float>(-0.3f, 0.3f));
            KnifeForward = B("4 - Hip", "Knife - forward", "4 - Quadril", "Faca - frente", 0.02f,
                "Meters to move the knife forward (positive) or back.",
                "Metros pra levar a faca pra frente (positivo) ou pra trás.",
                new AcceptableValueRange<float>(-0.3f, 0.3f));
            // Vector3 entries migrate like the others: the old serialized text goes through the
            // entry's own type conversion. If that conversion fails, the zero default stays.
            HipPositionOffset = B("4 - Hip", "Position fine-tune", "4 - Quadril", "Ajuste de posicao", Vector3.zero,
                "Fine position tweak (the other side is mirrored).",
                "Ajuste fino da posição (o outro lado é espelhado).");
            HipRotationOffset = B("4 - Hip", "Rotation fine-tune", "4 - Quadril", "Ajuste de rotacao", Vector3.zero,
                "Fine rotation tweak, in degrees.",
                "Ajuste fino da rotação, em graus.");

            // 5 - Escudo
            AutoEquipShield = B("5 - Shield", "Shield with one-handed weapon", "5 - Escudo", "Escudo junto com arma de uma mao", true,
                "When you take a one-handed weapon with an empty left hand, the strongest shield in your inventory comes along.",
                "Ao pegar uma arma de uma mão com a mão esquerda vazia, o escudo mais forte do inventário vem junto.");
            // The shield entries that have old names migrate from "5 - Escudo". ShieldStraighten,
            // ShieldPosition and ShieldRotation have none and start from their defaults.
            NoShieldWithAxe = B("5 - Shield", "Except with axe", "5 - Escudo", "Exceto com machado", true,
                "Axes don't pull the shield (so you can chop trees without the movement penalty).",
                "Machado não puxa o escudo (pra cortar árvore sem a penalidade de movimento).");
            AutoUnequipShield = B("5 - Shield", "Shield follows weapon", "5 - Escudo", "Escudo acompanha a arma", true,
                "When the one-handed weapon leaves your hand, the shield goes with it (to your back if marked).",
                "Quando a arma de uma mão sai da mão, o escudo sai junto (e vai pras costas se estiver marcado).");
            ShieldStraighten = B("5 - Shield", "Straighten on back", null, null, true,
                "Shields on the back are lined up by their model (flat against the back, standing up) — fixes crooked shields from other mods.",
                "Escudos nas costas são alinhados pelo modelo (encostados nas costas, em pé) — arruma escudos tortos de outros mods.");
            ShieldPosition = B("5 - Shield", "Back position", null, null, Vector3.zero,
                "Shield position tweak on the back, in meters (x = right, y = up, z = forward).",
                "Ajuste da posição do escudo nas costas, em metros (x = direita, y = cima, z = frente).");
            ShieldRotation = B("5 - Shield", "Back rotation", null, null, Vector3.zero,
                "Shield rotation tweak on the back, in degrees.",
                "Ajuste da rotação do escudo nas costas, em graus.");

            // 6 - Hotbar
            LockHotbar = B("6 - Hotbar", "Number only equips", "6 - Hotbar", "Numero so equipa", false,
                "Pressing the hotbar number of a weapon already in your hand doesn't take it out of your hand.",
                "Apertar o número da hotbar de uma arma que já está na mão não tira ela da mão.");

            // 7 - Menu
            ShowInMenu = B("7 - Menu", "Show weapons in menu", "7 - Menu", "Mostrar armas no menu", true,
                "Main menu characters (preview and the ValheimMenu campfire) show their marked weapons on the body.",
                "Os personagens do menu (preview e fogueira do ValheimMenu) aparecem com as armas marcadas no corpo.");
            MenuFreeHands = B("7 - Menu", "Free hands in menu", "7 - Menu", "Maos livres no menu", true,
                "In the menu, the equipped weapon leaves the hand: if marked, it shows on the body.",
                "No menu, a arma equipada sai da mão: se estiver marcada, aparece no corpo.");

            // 8 - Recarga
            KeepLoaded = B("8 - Reload", "Stay loaded when holstered", "8 - Recarga", "Continua carregada ao guardar", true,
                "A crossbow (or any weapon that needs reloading) put away loaded stays loaded when it comes back to your hand.",
                "Besta (ou qualquer arma que precisa recarregar) guardada carregada continua carregada quando volta pra mão.");
            ReloadWhileRunning = B("8 - Reload", "Reload while running", "8 - Recarga", "Recarregar correndo", true,
                "You can run while reloading, without cancelling the reload or slowing down.",
                "Dá pra correr enquanto recarrega, sem cancelar a recarga e sem ficar andando devagar.");
            ReloadNeedsAmmo = B("8 - Reload", "Reload only with ammo", "8 - Recarga", "So recarrega com municao", true,
                "The crossbow only starts reloading if you have bolts (or its ammo) in the inventory.",
                "A besta só começa a recarregar se você tiver virote (ou a munição dela) no inventário.");
            // Allowed values run from 0.25 to 5. The entry is not in the redraw list, since it
            // changes nothing that is drawn.
            ReloadSpeed = B("8 - Reload", "Reload speed", "8 - Recarga", "Velocidade de recarga", 1f,
                "Reload speed multiplier. 1 = normal, 2 = twice as fast, 0.5 = half.",
                "Multiplicador da velocidade de recarga. 1 = normal, 2 = duas vezes mais rápido, 0.5 = metade.",
                new AcceptableValueRange<float>(0.25f, 5f));

            // 9 - Aljava
            QuiverEnabled = B("9 - Quiver", "Show quiver", null, null, true,
                "A quiver shows on your back when you carry a marked (or equipped) bow or crossbow, with the arrows/bolts you have (empty if you have none).",
                "Uma aljava aparece nas costas quando você leva um arco ou besta marcado (ou na mão), com as flechas/virotes que você tem (vazia se não tiver nenhuma).");
            // The range is 1 to 10. This entry is in the redraw list, so a change rebuilds the
            // quiver on the next throttled tick.
            QuiverArrows = B("9 - Quiver", "Arrows shown", null, null, 6,
                "How many arrows stick out of the quiver.",
                "Quantas flechas aparecem saindo da aljava.",
                new AcceptableValueRange<int>(1, 10));
            // The default offset is written in meters on the upper-back axes the description
            // names. Along with QuiverRotation and QuiverScale, it has no old name to migrate
            // from.
            QuiverPosition = B("9 - Quiver", "Position", null, null,
                new Vector3(0.12f, 0.02f, -0.03f),
                "Quiver position relative to the upper back, in meters (x = right, y = up, z = forward).",
                "Posição da aljava nas costas, em metros (x = direita, y = cima, z = frente).");
            QuiverRotation = B("9 - Quiver", "Rotation", null, null,
                new Vector3(0f, 0f, -25f),
                "Quiver rotation in degrees (z = lean to the side).",
                "Rotação da aljava em graus (z = inclinação pro lado).");
            QuiverScale = B("9 - Quiver", "Size", null, null, 1f,
                "Quiver size multiplier.",
                "Multiplicador do tamanho da aljava.",
                new AcceptableValueRange<float>(0.5f, 2f));

            // Runs after every entry, including the axe height fix, has had its chance to migrate.
            // Handlers are attached only after this step, so the values set during migration never
            // raise the redraw flag. Entries left out of the list below change no visuals through
            // this path. Examples are the keys, the wheel, reload, hide and shield-equip options.
            DropMigrated();

            // mudou no config -> refaz o visual
            foreach (ConfigEntryBase e in new ConfigEntryBase[]
            {
                Enabled, OnlyMarked, ShowExtras, MaxExtras, CrossBigWeapons, HolsterTools,
                OneHandOnHip, UseLeftHip, HipSideByType, ClubsOnBack, ClubBackPosition, ClubBackRotation, HipTiltBack,
                HipRollOut, HipUp, HipForward, HipInward,
                AxeHeadUp, AxeTilt, AxeUp, AxeForward, AxeInward, AxeRoll,
                KnifeTilt, KnifeRoll, KnifeInward, KnifeUp, KnifeForward,
                HipPositionOffset, HipRotationOffset, ShowInMenu, MenuFreeHands,
                QuiverEnabled, QuiverArrows, QuiverPosition, QuiverRotation, QuiverScale,
                ShieldStraighten, ShieldPosition, ShieldRotation
            })
                SubscribeChanged(e, RequestRedraw);
        }

        /// <summary>
        /// Looks the event up by name on the entry's runtime type. This lets one loop handle
        /// entries of different value types that are stored as ConfigEntryBase.
        /// </summary>
        private static void SubscribeChanged(ConfigEntryBase entry, System.Action action)
        {
            System.Reflection.EventInfo ev = entry.GetType().GetEvent("SettingChanged");
            // If no event is found, the entry is silently left without a handler, and changes to
            // it never request a redraw.
            if (ev == null) return;
            // Ignores the sender and the event arguments. Every listed entry causes the same
            // single action, no matter which one changed.
            System.EventHandler handler = (_, __) => action();
            ev.AddEventHandler(entry, handler);
        }

        // Bind + migração dos nomes antigos em uma linha só
        // (o valor velho, se existir, substitui o padrão pelo próprio binding:
        //  assim o arquivo do jogador ganha a entrada nova, sem "orphan").
        private static ConfigEntry<T> B<T>(string section, string key,
            string oldSection, string oldKey, T def,
            string en, string pt, AcceptableValueBase range = null)
        {
            // The description joins the English and Portuguese texts with a blank line between
            // them. A null range means no acceptable-value limit is attached.
            var entry = _cfg.Bind(section, key, def,
                new ConfigDescription(en + "\n\nPT-BR: " + pt, range));
            // Migration happens only when the new key is absent from the saved file. A value the
            // player already saved under the current name always wins over the old one. A null old
            // section skips the whole lookup.
            if (!Has(section, key) && oldSection != null
                && TryOld(oldSection, oldKey, out string oldVal))
            {
                try
                {
                    // Parses the old text with the entry's own type converter. If the text is
                    // invalid it throws, the catch below keeps the default, and the old name is
                    // not queued.
                    entry.SetSerializedValue(oldVal);
                    // Added only after a successful copy. DropMigrated then removes exactly the
                    // old names whose values now live under the new key.
                    _migrated.Add(new ConfigDefinition(oldSection, oldKey));
                }
                catch { /* valor antigo inválido: usa o padrão */ }
            }
            // The same entry is returned whether or not a value was copied, so callers store it in
            // the field straight away.
            return entry;
        }

        /// <summary>
        /// Answers from the file snapshot, not from the bound entries. A key counts as present only
        /// if it was in the file when Bind started.
        /// </summary>
        private static bool Has(string section, string key)
        {
            // Section and key must match exactly, including case, because the dictionaries use the
            // default string comparison.
            return _oldValues != null
                && _oldValues.TryGetValue(section, out var sec)
                && sec.ContainsKey(key);
        }

        /// <summary>
        /// Same lookup as Has, but also hands back the raw saved text, for example "0.141" or
        /// "true".
        /// </summary>
        private static bool TryOld(string section, string key, out string value)
        {
            // Set to null first, so a false result always comes with a null value, even when the
            // section exists but the key does not.
            value = null;
            return _oldValues != null
                && _oldValues.TryGetValue(section, out var sec)
                && sec.TryGetValue(key, out value);
        }

        /// <summary>
        /// Removes the migrated old names from the entries that the config file keeps but no
        /// binding claims, then saves. Old names cleared this way are not written back into the
        /// file.
        /// </summary>
        private static void DropMigrated()
        {
            // With nothing migrated, the file is neither touched nor saved.
            if (_migrated.Count == 0) return;
            try
            {
                // tira da sessão atual e regrava o arquivo só com os nomes novos
                var orphans = HarmonyLib.AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                    ?.GetValue(_cfg) as Dictionary<ConfigDefinition, string>;
                // If the property cannot be found, nothing is removed, but the file is still saved
                // and the count is still logged.
                if (orphans != null)
                    foreach (var definition in _migrated) orphans.Remove(definition);
                // Rewrites the file with the current bound values, which also stores the values
                // just migrated under the new names.
                _cfg.Save();
                // The count includes every queued old name. That covers the old axe height key
                // even when its value was not used.
                Plugin.Log.LogInfo("Config: " + _migrated.Count
                    + " opções migradas pros nomes novos.");
            }
            catch (System.Exception e)
            {
                // A failure is only logged, so Bind goes on to attach the redraw handlers either
                // way.
                Plugin.Log.LogWarning("Config: não deu pra limpar as opções antigas: " + e.Message);
            }
        }

        // lê o .cfg cru (seção -> chave -> valor serializado)
        private static Dictionary<string, Dictionary<string, string>> ReadFile(string path)
        {
            // Always returns a dictionary, never null. A missing or unreadable file gives an empty
            // or partly filled one, which makes every Has check false for what was not read.
            var all = new Dictionary<string, Dictionary<string, string>>();
            try
            {
                // With no file, there is nothing to migrate and every entry keeps its default.
                if (!System.IO.File.Exists(path)) return all;
                // Keys that appear before any section header are stored under the empty section
                // name, which no entry here asks for.
                string section = "";
                foreach (string raw in System.IO.File.ReadAllLines(path))
                {
                    // Surrounding whitespace is trimmed first, so indented lines and headers are
                    // recognized the same way.
                    string line = raw.Trim();
                    // Blank lines and lines starting with # are skipped, so the config file's own
                    // description comments never become keys.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // Strips the square brackets. For example, "[4 - Hip]" becomes the section
                        // "4 - Hip".
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    // The split is at the first equals sign, so a value that contains '=' keeps
                    // it.
                    int eq = line.IndexOf('=');
                    // Lines without '=' are skipped, and so are lines that start with it, since
                    // those would give an empty key.
                    if (eq <= 0) continue;
                    // A section's inner dictionary is created the first time one of its keys is
                    // seen. Sections with no key lines are never added.
                    if (!all.TryGetValue(section, out var sec))
                        all[section] = sec = new Dictionary<string, string>();
                    // The key and the value are both trimmed. For example, "Height = 0.141" stores
                    // "Height" with "0.141". A repeated key keeps its last value.
                    sec[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch { /* migração é best-effort */ }
            // Also reached after the catch, so an error partway through returns the sections and
            // keys read up to that point.
            return all;
        }
    }
}
