namespace App.Updates;

/// <summary>
/// Numeric values equal the Part suffix, 0 through 10.
/// </summary>
internal enum DigitGroup
{
    Part0 = 0,
    Part1 = 1,
    Part2 = 2,
    Part3 = 3,
    Part4 = 4,
    Part5 = 5,
    Part6 = 6,
    Part7 = 7,
    Part8 = 8,
    Part9 = 9,
    Part10 = 10,
}
