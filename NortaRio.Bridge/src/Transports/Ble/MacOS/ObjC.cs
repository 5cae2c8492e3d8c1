using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace NortaRio.Bridge.Transports.Ble.MacOS;

/// <summary>
/// The Objective-C runtime, reached through libobjc. Every message goes through objc_msgSend,
/// declared once per argument shape, since it must be called with the exact prototype of the
/// method it lands in.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class ObjC
{
    private const string Library = "/usr/lib/libobjc.A.dylib";

    public static nint Selector(string name) => sel_registerName(name);

    public static nint Class(string name) => objc_getClass(name);

    // ------------------------------------------------------------- messages

    public static nint Send(nint receiver, nint selector) => objc_msgSend(receiver, selector);

    public static nint Send(nint receiver, nint selector, nint argument) =>
        objc_msgSend(receiver, selector, argument);

    public static nint Send(nint receiver, nint selector, nint first, nint second) =>
        objc_msgSend(receiver, selector, first, second);

    /// <summary>A C array of objects and its length, as arrayWithObjects:count: takes them.</summary>
    public static nint Send(nint receiver, nint selector, nint[] items, nint count) =>
        objc_msgSend(receiver, selector, items, count);

    /// <summary>A run of bytes and its length, as dataWithBytes:length: takes them.</summary>
    public static nint Send(nint receiver, nint selector, byte[] bytes, nint length) =>
        objc_msgSend(receiver, selector, bytes, length);

    /// <summary>A BOOL then an object, as setNotifyValue:forCharacteristic: takes them.</summary>
    public static nint SendWithArgumentAndFlag(nint receiver, nint selector, int flag, nint argument) =>
        objc_msgSend(receiver, selector, (byte)(flag != 0 ? 1 : 0), argument);

    /// <summary>One NSInteger kind, answered with an NSUInteger length.</summary>
    public static nint SendForLengthOfKind(nint receiver, nint selector, int kind) =>
        objc_msgSend(receiver, selector, (nint)kind);

    /// <summary>An object, another object and an NSInteger kind, as writeValue:forCharacteristic:type: takes them.</summary>
    public static nint SendWithValueAndKind(nint receiver, nint selector, nint value, nint argument, int kind) =>
        objc_msgSend(receiver, selector, value, argument, (nint)kind);

    public static nint Retain(nint item) => objc_msgSend(item, Selector("retain"));

    public static void Release(nint item) => objc_msgSend(item, Selector("release"));

    // ---------------------------------------------------------- autorelease

    public static nint PushAutoreleasePool() => objc_autoreleasePoolPush();

    public static void PopAutoreleasePool(nint pool) => objc_autoreleasePoolPop(pool);

    // ------------------------------------------------- classes made at run time

    public static nint AllocateClassPair(nint superclass, string name) => objc_allocateClassPair(superclass, name, 0);

    public static bool AddMethod(nint cls, nint selector, nint implementation, string types) =>
        class_addMethod(cls, selector, implementation, types);

    public static void AddProtocol(nint cls, string protocolName)
    {
        // A protocol no loaded image describes is left out; CoreBluetooth asks respondsToSelector:
        // for each callback, which the added methods answer either way.
        var protocol = objc_getProtocol(protocolName);
        if (protocol != nint.Zero)
        {
            class_addProtocol(cls, protocol);
        }
    }

    public static void RegisterClassPair(nint cls) => objc_registerClassPair(cls);

    // ---------------------------------------------------------------- imports

    [DllImport(Library)]
    private static extern nint sel_registerName(string name);

    [DllImport(Library)]
    private static extern nint objc_getClass(string name);

    [DllImport(Library)]
    private static extern nint objc_getProtocol(string name);

    [DllImport(Library)]
    private static extern nint objc_allocateClassPair(nint superclass, string name, nint extraBytes);

    [DllImport(Library)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool class_addMethod(nint cls, nint selector, nint implementation, string types);

    [DllImport(Library)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool class_addProtocol(nint cls, nint protocol);

    [DllImport(Library)]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport(Library)]
    private static extern nint objc_autoreleasePoolPush();

    [DllImport(Library)]
    private static extern void objc_autoreleasePoolPop(nint pool);

    [DllImport(Library)]
    private static extern nint objc_msgSend(nint receiver, nint selector);

    [DllImport(Library)]
    private static extern nint objc_msgSend(nint receiver, nint selector, nint argument);

    [DllImport(Library)]
    private static extern nint objc_msgSend(nint receiver, nint selector, nint first, nint second);

    [DllImport(Library)]
    private static extern nint objc_msgSend(nint receiver, nint selector, nint first, nint second, nint third);

    [DllImport(Library)]
    private static extern nint objc_msgSend(nint receiver, nint selector, byte flag, nint argument);

    [DllImport(Library)]
    private static extern nint objc_msgSend(nint receiver, nint selector, nint[] items, nint count);

    [DllImport(Library)]
    private static extern nint objc_msgSend(nint receiver, nint selector, byte[] bytes, nint length);
}
