/*
 * An observable collection that binary serialization can write out without its subscribers. Both
 * change events are stored in [NonSerialized] delegate fields, so listeners such as bound controls
 * are neither saved nor required to be serializable. The overridden On... methods raise the events
 * from these fields, not from the base class's. After deserialization both events start with no
 * subscribers.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace DORMELIA.WPF.Collections
{
  [Serializable]
  public class SerializableObservableCollection<T> : ObservableCollection<T>, INotifyPropertyChanged
  {
    [NonSerialized]
    private NotifyCollectionChangedEventHandler collectionChanged;

    [NonSerialized]
    private PropertyChangedEventHandler _propertyChangedEventHandler;

    public override event NotifyCollectionChangedEventHandler CollectionChanged
    {
      add
      {
        NotifyCollectionChangedEventHandler original;
        NotifyCollectionChangedEventHandler collectionChanged = this.collectionChanged;
        // Lock-free subscribe: combining is retried until no other thread has swapped the handler
        // list between the read and the CompareExchange.
        do
        {
          original = collectionChanged;
          NotifyCollectionChangedEventHandler combined = (NotifyCollectionChangedEventHandler)Delegate.Combine(original, value);
          collectionChanged = System.Threading.Interlocked.CompareExchange<NotifyCollectionChangedEventHandler>(ref this.collectionChanged, combined, original);
        } while (collectionChanged != original);
      }
      remove
      {
        NotifyCollectionChangedEventHandler original;
        NotifyCollectionChangedEventHandler collectionChanged = this.collectionChanged;
        // Same retry loop as add, removing instead of combining.
        do
        {
          original = collectionChanged;
          NotifyCollectionChangedEventHandler remaining = (NotifyCollectionChangedEventHandler)Delegate.Remove(original, value);
          collectionChanged = System.Threading.Interlocked.CompareExchange<NotifyCollectionChangedEventHandler>(ref this.collectionChanged, remaining, original);
        } while (collectionChanged != original);
      }
    }

    /// <summary>
    /// Explicit implementation, so this event is reached only through an INotifyPropertyChanged
    /// reference.
    /// </summary>
    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
    {
      add
      {
        this._propertyChangedEventHandler = Delegate.Combine(this._propertyChangedEventHandler, value) as PropertyChangedEventHandler;
      }
      remove
      {
        this._propertyChangedEventHandler = Delegate.Remove(this._propertyChangedEventHandler, value) as PropertyChangedEventHandler;
      }
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
      // Copying to a local means an unsubscribe on another thread between the null check and the
      // call cannot leave a null delegate to invoke.
      var CollectionChanged = collectionChanged;
      if (CollectionChanged != null)
        CollectionChanged(this, e);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
      var PropertyChanged = this._propertyChangedEventHandler;
      if (PropertyChanged != null)
        PropertyChanged(this, e);
    }
  }
}
