/*
 * Pairs a license store status with an optional stored license through ready-made results, and
 * separately carries an activation outcome with optional instance id and error text.
 */
namespace QualeNia.Core.Services
{
    public readonly record struct LicenseReadResult(
        LicenseStoreStatus Status,
        StoredLicense? Value)
    {
        /// <summary>
        /// Both shared results leave Value null; only OfValue pairs Found with a license.
        /// </summary>
        public static LicenseReadResult NotFound { get; } = new(LicenseStoreStatus.Empty, null);

        public static LicenseReadResult NotAvailable { get; } = new(LicenseStoreStatus.Unavailable, null);

        public static LicenseReadResult OfValue(StoredLicense value) => new(LicenseStoreStatus.Found, value);
    }

    public readonly record struct ActivationResponse(
        ActivationOutcome Outcome,
        string? InstanceId,
        string? ErrorMessage);
}
