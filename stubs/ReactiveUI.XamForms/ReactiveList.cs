// Stand-in for ReactiveUI's old ReactiveList<T>, which ReactiveUI 20.1.1 no longer has: an ObservableCollection
// (so Newtonsoft.Json reads and writes it as a plain JSON array) with CountChanged, which reports the new Count
// after each change that altered it (not the current count on subscribe). Used by ChecklistViewModel and AnexoVisita.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace ReactiveUI
{
    public class ReactiveList<T> : ObservableCollection<T>
    {
        readonly Subject<int> _countChanged = new Subject<int>();
        int _lastCount;

        public IObservable<int> CountChanged => _countChanged.AsObservable();

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            if (Count == _lastCount) return;
            _lastCount = Count;
            _countChanged.OnNext(Count);
        }
    }
}
