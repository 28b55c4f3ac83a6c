using System;
using System.Collections;
using System.Collections.Generic;

namespace gardeVik.Database
{
    /// <summary>
    /// The query promise of the database client: settles a promise of the promise library with
    /// the reply's data, converted to the value type
    /// </summary>
    /// <typeparam name="T">The value type</typeparam>
    internal sealed class QueryPromise<T> : IQueryPromise
    {
        private readonly ISettleablePromise<T> _promise = gardeVik.Promise.Create<T>();

        /// <summary>
        /// Gets the promise the caller chains on
        /// </summary>
        public IPromise<T> Promise => _promise;

        /// <summary>
        /// Resolves a promise; a result that cannot be converted to the value type rejects it
        /// </summary>
        public void Resolve(object result)
        {
            T value;
            try
            {
                value = Convert(result);
            }
            catch (Exception ex)
            {
                _promise.ReportRejected(ex);
                return;
            }
            _promise.ReportFulfilled(value);
        }

        /// <summary>
        /// Rejects a promise
        /// </summary>
        public void Reject(Exception exception)
        {
            _promise.ReportRejected(exception);
        }

        /// <summary>
        /// Rows come back as a list of objects: they become a list of the value type's element
        /// type; scalars are changed to the value type (SQLite gives every integer as a long)
        /// </summary>
        private static T Convert(object result)
        {
            if (result == null)
            {
                return default;
            }
            if (result is T value)
            {
                return value;
            }
            Type type = typeof(T);
            if (result is IEnumerable rows && !(result is string) && type.IsGenericType)
            {
                Type listType = typeof(List<>).MakeGenericType(type.GetGenericArguments()[0]);
                if (type.IsAssignableFrom(listType))
                {
                    IList list = (IList)Activator.CreateInstance(listType);
                    foreach (object row in rows)
                    {
                        list.Add(row);
                    }
                    return (T)list;
                }
            }
            return (T)System.Convert.ChangeType(result, Nullable.GetUnderlyingType(type) ?? type);
        }
    }
}
