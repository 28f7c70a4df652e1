using Xunit;

public unsafe class SmokeTests
{
    [Fact]
    public void ModuleIsInitialized()
    {
        Assert.Equal(1, Module1.moduleInitialized);
    }
}
