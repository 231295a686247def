using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Infrastructure.Services
{
    /// <summary>
    /// ObservableCollection that takes many items at once and raises a single Reset for them,
    /// instead of one Add event per item.
    /// </summary>
    public class RangeObservableCollection<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            var any = false;
            foreach (var item in items)
            {
                Items.Add(item);
                any = true;
            }

            if (any)
                RaiseReset();
        }

        /// <summary>
        /// Replaces the contents with items. With suppressEventOnDuplicate, a list equal to the
        /// current contents (same items, same order) changes nothing and raises no event.
        /// </summary>
        public void ResetList(IEnumerable<T> items, bool suppressEventOnDuplicate = false)
        {
            var list = items.ToList();
            if (suppressEventOnDuplicate && Items.SequenceEqual(list))
                return;

            Items.Clear();
            foreach (var item in list)
                Items.Add(item);

            RaiseReset();
        }

        private void RaiseReset()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
