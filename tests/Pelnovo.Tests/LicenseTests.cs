/*
 * Exercises licence activation, revalidation and machine fingerprinting against a per-test JSON
 * store in the temp folder, plus the rule checks on product definitions. The service reads and
 * writes the same store that the tests inspect, so Dispose deletes the file after each test.
 */
using System.Security.Cryptography;
using System.Text;
using A;
using App.Invoices;
using Pelnovo.Domain.Enums;
using Pelnovo.Domain.ValueObjects;

namespace Pelnovo.Tests;

public sealed class LicenseTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"pelnovo-license-{Guid.NewGuid():N}.json");
    private readonly LicenseStore _store;
    private readonly LicenseService _service;

    public LicenseTests()
    {
        _store = new LicenseStore(_path);
        _service = new LicenseService(new MachineCodeProvider(), new LicenseCodeValidator(), _store);
    }

    public void Dispose() => File.Delete(_path);

    [Fact]
    public void Activate_RejectsEmptyGarbageAndForgedCodesAndStoresNothing()
    {
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"{{\"machineCode\":\"{_service.GetLicenseKey()}\",\"startTime\":\"2020-01-01T00:00:00\",\"expireTime\":\"2099-01-01T00:00:00\",\"features\":63,\"appCode\":\"pelnovo\"}}"));
        // This code is correctly shaped for this machine and carries all 63 feature bits, but it
        // is signed with random bytes, so only signature verification can reject it.
        var forged = $"DSK1:{payload}.{Convert.ToBase64String(RandomNumberGenerator.GetBytes(256))}";

        Assert.Equal(ActivationFailureReason.Empty, _service.Activate("  ").Reason);
        // Garbage text, bad base64 and the forged code all fail as BadSignature, while whitespace
        // alone is reported as Empty.
        foreach (var code in new[] { "not a licence code", "DSK1:@@@.###", forged })
        {
            var result = _service.Activate(code);
            Assert.False(result.Success);
            Assert.Equal(ActivationFailureReason.BadSignature, result.Reason);
        }

        Assert.Null(_store.Load());
        Assert.False(_service.GetStatus().IsActivated);
    }

    [Fact]
    public void Revalidate_TurnsAStoredRecordWithAnInvalidCodeIntoUnactivated()
    {
        var payload = new LicensePayload { MachineCode = _service.GetLicenseKey(), ExpireTime = DateTime.Now.AddDays(30) };
        // Saving straight to the store skips validation. GetStatus reads the record as activated,
        // while Revalidate rechecks the code, reports Unactivated and leaves the record in place.
        _store.Save(LicenseRecord.Create("DSK1:AAAA.AAAA", payload, DateTime.Now, 0));

        Assert.True(_service.GetStatus().IsActivated);
        Assert.Equal(LicenseState.Unactivated, _service.Revalidate().State);
        Assert.NotNull(_store.Load());
    }

    [Fact]
    public void MachineCode_IsAStableHexFingerprint()
    {
        var code = new MachineCodeProvider().GetMachineCode();

        // The code is 32 uppercase hex digits, and the licence key is the same value.
        Assert.Matches("^[0-9A-F]{32}$", code);
        Assert.Equal(code, _service.GetLicenseKey());
    }

    [Theory]
    [InlineData("", 100, 1, 30, LicenseValidationError.MissingCode)]
    [InlineData("pro", 0, 1, 30, LicenseValidationError.InvalidPrice)]
    [InlineData("pro", 100, 0, 30, LicenseValidationError.EmptyFeatures)]
    [InlineData("pro", 100, 64, 30, LicenseValidationError.UnknownFeatures)]
    [InlineData("pro", 100, 1, -1, LicenseValidationError.InvalidDuration)]
    [InlineData("pro", 100, 63, 0, LicenseValidationError.None)]
    public void ProductDefinition_PassesOrFailsPerRule(string code, int price, int features, int days, LicenseValidationError expected)
    {
        var definition = new LicenseDefinition { Code = code, PriceCents = price, Features = features, DurationDays = days };

        // TryValidate returns true only when the error is None. Feature value 64 is unknown while
        // 63 passes, duration 0 passes and -1 fails, and price 0 fails.
        Assert.Equal(expected == LicenseValidationError.None, LicenseValidator.TryValidate(definition, out var error));
        Assert.Equal(expected, error);
    }
}
