// Stand-in for the Calbetro platform (not its code): identifiers and values of the fact store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Calbetro.Logics
{
    /// <summary>
    /// An identifier of the fact store. Literals and lists are values of the same store.
    /// </summary>
    [JsonConverter(typeof(QNameJsonConverter))]
    public class QName : IEquatable<QName>
    {
        public QName(string localName)
        {
            LocalName = localName;
        }

        public string LocalName { get; }

        internal virtual object Value => LocalName;

        public T GetValue<T>()
        {
            return Value is T value ? value : (T)Convert.ChangeType(Value, typeof(T), CultureInfo.InvariantCulture);
        }

        public T GetValueOrDefault<T>()
        {
            return Value is T value ? value : default(T);
        }

        public bool Equals(QName other)
        {
            return other != null && other.GetType() == GetType() && other.LocalName == LocalName;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as QName);
        }

        public override int GetHashCode()
        {
            return LocalName == null ? 0 : LocalName.GetHashCode();
        }

        public override string ToString()
        {
            return LocalName;
        }
    }

    internal class Literal : QName
    {
        private readonly object _value;

        public Literal(object value) : base(Convert.ToString(value, CultureInfo.InvariantCulture))
        {
            _value = value;
        }

        internal override object Value => _value;
    }

    internal class ListValue : QName
    {
        public ListValue(List<QName> items) : base(string.Join(" ", items))
        {
            Items = items;
        }

        public List<QName> Items { get; }
    }

    public static class Literals
    {
        public static readonly QName True = new Literal(true);

        public static QName CreateLiteral(object value)
        {
            return new Literal(value);
        }
    }

    public static class Names
    {
        public static class Common
        {
            /// <summary>The class of an instance.</summary>
            public static readonly QName A = new QName("a");
        }
    }

    public class Statement
    {
        public Statement(QName subject, QName predicate, QName @object)
        {
            Subject = subject;
            Predicate = predicate;
            Object = @object;
        }

        public QName Subject { get; }

        public QName Predicate { get; }

        public QName Object { get; }
    }

    public static class QNameExtensions
    {
        public static QName ToQName(this string id)
        {
            return id == null ? null : new QName(id);
        }

        public static string ToClientString(this QName id)
        {
            return id == null ? null : id.LocalName;
        }

        public static List<QName> AsList(this QName value)
        {
            return value is ListValue list ? list.Items.ToList() : null;
        }

        internal static QName ToListValue(this IEnumerable<QName> items)
        {
            return new ListValue(items.ToList());
        }
    }

    /// <summary>
    /// Writes a QName as its string and reads it back as an identifier.
    /// </summary>
    public class QNameJsonConverter : JsonConverter<QName>
    {
        public override void WriteJson(JsonWriter writer, QName value, JsonSerializer serializer)
        {
            writer.WriteValue(value.LocalName);
        }

        public override QName ReadJson(JsonReader reader, Type objectType, QName existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            return reader.Value == null ? null : Convert.ToString(reader.Value, CultureInfo.InvariantCulture).ToQName();
        }
    }
}
