using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace HotAvalonia;

// Stub implementation of AvaloniaHotReloadAttribute.
[ExcludeFromCodeCoverage]
[AttributeUsage(AttributeTargets.Method)]
[Conditional("HOTAVALONIA_ENABLE")]
internal sealed class AvaloniaHotReloadAttribute : Attribute;
