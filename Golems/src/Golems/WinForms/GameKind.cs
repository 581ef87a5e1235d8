/*
 * Names three game kinds, which take the values 0, 1 and 2 since none is numbered.
 */
namespace Golems.WinForms;

internal enum GameKind
{
    Golems,
    Customized,
    Official
}
