// Stand-in for CardsView's PanCardView.Extensions namespace (not served here). MapReview.xaml.cs imports the
// namespace but uses nothing from it; this empty class only makes the namespace exist.
namespace PanCardView.Extensions
{
    public static class CardsViewExtensions { }
}
