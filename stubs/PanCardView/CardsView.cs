// Stand-in for PanCardView: a CarouselView makes one card from ItemTemplate for each item of
// ItemsSource and shows the card at SelectedIndex; setting SelectedIndex pages to it (no swiping
// here), raising ItemAppearing and then ItemAppeared. An IndicatorsControl among its children
// shows one indicator per card (a Frame, as PanCardView's are), styled as selected or not.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PanCardView.Controls;
using PanCardView.Delegates;
using PanCardView.EventArgs;
using Xamarin.Forms;

namespace PanCardView
{
    /// <summary>
    /// Each item gets its own card up front, and every card stays in Children, hidden unless it is
    /// current. IsCyclical, IsViewReusingEnabled and IsUserInteractionEnabled are never read here,
    /// so paging never wraps from the last card to the first as a cyclical PanCardView does.
    /// </summary>
    public class CardsView : AbsoluteLayout
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(CardsView),
            propertyChanged: (cards, oldItems, newItems) => ((CardsView)cards).MakeCards());

        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(CardsView), 0, BindingMode.TwoWay,
            propertyChanged: (cards, oldIndex, newIndex) => ((CardsView)cards).Page());

        readonly List<View> cards = new List<View>();

        public IList ItemsSource
        {
            get => (IList)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        public DataTemplate ItemTemplate { get; set; }

        public bool IsCyclical { get; set; }

        public bool IsViewReusingEnabled { get; set; }

        public bool IsUserInteractionEnabled { get; set; }

        public View CurrentView => SelectedIndex >= 0 && SelectedIndex < cards.Count ? cards[SelectedIndex] : null;

        public IEnumerable<View> CurrentBackViews => cards.Where(card => card != CurrentView);

        public event CardsViewItemAppearingHandler ItemAppearing;

        public event CardsViewItemAppearedHandler ItemAppeared;

        void MakeCards()
        {
            foreach (var card in cards)
                Children.Remove(card);
            cards.Clear();
            foreach (var item in ItemTemplate == null ? new object[0] : ItemsSource ?? new object[0])
            {
                var card = (View)ItemTemplate.CreateContent();
                card.BindingContext = item;
                SetLayoutBounds(card, new Rectangle(0, 0, 1, 1));
                SetLayoutFlags(card, AbsoluteLayoutFlags.All);
                // The cards go beneath the indicators.
                Children.Insert(cards.Count, card);
                cards.Add(card);
            }
            ShowCurrent();
        }

        void Page()
        {
            ShowCurrent();
            ItemAppearing?.Invoke(this, new ItemAppearingEventArgs());
            ItemAppeared?.Invoke(this, new ItemAppearedEventArgs());
        }

        void ShowCurrent()
        {
            foreach (var card in cards)
                card.IsVisible = card == CurrentView;
            foreach (var indicators in Children.OfType<IndicatorsControl>())
                indicators.Show(cards.Count, SelectedIndex);
        }
    }

    public class CarouselView : CardsView
    {
    }
}

namespace PanCardView.Controls
{
    public class IndicatorsControl : StackLayout
    {
        public IndicatorsControl() => Orientation = StackOrientation.Horizontal;

        public int ToFadeDuration { get; set; }

        public Style SelectedIndicatorStyle { get; set; }

        public Style UnselectedIndicatorStyle { get; set; }

        internal void Show(int count, int selectedIndex)
        {
            while (Children.Count > count)
                Children.RemoveAt(Children.Count - 1);
            while (Children.Count < count)
                Children.Add(new Frame());
            for (var i = 0; i < count; i++)
                Children[i].Style = i == selectedIndex ? SelectedIndicatorStyle : UnselectedIndicatorStyle;
        }
    }
}

namespace PanCardView.Delegates
{
    public delegate void CardsViewItemAppearingHandler(CardsView view, ItemAppearingEventArgs args);

    public delegate void CardsViewItemAppearedHandler(CardsView view, ItemAppearedEventArgs args);
}

namespace PanCardView.EventArgs
{
    /// <summary>
    /// These args are empty here, while PanCardView's appearing and appeared args carry the index
    /// and item of the card.
    /// </summary>
    public class ItemAppearingEventArgs : System.EventArgs
    {
    }

    public class ItemAppearedEventArgs : System.EventArgs
    {
    }
}
