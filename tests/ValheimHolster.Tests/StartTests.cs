using System.IO;
using System.Linq;
using Xunit;

namespace ValheimHolster.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsThroughTheLoaderWritesItsConfigAndAppliesEveryPatch()
        {
            Assert.Contains("ValheimHolster 1.0.9 carregado.", Game.StartLog);
            Assert.DoesNotContain("Falha ao aplicar", Game.StartLog);
            string cfg = File.ReadAllText(Game.ConfigFile);
            foreach (string section in new[] { "[1 - General]", "[2 - Body]", "[3 - Hide key (R)]", "[4 - Hip]", "[5 - Shield]" })
                Assert.Contains(section, cfg);
            // The old Portuguese key took its new name, and only the new name stays in the file.
            Assert.Contains("Motion duration = 0.35", cfg);
            Assert.DoesNotContain("Duracao da animacao", cfg);
            Assert.DoesNotContain("[2 - Corpo]", cfg);

            // Every patch class reached its target: each has a method among the applied patches.
            var applied = new System.Collections.Generic.HashSet<System.Type>();
            foreach (var method in HarmonyLib.Harmony.GetAllPatchedMethods())
            {
                var info = HarmonyLib.Harmony.GetPatchInfo(method);
                foreach (var patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                    if (patch.owner == Plugin.ModGuid) applied.Add(patch.PatchMethod.DeclaringType);
            }
            foreach (System.Type type in typeof(Plugin).Assembly.GetTypes())
                if (type.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), false).Length > 0)
                    Assert.Contains(type, applied);
        }
    }
}
