/*
 * Twelve enum members, Option01 through Option12, with explicit values 0 through 11.
 */
namespace App.Invoices;

public enum ArchiveKind
{
    Option01 = 0,
    Option02 = 1,
    Option03 = 2,
    Option04 = 3,
    Option05 = 4,
    Option06 = 5,
    Option07 = 6,
    Option08 = 7,
    Option09 = 8,
    Option10 = 9,
    Option11 = 10,
    Option12 = 11
}
