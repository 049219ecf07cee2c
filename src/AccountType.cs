namespace Syromex.AntiPiracy
{
    /// <summary>
    /// Selects the auth fields sent with the first server call. WID and WAF need a uid and a
    /// funcId.
    /// </summary>
    public enum AccountType
    {
        RegCode,
        WID,
        WAF
    }
}
