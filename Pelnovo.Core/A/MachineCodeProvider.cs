/*
 * Derives a per-machine code by hashing the app identifier, a pipe and an OS installation id, then
 * keeping 32 uppercase hex characters. LicenseCodeValidator compares this code with the one signed
 * into a license.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Reporting.Models;

namespace A;

/// <summary>
/// 本机机器码：系统安装标识（Windows 为 MachineGuid，Linux 为 machine-id）的 SHA-256 前 16 字节，32 位十六进制。
/// </summary>
public sealed class MachineCodeProvider
{
    public string GetMachineCode()
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(AppIdentity.AppId + "|" + ReadMachineId()));
        return new MachineCode(Convert.ToHexString(hash, 0, 16)).Value;
    }

    /// <summary>读取系统安装标识；都读不到时用计算机名。</summary>
    private static string ReadMachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            // Registry64 reads the 64-bit view of the registry even when the process runs as
            // 32-bit.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0)
                return guid;
        }

        // These files are also tried on Windows when the registry value is missing or empty.
        // Content that is only whitespace is skipped.
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id)
                return id;
        }

        return Environment.MachineName;
    }
}
