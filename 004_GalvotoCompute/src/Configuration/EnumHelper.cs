namespace Galvoto.Compute.Configuration;

/// <summary>
/// Generic forms of Enum.GetValues and Enum.Parse, which .NET Framework 4.8 lacks.
/// </summary>
public static class EnumHelper
{
    public static T[] GetValues<T>() where T : struct, Enum
        => (T[])Enum.GetValues(typeof(T));

    public static T Parse<T>(string value, bool ignoreCase) where T : struct, Enum
        => (T)Enum.Parse(typeof(T), value, ignoreCase);
}
