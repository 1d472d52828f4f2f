/*
 * Serialises every instance field of DisplayDecoder except delegate-typed ones as a "DISP"
 * section: a field count, then each field's name and value, in ordinal name order. Restore demands
 * the same count and the same names in the same order, so adding, removing or renaming a field
 * makes earlier states refuse to load. Values are encoded by declared type. Nullables, strings and
 * arrays carry a presence flag, Queue<byte> and List<byte> are a count plus bytes, and integral
 * primitives and bool are written directly. Any other type throws NotSupportedException on both
 * save and restore.
 */
using System.Reflection;
using Dalvidex.Core.Devices;

namespace Dalvidex.Core.State;

/// <summary>
/// Captures the display decoder's internal state by reflection.
/// </summary>
internal static class DisplayDecoderState
{
    /// <summary>
    /// Computed once per process; sorting by ordinal name fixes the order regardless of the order
    /// reflection returns fields. Delegate fields are skipped, so restore leaves them as they are.
    /// </summary>
    private static readonly FieldInfo[] Fields =
        [.. typeof(DisplayDecoder)
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(field => !typeof(Delegate).IsAssignableFrom(field.FieldType))
            .OrderBy(field => field.Name, StringComparer.Ordinal)];

    public static void Save(DisplayDecoder display, BinaryWriter writer)
    {
        StateSection.Write(writer, "DISP");
        // The count lets Restore reject a changed field set before reading any value.
        writer.Write(Fields.Length);
        foreach (FieldInfo field in Fields)
        {
            writer.Write(field.Name);
            WriteValue(writer, field.FieldType, field.GetValue(display));
        }
    }

    public static void Restore(DisplayDecoder display, BinaryReader reader)
    {
        StateSection.Expect(reader, "DISP");
        int count = reader.ReadInt32();
        if (count != Fields.Length)
        {
            throw new StateFormatException(
                $"Machine state carries {count} display-decoder fields; this build has {Fields.Length}.");
        }

        foreach (FieldInfo field in Fields)
        {
            string name = reader.ReadString();
            // A per-field name check catches a rename even when the count is unchanged.
            if (!string.Equals(name, field.Name, StringComparison.Ordinal))
            {
                throw new StateFormatException(
                    $"Machine state display-decoder field '{name}' does not match the expected " +
                    $"'{field.Name}'.");
            }

            ReadValue(reader, field, display);
        }
    }

    private static void WriteValue(BinaryWriter writer, Type type, object? value)
    {
        // Nullable<T>: a presence bool, then the underlying primitive only when a value is
        // present.
        Type? underlying = Nullable.GetUnderlyingType(type);
        if (underlying is not null)
        {
            writer.Write(value is not null);
            if (value is not null)
            {
                WritePrimitive(writer, underlying, value);
            }

            return;
        }

        if (type == typeof(string))
        {
            writer.Write(value is not null);
            if (value is string text) writer.Write(text);
            return;
        }

        if (type == typeof(byte[]))
        {
            writer.Write(value is not null);
            if (value is byte[] bytes)
            {
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }

            return;
        }

        if (type == typeof(string[]))
        {
            writer.Write(value is not null);
            if (value is string[] lines)
            {
                writer.Write(lines.Length);
                // Null elements are written as empty strings, so they come back as "" rather than
                // null.
                foreach (string line in lines) writer.Write(line ?? string.Empty);
            }

            return;
        }

        // Queue and List carry no presence flag: a null field is written as an empty collection,
        // and restore refills the existing instance, so the field must be non-null on the
        // restoring decoder.
        if (type == typeof(Queue<byte>))
        {
            Queue<byte> queue = (Queue<byte>?)value ?? [];
            writer.Write(queue.Count);
            foreach (byte item in queue) writer.Write(item);
            return;
        }

        if (type == typeof(List<byte>))
        {
            List<byte> list = (List<byte>?)value ?? [];
            writer.Write(list.Count);
            foreach (byte item in list) writer.Write(item);
            return;
        }

        WritePrimitive(writer, type, value);
    }

