/*
 * A BindingList that sorts, so a grid bound to it sorts on a column header click and
 * IBindingList.ApplySort orders it by any property. It wraps the list it is given, so sorting
 * reorders that list in place. Values that are not IComparable are compared by their text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Copy2Call
{
    public class SortableBindingList<T> : BindingList<T>
    {
        private bool isSorted;
        private PropertyDescriptor sortProperty;
        private ListSortDirection sortDirection;

        public SortableBindingList(List<T> list)
            : base(list)
        {
        }

        protected override bool SupportsSortingCore
        {
            get { return true; }
        }

        protected override bool IsSortedCore
        {
            get { return isSorted; }
        }

        protected override PropertyDescriptor SortPropertyCore
        {
            get { return sortProperty; }
        }

        protected override ListSortDirection SortDirectionCore
        {
            get { return sortDirection; }
        }

        /// <summary>
        /// A stable sort of the wrapped list by the property's values; equal values keep their
        /// order, so sorting by one column after another keeps the earlier order within ties.
        /// </summary>
        protected override void ApplySortCore(PropertyDescriptor property, ListSortDirection direction)
        {
            List<T> items = (List<T>)Items;
            List<KeyValuePair<int, T>> indexed = new List<KeyValuePair<int, T>>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                indexed.Add(new KeyValuePair<int, T>(i, items[i]));
            }

            int sign = direction == ListSortDirection.Ascending ? 1 : -1;
            indexed.Sort((a, b) =>
            {
                int result = CompareValues(property.GetValue(a.Value), property.GetValue(b.Value)) * sign;
                return result != 0 ? result : a.Key.CompareTo(b.Key);
            });

            for (int i = 0; i < indexed.Count; i++)
            {
                items[i] = indexed[i].Value;
            }

            sortProperty = property;
            sortDirection = direction;
            isSorted = true;
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        protected override void RemoveSortCore()
        {
            isSorted = false;
            sortProperty = null;
        }

        /// <summary>
        /// Nulls sort first; text is compared without regard to case.
        /// </summary>
        private static int CompareValues(object left, object right)
        {
            if (left == null)
                return right == null ? 0 : -1;
            if (right == null)
                return 1;

            if (left is string || !(left is IComparable) || left.GetType() != right.GetType())
                return StringComparer.CurrentCultureIgnoreCase.Compare(left.ToString(), right.ToString());

            return ((IComparable)left).CompareTo(right);
        }
    }
}
