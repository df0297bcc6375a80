/*
 * Ranks password strength from Invalid (0) up to VeryStrong (5), and names per-character check
 * outcomes.
 */
namespace BRIRONO.Conference.Framework.ClientCommLib
{
    using BRIRONO.Shared.UtilityLib;

    internal enum PasswordScore
    {
        Invalid = 0,
        VeryWeak,
        Weak,
        Medium,
        Strong,
        VeryStrong
    }

    internal enum PasswordCharCheck
    {
        None = 0,
        VeryWeak,
        Invalid
    }
}
