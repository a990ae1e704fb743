// Stand-in for BepInEx.Configuration's acceptable values (list and range) and its value <-> text conversion.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Limits what a setting may hold; Clamp turns any value into an allowed one.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);

        /// <summary>The comment line written above the setting in the file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Only the listed values are allowed; anything else becomes the first one.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null)
                throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T typed && AcceptableValues.Any(v => v.Equals(typed));

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => v.ToString()));
    }

    /// <summary>Values from MinValue to MaxValue are allowed; others are moved to the nearer end.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null)
                throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null)
                throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0)
                throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            if (MaxValue.CompareTo(value) < 0)
                return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture) +
               " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Turns setting values into their file text and back: bool ("true"/"false"), numbers in the
    /// invariant culture, strings with \ escapes, enums (KeyCode among them) by name, KeyboardShortcut
    /// as "F11 + LeftAlt".
    /// </summary>
    internal static class TomlTypeConverter
    {
        private static readonly Type[] NumberTypes =
        {
            typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal),
        };

        /// <summary>
        /// Only strings, bool, KeyboardShortcut, enums and the number types listed above convert in
        /// this stub, and nothing can be added. BepInEx's public TomlTypeConverter also converts
        /// further types, such as Unity's Color and vectors, and takes new ones through
        /// AddConverter.
        /// </summary>
        internal static bool CanConvert(Type type)
            => type == typeof(string) || type == typeof(bool) || type == typeof(KeyboardShortcut) || type.IsEnum || NumberTypes.Contains(type);

        internal static IEnumerable<string> SupportedTypeNames()
            => new[] { "String", "Boolean", "KeyboardShortcut", "enums" }.Concat(NumberTypes.Select(t => t.Name));

        internal static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string))
                return Escape((string)value);
            if (type == typeof(bool))
                return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut))
                return ((KeyboardShortcut)value).Serialize();
            if (type.IsEnum)
                return value.ToString();
            if (NumberTypes.Contains(type))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert from type " + type);
        }

        internal static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(string))
                return Unescape(text);
            if (type == typeof(bool))
                return bool.Parse(text);
            if (type == typeof(KeyboardShortcut))
                return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (NumberTypes.Contains(type))
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert to type " + type);
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            StringBuilder builder = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': builder.Append(@"\\"); break;
                    case '\n': builder.Append(@"\n"); break;
                    case '\r': builder.Append(@"\r"); break;
                    case '\t': builder.Append(@"\t"); break;
                    case '"': builder.Append("\\\""); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            StringBuilder builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    builder.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case '\\': builder.Append('\\'); break;
                    case '"': builder.Append('"'); break;
                    case '\'': builder.Append('\''); break;
                    default: builder.Append('\\').Append(next); break;
                }
            }
            return builder.ToString();
        }
    }
}