    private static void WritePrimitive(BinaryWriter writer, Type type, object? value)
    {
        // The case matches the boxed runtime value and is guarded by the declared type, so an enum
        // field, whose boxed value is not an int, and char, float or double fields all reach the
        // default and throw.
        switch (value)
        {
            case bool v when type == typeof(bool): writer.Write(v); return;
            case byte v when type == typeof(byte): writer.Write(v); return;
            case sbyte v when type == typeof(sbyte): writer.Write(v); return;
            case short v when type == typeof(short): writer.Write(v); return;
            case ushort v when type == typeof(ushort): writer.Write(v); return;
            case int v when type == typeof(int): writer.Write(v); return;
            case uint v when type == typeof(uint): writer.Write(v); return;
            case long v when type == typeof(long): writer.Write(v); return;
            case ulong v when type == typeof(ulong): writer.Write(v); return;
            default:
                throw new NotSupportedException(
                    $"Display-decoder field type {type} has no machine-state encoding.");
        }
    }

    private static void ReadValue(BinaryReader reader, FieldInfo field, DisplayDecoder display)
    {
        Type type = field.FieldType;
        Type? underlying = Nullable.GetUnderlyingType(type);
        if (underlying is not null)
        {
            // SetValue with null on a Nullable<T> field leaves it without a value.
            field.SetValue(display, reader.ReadBoolean() ? ReadPrimitive(reader, underlying) : null);
            return;
        }

        if (type == typeof(string))
        {
            field.SetValue(display, reader.ReadBoolean() ? reader.ReadString() : null);
            return;
        }

        if (type == typeof(byte[]))
        {
            byte[]? bytes = reader.ReadBoolean() ? reader.ReadBytes(reader.ReadInt32()) : null;
            AssignArray(field, display, bytes);
            return;
        }

        if (type == typeof(string[]))
        {
            bool present = reader.ReadBoolean();
            string[]? lines = null;
            if (present)
            {
                lines = new string[reader.ReadInt32()];
                for (int index = 0; index < lines.Length; index++) lines[index] = reader.ReadString();
            }

            AssignArray(field, display, lines);
            return;
        }

        if (type == typeof(Queue<byte>))
        {
            // Relies on the decoder having constructed this queue already; it is cleared and
            // refilled in place.
            Queue<byte> queue = (Queue<byte>)field.GetValue(display)!;
            queue.Clear();
            int count = reader.ReadInt32();
            for (int index = 0; index < count; index++) queue.Enqueue(reader.ReadByte());
            return;
        }

        if (type == typeof(List<byte>))
        {
            List<byte> list = (List<byte>)field.GetValue(display)!;
            list.Clear();
            int count = reader.ReadInt32();
            for (int index = 0; index < count; index++) list.Add(reader.ReadByte());
            return;
        }

        field.SetValue(display, ReadPrimitive(reader, type));
    }

    // A readonly array's length is fixed by construction, so state only restores its contents.
    private static void AssignArray<T>(FieldInfo field, DisplayDecoder display, T[]? value)
    {
        // A non-readonly array is replaced outright, including by null or by an array of another
        // length.
        if (!field.IsInitOnly)
        {
            field.SetValue(display, value);
            return;
        }

        // A readonly field keeps its array: contents are copied in, and null or a length mismatch
        // throws; for example, a held array of 4 and a state of 5 is refused.
        T[] held = (T[])field.GetValue(display)!;
        if (value is null || value.Length != held.Length)
        {
            throw new StateFormatException(
                $"Machine state display-decoder field '{field.Name}' has length {value?.Length.ToString() ?? "none"}; this build expects {held.Length}.");
        }

        value.CopyTo(held, 0);
    }

    /// <summary>
    /// Mirrors WritePrimitive type for type and returns the value boxed for SetValue.
    /// </summary>
    private static object ReadPrimitive(BinaryReader reader, Type type)
    {
        if (type == typeof(bool)) return reader.ReadBoolean();
        if (type == typeof(byte)) return reader.ReadByte();
        if (type == typeof(sbyte)) return reader.ReadSByte();
        if (type == typeof(short)) return reader.ReadInt16();
        if (type == typeof(ushort)) return reader.ReadUInt16();
        if (type == typeof(int)) return reader.ReadInt32();
        if (type == typeof(uint)) return reader.ReadUInt32();
        if (type == typeof(long)) return reader.ReadInt64();
        if (type == typeof(ulong)) return reader.ReadUInt64();

        throw new NotSupportedException(
            $"Display-decoder field type {type} has no machine-state encoding.");
    }
}
