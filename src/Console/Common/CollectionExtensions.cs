using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Helpers on collections that List&lt;T&gt; has as instance methods but the collection
    /// interfaces lack. On a List&lt;T&gt; the compiler picks the List method, so these run only
    /// for other types, for example arrays, IList&lt;T&gt; and Collection&lt;T&gt;.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The separator between values in <see cref="ValuesAsString{T}"/>.
        /// </summary>
        private const string ValueSeparator = ", ";

        /// <summary>
        /// Runs <paramref name="action"/> on every element, in enumeration order.
        /// </summary>
        /// <param name="source">The elements to visit.</param>
        /// <param name="action">The action run on each element.</param>
        /// <exception cref="ArgumentNullException">source or action is null.</exception>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            foreach (T item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Appends every element of <paramref name="items"/> to the end of
        /// <paramref name="list"/>, in order. A null <paramref name="items"/> adds nothing.
        /// </summary>
        /// <param name="list">The list to add to.</param>
        /// <param name="items">The elements to add.</param>
        /// <exception cref="ArgumentNullException">list is null.</exception>
        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }
            if (items == null)
            {
                return;
            }

            // A snapshot is taken first, so adding a list to itself doubles it rather than
            // failing because the list changed while it was being enumerated.
            foreach (T item in items.ToList())
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Replaces the content of <paramref name="list"/> with the elements of
        /// <paramref name="items"/>, in order. A null <paramref name="items"/> leaves the list
        /// empty.
        /// </summary>
        /// <param name="list">The list to refill.</param>
        /// <param name="items">The new elements.</param>
        /// <exception cref="ArgumentNullException">list is null.</exception>
        public static void ClearAndAddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            // The snapshot is taken before Clear, so refilling a list from itself, or from a
            // query over it, keeps the elements instead of losing them.
            List<T> newItems = items == null ? new List<T>() : items.ToList();
            list.Clear();
            foreach (T item in newItems)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// True when there is at least one element and every element matches
        /// <paramref name="predicate"/>. Unlike Enumerable.All, an empty sequence gives false.
        /// </summary>
        /// <param name="source">The elements to test.</param>
        /// <param name="predicate">The condition each element must meet.</param>
        /// <returns>True for a non-empty sequence whose elements all match.</returns>
        /// <exception cref="ArgumentNullException">source or predicate is null.</exception>
        public static bool AnyAndAll<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            if (predicate == null)
            {
                throw new ArgumentNullException(nameof(predicate));
            }

            bool any = false;
            foreach (T item in source)
            {
                if (!predicate(item))
                {
                    return false;
                }
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Joins the values into one comma-separated string for logs and reports, for example
        /// "a, b, c". Null values are left out. A null or empty sequence gives an empty string,
        /// so the result can always be written out.
        /// </summary>
        /// <param name="values">The values to list.</param>
        /// <param name="distinct">
        /// When true, each value is listed once, at its first place; for example "a, b, a"
        /// becomes "a, b". The report's controller list needs this, because a controller may be
        /// the target of several test components.
        /// </param>
        /// <returns>The values as text, separated by ", ".</returns>
        public static string ValuesAsString<T>(this IEnumerable<T> values, bool distinct = false)
        {
            if (values == null)
            {
                return string.Empty;
            }

            IEnumerable<string> texts = values.Where(v => v != null).Select(v => v.ToString());
            if (distinct)
            {
                texts = texts.Distinct(StringComparer.Ordinal);
            }
            return string.Join(ValueSeparator, texts);
        }
    }
}
