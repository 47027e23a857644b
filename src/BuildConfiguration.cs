namespace Smtp4DevLite;

internal static class BuildConfiguration
{
    /// <summary>Whether this is the Microsoft Store build, which the store updates; this build is not.</summary>
    public static bool IsMicrosoftStore => false;
}
