/*
 * Wraps a single system-bus connection to make the BlueZ calls the Linux link needs: reading the
 * exported object tree, reading one property, setting a discovery filter, writing a GATT
 * characteristic, and subscribing to property-change signals. Each request is built by a message
 * writer taken from the shared connection, addressed to org.bluez, and sent through one of the
 * private CallAsync overloads. Those overloads rethrow any failure as the exception
 * BluezErrors.Describe returns, as ConnectAsync does. GetManagedObjectsAsync returns a
 * ManagedObjects record whose WithInterface filters the tree by interface name.
 */
using System.Runtime.Versioning;
using Tmds.DBus.Protocol;

namespace NortaRio.Bridge.Transports.Ble.Linux;

/// <summary>
/// The BlueZ calls the Linux link needs, written by hand over the system bus connection.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class BluezDbus
{
    /// <summary>
    /// The one system bus connection; every message writer and signal match in this class comes
    /// from it.
    /// </summary>
    private readonly Connection _connection = Connection.System;

    public async Task ConnectAsync()
    {
        try
        {
            await _connection.ConnectAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            throw BluezErrors.Describe(exception);
        }
    }

    /// <summary>Every object BlueZ is exporting, with the interfaces and properties on each.</summary>
    public async Task<ManagedObjects> GetManagedObjectsAsync()
    {
        // No signature because GetManagedObjects takes no arguments; "/" is the path the call is
        // sent to.
        var message = Build("/", "org.freedesktop.DBus.ObjectManager", "GetManagedObjects", null);
        var objects = await CallAsync(message, static (reply, _) =>
        {
            // The reply body is a{oa{sa{sv}}}, so it is read as three nested dictionaries: object
            // path, then interface name, then property name to value.
            var reader = reply.GetBodyReader();
            var result = new Dictionary<string, Dictionary<string, Dictionary<string, VariantValue>>>();
            var outer = reader.ReadDictionaryStart();
            while (reader.HasNext(outer))
            {
                var path = reader.ReadObjectPathAsString();
                var interfaces = new Dictionary<string, Dictionary<string, VariantValue>>();
                var middle = reader.ReadDictionaryStart();
                while (reader.HasNext(middle))
                {
                    var name = reader.ReadString();
                    interfaces[name] = reader.ReadDictionaryOfStringToVariantValue();
                }

                // If a path appears twice in the reply, the later entry replaces the earlier one.
                result[path] = interfaces;
            }

            return result;
        }).ConfigureAwait(false);

        return new ManagedObjects(objects);
    }

    /// <summary>A bare method call with no arguments and no answer worth keeping.</summary>
    public Task CallAsync(string path, string @interface, string member) =>
        CallAsync(Build(path, @interface, member, signature: null));

    /// <summary>Narrow discovery to LE devices that offer one service.</summary>
    public Task SetDiscoveryFilterAsync(string adapterPath, string serviceUuid)
    {
        using var writer = _connection.GetMessageWriter();
        // The "a{sv}" signature declares exactly the one dictionary written next; the body must
        // match it.
        writer.WriteMethodCallHeader("org.bluez", adapterPath, "org.bluez.Adapter1", "SetDiscoveryFilter",
            "a{sv}");
        // UUIDs limits results to the given service, Transport "le" limits them to Low Energy, and
        // DuplicateData true asks BlueZ to keep reporting repeated advertisements.
        writer.WriteDictionary(new Dictionary<string, VariantValue>
        {
            ["UUIDs"] = VariantValue.Array(new[] { serviceUuid }),
            ["Transport"] = VariantValue.String("le"),
            ["DuplicateData"] = VariantValue.Bool(true),
        });
        // The message is created before the writer is disposed at the end of the method.
        return CallAsync(writer.CreateMessage());
    }

    /// <summary>Write a characteristic, asking BlueZ to wait for the peripheral to acknowledge it.</summary>
    public Task WriteCharacteristicAsync(string path, ReadOnlyMemory<byte> value)
    {
        using var writer = _connection.GetMessageWriter();
        // The "aya{sv}" signature is the value bytes followed by an options dictionary.
        writer.WriteMethodCallHeader("org.bluez", path, "org.bluez.GattCharacteristic1", "WriteValue",
            "aya{sv}");
        writer.WriteArray(value.Span);
        // The "request" write type is what asks BlueZ to wait for the peripheral's
        // acknowledgement.
        writer.WriteDictionary(new Dictionary<string, VariantValue> { ["type"] = VariantValue.String("request") });
        return CallAsync(writer.CreateMessage());
    }

    /// <summary>Read one property, or <see langword="null"/> when it is not there.</summary>
    public async Task<VariantValue?> GetPropertyAsync(string path, string @interface, string name)
    {
        var message = BuildPropertyGet(path, @interface, name);
        try
        {
            // The Properties.Get reply body is a single variant, read as is.
            return await CallAsync(message, static (reply, _) => reply.GetBodyReader().ReadVariantValue()).ConfigureAwait(false);
        }
        catch (DBusException)
        {
            // Any DBusException that reaches here yields null instead of being thrown.
            return null;
        }
    }

    private MessageBuffer BuildPropertyGet(string path, string @interface, string name)
    {
        using var writer = _connection.GetMessageWriter();
        writer.WriteMethodCallHeader("org.bluez", path, "org.freedesktop.DBus.Properties", "Get", "ss");
        writer.WriteString(@interface);
        writer.WriteString(name);
        return writer.CreateMessage();
    }

    /// <summary>Watch the property changes BlueZ signals for one object path.</summary>
    public async Task<IDisposable> WatchPropertiesAsync(string path,
        Action<string, Dictionary<string, VariantValue>> changed)
    {
        // The rule narrows delivery to PropertiesChanged signals sent by org.bluez for this exact
        // object path.
        var rule = new MatchRule
        {
            Type = MessageType.Signal,
            Sender = "org.bluez",
            Interface = "org.freedesktop.DBus.Properties",
            Member = "PropertiesChanged",
            Path = path,
        };

        // Disposing the returned handle ends the subscription.
        return await _connection.AddMatchAsync(
            rule,
            static (Message message, object? _) =>
            {
                var reader = message.GetBodyReader();
                var @interface = reader.ReadString();
                // Only the interface name and the changed properties are read; the rest of the
                // signal body is left unread.
                var properties = reader.ReadDictionaryOfStringToVariantValue();
                return (@interface, properties);
            },
            static (Exception? error, (string, Dictionary<string, VariantValue>) value, object? _, object? state) =>
            {
                // The callback travels as state rather than being captured, so both lambdas can
                // stay static; signals that arrive with an error are dropped without calling it.
                if (error is null && state is Action<string, Dictionary<string, VariantValue>> callback)
                {
                    callback(value.Item1, value.Item2);
                }
            },
            null,
            changed,
            emitOnCapturedContext: false).ConfigureAwait(false);
    }

    private MessageBuffer Build(string path, string @interface, string member, string? signature)
    {
        using var writer = _connection.GetMessageWriter();
        // A null signature gives a call with no body.
        writer.WriteMethodCallHeader("org.bluez", path, @interface, member, signature);
        return writer.CreateMessage();
    }

    private async Task CallAsync(MessageBuffer message)
    {
        try
        {
            await _connection.CallMethodAsync(message).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Every failure, whatever its type, is replaced by the exception BluezErrors.Describe
            // returns.
            throw BluezErrors.Describe(exception);
        }
    }

    private async Task<T> CallAsync<T>(MessageBuffer message, MessageValueReader<T> reader)
    {
        try
        {
            return await _connection.CallMethodAsync(message, reader).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Same rethrow as the untyped overload, for calls whose reply is parsed by the given
            // reader.
            throw BluezErrors.Describe(exception);
        }
    }

    /// <summary>BlueZ's object tree: paths and what each of them offers.</summary>
    public sealed record ManagedObjects(Dictionary<string, Dictionary<string, Dictionary<string, VariantValue>>> Objects)
    {
        /// <summary>Every path that exports an interface, with what it exports it as.</summary>
        public IEnumerable<KeyValuePair<string, Dictionary<string, VariantValue>>> WithInterface(string name)
        {
            // Results are yielded lazily, one per path that exports the interface; for example,
            // asking for "org.bluez.Adapter1" yields each adapter path with that interface's
            // properties.
            foreach (var (path, interfaces) in Objects)
            {
                if (interfaces.TryGetValue(name, out var properties))
                {
                    yield return new KeyValuePair<string, Dictionary<string, VariantValue>>(path, properties);
                }
            }
        }
    }
}
