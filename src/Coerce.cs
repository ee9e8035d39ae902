namespace Rql.Execution;

/// <summary>Converts query values to .NET types.</summary>
internal static class Coerce
{
    public static bool TryTo(RqlKernel kernel, object? value, Type target, out object? result, out string? error, object? outer = null) => throw new NotImplementedException();
    public static bool CanConvert(RqlKernel kernel, object? value, Type target, out string reason, out int reached, object? outer) => throw new NotImplementedException();
    public static bool Nested(RqlKernel kernel, object? value, Type target, out object? result, out string? why, object? outer, bool probe) => throw new NotImplementedException();
}
