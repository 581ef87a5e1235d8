namespace Golems.Tests;

public class Smoke
{
    [Fact]
    public void Net48MembersServe() => Assert.Equal(3, int.Clamp(7, 1, 3));
}
