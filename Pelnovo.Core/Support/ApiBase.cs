/*
 * Resolves the store API base address on every call: a non-blank PELNOVO_API_BASE environment
 * variable wins, then the first non-blank line of api-base.txt beside the executable that does not
 * start with #, then the built-in default.
 */
namespace Pelnovo.Support;

/// <summary>
/// 解析 API 基址。取值优先级：环境变量 PELNOVO_API_BASE → 程序目录的 api-base.txt → 内置默认。
/// 放在程序目录的 api-base.txt（第一行非空、非 # 开头的文本）可在不重编译的情况下切到备用域名。
/// </summary>
internal static class ApiBase
{
    private const string DefaultBase = "https://api2.store.example";

    public static string Resolve()
    {
        var env = Environment.GetEnvironmentVariable("PELNOVO_API_BASE");
        if (!string.IsNullOrWhiteSpace(env)) return Normalize(env);

        try
        {
            var file = Path.Combine(AppContext.BaseDirectory, "api-base.txt");
            if (File.Exists(file))
            {
                // Lines are trimmed before the checks, so an indented "# note" still counts as a
                // comment line and is skipped.
                var line = File.ReadLines(file).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'));
                if (!string.IsNullOrWhiteSpace(line)) return Normalize(line);
            }
        }
        catch
        {
            // 读不到就用内置默认
        }

        return DefaultBase;
    }

    private static string Normalize(string s) => s.Trim().TrimEnd('/');
}
