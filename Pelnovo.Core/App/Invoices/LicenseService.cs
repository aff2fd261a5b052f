/*
 * Implements the license operations on top of three collaborators. The machine-code provider
 * supplies this machine's code, the validator checks a license code against that code at the
 * current time, and the store keeps the license record. GetStatus reports from the stored record
 * without running the validator. Revalidate and Activate both run the validator before they touch
 * the store. Every authorized or expired status is built by BuildStatus from local time.
 */
using A;
using Pelnovo.Application.Contracts;
using Pelnovo.Domain.Enums;
using Pelnovo.Domain.ValueObjects;

namespace App.Invoices;

/// <summary>
/// 授权服务：机器码、激活、重新校验与授权状态。
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private readonly MachineCodeProvider _machineCodeProvider;
    private readonly LicenseCodeValidator _validator;
    private readonly ILicenseStore _store;

    public LicenseService(MachineCodeProvider machineCodeProvider, LicenseCodeValidator validator, ILicenseStore store)
    {
        _machineCodeProvider = machineCodeProvider;
        _validator = validator;
        _store = store;
    }

    /// <inheritdoc />
    public string GetLicenseKey()
    {
        // The key shown for licensing is simply the machine code.
        return _machineCodeProvider.GetMachineCode();
    }

    /// <inheritdoc />
    public LicenseStatus GetStatus()
    {
        // Nothing is validated here: the status comes from whatever record is stored, and only its
        // expiry is checked against the current local time.
        var record = _store.Load();
        if (record is not null)
            return BuildStatus(record, DateTime.Now);

        return LicenseStatus.Unactivated();
    }

    /// <inheritdoc />
    public LicenseStatus Revalidate()
    {
        var record = _store.Load();
        if (record is null || string.IsNullOrWhiteSpace(record.LicenseCode))
            return LicenseStatus.Unactivated();

        var machineCode = _machineCodeProvider.GetMachineCode();
        var now = DateTime.Now;
        var result = _validator.Validate(record.LicenseCode, machineCode, now);
        // A failed check reports Unactivated but leaves the stored record unchanged.
        if (!result.IsValid || result.Payload is null)
            return LicenseStatus.Unactivated();

        // Updates both the in-memory record and the store, so the status returned next reflects
        // this validation time.
        record.MarkValidated(now);
        _store.UpdateLastValidated(now);
        return BuildStatus(record, now);
    }

    /// <inheritdoc />
    public ActivationResult Activate(string licenseCode)
    {
        // Null becomes an empty string and the input is trimmed, so blank input fails with the
        // Empty reason before the validator runs; the trimmed code is the one that gets stored.
        licenseCode = (licenseCode ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(licenseCode))
            return ActivationResult.Fail("请输入激活码", ActivationFailureReason.Empty);

        var machineCode = _machineCodeProvider.GetMachineCode();
        var now = DateTime.Now;
        var result = _validator.Validate(licenseCode, machineCode, now);
        if (!result.IsValid || result.Payload is null)
            return ActivationResult.Fail(result.Message, result.Reason);

        // Copies the validated payload field by field into a new LicensePayload for the record.
        var payload = new LicensePayload
        {
            MachineCode = result.Payload.MachineCode,
            Email = result.Payload.Email,
            StartTime = result.Payload.StartTime,
            ExpireTime = result.Payload.ExpireTime,
            Version = result.Payload.Version,
            Features = result.Payload.Features,
        };
        var record = LicenseRecord.Create(licenseCode, payload, now, 0);
        // The record is saved only after validation has succeeded.
        _store.Save(record);

        var status = BuildStatus(record, now);
        // Counts only the catalog features that the new status reports as granted.
        var grantedCount = FeatureCatalog.AllFeatures.Count(feature => status.HasFeature(feature));
        return ActivationResult.Ok($"授权成功，已解锁 {grantedCount} 项功能", status);
    }

    /// <summary>
    /// Uses the same now for the expiry state, the remaining days and the expiring-soon flag, so
    /// the three values agree.
    /// </summary>
    private static LicenseStatus BuildStatus(LicenseRecord record, DateTime now)
    {
        // Expired versus Authorized depends only on record.IsExpired at the given time.
        var state = record.IsExpired(now) ? LicenseState.Expired : LicenseState.Authorized;
        return new LicenseStatus
        {
            State = state,
            MachineCode = record.MachineCode,
            Email = record.Email,
            StartTime = record.StartTime,
            ExpireTime = record.ExpireTime,
            RemainingDays = record.GetRemainingDays(now),
            IsExpiringSoon = record.IsExpiringSoon(now),
            Version = record.Version,
            GrantedFeatures = record.Features,
        };
    }
}
