/*
 * Gives the app one shared LicenseService, created on first use under local app data with the
 * embedded public key and registry mirroring on. It also reads the embedded key and the terms
 * text.
 */
namespace TotalScreenCatcher;
static class Licenses
{
    static LicenseService? current;
    public static LicenseService Current => current ??= new LicenseService(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarnoLin", "TotalScreenCatcher", "Licensing"), PublicKey, true);
    public static string PublicKey
    {
        get { using var s = typeof(Licenses).Assembly.GetManifestResourceStream("Licensing.Public.pem")!; using var r = new StreamReader(s); return r.ReadToEnd(); }
    }
    public static string Terms
    {
        // The terms resource is chosen by the current language code.
        get { using var s = typeof(Licenses).Assembly.GetManifestResourceStream($"Terms.{L.Current}.txt")!; using var r = new StreamReader(s); return r.ReadToEnd(); }
    }
    public static bool Require(Form? owner = null)
    {
        if (Current.Status.CanStart) return true;
        // The license dialog opens only when the app can't start, and the status is read again
        // after the dialog closes.
        using var f = new LicenseForm(); if(owner is null)f.ShowDialog(); else f.ShowDialog(owner); return Current.Status.CanStart;
    }
}
