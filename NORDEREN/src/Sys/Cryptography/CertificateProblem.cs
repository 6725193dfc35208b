/*
 * Names certificate problems by numeric code, with CertNone as 0. The enum uses long as its base
 * type because codes such as 0x800B0101 exceed int.MaxValue, so an int-based enum could not hold
 * these constants.
 */
namespace NORDEREN.Sys.Cryptography {
	using NORDEREN.Sys;

    using System.Security.Cryptography.X509Certificates;

    public enum CertificateProblem : long
    {
        CertNone = 0x00000000,
        CertExpired = 0x800B0101,
        CertValidityPeriodNesting = 0x800B0102,
        CertRole = 0x800B0103,
        CertPathLenConst = 0x800B0104,
        CertCritical = 0x800B0105,
        CertPurpose = 0x800B0106,
        CertIssuerChaining = 0x800B0107,
        CertMalformed = 0x800B0108,
        CertUntrustedRoot = 0x800B0109,
        CertChaining = 0x800B010A,
        CertRevoked = 0x800B010C,
        CertUntrustedTestRoot = 0x800B010D,
        CertRevocationFailure = 0x800B010E,
        CertCNNoMatch = 0x800B010F,
        CertWrongUsage = 0x800B0110,
        CertUntrustedCA = 0x800B0112
    }
}
