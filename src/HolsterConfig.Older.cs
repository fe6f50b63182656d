/*
 * Declares the mod's BepInEx options and binds them in one fixed order inside Bind. Before any
 * entry is bound, the raw config file is read into a section → key → text map. That map lets an
 * option whose section or key was renamed copy its value from the old name once. Old definitions
 * that were copied are then removed from the ConfigFile's orphaned entries and the file is saved.
 * A chosen subset of entries also gets a SettingChanged handler that bumps VisualRevision and
 * refreshes the holstered visuals. All public fields stay null until Bind has run, so nothing may
 * read them earlier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimHolster
{
    /// <summary>
    /// Options of the mod config.
    /// </summary>
    public static class HolsterConfig
    {
        //=====================================================================================
        // GENERAL
        //=====================================================================================
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Bound with no old name, so it never takes a value from a renamed key; it starts at
        /// TextLanguage.Auto unless the file already holds it.
        /// </summary>
        public static ConfigEntry<TextLanguage> Language;
        public static ConfigEntry<bool> DebugLog;

        //=====================================================================================
        // BODY
        //=====================================================================================
        public static ConfigEntry<KeyCode> MarkKey;
        public static ConfigEntry<bool> OnlyMarked;
        public static ConfigEntry<bool> HolsterOnSwap;
        public static ConfigEntry<bool> ShowExtras;
        /// <summary>
        /// Limited to 0..10 by the AcceptableValueRange passed in Bind, so a larger number in the
        /// file is clamped by BepInEx rather than used.
        /// </summary>
        public static ConfigEntry<int> MaxExtras;
        public static ConfigEntry<bool> CrossBigWeapons;
        public static ConfigEntry<bool> HolsterTools;
        public static ConfigEntry<bool> ShowTooltip;
        public static ConfigEntry<bool> SmoothMotion;
        /// <summary>
        /// Seconds, limited to 0.1..1.0 when bound; the default is 0.3.
        /// </summary>
        public static ConfigEntry<float> MotionDuration;
        public static ConfigEntry<bool> HideWhenSitting;
        public static ConfigEntry<bool> HideWhenSleeping;
        public static ConfigEntry<bool> HideWhenSwimming;
        public static ConfigEntry<bool> HideIndoors;

        //=====================================================================================
        // HIDE KEY (R)
        //=====================================================================================
        public static ConfigEntry<bool> SwapWithHideKey;
        public static ConfigEntry<bool> DoubleTapEmpty;
        /// <summary>
        /// Seconds, limited to 0.15..0.6 when bound; with the default of 0.28, two taps 0.2 s apart
        /// fall inside the window and 0.35 s apart do not.
        /// </summary>
        public static ConfigEntry<float> DoubleTapWindow;
        public static ConfigEntry<bool> WheelEnabled;
        public static ConfigEntry<float> WheelHoldTime;
        public static ConfigEntry<bool> WheelOnlyMarked;
        public static ConfigEntry<bool> WheelGamepad;

        //=====================================================================================
        // HIP
        //=====================================================================================
        public static ConfigEntry<bool> OneHandOnHip;
        public static ConfigEntry<bool> UseLeftHip;
        /// <summary>
        /// Degrees in -90..90; the hip offsets below are meters in -0.30..0.30, while the two
        /// Vector3 fine-tune entries are bound without any range.
        /// </summary>
        public static ConfigEntry<float> HipTiltBack;
        public static ConfigEntry<float> HipRollOut;
        public static ConfigEntry<float> HipUp;
        public static ConfigEntry<float> HipForward;
        public static ConfigEntry<float> HipInward;
        public static ConfigEntry<bool> AxeHeadUp;
        public static ConfigEntry<float> AxeTilt;
        public static ConfigEntry<float> AxeUp;
        public static ConfigEntry<float> KnifeTilt;
        public static ConfigEntry<float> KnifeRoll;
        public static ConfigEntry<float> KnifeInward;
        public static ConfigEntry<float> KnifeUp;
        public static ConfigEntry<float> KnifeForward;
        /// <summary>
        /// Vector3 entries carry no AcceptableValueRange, so any value the file holds is accepted
        /// as is.
        /// </summary>
        public static ConfigEntry<Vector3> HipPositionOffset;
        public static ConfigEntry<Vector3> HipRotationOffset;

        //=====================================================================================
        // SHIELD
        //=====================================================================================
        public static ConfigEntry<bool> AutoEquipShield;
        public static ConfigEntry<bool> NoShieldWithAxe;
        public static ConfigEntry<bool> AutoUnequipShield;

        //=====================================================================================
        // HOTBAR
        //=====================================================================================
        public static ConfigEntry<bool> LockHotbar;

        //=====================================================================================
        // MENU
        //=====================================================================================
        public static ConfigEntry<bool> ShowInMenu;
        public static ConfigEntry<bool> MenuFreeHands;

        //=====================================================================================
        // RELOAD
        //=====================================================================================
        public static ConfigEntry<bool> KeepLoaded;
        public static ConfigEntry<bool> ReloadWhileRunning;
        public static ConfigEntry<bool> ReloadNeedsAmmo;
        /// <summary>
        /// Multiplier in 0.25..5, where 1 is the base speed.
        /// </summary>
        public static ConfigEntry<float> ReloadSpeed;

        //=====================================================================================
        // QUIVER
        //=====================================================================================
        public static ConfigEntry<bool> QuiverEnabled;
        /// <summary>
        /// Limited to 1..10 when bound, so the quiver always shows at least one arrow.
        /// </summary>
        public static ConfigEntry<int> QuiverArrows;
        public static ConfigEntry<Vector3> QuiverPosition;
        public static ConfigEntry<Vector3> QuiverRotation;
        public static ConfigEntry<float> QuiverScale;

        //=====================================================================================

        private static ConfigFile _cfg;
        /// <summary>
        /// Snapshot of the file as text before binding: section name → key → trimmed value. Has and
        /// TryOld read only this snapshot, never the live entries.
        /// </summary>
        private static Dictionary< string, Dictionary<string, string> > _oldValues;
        /// <summary>
        /// Old definitions whose values were copied into new entries; DropMigrated removes each of
        /// them from the orphaned entries so Save stops writing them back.
        /// </summary>
        private static readonly List<ConfigDefinition> _migrated = new List<ConfigDefinition>();

        /// <summary>
        /// Counter that starts at 0 and is only ever incremented, once per change of a subscribed
        /// entry. Code that stored an earlier value can compare it with this one to tell that a
        /// visual option changed since.
        /// </summary>
        public static int VisualRevision { get; private set; }

        /// <summary>
        /// Fills every public entry. The file is read first, the entries are then bound in
        /// declaration order, migrated old keys are then dropped, and visual handlers are attached
        /// last.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // One shared callback for every visual entry. It bumps the revision first, so anything
            // rebuilt during the refresh already sees the new value. It then refreshes the visuals
            // and marks the extra holster state dirty.
            System.Action Visual = () =>
            {
                VisualRevision++;
                VanillaAccess.RefreshAllVisuals();
                ExtraHolster.MarkDirty();
            };

            _cfg = cfg;
            // Read before the first _cfg.Bind, because binding can save defaults into the file. A
            // later read would then see new keys that the user never set, and no migration would
            // happen.
            _oldValues = ReadFile(cfg.ConfigFilePath);


            // Example of migration: the file has "[1 - Geral]" with "Ativado = false" and no "[1 -
            // General]" key "Enabled". Enabled is then bound with default true, receives "false"
            // from the old key, and "1 - Geral/Ativado" is queued for removal.
            Enabled = B("1 - General", "Enabled", "1 - Geral", "Ativado", true,
                "Turns the mod on/off.", "Liga/desliga o mod.");

            // Passing null for the old section turns migration off for this entry, because B
            // checks oldSection before looking anything up.
            Language = B("1 - General", "Language", null, null, TextLanguage.Auto,
                "Language of the in-game texts (messages, tooltip, wheel). Auto = follows the game language.",
                "Idioma dos textos do jogo (mensagens, tooltip, roda). Auto = segue o idioma do jogo.");

            DebugLog = B("1 - General", "Debug log", "1 - Geral", "Log detalhado", false,
                "Writes what the mod is doing (marking, attach points) to LogOutput.log. Useful for bug reports.",
                "Escreve no LogOutput.log o que o mod está fazendo (marcação, encaixes). Útil pra reportar problemas.");


            //-------------- CORPO ---------------------

            MarkKey = B("2 - Body", "Mark key", "2 - Corpo", "Tecla marcar", KeyCode.H,
                "With the inventory open, hover a weapon and press this key to mark/unmark it. "
                + "Marked weapons stay on your body and show up in the wheel.",
                "Com o inventário aberto, passe o mouse numa arma e aperte essa tecla pra marcar/desmarcar. "
                + "Armas marcadas ficam no corpo e entram na roda.");

            OnlyMarked = B("2 - Body", "Only marked weapons on body", "2 - Corpo", "So armas marcadas ficam no corpo", true,
                "On: only marked weapons hang on your body; the rest just leave your hands. "
                + "Off: any swapped weapon stays on the body.",
                "Ligado: só armas marcadas ficam penduradas no corpo; as outras simplesmente saem da mão. "
                + "Desligado: qualquer arma trocada fica no corpo.");

            HolsterOnSwap = B("2 - Body", "Holster on swap", "2 - Corpo", "Guardar ao trocar de arma", true,
                "When you equip another weapon, the one in your hand goes to your body instead of vanishing.",
                "Ao equipar outra arma, a que estava na mão vai pro corpo em vez de sumir.");

            ShowExtras = B("2 - Body", "Show all marked weapons", "2 - Corpo", "Mostrar todas as marcadas", true,
                "Shows every marked weapon on your body, not just the two the game keeps.",
                "Mostra no corpo todas as armas marcadas, não só as duas que o jogo guarda.");

            // The optional last argument is the range. BepInEx uses it both to clamp stored values
            // and to show the limits in the file's comment.
            MaxExtras = B("2 - Body", "Max extra weapons", "2 - Corpo", "Maximo de armas extras", 10,
                "How many extra marked weapons can show on your body (one per free spot).",
                "Quantas armas marcadas extras podem aparecer no corpo (uma por encaixe livre).",
                new AcceptableValueRange<int>(0, 10));

            CrossBigWeapons = B("2 - Body", "Cross big weapons", "2 - Corpo", "Cruzar armas grandes", true,
                "Two big weapons (staff, greatsword, atgeir, bow...) on the same spot are crossed in an X on your back.",
                "Duas armas grandes (cajado, espadão, atgeir, arco...) no mesmo lugar ficam cruzadas em X nas costas.");

            HolsterTools = B("2 - Body", "Tools on body", "2 - Corpo", "Ferramentas no corpo", false,
                "Tools (hammer, hoe, cultivator, pickaxe, fishing rod, torch) can also stay on your body. "
                + "Off: tools never stay on the body.",
                "Ferramentas (martelo, enxada, cultivador, picareta, vara de pesca, tocha) também podem ficar no corpo. "
                + "Desligado: ferramentas nunca ficam no corpo.");

            ShowTooltip = B("2 - Body", "Show in tooltip", "2 - Corpo", "Mostrar no tooltip", true,
                "Shows in the weapon tooltip whether it is marked.",
                "Mostra no tooltip da arma se ela está marcada.");

            SmoothMotion = B("2 - Body", "Smooth motion", "2 - Corpo", "Animacao suave", true,
                "Weapons slide from your hand to your body (and back), grow in when they come from the inventory and shrink out when they go back.",
                "A arma desliza da mão pro corpo (e do corpo pra mão), cresce quando sai do inventário e encolhe quando volta pra ele.");

            MotionDuration = B("2 - Body", "Motion duration", "2 - Corpo", "Duracao da animacao", 0.3f,
                "Seconds a weapon takes to go from your hand to your body.",
                "Segundos que a arma leva pra ir da mão pro corpo.",
                new AcceptableValueRange<float>(0.1f, 1.0f));

            // The four hide options have no old names, so a file written with other names keeps
            // those keys as orphans and these start at their defaults.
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


            //-------------- TECLA R ---------------------

            SwapWithHideKey = B("3 - Hide key (R)", "Tap swaps weapon", "3 - Tecla R", "Toque troca de arma", true,
                "A tap on R swaps the weapon in your hand with the one you used before.",
                "Um toque no R troca a arma da mão pela que estava antes.");

            DoubleTapEmpty = B("3 - Hide key (R)", "Double tap empties hands", "3 - Tecla R", "Dois toques esvaziam a mao", true,
                "Two quick taps on R empty your hands (marked weapons go to your body). "
                + "When on, a single tap waits a moment to see if a second one comes.",
                "Dois toques rápidos no R tiram tudo da mão (o que estiver marcado vai pro corpo). "
                + "Ligado, o toque simples espera um instante pra ver se vem o segundo.");

            // Range 0.15..0.6; a migrated value outside it is clamped like any other.
            DoubleTapWindow = B("3 - Hide key (R)", "Double tap window", "3 - Tecla R", "Tempo entre os dois toques", 0.28f,
                "Seconds between the two taps.",
                "Segundos entre os dois toques.",
                new AcceptableValueRange<float>(0.15f, 0.6f));

            WheelEnabled = B("3 - Hide key (R)", "Hold opens wheel", "3 - Tecla R", "Segurar abre a roda", true,
                "Holding R opens the weapon wheel: move the mouse sideways (or scroll) to spin, release to equip, "
                + "right click cancels. With ValheimDualWield: left/right click picks the hand, middle click cancels.",
                "Segurar o R abre a roda de armas: mouse pros lados (ou scroll) gira, soltar equipa, "
                + "botão direito cancela. Com o ValheimDualWield: botão esquerdo/direito escolhe a mão, o do meio cancela.");

            WheelHoldTime = B("3 - Hide key (R)", "Hold time", "3 - Tecla R", "Tempo segurando", 0.25f,
                "Seconds holding R until the wheel opens.",
                "Segundos segurando o R até a roda abrir.",
                new AcceptableValueRange<float>(0.1f, 1.0f));

            WheelOnlyMarked = B("3 - Hide key (R)", "Wheel only marked weapons", "3 - Tecla R", "Roda so com armas marcadas", true,
                "On: the wheel shows marked weapons (and the ones on your body). Off: every weapon in the inventory.",
                "Ligado: a roda mostra as armas marcadas (e as que estão guardadas). Desligado: todas as armas do inventário.");

            WheelGamepad = B("3 - Hide key (R)", "Gamepad wheel", null, null, true,
                "Gamepad: hold the hide button to open the wheel, aim with the right stick, release to equip, B cancels.",
                "Controle: segure o botão de guardar pra abrir a roda, aponte com o analógico direito, solte pra equipar, B cancela.");


            //-------------- QUADRIL ---------------------

            OneHandOnHip = B("4 - Hip", "One-handed on hip", "4 - Quadril", "Arma de uma mao no quadril", true,
                "Swords, axes, maces and knives (not spears) sit on your hip instead of your back.",
                "Espadas, machados, maças e facas (lanças não) ficam na cintura em vez das costas.");

            UseLeftHip = B("4 - Hip", "Use both sides", "4 - Quadril", "Usar os dois lados", true,
                "The second marked one-handed weapon goes on the other hip.",
                "A segunda arma de uma mão marcada vai pro outro lado do quadril.");

            // A positive default of 35 tips the blade back and the handle forward; 0 leaves it
            // straight.
            HipTiltBack = B("4 - Hip", "Tilt back", "4 - Quadril", "Inclinacao pra tras", 35f,
                "Tilt in degrees. Positive = tip back and handle forward; 0 = straight.",
                "Graus de inclinação. Positivo = ponta pra trás e cabo pra frente; 0 = reta.",
                new AcceptableValueRange<float>(-90, 90));

            HipRollOut = B("4 - Hip", "Roll out", "4 - Quadril", "Giro pra fora", 0f,
                "Sideways roll in degrees. Positive = tip away from the leg (mirrored on both sides); 0 = straight.",
                "Graus de giro lateral. Positivo = ponta se afasta da perna (espelhado nos dois lados); 0 = reta.",
                new AcceptableValueRange<float>(-45, 45));

            HipUp = B("4 - Hip", "Height", "4 - Quadril", "Altura", 0.08f,
                "Meters to raise (positive) or lower the hip weapon.",
                "Metros pra subir (positivo) ou descer a arma da cintura.",
                new AcceptableValueRange<float>(-0.30f, 0.30f));

            HipForward = B("4 - Hip", "Forward", "4 - Quadril", "Frente", 0.06f,
                "Meters to move the hip weapon forward (positive) or back.",
                "Metros pra levar a arma da cintura pra frente (positivo) ou pra trás.",
                new AcceptableValueRange<float>(-0.30f, 0.30f));

            HipInward = B("4 - Hip", "Closer to body", "4 - Quadril", "Aproximar do corpo", 0.05f,
                "Meters the hip weapon is pulled toward the body (positive) or pushed away.",
                "Metros que a arma da cintura é puxada pra perto do corpo (positivo) ou afastada.",
                new AcceptableValueRange<float>(-0.30f, 0.30f));

            // Axe options have no old names; only the shared hip and knife options carry
            // Portuguese predecessors.
            AxeHeadUp = B("4 - Hip", "Axe and mace - head up", null, null, true,
                "Axes and maces hang head up, like through a belt loop. Off: same pose as swords.",
                "Machados e maças ficam com a cabeça pra cima, como num passador do cinto. Desligado: mesma posição das espadas.");

            AxeTilt = B("4 - Hip", "Axe and mace - tilt", null, null, 20f,
                "Tilt in degrees for head-up axes and maces. Positive = head forward, handle back.",
                "Inclinação dos machados e maças de cabeça pra cima. Positivo = cabeça pra frente, cabo pra trás.",
                new AcceptableValueRange<float>(-90, 90));

            AxeUp = B("4 - Hip", "Axe and mace - height", null, null, 0f,
                "Meters to raise (positive) or lower head-up axes and maces.",
                "Metros pra subir (positivo) ou descer os machados e maças.",
                new AcceptableValueRange<float>(-0.30f, 0.30f));

            KnifeTilt = B("4 - Hip", "Knife - tilt", "4 - Quadril", "Faca - inclinacao", 10f,
                "Tilt for knives only (positive = tip back).",
                "Inclinação só da faca (positivo = ponta pra trás).",
                new AcceptableValueRange<float>(-90, 90));

            KnifeRoll = B("4 - Hip", "Knife - roll out", "4 - Quadril", "Faca - giro pra fora", 0f,
                "Sideways roll for knives only (positive = tip away from the leg).",
                "Giro lateral só da faca (positivo = ponta se afasta da perna).",
                new AcceptableValueRange<float>(-45, 45));

            KnifeInward = B("4 - Hip", "Knife - closer to thigh", "4 - Quadril", "Faca - aproximar da coxa", 0.03f,
                "Meters the knife is pulled toward the leg.",
                "Metros que a faca é puxada pra perto da perna.",
                new AcceptableValueRange<float>(-0.30f, 0.30f));

            KnifeUp = B("4 - Hip", "Knife - height", "4 - Quadril", "Faca - altura", 0.06f,
                "Meters to raise (positive) or lower the knife.",
                "Metros pra subir (positivo) ou descer a faca.",
                new AcceptableValueRange<float>(-0.30f, 0.30f));

            KnifeForward = B("4 - Hip", "Knife - forward", "4 - Quadril", "Faca - frente", 0f,
                "Meters to move the knife forward (positive) or back.",
                "Metros pra levar a faca pra frente (positivo) ou pra trás.",
                new AcceptableValueRange<float>(-0.30f, 0.30f));

            // Default Vector3.zero, meaning no extra offset on top of the computed hip pose.
            HipPositionOffset = B("4 - Hip", "Position fine-tune", "4 - Quadril", "Ajuste de posicao", Vector3.zero,
                "Fine position tweak (the other side is mirrored).",
                "Ajuste fino da posição (o outro lado é espelhado).");

            HipRotationOffset = B("4 - Hip", "Rotation fine-tune", "4 - Quadril", "Ajuste de rotacao", Vector3.zero,
                "Fine rotation tweak, in degrees.",
                "Ajuste fino da rotação, em graus.");


            //-------------- ESCUDO ---------------------

            AutoEquipShield = B("5 - Shield", "Shield with one-handed weapon", "5 - Escudo", "Escudo junto com arma de uma mao", true,
                "When you take a one-handed weapon with an empty left hand, the strongest shield in your inventory comes along.",
                "Ao pegar uma arma de uma mão com a mão esquerda vazia, o escudo mais forte do inventário vem junto.");

            NoShieldWithAxe = B("5 - Shield", "Except with axe", "5 - Escudo", "Exceto com machado", true,
                "Axes don't pull the shield (so you can chop trees without the movement penalty).",
                "Machado não puxa o escudo (pra cortar árvore sem a penalidade de movimento).");

            AutoUnequipShield = B("5 - Shield", "Shield follows weapon", "5 - Escudo", "Escudo acompanha a arma", true,
                "When the one-handed weapon leaves your hand, the shield goes with it (to your back if marked).",
                "Quando a arma de uma mão sai da mão, o escudo sai junto (e vai pras costas se estiver marcado).");


            //-------------- HOTBAR ---------------------

            LockHotbar = B("6 - Hotbar", "Number only equips", "6 - Hotbar", "Numero so equipa", false,
                "Pressing the hotbar number of a weapon already in your hand doesn't take it out of your hand.",
                "Apertar o número da hotbar de uma arma que já está na mão não tira ela da mão.");


            //-------------- MENU INICIAL ---------------------

            ShowInMenu = B("7 - Menu", "Show weapons in menu", "7 - Menu", "Mostrar armas no menu", true,
                "Main menu characters (preview and the ValheimMenu campfire) show their marked weapons on the body.",
                "Os personagens do menu (preview e fogueira do ValheimMenu) aparecem com as armas marcadas no corpo.");

            MenuFreeHands = B("7 - Menu", "Free hands in menu", "7 - Menu", "Maos livres no menu", true,
                "In the menu, the equipped weapon leaves the hand: if marked, it shows on the body.",
                "No menu, a arma equipada sai da mão: se estiver marcada, aparece no corpo.");


            //-------------- RECARGA ---------------------

            KeepLoaded = B("8 - Reload", "Stay loaded when holstered", "8 - Recarga", "Continua carregada ao guardar", true,
                "A crossbow (or any weapon that needs reloading) put away loaded stays loaded when it comes back to your hand.",
                "Besta (ou qualquer arma que precisa recarregar) guardada carregada continua carregada quando volta pra mão.");

            ReloadWhileRunning = B("8 - Reload", "Reload while running", "8 - Recarga", "Recarregar correndo", true,
                "You can run while reloading, without cancelling the reload or slowing down.",
                "Dá pra correr enquanto recarrega, sem cancelar a recarga e sem ficar andando devagar.");

            ReloadNeedsAmmo = B("8 - Reload", "Reload only with ammo", "8 - Recarga", "So recarrega com municao", true,
                "The crossbow only starts reloading if you have bolts (or its ammo) in the inventory.",
                "A besta só começa a recarregar se você tiver virote (ou a munição dela) no inventário.");

            ReloadSpeed = B("8 - Reload", "Reload speed", "8 - Recarga", "Velocidade de recarga", 1f,
                "Reload speed multiplier. 1 = normal, 2 = twice as fast, 0.5 = half.",
                "Multiplicador da velocidade de recarga. 1 = normal, 2 = duas vezes mais rápido, 0.5 = metade.",
                new AcceptableValueRange<float>(0.25f, 5f));


            //-------------- ALJAVA ---------------------

            QuiverEnabled = B("9 - Quiver", "Show quiver", null, null, true,
                "A quiver shows on your back when you carry a marked (or equipped) bow or crossbow, "
                + "with the arrows/bolts you have (empty if you have none).",
                "Uma aljava aparece nas costas quando você leva um arco ou besta marcado (ou na mão), "
                + "com as flechas/virotes que você tem (vazia se não tiver nenhuma).");

            QuiverArrows = B("9 - Quiver", "Arrows shown", null, null, 6,
                "How many arrows stick out of the quiver.",
                "Quantas flechas aparecem saindo da aljava.",
                new AcceptableValueRange<int>(1, 10));

            // Default offset in meters: 0.12 right, 0.02 up, 0.03 back, using the axes stated in
            // the description.
            QuiverPosition = B("9 - Quiver", "Position", null, null, new Vector3(0.12f, 0.02f, -0.03f),
                "Quiver position relative to the upper back, in meters (x = right, y = up, z = forward).",
                "Posição da aljava nas costas, em metros (x = direita, y = cima, z = frente).");

            QuiverRotation = B("9 - Quiver", "Rotation", null, null, new Vector3(0f, 0f, -25f),
                "Quiver rotation in degrees (z = lean to the side).",
                "Rotação da aljava em graus (z = inclinação pro lado).");

            QuiverScale = B("9 - Quiver", "Size", null, null, 1f,
                "Quiver size multiplier.",
                "Multiplicador do tamanho da aljava.",
                new AcceptableValueRange<float>(0.5f, 2f));


            //----------------------------------------

            DropMigrated();

            // Only the entries in this array trigger the Visual callback when they change. Changes
            // to every other entry, such as the wheel, hide, shield, hotbar and reload options, do
            // not refresh visuals from here. DropMigrated has already run by this point, so every
            // B call has had its chance to queue an old key.
            foreach (ConfigEntryBase c in new ConfigEntryBase[] {
                Enabled, OnlyMarked, ShowExtras, MaxExtras, CrossBigWeapons, HolsterTools,
                OneHandOnHip, UseLeftHip, HipTiltBack, HipRollOut, HipUp, HipForward, HipInward,
                AxeHeadUp, AxeTilt, AxeUp, KnifeTilt, KnifeRoll, KnifeInward, KnifeUp, KnifeForward,
                HipPositionOffset, HipRotationOffset,
                ShowInMenu, MenuFreeHands,
                QuiverEnabled, QuiverArrows, QuiverPosition, QuiverRotation, QuiverScale
            })
                SubscribeChanged(c, Visual);
        }

        //=====================================================================================

        private static void SubscribeChanged(ConfigEntryBase entry, System.Action action)
        {
            // The event is looked up on the entry's runtime type. That lets one loop attach a
            // handler to ConfigEntry<bool>, <int>, <float> and <Vector3> alike without a cast per
            // type. If no event of that name exists, the entry is silently left unsubscribed.
            System.Reflection.EventInfo ev = entry.GetType().GetEvent("SettingChanged");
            if (ev == null)
                return;

            // SettingChanged uses the EventHandler signature, so sender and arguments are
            // discarded and only the Action runs.
            System.EventHandler handler = (System.EventHandler)((_, __) => action());
            ev.AddEventHandler(entry, handler);
        }

        /// <summary>
        /// Reads an option under its new name. If the new name was never used but an old name
        /// was, the old value is carried over once and the old entry is dropped afterwards.
        /// </summary>
        private static ConfigEntry<T> B<T>(string section, string key, string oldSection, string oldKey,
            T def, string en, string pt, AcceptableValueBase range = null)
        {
            // The description joins the English text, a blank line, and the Portuguese text after
            // a "PT-BR:" prefix. The range, if any, is stored with it so BepInEx validates the
            // value.
            ConfigEntry<T> entry = _cfg.Bind(section, key, def,
                new ConfigDescription(en + "\n\nPT-BR: " + pt, range));

            // Migration happens only if the new key was absent from the file snapshot, an old
            // section was given, and the old key exists. A value the user already saved under the
            // new name is therefore never overwritten by an old one.
            if (!Has(section, key) && oldSection != null && TryOld(oldSection, oldKey, out string old))
            {
                // A value that fails to convert must not break binding. In that case the entry
                // keeps what Bind gave it, and the old key is not queued.
                try
                {
                    // The old key is queued only after SetSerializedValue returns, so a failed
                    // conversion leaves the old line in place.
                    entry.SetSerializedValue(old);
                    _migrated.Add(new ConfigDefinition(oldSection, oldKey));
                }
                catch { }
            }

            return entry;
        }

        /// <summary>
        /// True only when the snapshot holds this exact section and key, whatever its value is,
        /// even an empty one.
        /// </summary>
        private static bool Has(string section, string key)
        {
            return _oldValues != null && _oldValues.TryGetValue(section, out var s) && s.ContainsKey(key);
        }

        /// <summary>
        /// Unlike Has, this also hands back the stored text; value stays null when the section or
        /// key is missing.
        /// </summary>
        private static bool TryOld(string section, string key, out string value)
        {
            value = null;
            return _oldValues != null && _oldValues.TryGetValue(section, out var s) && s.TryGetValue(key, out value);
        }

        private static void DropMigrated()
        {
            // Nothing was migrated, so the file is left as BepInEx wrote it and no extra save
            // happens.
            if (_migrated.Count == 0)
                return;

            // Reflection and saving can fail; the failure is logged as a warning so binding still
            // completes.
            try
            {
                // OrphanedEntries is not public, so it is reached by reflection. It holds file
                // lines that no bound entry claimed, and the old keys land there because they are
                // never bound. If the property cannot be found, the result is null and the orphans
                // survive the save.
                var orphans = HarmonyLib.AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                    ?.GetValue(_cfg) as Dictionary<ConfigDefinition, string>;

                if (orphans != null)
                    foreach (ConfigDefinition d in _migrated)
                        orphans.Remove(d);

                // Rewrites the file from the bound entries and the remaining orphans, so the
                // removed old keys disappear from disk.
                _cfg.Save();
                // The logged count is the number of queued old keys; with the Enabled example
                // above it would include 1 for "1 - Geral/Ativado".
                Plugin.Log.LogInfo($"Config: {_migrated.Count} opções migradas pros nomes novos.");
            }
            catch (Exception e)
            {
                // Values already copied into the new entries stay set even when the cleanup fails;
                // only the removal of the old lines is lost.
                Plugin.Log.LogWarning("Config: não deu pra limpar as opções antigas: " + e.Message);
            }
        }

        /// <summary>
        /// Minimal INI-style reader for the snapshot. A missing file gives an empty map. Any
        /// exception ends the read, but the sections and keys gathered before it are still
        /// returned.
        /// </summary>
        private static Dictionary< string, Dictionary<string, string> > ReadFile(string path)
        {
            var result = new Dictionary< string, Dictionary<string, string> >();

            try
            {
                if (!File.Exists(path))
                    return result;

                // Keys that appear before any "[...]" header are stored under the empty section
                // name.
                string section = "";

                foreach (string raw in File.ReadAllLines(path))
                {
                    // Lines are trimmed, so indented headers, comments and "key = value" lines are
                    // recognised the same as unindented ones.
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;

                    // A header must start with '[' and end with ']'. "[4 - Hip]" becomes section
                    // "4 - Hip", and every following key belongs to it until the next header.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }

                    int eq = line.IndexOf('=');
                    // Lines with no '=' are skipped, and so are lines whose '=' is the first
                    // character, since they would give an empty key.
                    if (eq <= 0)
                        continue;

                    // A section dictionary is created only when its first key arrives, so headers
                    // with no keys never appear in the result.
                    if (!result.TryGetValue(section, out var s))
                        result[section] = s = new Dictionary<string, string>();

                    // The split is at the first '=', so "a = b = c" stores key "a" with value "b =
                    // c". A key repeated within a section keeps its last value.
                    s[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch { }

            return result;
        }
    }
}
