// Stand-in for BepInEx's AcceptableValueBase: the values a setting may take, and how to clamp to them.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>The nearest allowed value to <paramref name="value"/>.</summary>
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>The "# Acceptable ..." comment line written into the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }
}
