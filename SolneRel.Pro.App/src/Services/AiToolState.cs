namespace SolneRel.Pro.App.Services;

public enum AiToolState
{
    /// <summary>
    /// As value zero, Unknown is what an unset state defaults to.
    /// </summary>
    Unknown,
    Missing,
    Available,
    Installed,
    HandRegistered,
    Unreadable
}
