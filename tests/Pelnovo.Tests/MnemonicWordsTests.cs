/*
 * Round-trips generated mnemonic phrases through the parser and checks each rejection reason.
 */
using App.Invoices;

namespace Pelnovo.Tests;

public class MnemonicWordsTests
{
    [Fact]
    public void GeneratedPhrase_ParsesBack_WithSpacesPunctuationOrNoSeparator()
    {
        for (var n = 0; n < 50; n++)
        {
            var phrase = MnemonicWords.GenerateMnemonic();
            var words = phrase.Split(' ');
            Assert.Equal(MnemonicWords.WordCount, words.Length);

            // The words typed plainly, joined by full-width commas, or run together with
            // surrounding whitespace must all normalize to the space-separated phrase.
            foreach (var typed in new[] { phrase, string.Join("，", words), " " + string.Concat(words) + "\n" })
            {
                Assert.True(MnemonicWords.TryParseMnemonic(typed, out var normalized, out var error));
                Assert.Equal(phrase, normalized);
                Assert.Equal(MnemonicError.None, error);
            }
        }
    }

    [Fact]
    public void TryParse_RejectsEmptyWrongCountUnknownWordAndBadChecksum()
    {
        var words = MnemonicWords.GenerateMnemonic().Split(' ');
        var unknown = (string[])words.Clone();
        unknown[3] = "不在";
        var badChecksum = (string[])words.Clone();
        // Replacing the last word with another word from the phrase keeps every word known, so
        // only the checksum can fail.
        badChecksum[11] = words.First(w => w != words[11]);

        var cases = new (string? Input, MnemonicError Expected)[]
        {
            (null, MnemonicError.Empty),
            (" \t", MnemonicError.Empty),
            (string.Join(' ', words.Take(11)), MnemonicError.WrongWordCount),
            (string.Concat(words.Take(11)), MnemonicError.WrongWordCount),
            (string.Join(' ', unknown), MnemonicError.UnknownWord),
            (string.Join(' ', badChecksum), MnemonicError.ChecksumMismatch),
        };
        foreach (var (input, expected) in cases)
        {
            Assert.False(MnemonicWords.TryParseMnemonic(input, out var normalized, out var error));
            Assert.Equal(expected, error);
            // On any failure, normalized is the empty string, not null.
            Assert.Equal(string.Empty, normalized);
        }
    }
}
