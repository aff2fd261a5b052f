namespace App.Invoices;

public enum MnemonicError
{ 
	/// <summary>
	/// Values are explicit, 0 through 4; Primary is the default.
	/// </summary>
	Primary = 0,
    Secondary = 1,
    Tertiary = 2,
    Quaternary = 3, 
    Quinary = 4,
}
