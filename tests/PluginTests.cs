using Example;
using HarmonyLib;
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
            Scenario.EnsurePluginLoaded();
            Assert.NotNull(Plugin.Log);
            Assert.True(Harmony.HasAnyPatches(Plugin.Guid));
        }
    }
}
