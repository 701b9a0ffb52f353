/*
 * Holds the build version as an integer constant, which is compiled into every caller that reads
 * it.
 */
namespace Fernwartung.Shared;

public static class AppVersion
{
    public const int Value = 2026113001;
}
