// Stand-in for .NET's string.Create(IFormatProvider, ref DefaultInterpolatedStringHandler), which .NET Framework 4.8
// lacks: formats an interpolated string (concatenated parts included) with the given culture.
using System.Runtime.CompilerServices;
using System.Text;

namespace System;

public static class StringCreateCompat
{
    extension(string)
    {
        // The attribute makes the compiler build the handler with the provider argument and call
        // AppendLiteral and AppendFormatted for each part of the interpolated string. The finished
        // handler is then passed here, so Create only collects the result.
        public static string Create(IFormatProvider? provider, [InterpolatedStringHandlerArgument("provider")] ref ProviderInterpolatedStringHandler handler)
            => handler.ToStringAndClear();
    }
}

[InterpolatedStringHandler]
public ref struct ProviderInterpolatedStringHandler
{
    private readonly StringBuilder _builder;
    private readonly IFormatProvider? _provider;

    public ProviderInterpolatedStringHandler(int literalLength, int formattedCount, IFormatProvider? provider)
    {
        // literalLength and formattedCount come from the compiler, and the capacity allows eight
        // characters per hole. For example, $"x={a}, y={b}" gives 6 + 2 × 8 = 22.
        _builder = new StringBuilder(literalLength + formattedCount * 8);
        _provider = provider;
    }

    public void AppendLiteral(string value) => _builder.Append(value);

    public void AppendFormatted<T>(T value) => AppendFormatted(value, null);

    /// <summary>
    /// IFormattable values are formatted with the given provider, so a number under
    /// InvariantCulture prints a point as its decimal separator. Other values use ToString, and
    /// null appends nothing.
    /// </summary>
    public void AppendFormatted<T>(T value, string? format) =>
        _builder.Append(value is IFormattable formattable ? formattable.ToString(format, _provider) : value?.ToString());

    public void AppendFormatted<T>(T value, int alignment, string? format = null)
    {
        string text = value is IFormattable formattable ? formattable.ToString(format, _provider) : value?.ToString() ?? string.Empty;
        // A negative alignment pads on the right, so {v,-5} turns ab into ab followed by three
        // spaces. A positive alignment pads on the left, and null formats as empty text.
        _builder.Append(alignment < 0 ? text.PadRight(-alignment) : text.PadLeft(alignment));
    }

    public string ToStringAndClear()
    {
        string text = _builder.ToString();
        _builder.Clear();
        return text;
    }
}
