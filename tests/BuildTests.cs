using Xunit;

namespace Allanex.Tests
{
    public class BuildTests
    {
        [Fact]
        public void ProviderAssemblyLoads()
        {
            Assert.Equal("AllanexMap", typeof(AllanexMap.GroupItem).Assembly.GetName().Name);
        }
    }
}
