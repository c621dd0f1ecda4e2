using Xunit;

namespace Lorrovan.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Placeholder() => Assert.True(true);
    }
}
