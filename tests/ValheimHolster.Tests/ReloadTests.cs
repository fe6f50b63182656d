using Xunit;

namespace ValheimHolster.Tests
{
    public class ReloadTests
    {
        [Fact]
        public void CrossbowReloadsOnlyWithBoltsWhileRunningAndStaysLoadedWhenPutAway()
        {
            Game.NewPlayer();
            Game.Run("item CrossbowArbalest Bow Crossbows reload=1", "equip CrossbowArbalest", "frames 2");
            // No bolts: the reload is refused, once, with the game's out-of message.
            string empty = Game.Run("show");
            Assert.Contains("reload: loaded=- queued=no", empty);
            Assert.Contains("Center: msg_outof bolts", empty);

            // With bolts it reloads while running, in the 2 s the weapon takes.
            Game.Run("item BoltBone Ammo Crossbows stack=20", "pose run", "wait 1");
            Assert.Contains("reload: loaded=- queued=yes", Game.Run("show"));
            Game.Run("wait 1.1");
            Assert.Contains("reload: loaded=CrossbowArbalest queued=no", Game.Run("show"));
            Game.Run("pose none");

            // Put away loaded, it comes back loaded.
            Game.Run("unequip CrossbowArbalest", "frames 1", "equip CrossbowArbalest", "frames 1");
            Assert.Contains("reload: loaded=CrossbowArbalest queued=no", Game.Run("show"));
        }

        [Fact]
        public void RunningCancelsTheReloadWithTheOptionOffAndSpeedShortensIt()
        {
            Game.NewPlayer();
            Game.Run("config 8 - Reload|Reload while running|false", "config 8 - Reload|Reload speed|4");
            try
            {
                // Each frame of running starts the reload over, so a 0.5 s reload never ends.
                Game.Run("item CrossbowArbalest Bow Crossbows reload=1", "item BoltBone Ammo Crossbows stack=20",
                    "equip CrossbowArbalest", "pose run", "wait 1");
                Assert.Contains("reload: loaded=- ", Game.Run("show"));
                // Standing still, a quarter of the 2 s loads it.
                Game.Run("pose none", "wait 0.6");
                Assert.Contains("reload: loaded=CrossbowArbalest", Game.Run("show"));
            }
            finally { Game.Run("config 8 - Reload|Reload while running|true", "config 8 - Reload|Reload speed|1"); }
        }
    }
}
