// Stand-in for BepInEx's acceptable values (AcceptableValueBase, AcceptableValueRange,
// AcceptableValueList): they tell whether a value is allowed and clamp one that is not.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        /// <summary>The value itself when it is allowed, else the nearest allowed value.</summary>
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>The line written above the setting in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("The maximum is below the minimum.", nameof(maxValue));
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => value is T && MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues is null || acceptableValues.Length == 0) throw new ArgumentException("The list is empty.", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        /// <summary>A value outside the list becomes the list's first value.</summary>
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T item && AcceptableValues.Any(allowed => allowed.Equals(item));

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }
}
