/*
 * Converts loosely typed values to a requested type and copies sequences into lists. Both
 * conversion methods try the same steps in order: an exact type match, the source value's
 * TypeConverter, the target type's TypeConverter, DBNull to null, and finally a plain cast.
 * ConvertValue is generic, while ConvertToType takes a runtime Type.
 */
using System;
using System.Collections;
using System.ComponentModel;
using Z.EntityFramework.Extensions;
using System.Linq;
using System.Collections.Generic;

static class EntityBufferHelper {
    internal static T Cast<T>(object @this) {
        return (T)@this;
    }

    internal static T ConvertValue<T>(this object @this) {
        if (@this == null) return (T)@this;
        Type targetType;
        bool isSameType;
        TypeConverter converter;
        targetType = typeof(T);
        isSameType = @this.GetType() == targetType;
        if (isSameType)
            return (T)@this;
        // The source converter is asked first; the target's converter is asked to read the source
        // type only when the source converter cannot produce the target type.
        converter = TypeDescriptor.GetConverter(@this);
        if (converter != null && converter.CanConvertTo(targetType))
            return (T)converter.ConvertTo(@this, targetType);
        converter = TypeDescriptor.GetConverter(targetType);
        if (converter != null && converter.CanConvertFrom(@this.GetType()))
            return (T)converter.ConvertFrom(@this);
        // Reached only when neither converter applies; DBNull then maps to null rather than going
        // on to the cast below.
        if (@this == System.DBNull.Value) return (T)(object)null;
        return (T)@this;
    }

    internal static object ConvertToType(this object @this, Type type) {
        if (@this == null) return @this;
        Type targetType;
        bool isSameType;
        TypeConverter converter;
        targetType = type;
        isSameType = @this.GetType() == targetType;
        if (isSameType)
            return @this;
        converter = TypeDescriptor.GetConverter(@this);
        if (converter != null && converter.CanConvertTo(targetType))
            return converter.ConvertTo(@this, targetType);
        converter = TypeDescriptor.GetConverter(targetType);
        if (converter != null && converter.CanConvertFrom(@this.GetType()))
            return converter.ConvertFrom(@this);
        if (@this == System.DBNull.Value) return null;
        return @this;
    }

    public static List<T> ToList<T>(IEnumerable<T> @this, int capacity) {
        // An existing List<T> is returned as it is, not copied, so the caller shares it with the
        // source.
        var list = @this as List<T>;
        if (list != null) return list;

        if (EntityFrameworkManager.UseToListMemoryOptimized) {
            var size = capacity;

            var blockSize = 1000;
            var roundingThreshold = 20000;

            if (@this is ICollection) {
                var collection = @this as ICollection;
                size = collection.Count;
                if (size > roundingThreshold) {
                    // Collection counts above 20,000 are rounded up to a multiple of 1,000: 20,500
                    // items give ceil(20.5) = 21 blocks, a capacity of 21,000.
                    size = (int)(blockSize * Math.Ceiling(size / (double)blockSize));
                }
            }

            // Sequences that are not ICollection use the caller's capacity; a size under 1,000, or
            // the option being off, falls through to Enumerable.ToList.
            if (size >= 1000) {
                var result = new List<T>(size);
                result.AddRange(@this);
                return result;
            }
        }

        return Enumerable.ToList(@this);
    }
}
