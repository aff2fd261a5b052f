namespace App.Invoices;

public enum MnemonicError
{ 
	/// <summary>
	/// Values are explicit, 0 through 4; None is the default.
	/// </summary>
	None = 0,
    Empty = 1,
    WrongWordCount = 2,
    UnknownWord = 3, 
    ChecksumMismatch = 4,
}
