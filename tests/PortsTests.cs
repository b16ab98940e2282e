using User.IxteNia;
using Xunit;

public class PortsTests
{
    [Fact]
    public void Smoke() { Assert.NotNull(Ports.List(true)); }
}
