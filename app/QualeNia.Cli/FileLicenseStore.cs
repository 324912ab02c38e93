using System.Text.Json;
using QualeNia.Core.Services;

namespace QualeNia.Cli;

/// <summary>
/// Keeps the activated licence as JSON in license.json under the data folder. A file that cannot
/// be read or written makes the store Unavailable.
/// </summary>
public sealed class FileLicenseStore : ILicenseStore
{
    public static string FilePath => Path.Combine(CoreStorageService.AppDataDirectory, "license.json");

    public LicenseReadResult Read()
    {
        try
        {
            if (!File.Exists(FilePath))
                return LicenseReadResult.NotFound;
            var license = JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(FilePath));
            return license is null ? LicenseReadResult.NotFound : LicenseReadResult.OfValue(license);
        }
        catch (JsonException)
        {
            // A damaged record holds no licence.
            return LicenseReadResult.NotFound;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return LicenseReadResult.NotAvailable;
        }
    }

    public LicenseStoreWriteOutcome Write(StoredLicense license)
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(license));
            return LicenseStoreWriteOutcome.Written;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return LicenseStoreWriteOutcome.Unavailable;
        }
    }

    public void Clear()
    {
        try
        {
            File.Delete(FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A licence that cannot be removed is read again next start and revalidated.
        }
    }
}
