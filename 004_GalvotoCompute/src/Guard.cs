/*
 * Argument checks that throw ArgumentNullException for null, or ArgumentException for null, empty
 * or whitespace strings. CallerArgumentExpression fills paramName with the argument's source text,
 * so ThrowIfNull(model) reports "model".
 */
namespace Galvoto.Compute;

internal static class Guard
{
    public static void ThrowIfNull(object? argument, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(argument))] string? paramName = null)
    {
        if (argument is null)
        {
            throw new ArgumentNullException(paramName);
        }
    }

    public static void ThrowIfNullOrWhiteSpace(string? argument, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(argument))] string? paramName = null)
    {
        if (string.IsNullOrWhiteSpace(argument))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", paramName);
        }
    }
}
