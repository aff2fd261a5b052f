/*
 * Rates a password from 0 to 1 by mixing how close it is to 16 characters with how many of four
 * character classes it uses.
 */
using System;

namespace Shell;

/// <summary>
/// Scores a password between 0 and 1 from its length and the number of
/// character classes it uses. Passwords with a single class are capped low.
/// </summary>
internal static class PasswordStrengthEstimator
{
    private const int TargetLength = 16;
    private const double LengthWeight = 0.55;
    private const double SingleClassCap = 0.2;

    internal static double EstimateStrength(string? password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return 0d;
        }

        var hasLower = false;
        var hasUpper = false;
        var hasDigit = false;
        var hasSymbol = false;

        // Any char that is not lower, upper or digit counts as a symbol, including spaces and
        // caseless letters such as CJK. Length counts UTF-16 units.
        foreach (var ch in password)
        {
            if (char.IsLower(ch))
            {
                hasLower = true;
            }
            else if (char.IsUpper(ch))
            {
                hasUpper = true;
            }
            else if (char.IsDigit(ch))
            {
                hasDigit = true;
            }
            else
            {
                hasSymbol = true;
            }
        }

        var classes = (hasLower ? 1 : 0) + (hasUpper ? 1 : 0) + (hasDigit ? 1 : 0) + (hasSymbol ? 1 : 0);
        var lengthScore = Math.Min(password.Length / (double)TargetLength, 1d);
        var varietyScore = classes / 4d;
        // Example: "Abcdef12!" has length 9 and 4 classes, giving 0.5625*0.55 + 1*0.45 ≈ 0.76.
        var score = lengthScore * LengthWeight + varietyScore * (1 - LengthWeight);

        // Example: "abcdefgh" would score 0.3875 but has one class, so it drops to 0.2.
        if (classes <= 1)
        {
            score = Math.Min(score, SingleClassCap);
        }

        return Math.Clamp(score, 0d, 1d);
    }
}
