namespace Galvoto.Revit;

/// <summary>net48 lacks the generic Enum.Parse; GetValues is compute's Enum.GetValues&lt;T&gt; (004 Compat).</summary>
internal static class EnumHelper
{
    public static T Parse<T>(string value, bool ignoreCase) where T : struct, Enum => (T)Enum.Parse(typeof(T), value, ignoreCase);

    public static T[] GetValues<T>() where T : struct, Enum => Enum.GetValues<T>();
}
