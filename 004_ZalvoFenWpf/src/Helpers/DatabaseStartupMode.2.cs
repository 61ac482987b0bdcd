/*
 * Two startup modes, runtime and administrative upgrade, with explicit values 0 and 1.
 */
namespace ZalvoFen.Wpf.Helpers;

public enum DatabaseStartupMode
{
    Runtime = 0,
    AdministrativeUpgrade = 1
}
