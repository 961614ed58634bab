/*
 * Stores sparse per-instance properties in a dictionary that is created only when a non-default
 * value is first set, plus up to 31 boolean flags packed into one int. Each Flag is a static token
 * whose bit index is assigned per class hierarchy, so a derived class gets indices after those its
 * base classes already use.
 */
namespace Skybound.Responsive
{
    using System;
    using System.Collections.Generic;

    public class KeyValueComponent : SynchronizedComponent
    {
        /// <summary>
        /// Null until SetProperty stores a value that differs from its default; readers treat null
        /// as every property being absent.
        /// </summary>
        private Dictionary<object, object> Properties;
        private int Flags;

        public object GetProperty(object propertyKey, object defaultValue)
        {
            if (Properties == null)
                return defaultValue;

            object value;
            if (Properties.TryGetValue(propertyKey, out value))
                return value;

            return defaultValue;
        }

        public T GetProperty<T>(object propertyKey, T defaultValue)
        {
            if (Properties == null)
                return defaultValue;

            object value;
            if (Properties.TryGetValue(propertyKey, out value) && value is T)
                return (T)value;

            return defaultValue;
        }

        /// <summary>
        /// Returns true only when the stored value changes. A missing key set to its default is not
        /// stored, so lookups keep falling back to the caller's default. An existing key set to its
        /// default is overwritten rather than removed.
        /// </summary>
        public bool SetProperty<T>(object propertyKey, T value, T defaultValue)
        {
            if (Properties == null)
            {
                if (Equals(value, defaultValue))
                    return false;

                Properties = new Dictionary<object, object>();
            }

            object currentValue;
            if (Properties.TryGetValue(propertyKey, out currentValue))
            {
                if (Equals(currentValue, value))
                    return false;
            }
            else if (Equals(value, defaultValue))
            {
                return false;
            }

            Properties[propertyKey] = value;
            return true;
        }

        /// <summary>
        /// Removing the entry makes GetProperty return the caller's default again; returns false
        /// when nothing was stored.
        /// </summary>
        public bool ResetProperty(object propertyKey)
        {
            return Properties != null && Properties.Remove(propertyKey);
        }

        protected bool GetFlag(Flag flag)
        {
            return ((Flags >> flag.Index) & 1) == 1;
        }

        protected void SetFlag(Flag flag, bool value)
        {
            // Example: Index 3 sets or clears the bit worth 8 and leaves the other bits unchanged.
            Flags  = value ? Flags | (1 << flag.Index) : Flags & ~(1 << flag.Index);
        }

        protected class Flag
        {
            public readonly int Index;

            private Flag(int index)
            {
                Index = index;
            }

            private static Dictionary<Type, int> TypeToFlagCountMap = new Dictionary<Type, int>();

            /// <summary>
            /// Example: if base A created two flags (indices 0 and 1, map[A] = 2), the first flag
            /// created for subclass B takes A's count and gets index 2, then records map[B] = 3.
            /// </summary>
            public static Flag Create(Type containerType)
            {
                int flagCount;

                if (!TypeToFlagCountMap.TryGetValue(containerType, out flagCount))
                    flagCount = GetTypeFlagCount(containerType.BaseType);

                // Indices therefore run from 0 to 30, which keeps 1 << Index a positive int.
                if (flagCount >= 31)
                    throw new OverflowException("Only 32 flags may be created per type.");

                TypeToFlagCountMap[containerType] = (flagCount + 1);
                return new Flag(flagCount);
            }

            /// <summary>
            /// Reading one static Flag field forces the type's static initializers to run, which
            /// creates its flags and records its count. A type with no Flag fields is recorded with
            /// its base type's count.
            /// </summary>
            private static int GetTypeFlagCount(Type type)
            {
                // Recurse the tree of types back to object, building up the
                // total count of flags along the way.

                int result;

                if (TypeToFlagCountMap.TryGetValue(type, out result))
                    return result;

                if (type == typeof(object))
                    return 0;

                int baseTypeFlagCount = 0;

                if (type.BaseType != typeof(object))
                    baseTypeFlagCount = GetTypeFlagCount(type.BaseType);

                // NB: Use declared fields, non-public and static flags to ensure flags
                //     are instantiated even if they are "protected".

                foreach (var field in type.GetFields(System.Reflection.BindingFlags.DeclaredOnly |
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
                {
                    if (field.FieldType == typeof(Flag))
                    {
                        field.GetValue(null);
                        // One read is enough because type initialization runs all of the type's
                        // static initializers together.
                        break;
                    }
                }

                if (!TypeToFlagCountMap.ContainsKey(type))
                    TypeToFlagCountMap.Add(type, baseTypeFlagCount);

                return TypeToFlagCountMap[type];
            }
        }
    }
}
