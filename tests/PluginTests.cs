using BepInEx.Bootstrap;
using MiraVia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadingThePluginRunsAwakeAndSetsTheLog()
        {
            Plugin.Log = null;
            var plugin = Chainloader.LoadPlugin(typeof(Plugin).Assembly);
            Assert.IsType<Plugin>(plugin);
            Assert.NotNull(Plugin.Log);
        }
    }
}
