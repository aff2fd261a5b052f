/*
 * Six enum members, Alpha through Zeta, with explicit values 0 through 5.
 */
namespace App.Invoices;

public enum ItemKind
{
    Alpha = 0,
    Beta = 1,
    Gamma = 2,
    Delta = 3,
    Epsilon = 4,
    Zeta = 5,
}
