using Xunit;

namespace GARSANO.Tests
{
    public class HostTests
    {
        [Fact]
        public void HostStarts()
        {
            Assert.Equal(0, GARSANO.Examples.Host.Program.Main(new string[0]));
        }
    }
}
