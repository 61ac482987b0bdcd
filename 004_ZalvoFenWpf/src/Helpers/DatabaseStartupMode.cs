/*
 * Database startup modes: normal runtime or administrative upgrade.
 */
namespace ZalvoFen.Wpf.Helpers;

public enum DatabaseStartupMode
{
    Runtime,
    AdministrativeUpgrade
}
