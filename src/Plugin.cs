/*
 * BepInEx entry point. Awake binds the configuration to a file in its own folder, loads
 * localization and reloads it when the language setting changes, and prepares VanillaAccess. It
 * then applies each Harmony patch class separately, so one failing patch is logged without
 * stopping the rest. Update drives the per-frame ticks through an exception guard, and OnDestroy
 * removes every patch under this mod's Harmony ID.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimHolster
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("welvetor.valheimmenu", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("valheim.races", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "welvetor.ValheimHolster";
        public const string ModName = "ValheimHolster";
        public const string ModVersion = "1.0.9";

        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // The patches read HolsterConfig, so the configuration is bound before any patch is
            // applied.
            HolsterConfig.Bind(CreateConfig());
            Loc.Init();
            HolsterConfig.Language.SettingChanged += delegate { Loc.Reload(); };
            VanillaAccess.Init();

            _harmony = new Harmony(ModGuid);
            // Only types that carry HarmonyPatch are processed, and each gets its own try/catch.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    Log.LogError("Falha ao aplicar " + type.Name + ": " + ex.Message);
                }
            }
            Log.LogInfo(ModName + " " + ModVersion + " carregado.");
        }

        /// <summary>
        /// Create the config file in its own folder and use it as the plugin's Config.
        /// </summary>
        private ConfigFile CreateConfig()
        {
            string dir = System.IO.Path.Combine(Paths.ConfigPath, ModName);
            System.IO.Directory.CreateDirectory(dir);
            var cfg = new ConfigFile(System.IO.Path.Combine(dir, ModName + ".cfg"), true, Info.Metadata);

            // Config has no setter, so its backing field is written by name through reflection. If
            // the field isn't found, the default Config stays in place.
            var field = AccessTools.Field(typeof(BaseUnityPlugin), "<Config>k__BackingField");
            if (field != null) field.SetValue(this, cfg);
            else Log.LogWarning("Não deu pra trocar a Config do plugin — o Configuration Manager pode não mostrar as opções.");
            return cfg;
        }

        private void Update()
        {
            Safe(HolsterLogic.HandleHotkeys, 0);
            Safe(HolsterWheel.Tick, 1);
            Safe(AdjustMode.Tick, 2);
            Safe(ExtraHolster.Tick, 3);
            Safe(HolsterConfig.TickVisual, 4);
            Safe(BodyMap.Tick, 5);
        }

        /// <summary>
        /// One flag per Safe id (0 to 5). The first exception from each tick is logged with its
        /// stack trace, and later ones are swallowed so a recurring error cannot flood the log
        /// every frame.
        /// </summary>
        private readonly bool[] _errorLogged = new bool[6];
        private void Safe(Action action, int id)
        {
            try { action(); }
            catch (Exception e)
            {
                if (_errorLogged[id]) return;
                _errorLogged[id] = true;
                Log.LogError($"Erro ({action.Method.Name}): {e}");
            }
        }

        private void OnDestroy()
        {
            // The null-conditional covers an Awake that stopped before the Harmony instance
            // existed.
            _harmony?.UnpatchAll(ModGuid);
        }
    }
}
