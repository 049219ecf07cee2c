namespace Syromex.AntiPiracy
{
    /// <summary>
    /// Codes answered by the native library. The same field also carries server codes and
    /// WebExceptionStatus values, so these numbers meet neither.
    /// </summary>
    public enum AntiPiracyErrorCode
    {
        Ok = 0,
        ArgumentError = 1001,
        SignatureError = 1002,
        HashVerify = 1003,
        Piracy = 1004,
        DllNotFound = 1005
    }
}
