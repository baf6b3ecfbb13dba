/*
 * Turns the rows an IDataReader returns into typed lists. The one-type ConvertTo matches columns
 * to properties by name through reflection and leaves the walk over rows to the overload that
 * takes a converter. The overloads with several types read consecutive result sets, calling Next
 * between them, so the order of type arguments must follow the order of the procedure's SELECTs.
 * The reader must start before the first row of the first set, and it is left at the end of the
 * last set read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LeadTracker.Code.Helpers
{
    /// <summary>
    /// Reads stored procedure results into lists: one list per result set, one item per row.
    /// </summary>
    public static class DataReaderExtensions
    {
        /// <summary>
        /// Makes a new T of each row of the current result set, setting the properties whose
        /// names match the columns' names.
        /// </summary>
        public static IList<T> ConvertTo<T>(this IDataReader reader)
        {
            // Reflection runs once per call, not once per row; each row then only searches this
            // array.
            var properties = typeof(T).GetProperties();
            return reader.ConvertTo(row =>
            {
                // T needs a public parameterless constructor, or this throws
                // MissingMethodException.
                var item = Activator.CreateInstance<T>();
                for (var i = 0; i < row.FieldCount; i++)
                {
                    // The match ignores case, so a column LEADID fills a property LeadId; a column
                    // with no property is skipped, and a property with no column keeps its
                    // default.
                    var property = properties.FirstOrDefault(p => string.Equals(p.Name, row.GetName(i), StringComparison.OrdinalIgnoreCase));
                    // A DB null leaves the default (null for a Nullable property). A value is
                    // converted to the underlying type, so an int column fills a long? property as
                    // a long; a value that isn't IConvertible throws InvalidCastException.
                    if (property != null && !row.IsDBNull(i))
                        property.SetValue(item, Convert.ChangeType(row.GetValue(i), Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType));
                }
                return item;
            });
        }

        /// <summary>
        /// Reads until Read returns false and never moves to another result set; an empty set gives
        /// an empty list.
        /// </summary>
        public static IList<T> ConvertTo<T>(this IDataReader reader, Func<IDataReader, T> convert)
        {
            var items = new List<T>();
            while (reader.Read())
                items.Add(convert(reader));
            return items;
        }

        public static Pair<IList<T>, IList<V>> ConvertTo<T, V>(this IDataReader reader)
        {
            // C# evaluates arguments left to right, so the first set is read into T before Next
            // moves the reader on for V.
            return new Pair<IList<T>, IList<V>>(reader.ConvertTo<T>(), Next(reader).ConvertTo<V>());
        }

        public static Tuple<IList<T>, IList<U>, IList<V>> ConvertTo<T, U, V>(this IDataReader reader)
        {
            return Tuple.Create(reader.ConvertTo<T>(), Next(reader).ConvertTo<U>(), Next(reader).ConvertTo<V>());
        }

        public static Tuple<IList<T>, IList<U>, IList<V>, IList<W>> ConvertTo<T, U, V, W>(this IDataReader reader)
        {
            return Tuple.Create(reader.ConvertTo<T>(), Next(reader).ConvertTo<U>(), Next(reader).ConvertTo<V>(), Next(reader).ConvertTo<W>());
        }

        public static Tuple<IList<T>, IList<U>, IList<V>, IList<W>, IList<X>> ConvertTo<T, U, V, W, X>(this IDataReader reader)
        {
            return Tuple.Create(reader.ConvertTo<T>(), Next(reader).ConvertTo<U>(), Next(reader).ConvertTo<V>(), Next(reader).ConvertTo<W>(), Next(reader).ConvertTo<X>());
        }

        public static Tuple<IList<T>, IList<U>, IList<V>, IList<W>, IList<X>, IList<Y>> ConvertTo<T, U, V, W, X, Y>(this IDataReader reader)
        {
            return Tuple.Create(reader.ConvertTo<T>(), Next(reader).ConvertTo<U>(), Next(reader).ConvertTo<V>(), Next(reader).ConvertTo<W>(), Next(reader).ConvertTo<X>(), Next(reader).ConvertTo<Y>());
        }

        public static Tuple<IList<T>, IList<U>, IList<V>, IList<W>, IList<X>, IList<Y>, IList<Z>> ConvertTo<T, U, V, W, X, Y, Z>(this IDataReader reader)
        {
            return Tuple.Create(reader.ConvertTo<T>(), Next(reader).ConvertTo<U>(), Next(reader).ConvertTo<V>(), Next(reader).ConvertTo<W>(), Next(reader).ConvertTo<X>(), Next(reader).ConvertTo<Y>(), Next(reader).ConvertTo<Z>());
        }

        /// <summary>
        /// Moves the reader on to its next result set.
        /// </summary>
        private static IDataReader Next(IDataReader reader)
        {
            // The bool from NextResult is dropped, so a procedure with fewer sets than type
            // arguments gives empty lists rather than an error.
            reader.NextResult();
            return reader;
        }
    }
}
