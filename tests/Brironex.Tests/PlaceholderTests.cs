using Xunit;
namespace Brironex.Tests
{
    public class PlaceholderTests
    {
        [Fact]
        public void Runs() { Assert.True(true); }
    }
}
