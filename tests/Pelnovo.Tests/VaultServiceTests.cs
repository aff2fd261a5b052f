/*
 * Runs the vault service end to end against a real JSON file in the temp directory. Each test
 * instance gets its own path, builds a service over a file store and a cipher, and deletes the
 * file when disposed. The tests create a vault, lock it, and unlock it with the master password or
 * the recovery phrase. They check failure reasons, attempt counters, lockout, entry storage,
 * credential rotation, destruction and tamper detection.
 */
using System.Text.Json.Nodes;
using App.Invoices;
using App.Updates;
using Pelnovo.Application.Contracts;

namespace Pelnovo.Tests;

public sealed class VaultServiceTests : IDisposable
{
    private const string Password = "correct-horse";

    /// <summary>
    /// The N-formatted Guid gives each test instance its own file name, so no two tests share a
    /// vault file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"pelnovo-vault-{Guid.NewGuid():N}.json");
    private readonly VaultService _vault;

    public VaultServiceTests() => _vault = NewService();

    public void Dispose() => File.Delete(_path);

    /// <summary>
    /// Builds a service over the same file as _vault. The lockout test uses it to show that lockout
    /// state is read back from the file and not only held in memory.
    /// </summary>
    private VaultService NewService() => new(new VaultFileStore(_path), new KeyCipher());

    private string CreateVault()
    {
        var created = _vault.Create(Password);
        Assert.True(created.Success, created.Message);
        return created.Mnemonic;
    }

    /// <summary>
    /// Locks first, so each call proves an unlock from the locked state and callers can chain
    /// several unlocks in a row.
    /// </summary>
    private void AssertUnlocks(string secret, VaultUnlockMode mode)
    {
        _vault.Lock();
        var result = _vault.Unlock(secret, mode);
        Assert.True(result.Success, result.Message);
        Assert.True(result.Status.IsUnlocked);
    }

    [Fact]
    public void Create_LeavesTheVaultUnlockedAndReturnsAValidPhrase()
    {
        var phrase = CreateVault();

        Assert.True(MnemonicWords.TryParseMnemonic(phrase, out _, out _));
        Assert.Equal(VaultState.Unlocked, _vault.GetStatus().State);
    }

    [Fact]
    public void Unlock_AcceptsTheMasterPasswordAndThePhraseWrittenAnyWay()
    {
        var words = CreateVault().Split(' ');
        _vault.Lock();
        Assert.Equal(VaultState.Locked, _vault.GetStatus().State);

        AssertUnlocks(Password, VaultUnlockMode.MasterPassword);
        // The phrase is given with doubled, leading and trailing spaces, then joined by fullwidth
        // commas, then with no separator at all; each form must unlock.
        AssertUnlocks("  " + string.Join("  ", words) + " ", VaultUnlockMode.Mnemonic);
        AssertUnlocks(string.Join("，", words), VaultUnlockMode.Mnemonic);
        AssertUnlocks(string.Concat(words), VaultUnlockMode.Mnemonic);
    }

    [Fact]
    public void WrongPassword_CountsDownAndLocksOutAfterFiveAttempts()
    {
        CreateVault();
        _vault.Lock();

        // The five wrong attempts report 4, 3, 2, 1 and then 0 remaining. The next call is refused
        // as LockedOut even with the correct password.
        for (var remaining = 4; remaining >= 0; remaining--)
        {
            var failed = _vault.Unlock("wrong-password", VaultUnlockMode.MasterPassword);
            Assert.Equal(VaultFailureReason.Credential, failed.Reason);
            Assert.Equal(remaining, failed.RemainingAttempts);
        }

        var locked = _vault.Unlock(Password, VaultUnlockMode.MasterPassword);
        Assert.Equal(VaultFailureReason.LockedOut, locked.Reason);
        Assert.True(locked.LockoutSeconds > 0);
        Assert.True(NewService().GetStatus().IsLockedOut);
    }

    [Fact]
    public void MalformedPhrase_IsReportedWithoutCountingAnAttempt()
    {
        CreateVault();
        _vault.Lock();

        // Three words is the wrong count, so this is reported as a Format failure and
        // FailedAttempts stays at 0.
        var result = _vault.Unlock("not a recovery phrase", VaultUnlockMode.Mnemonic);

        Assert.Equal(VaultFailureReason.Format, result.Reason);
        Assert.Equal(MnemonicError.WrongWordCount, result.MnemonicError);
        Assert.Equal(0, _vault.GetStatus().FailedAttempts);
    }

