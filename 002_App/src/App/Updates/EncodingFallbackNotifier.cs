using System.Text;
using System.Threading;

namespace App.Updates;

/// <summary>
/// PDFsharp needs the .NET legacy code page provider to read documents whose text is in
/// GB2312 / Shift-JIS. The provider is registered once per process.
/// </summary>
internal static class EncodingFallbackNotifier
{
    /// <summary>
    /// Holds 1 once the provider has been registered.
    /// </summary>
    private static int REGISTERED;

    internal static void Register()
    {
        // Exchange makes registration happen once even with concurrent callers.
        if (Interlocked.Exchange(ref REGISTERED, 1) == 1) return;

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
}
