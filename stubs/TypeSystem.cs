// Stand-in for the home-automation server's logic-node SDK (not served by any registry):
// the value objects behind a node's inputs, parameters and outputs.
using System;

namespace LogicModule.ObjectModel.TypeSystem
{
    public abstract class ValueObject
    {
        public bool HasValue { get; protected set; }

        /// <summary>True once Value was written; the host clears it after each Execute().</summary>
        public bool WasSet { get; set; }
    }

    public abstract class ValueObject<T> : ValueObject
    {
        private T _value;

        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                Check(value);
                _value = value;
                HasValue = true;
                WasSet = true;
            }
        }

        internal void SetDefault(T value)
        {
            _value = value;
            HasValue = true;
        }

        protected virtual void Check(T value)
        {
        }
    }

    public class DoubleValueObject : ValueObject<double>
    {
    }

    public class BoolValueObject : ValueObject<bool>
    {
    }

    public class StringValueObject : ValueObject<string>
    {
    }

    /// <summary>A choice among fixed labels; the value is the chosen label.</summary>
    public class EnumValueObject : ValueObject<string>
    {
        private readonly string[] _values;

        internal EnumValueObject(string[] values, string defaultValue)
        {
            _values = values;
            SetDefault(defaultValue);
        }

        protected override void Check(string value)
        {
            if (Array.IndexOf(_values, value) < 0)
            {
                throw new ArgumentException("not one of: " + string.Join(", ", _values));
            }
        }
    }
}
