/*
 * Runs SigningBackendService.SignInAsync against the signing backend. A good code returns a
 * connected team. A blank password or a wrong code throws InvalidOperationException, and a null
 * code cancels.
 */
namespace VallaNex.Tests;

public class AppleSignInTests
{
    private readonly SigningBackendService backend = new();
    private readonly List<string> stages = [];

    /// <summary>
    /// Every two-factor prompt gets the same fixed answer. Passing null stands for the user
    /// cancelling.
    /// </summary>
    private Task<AppleAccountInfo> SignInAsync(string password, string? code) =>
        backend.SignInAsync("me@example.com", password, stages.Add, _ => Task.FromResult(code));

    [Fact]
    public async Task Sign_in_with_a_code_returns_the_team()
    {
        // Set before sign-in so that a reported stage can name the chosen anisette server.
        Environment.SetEnvironmentVariable("VALLANEX_ANISETTE_SERVER", "experimental");

        var account = await SignInAsync("password", "123456");

        Assert.True(account.IsConnected);
        Assert.Equal(10, account.TeamId.Length);
        Assert.Contains(stages, stage => stage.Contains("experimental"));
    }

    [Fact]
    public async Task Sign_in_fails_on_a_blank_password_or_a_wrong_code_and_stops_without_a_code()
    {
        var blank = await Assert.ThrowsAsync<InvalidOperationException>(() => SignInAsync(" ", "123456"));
        // The backend's error text for a blank password must map to the password advice.
        Assert.StartsWith("Incorrect Apple Account password", AppleAuthenticationAdvice.Describe(blank.Message));

        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => SignInAsync("password", "12345"));
        Assert.Contains("verification code", wrong.Message);

        await Assert.ThrowsAsync<OperationCanceledException>(() => SignInAsync("password", null));
    }
}
