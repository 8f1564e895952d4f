/*
 * Checks AppleAuthenticationAdvice.Describe. Each row pairs raw error details with a fragment the
 * advice must contain. Rows that match several checks fix which check wins, and the advice must
 * come back with no surrounding whitespace.
 */
namespace VallaNex.Tests;

public class AppleAuthenticationAdviceTests
{
    [Theory]
    [InlineData("AuthWithMessage HTTP 503 incorrect password", "error -80045")]
    [InlineData("HTTP 503: incorrect password", "received HTTP 503")]
    [InlineData("invalid Apple ID or password", "Incorrect Apple Account password")]
    [InlineData("429 and 503 at once", "rate-limited (HTTP 429)")]
    [InlineData("anisette failed while awaiting 2FA", "valid anisette information")]
    [InlineData("The verification code is not valid.", "two-factor authentication")]
    [InlineData("  timeout\n", "timeout")]
    [InlineData("   ", "Apple authentication did not complete.")]
    public void Describe_takes_the_first_matching_check(string? details, string expected)
    {
        var advice = AppleAuthenticationAdvice.Describe(details);

        Assert.Contains(expected, advice);
        Assert.Equal(advice.Trim(), advice);
    }
}
