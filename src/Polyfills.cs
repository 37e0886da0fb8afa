using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace CalteFen;

/// <summary>
/// The few newer .NET members the program calls that neither .NET Framework 4.8 nor the Polyfill
/// package provides.
/// </summary>
internal static class NetFrameworkPolyfills
{
    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    extension(Path)
    {
        /// <summary>A drive-rooted path ("C:\x"), a UNC path ("\\server\x") or, on Unix, a path from "/".</summary>
        public static bool IsPathFullyQualified(string path) =>
            path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/') ||
            path.StartsWith(@"\\", StringComparison.Ordinal) ||
            Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }
}

/// <summary>Compares objects by reference, as System.Collections.Generic.ReferenceEqualityComparer does.</summary>
internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    public static ReferenceEqualityComparer Instance { get; } = new();

    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

    public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj);
}
