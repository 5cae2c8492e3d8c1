using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace NortaRio.Bridge.Transports.Ble.MacOS;

/// <summary>
/// The Foundation objects CoreBluetooth takes and gives: arrays, UUIDs, data, strings, errors,
/// numbers and dictionaries. Objects made here are autoreleased, so they are made inside the
/// autorelease pool each <see cref="Dispatch"/> run opens, and whoever keeps one retains it.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class Foundation
{
    private static readonly nint CoreBluetoothLibrary;

    /// <summary>
    /// A static constructor, so the frameworks are loaded before any member here runs and
    /// objc_getClass finds NSArray, CBUUID, CBCentralManager and the rest.
    /// </summary>
    static Foundation()
    {
        NativeLibrary.Load("/System/Library/Frameworks/Foundation.framework/Foundation");
        CoreBluetoothLibrary = NativeLibrary.Load("/System/Library/Frameworks/CoreBluetooth.framework/CoreBluetooth");
    }

    public static nint Array(params nint[] items) =>
        ObjC.Send(ObjC.Class("NSArray"), ObjC.Selector("arrayWithObjects:count:"), items, items.Length);

    /// <summary>A CBUUID, as CoreBluetooth names services and characteristics.</summary>
    public static nint Uuid(Guid uuid) =>
        ObjC.Send(ObjC.Class("CBUUID"), ObjC.Selector("UUIDWithString:"), String(uuid.ToString("D").ToUpperInvariant()));

    /// <summary>An NSUUID, as CoreBluetooth names a peripheral.</summary>
    public static nint Identifier(Guid identifier)
    {
        var made = ObjC.Send(ObjC.Send(ObjC.Class("NSUUID"), ObjC.Selector("alloc")),
            ObjC.Selector("initWithUUIDString:"), String(identifier.ToString("D").ToUpperInvariant()));
        return ObjC.Send(made, ObjC.Selector("autorelease"));
    }

    public static nint Data(ReadOnlySpan<byte> bytes) =>
        ObjC.Send(ObjC.Class("NSData"), ObjC.Selector("dataWithBytes:length:"), bytes.ToArray(), bytes.Length);

    /// <summary>A copy of an NSData's bytes; nil gives none.</summary>
    public static byte[] ToBytes(nint nsData)
    {
        var length = (int)ObjC.Send(nsData, ObjC.Selector("length"));
        if (length == 0)
        {
            return [];
        }

        var bytes = new byte[length];
        Marshal.Copy(ObjC.Send(nsData, ObjC.Selector("bytes")), bytes, 0, length);
        return bytes;
    }

    /// <summary>A message to nil answers zero, so a nil array counts as empty.</summary>
    public static int ArrayCount(nint nsArray) => (int)ObjC.Send(nsArray, ObjC.Selector("count"));

    public static nint ArrayItem(nint nsArray, int index) =>
        ObjC.Send(nsArray, ObjC.Selector("objectAtIndex:"), index);

    public static string? ToString(nint nsString) =>
        nsString == nint.Zero ? null : Marshal.PtrToStringUTF8(ObjC.Send(nsString, ObjC.Selector("UTF8String")));

    /// <summary>Null for no error, else the error's wording for a user.</summary>
    public static string? DescriptionOf(nint nsError) =>
        nsError == nint.Zero ? null : ToString(ObjC.Send(nsError, ObjC.Selector("localizedDescription")));

    /// <summary>The entry under a key of an NSDictionary, or nil.</summary>
    public static nint ValueFor(nint nsDictionary, nint key) =>
        ObjC.Send(nsDictionary, ObjC.Selector("objectForKey:"), key);

    /// <summary>An NSNumber's value as an NSInteger.</summary>
    public static int ToInt(nint nsNumber) => (int)ObjC.Send(nsNumber, ObjC.Selector("integerValue"));

    /// <summary>One of CoreBluetooth's exported constants, such as an advertisement data key.</summary>
    public static nint CoreBluetoothConstant(string symbol) =>
        Marshal.ReadIntPtr(NativeLibrary.GetExport(CoreBluetoothLibrary, symbol));

    private static nint String(string text)
    {
        var utf8 = Marshal.StringToCoTaskMemUTF8(text);
        try
        {
            // stringWithUTF8String: copies the bytes, so the buffer can go straight away.
            return ObjC.Send(ObjC.Class("NSString"), ObjC.Selector("stringWithUTF8String:"), utf8);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }
}