    [Fact]
    public void Entries_AreAddedReplacedSearchedRevealedAndDeleted()
    {
        CreateVault();
        _vault.AddEntry(new VaultEntryInput { FileName = "a.pdf", FilePath = "/docs/a.pdf", Secret = "old", PageCount = 2 });
        _vault.AddEntry(new VaultEntryInput { FileName = "b.pdf", FilePath = "/docs/b.pdf", Secret = "pb", Note = "contract" });
        var first = _vault.SearchEntries(null).Single(e => e.FileName == "a.pdf");
        // A second input for a.pdf at the same path replaces the first entry, so the count stays 2
        // and the Id is unchanged.
        _vault.AddEntry(new VaultEntryInput { FileName = "a.pdf", FilePath = "/docs/a.pdf", Secret = "new", OwnerSecret = "owner" });

        // Unlocking again shows that the entries and their secrets survive a lock cycle.
        AssertUnlocks(Password, VaultUnlockMode.MasterPassword);
        Assert.Equal(2, _vault.GetStatus().EntryCount);
        // Upper-case "A.PDF" still finds a.pdf, and "contract" below finds b.pdf through its note.
        var a = Assert.Single(_vault.SearchEntries("A.PDF"));
        Assert.Equal(first.Id, a.Id);
        Assert.True(a.HasOwnerSecret);
        Assert.Equal("new", _vault.GetEntryPassword(a.Id));
        Assert.Equal("owner", _vault.GetEntryOwnerSecret(a.Id));
        var b = Assert.Single(_vault.SearchEntries("contract"));
        Assert.Null(_vault.GetEntryOwnerSecret(b.Id));

        Assert.True(_vault.DeleteEntry(b.Id).Success);
        // Deleting an Id that is already gone reports failure.
        Assert.False(_vault.DeleteEntry(b.Id).Success);
        // An empty query returns every remaining entry, as the null query did.
        Assert.Single(_vault.SearchEntries(""));
        _vault.Lock();
        // Once locked, the service no longer reveals entry passwords and returns null.
        Assert.Null(_vault.GetEntryPassword(a.Id));
    }

    [Fact]
    public void ChangeMasterPassword_RetiresTheOldOneAndKeepsThePhrase()
    {
        var phrase = CreateVault();

        Assert.True(_vault.ChangeMasterPassword("brand-new-pass").Success);
        _vault.Lock();

        Assert.Equal(VaultFailureReason.Credential, _vault.Unlock(Password, VaultUnlockMode.MasterPassword).Reason);
        AssertUnlocks("brand-new-pass", VaultUnlockMode.MasterPassword);
        AssertUnlocks(phrase, VaultUnlockMode.Mnemonic);
    }

    [Fact]
    public void NewPhrase_RetiresTheOldPhrase()
    {
        var oldPhrase = CreateVault();

        var renewed = _vault.RotateMnemonic();
        _vault.Lock();

        Assert.Equal(VaultFailureReason.Credential, _vault.Unlock(oldPhrase, VaultUnlockMode.Mnemonic).Reason);
        AssertUnlocks(renewed.Mnemonic, VaultUnlockMode.Mnemonic);
    }

    [Fact]
    public void Destroy_LeavesNoVault()
    {
        CreateVault();

        _vault.DestroyVault();

        Assert.Equal(VaultState.NotCreated, _vault.GetStatus().State);
        Assert.False(File.Exists(_path));
    }

    [Fact]
    public void TamperedFile_IsReportedAsCorrupted()
    {
        CreateVault();
        _vault.Lock();
        var json = JsonNode.Parse(File.ReadAllText(_path))!;
        var cipher = json["payload"]!["cipher"]!.GetValue<string>();
        // Changes the first character of the stored cipher text to a different letter. Even the
        // correct password must then fail as Corrupted rather than Credential.
        json["payload"]!["cipher"] = (cipher[0] == 'A' ? "B" : "A") + cipher[1..];
        File.WriteAllText(_path, json.ToJsonString());

        var result = _vault.Unlock(Password, VaultUnlockMode.MasterPassword);

        Assert.Equal(VaultFailureReason.Corrupted, result.Reason);
    }
}
