/*
 * Contract for reading the license key and status, activating a supplied key, and revalidating the
 * status.
 */
namespace App.Invoices;

using Pelnovo.Application.Contracts;

public interface ILicenseService
{
    public string GetLicenseKey();

    public LicenseStatus GetStatus();

    public ActivationResult Activate(string licenseKey);

    public LicenseStatus Revalidate();
}
