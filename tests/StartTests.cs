using TaleWorlds.Library;
using TaleWorlds.ModuleManager;
using Xunit;

namespace DrasticBattle.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        private readonly GameFixture _game;

        public StartTests(GameFixture game)
        {
            _game = game;
        }

        // The boot itself applies every patch: PatchAll and MissionPatch.Init throw on a missing target.
        [Fact]
        public void StartShowsTheManifestsVersion()
        {
            ModuleInfo manifest = new ModuleInfo();
            manifest.LoadWithFullPath(BasePath.Name + "Modules/DrasticBattle");
            Assert.Equal($"DrasticBattle {manifest.Version}", _game.MessageLog.Trim());
        }
    }
}
