/*
 * Turns raw sign-in error text into user-facing advice. It runs case-insensitive substring checks
 * in a fixed order and returns the message of the first check that matches. The -80045 rejection
 * comes first. Next come password errors, but only when no 503 or 429 wording is present. Then
 * come rate limiting, service unavailability, anisette trouble and two-factor prompts. Unmatched
 * text is returned trimmed, and null or blank input gets a generic message, so the result is never
 * empty.
 */
namespace VallaNex;

public static class AppleAuthenticationAdvice
{
    public static string Describe(string? details)
    {
        // Null becomes empty so the Contains calls cannot throw, and the input then reaches the
        // generic fallback.
        var text = details ?? "";

        // This check outranks all later ones. For example, "AuthWithMessage ... HTTP 503" gets
        // this advice, not the 503 message.
        if (text.Contains("-80045", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("AuthWithMessage", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("This action cannot be completed at this time", StringComparison.OrdinalIgnoreCase))
        {
            return
                "Apple rejected the initial GrandSlam sign-in request (error -80045).\n\n" +
                "Your iPhone connection and selected IPA are not the cause of this error. Other third-party " +
                "sideloaders have reported the same rejection. It may require a compatible anisette / Apple " +
                "authentication update in VallaNex's Rust signing backend.\n\n" +
                "What you can do:\n" +
                "1. Stop repeated login attempts for now; they can trigger rate limits.\n" +
                "2. Confirm your Apple Account can sign in at Apple's official site.\n" +
                "3. Check your PC is using a working internet connection, not an iPhone USB hotspot with no data.\n" +
                "4. After a backend update, sign in again and complete trusted-device 2FA if prompted.\n\n" +
                "VallaNex has not yet implemented the underlying backend fix.";
        }

        // Check transient errors before generic 503/429 text so service
        // unavailability is not mistaken for an incorrect password.
        var isTransient =
            text.Contains("HTTP 503",      StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Service Temporarily Unavailable", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("HTTP 429",      StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Too Many Requests", StringComparison.OrdinalIgnoreCase);

        // This value is used only together with isTransient. For example, "HTTP 503: incorrect
        // password" is not treated as a password error and reaches the 503 branch instead.
        var isPasswordError =
            text.Contains("incorrect password", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("invalid password",   StringComparison.OrdinalIgnoreCase) ||
            text.Contains("wrong password",     StringComparison.OrdinalIgnoreCase) ||
            text.Contains("password is incorrect", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("invalid Apple ID or password", StringComparison.OrdinalIgnoreCase);

        if (!isTransient && isPasswordError)
        {
            return
                "Incorrect Apple Account password. Check the password and try again " +
                "when you're ready. If you use two-factor authentication, enter the " +
                "verification code separately when prompted. VallaNex does not " +
                "automatically retry your password.";
        }

        // This test is looser than isTransient because a bare "429" anywhere matches. Since it
        // runs before the 503 check, text containing both codes gets the rate-limit advice.
        if (text.Contains("429", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Too Many Requests", StringComparison.OrdinalIgnoreCase))
        {
            return
                "Apple authentication is rate-limited (HTTP 429). Stop repeated " +
                "sign-in attempts and give the limit time to clear. When trying again, " +
                "use your trusted-device two-factor code if requested. VallaNex will " +
                "not automatically repeat rejected authentication requests.";
        }

        if (text.Contains("503", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Service Temporarily Unavailable", StringComparison.OrdinalIgnoreCase))
        {
            // Only this branch appends the raw backend text, trimmed, after its advice.
            return
                "VallaNex received HTTP 503 while communicating with an authentication service. " +
                "This does not prove that the IPA is invalid or that your password is wrong. " +
                "Please do not repeat sign-in attempts immediately.\n\n" +
                "Backend diagnostic details (review before sharing):\n" + text.Trim();
        }

        // Anisette wording is checked before two-factor wording, so text that mentions both gets
        // this message.
        if (text.Contains("anisette", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("provisioning socket", StringComparison.OrdinalIgnoreCase))
        {
            return
                "Could not obtain valid anisette information from the signing backend. " +
                "Check your internet connection and whether the backend's supported anisette provider is reachable. " +
                "Do not enter credentials into third-party websites.";
        }

        // "2fa" matches in any letter case, including inside longer words.
        if (text.Contains("verification code", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("two-factor", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("2fa", StringComparison.OrdinalIgnoreCase))
        {
            return
                "Apple needs two-factor authentication. Use the verification code on your " +
                "trusted Apple device when offered. SMS-based 2FA may not work with some " +
                "sideloading backends. Complete a fresh sign-in after backend changes.";
        }

        // Non-blank text that nothing matched is passed through; for example, "  timeout\n"
        // becomes "timeout".
        if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
        // Reached only for null, empty or whitespace-only input.
        return "Apple authentication did not complete. Check your device, network and signing backend.";
    }
}
