using Allanex.Client;
using Xunit;

public class ValidatorTests
{
    [Fact]
    public void EmailIsValid_AcceptsOnlyOnePlainAddress()
    {
        Assert.True(Validator.EmailIsValid("anna.berg@example.org"));
        Assert.False(Validator.EmailIsValid(null));
        Assert.False(Validator.EmailIsValid("anna.berg"));
        Assert.False(Validator.EmailIsValid("Anna <anna.berg@example.org>"));
        Assert.False(Validator.EmailIsValid("anna@example.org, ben@example.org"));
        Assert.False(Validator.EmailIsValid("anna@localhost"));
    }
}
