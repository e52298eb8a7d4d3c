/*
 * Holds the license state snapshot that the UI reads.
 */
namespace TotalScreenCatcher;
internal sealed record LicenseStatus(LicenseKind Kind,bool CanStart,int Days,string? Buyer=null,string? LicenseId=null,DateTimeOffset? Expiry=null);
