using A;
using Reporting.Models;
using Redaction.Patterns;

namespace App.Updates;

/// <summary>
/// PDF encryption (/Encrypt + user/owner passwords + permissions) is delegated to
/// the qpdf binary; this class never invents PDF crypto.
/// </summary>
internal static class PdfEncryptor
{
    /// <summary>Generated owner passwords are high-entropy random tokens of 24 random bytes.</summary>
    private const int GENERATED_OWNER_BYTES = 24;

    public static void Encrypt(string inputPath, string outputPath, PdfSecurityOptions settings)
    {
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath)) throw new PdfProcessingException("找不到要加密的文件：" + inputPath);
        if (string.IsNullOrWhiteSpace(outputPath)) throw new PdfProcessingException("没有指定加密文件的输出位置。");
        // An empty user password is refused; only the owner password may be generated.
        if (string.IsNullOrEmpty(settings.UserPassword)) throw new PdfProcessingException("请设置打开密码。");

        PdfFileHelper.EnsureDirectory(outputPath);

        var tool = QpdfTool.Locate();
        if (!tool.IsAvailable) throw new PdfProcessingException("本机未安装 qpdf 组件（用于 PDF 加密与权限设置），请将 qpdf.exe 放入程序目录下的 tools\\qpdf\\ 后重试。");

        // Without an owner password, a random one is used, so nobody can later unlock the
        // permissions.
        string owner = string.IsNullOrEmpty(settings.OwnerPassword) ? GenerateOwnerPassword() : settings.OwnerPassword;
        // Encrypting a file in place hands qpdf --replace-input, so the input is never deleted first.
        bool inPlace = string.Equals(Path.GetFullPath(inputPath), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase);

        var args = new List<string>
        {
            "--encrypt", settings.UserPassword, owner, "256",
            "--print=" + (settings.AllowPrint ? "full" : "none"),
            "--modify=" + (settings.AllowEdit ? "all" : "none"),
            "--extract=" + (settings.AllowCopy ? "y" : "n"),
            "--", inputPath, inPlace ? "--replace-input" : outputPath
        };

        // Never leave a previous success's file behind as if it were this run's result
        if (!inPlace) DeleteQuietly(outputPath);

        var result = tool.Run(args, out var stdout, out var stderr);

        // A zero exit code alone is not taken as success; an empty or missing file also fails.
        if (result != 0 || !File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
        {
            if (!inPlace) DeleteQuietly(outputPath);
            string reason = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
            reason = string.IsNullOrWhiteSpace(reason) ? $"qpdf 退出码 {result}" : reason.Trim();
            throw new PdfProcessingException("加密失败，未生成任何输出文件。qpdf 报告：" + reason);
        }
    }

    private static string GenerateOwnerPassword()
    {
        // 24 bytes encode to exactly 32 Base64 characters with no padding.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(GENERATED_OWNER_BYTES);
        // Base64 output is ASCII; its three symbol characters are replaced by letters
        return Convert.ToBase64String(bytes)
            .Replace('+', 'A').Replace('/', 'B').Replace('=', 'C');
    }

    /// <summary>
    /// A failed delete is ignored so the real error is still reported.
    /// </summary>
    private static void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }
}
