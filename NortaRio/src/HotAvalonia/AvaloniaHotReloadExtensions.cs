/*
 * Supplies do-nothing hot reload entry points so that calls to them still compile. UseHotReload
 * returns the builder unchanged, so call chains go on working. The Enable and Disable methods are
 * empty, and because they are Conditional on HOTAVALONIA_ENABLE, calls to them are dropped when
 * that symbol is undefined.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using HotAvalonia;

namespace HotAvalonia;

// Stub implementation of AvaloniaHotReloadExtensions.
[ExcludeFromCodeCoverage]
internal static class AvaloniaHotReloadExtensions
{
    [DebuggerStepThrough]
    public static AppBuilder UseHotReload(this AppBuilder builder)
        => builder;

    /// <summary>
    /// The resolver is never called.
    /// </summary>
    [DebuggerStepThrough]
    public static AppBuilder UseHotReload(this AppBuilder builder, Func<Assembly, string> projectPathResolver)
        => builder;

    [Conditional("HOTAVALONIA_ENABLE")]
    [DebuggerStepThrough]
    public static void EnableHotReload(this Application app, [CallerFilePath] string? appFilePath = null)
    { }

    [Conditional("HOTAVALONIA_ENABLE")]
    [DebuggerStepThrough]
    public static void EnableHotReload(this Application app, Func<Assembly, string> projectPathResolver)
    { }

    [Conditional("HOTAVALONIA_ENABLE")]
    [DebuggerStepThrough]
    public static void DisableHotReload(this Application app)
    { }
}
