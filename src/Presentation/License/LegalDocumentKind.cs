/*
 * Seven legal document kinds with fixed numbers 0 through 6, so reordering keeps values.
 */
namespace AlwaysAwake.App.Presentation.License;

public enum LegalDocumentKind
{
    PersonalDataConsent = 0,
    RefundLicenseRevocationTerms = 1,
    Eula = 2,
    UserAgreement = 3,
    PrivacyPolicy = 4,
    AboutRefundLicenseRevocationTerms = 5,
    DiagnosticLogsPolicy = 6,
}
