namespace Rql.Execution;

/// <summary>One item in a stage's stream: the value, its tree path (when tracked) and its recurse depth.</summary>
internal readonly record struct Item(object? Value, PathNode? Path, int Depth);
