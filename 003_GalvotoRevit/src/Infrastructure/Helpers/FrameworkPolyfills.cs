namespace Galvoto.Revit.Helpers;

/// <summary>net48 lacks Array.Fill.</summary>
internal static class ArrayPolyfill
{
    public static void Fill<T>(T[] array, T value)
    {
        for (var i = 0; i < array.Length; i++)
            array[i] = value;
    }
}
