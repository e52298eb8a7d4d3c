/*
 * Maps a LicenseStatus to one localized line for the dialog, choosing the text by Kind. Unknown
 * kinds fall back to a read-error message.
 */
using TotalScreenCatcher.Licensing;
namespace TotalScreenCatcher;
internal static class LicensePresentation
{
    public static string Describe(LicenseStatus status)=>status.Kind switch
    {
        LicenseKind.NotStarted=>L.T("Aceptá los términos para iniciar la prueba gratuita."),
        LicenseKind.Trial=>L.F("Prueba: {0} días · {1}",Math.Max(0,(status.Expiry!.Value-DateTimeOffset.UtcNow).Days),(status.Expiry.Value>DateTimeOffset.UtcNow?status.Expiry.Value-DateTimeOffset.UtcNow:TimeSpan.Zero).ToString(@"hh\:mm\:ss")),
        LicenseKind.Licensed=>L.F("Activada para {0}",status.Buyer??"")+" · ID: "+(status.LicenseId??"").Substring(0,Math.Min(8,(status.LicenseId??"").Length))+(status.Expiry is null?"":" · "+L.F("Vencimiento: {0}",status.Expiry.Value.ToLocalTime().ToString("g"))),
        LicenseKind.TrialExpired=>L.T("Prueba finalizada. Activá una licencia para nuevas capturas."),
        LicenseKind.ClockBackInvalid=>L.T("Revisá la fecha de Windows o contactá a soporte."),
        LicenseKind.Invalid=>L.T("Licencia inválida o alterada."),
        LicenseKind.Expired=>L.T("La licencia venció."),
        LicenseKind.UnsupportedVersion=>L.T("La licencia no cubre esta versión."),
        _=>L.T("No se pudo leer el estado de licencia.")
    };
}
