namespace SolviLia.Licensing
{
    /// <summary>
    /// State of the licence as evaluated by <see cref="LicenseService.Initialize"/>.
    /// </summary>
    public enum LicenseStatus
    {
        Trial,
        Licensed,
        Expired,
        Tampered
    }
}
