/*
 * Holds the current build version as a compile-time constant.
 */
namespace ObtaLia.Shared;

public static class BuildVersion
{
    public const string Current = "4.7.10";
}
