// Stand-in for JulMar.Collections: a dictionary that raises collection and property changes.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace JulMar.Collections
{
    // A scanner thread may add while the UI enumerates: every access takes the lock, enumeration walks a snapshot,
    // and the events are raised outside the lock.
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        readonly object gate = new object();
        readonly Dictionary<TKey, TValue> items = new Dictionary<TKey, TValue>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public TValue this[TKey key]
        {
            get
            {
                lock (gate)
                    return items[key];
            }
            set
            {
                TValue old;
                bool replaced;
                lock (gate)
                {
                    replaced = items.TryGetValue(key, out old);
                    items[key] = value;
                }
                if (replaced)
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace,
                        new KeyValuePair<TKey, TValue>(key, value), new KeyValuePair<TKey, TValue>(key, old)));
                else
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value)));
            }
        }

        public ICollection<TKey> Keys
        {
            get
            {
                lock (gate)
                    return items.Keys.ToList();
            }
        }

        public ICollection<TValue> Values
        {
            get
            {
                lock (gate)
                    return items.Values.ToList();
            }
        }

        public int Count
        {
            get
            {
                lock (gate)
                    return items.Count;
            }
        }

        public bool IsReadOnly => false;

        public void Add(TKey key, TValue value)
        {
            lock (gate)
                items.Add(key, value);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value)));
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public bool Remove(TKey key)
        {
            TValue old;
            lock (gate)
            {
                if (!items.Remove(key, out old))
                    return false;
            }
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new KeyValuePair<TKey, TValue>(key, old)));
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            lock (gate)
            {
                if (!((ICollection<KeyValuePair<TKey, TValue>>)items).Remove(item))
                    return false;
            }
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));
            return true;
        }

        public void Clear()
        {
            lock (gate)
                items.Clear();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public bool ContainsKey(TKey key)
        {
            lock (gate)
                return items.ContainsKey(key);
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            lock (gate)
                return ((ICollection<KeyValuePair<TKey, TValue>>)items).Contains(item);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (gate)
                return items.TryGetValue(key, out value);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            lock (gate)
                ((ICollection<KeyValuePair<TKey, TValue>>)items).CopyTo(array, arrayIndex);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            lock (gate)
                return items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Keys)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Values)));
            CollectionChanged?.Invoke(this, e);
        }
    }
}
