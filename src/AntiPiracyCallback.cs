namespace Syromex.AntiPiracy
{
    /// <summary>
    /// Handler of the CheckPiracy event.
    /// </summary>
    public delegate void AntiPiracyCallback(object sender, AntiPiracyEventArgs e);
}
