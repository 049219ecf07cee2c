namespace Syromex.AntiPiracy
{
    /// <summary>
    /// The three outcomes of a check. Piracy is kept apart from Failure so that a host can tell a
    /// refused licence from a check that could not run.
    /// </summary>
    public enum AntiPiracyResult
    {
        Success,
        Failure,
        Piracy
    }
}
