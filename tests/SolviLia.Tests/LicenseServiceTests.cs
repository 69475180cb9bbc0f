/*
 * Exercises LicenseService start-up and activation against the per-user application data folders.
 * On an empty profile, Initialize starts a 14-day trial and writes two trial copies. A copy whose
 * content cannot be decrypted sets the status to Tampered instead of starting a fresh trial.
 * ActivateLicense must reject both a malformed key and one signed with another RSA key, storing
 * nothing and leaving the status unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using App.Licensing.Models;
using SolviLia.Licensing;

namespace SolviLia.Tests;

// Every test that uses the per-user folders runs in this collection, one at a time.
[CollectionDefinition("UserFolders", DisableParallelization = true)]
public class UserFoldersCollection { }

[Collection("UserFolders")]
public class LicenseServiceTests
{
    /// <summary>
    /// The two trial copy paths, one under roaming and one under local application data; both are
    /// checked after Initialize.
    /// </summary>
    private static string[] TrialCopies() => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GetString12"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GetString13"),
    };

    [Fact]
    public void FreshMachine_StartsTrialWithFourteenDaysAndWritesTheCopies()
    {
        using var home = new TempHome();

        LicenseService.Initialize();

        Assert.Equal(LicenseStatus.Trial, LicenseService.Status);
        Assert.Equal(14, LicenseService.DaysRemainingInTrial);
        Assert.All(TrialCopies(), p => Assert.False(string.IsNullOrEmpty(File.ReadAllText(p))));
    }

    [Fact]
    public void TrialCopyThatDoesNotDecrypt_IsTampered()
    {
        using var home = new TempHome();
        var copy = TrialCopies()[0];
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        // The content is valid Base64, but the bytes are plain text, so decrypting the copy fails.
        File.WriteAllText(copy, Convert.ToBase64String(Encoding.UTF8.GetBytes("not a timestamp")));

        LicenseService.Initialize();

        Assert.Equal(LicenseStatus.Tampered, LicenseService.Status);
    }

    [Fact]
    public void ActivateLicense_RefusesMalformedKeyAndKeyOfAnotherSigner()
    {
        using var home = new TempHome();
        LicenseService.Initialize();
        var before = LicenseService.Status;

        // A freshly generated 2048-bit key signs a record that carries this machine's
        // RawHardwareId, so only the signer differs from a license the service would accept.
        using var rsa = RSA.Create(2048);
        var foreignKey = LicenseStorage.SignLicense(
            new LicenseRecord(LicenseService.RawHardwareId, DateTime.UtcNow, "Pro", Array.Empty<byte>()),
            rsa.ExportRSAPrivateKeyPem());

        Assert.False(LicenseService.ActivateLicense("not-a-key"));
        Assert.False(LicenseService.ActivateLicense(foreignKey));
        // Neither rejected key may have been written to storage.
        Assert.Null(LicenseStorage.LoadLicense());
        Assert.Equal(before, LicenseService.Status);
    }
}
