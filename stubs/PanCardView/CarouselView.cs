// Stand-in for CardsView's PanCardView.CarouselView (not served here). An AbsoluteLayout that shows one card:
// the ItemTemplate content for ItemsSource[SelectedIndex], with that item as its BindingContext, under the
// XAML's own children (the arrow controls). It keeps a referenced Xamarin.Forms IndicatorView in step.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace PanCardView
{
    /// <summary>
    /// This stub has no pan gesture or animation and builds only the selected card, so moving to
    /// another card takes setting SelectedIndex, as the arrow controls do, whereas CardsView's
    /// CarouselView lets the user swipe between cards.
    /// </summary>
    public class CarouselView : AbsoluteLayout
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselView), null,
                propertyChanged: (b, o, n) => ((CarouselView)b).OnItemsSourceChanged(o as IEnumerable, n as IEnumerable));
        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(CarouselView), null,
                propertyChanged: (b, o, n) => ((CarouselView)b).Refresh(true));
        public static readonly BindableProperty SelectedIndexProperty =
            BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(CarouselView), 0, BindingMode.TwoWay,
                propertyChanged: (b, o, n) => ((CarouselView)b).Refresh());
        public static readonly BindableProperty IndicatorViewProperty =
            BindableProperty.Create(nameof(IndicatorView), typeof(IndicatorView), typeof(CarouselView), null,
                propertyChanged: (b, o, n) => ((CarouselView)b).Refresh());

        View card;
        object cardItem;

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }

        [TypeConverter(typeof(ReferenceTypeConverter))]
        public IndicatorView IndicatorView { get => (IndicatorView)GetValue(IndicatorViewProperty); set => SetValue(IndicatorViewProperty, value); }

        internal int ItemsCount => ItemsSource?.Cast<object>().Count() ?? 0;

        void OnItemsSourceChanged(IEnumerable oldItems, IEnumerable newItems)
        {
            if (oldItems is INotifyCollectionChanged o) o.CollectionChanged -= OnCollectionChanged;
            if (newItems is INotifyCollectionChanged n) n.CollectionChanged += OnCollectionChanged;
            Refresh(true);
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Refresh(true);

        void Refresh(bool rebuild = false)
        {
            var items = ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            int index = SelectedIndex;
            if (IndicatorView != null)
            {
                if (IndicatorView.ItemsSource != ItemsSource) IndicatorView.ItemsSource = ItemsSource;
                IndicatorView.Position = index;
            }

            bool hasItem = index >= 0 && index < items.Count && ItemTemplate != null;
            object item = hasItem ? items[index] : null;
            if (!rebuild && card != null && hasItem && Equals(item, cardItem)) return;

            if (card != null) Children.Remove(card);
            card = null;
            cardItem = null;
            if (!hasItem) return;

            var template = ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, this) : ItemTemplate;
            var content = template?.CreateContent();
            card = content as View ?? (content as ViewCell)?.View;
            if (card == null) return;
            cardItem = item;
            card.BindingContext = item;
            SetLayoutFlags(card, AbsoluteLayoutFlags.All);
            SetLayoutBounds(card, new Rectangle(0, 0, 1, 1));
            Children.Insert(0, card);
        }
    }
}
