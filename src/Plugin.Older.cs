/*
 * Sets up a BepInEx plugin: Awake binds the settings to their own config file, initializes
 * VanillaAccess and then applies the assembly's Harmony patch classes. Update runs the hotkey,
 * wheel and extra-holster logic once per frame, in that order, and OnDestroy removes every patch
 * this plugin applied.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;

namespace ValheimHolster
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("welvetor.valheimmenu", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("valheim.races", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "welvetor.ValheimHolster";
        public const string ModName = "ValheimHolster";
        public const string ModVersion = "1.0.4";

        /// <summary>
        /// Both are set first in Awake, before anything else runs, so code called from config
        /// binding or patching can already log.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Binding happens before any patch is applied, so the patched methods, which read
            // HolsterConfig values, find them bound.
            HolsterConfig.Bind(CreateConfig());
            VanillaAccess.Init();

            _harmony = new Harmony(ModGuid);
            // Each class marked [HarmonyPatch] is patched on its own inside try, so one class that
            // fails to apply is logged and the rest still load.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                    continue;
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    Log.LogError("Falha ao aplicar " + type.Name + ": " + e.Message);
                }
            }

            Log.LogInfo(ModName + " " + ModVersion + " carregado.");
        }

        private ConfigFile CreateConfig()
        {
            string dir = Path.Combine(BepInEx.Paths.ConfigPath, ModName);
            Directory.CreateDirectory(dir);
            // The file is config/ValheimHolster/ValheimHolster.cfg; the second argument makes
            // BepInEx write it out at once.
            ConfigFile file = new ConfigFile(Path.Combine(dir, ModName + ".cfg"), true, Info.Metadata);

            // BaseUnityPlugin.Config has no public setter in 5.x, but its backing field is named after the
            // property.
            var field = AccessTools.Field(typeof(BaseUnityPlugin), "<Config>k__BackingField");
            if (field != null)
                field.SetValue(this, file);
            else
                Log.LogWarning("Não deu pra trocar a Config do plugin — o Configuration Manager pode não mostrar as opções.");
            return file;
        }

        private void Update()
        {
            HolsterLogic.HandleHotkeys();
            HolsterWheel.Tick();
            ExtraHolster.Tick();
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that threw before the Harmony instance was created.
            _harmony?.UnpatchSelf();
        }
    }
}
