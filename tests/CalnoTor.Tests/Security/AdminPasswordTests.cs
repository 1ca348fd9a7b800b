using CalnoTor.Core.Security;

namespace CalnoTor.Tests.Security;

public class AdminPasswordTests
{
    [Fact]
    public void MatchesStoredPasswordIgnoringSurroundingSpaces()
    {
        Assert.True(AdminPassword.Matches(" segredo ", "segredo "));
        Assert.False(AdminPassword.Matches("segredo", "outra"));
        Assert.False(AdminPassword.Matches("segredo", null));
    }

    [Fact]
    public void BlankStoredPasswordFallsBackToDefault()
    {
        Assert.True(AdminPassword.Matches("  ", AdminPassword.Default));
        Assert.False(AdminPassword.Matches(null, ""));

        Environment.SetEnvironmentVariable(AdminPassword.DefaultVariable, "da-loja");
        try
        {
            Assert.True(AdminPassword.Matches("  ", "da-loja"));
            Assert.False(AdminPassword.Matches(null, AdminPassword.Default));
        }
        finally
        {
            Environment.SetEnvironmentVariable(AdminPassword.DefaultVariable, null);
        }
    }
}
