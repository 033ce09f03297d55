/*
 * Plain data holder for one tutorial carousel slide: its image, formatted caption and index among
 * the carousel items.
 */
using Xamarin.Forms;

namespace LORRERA.Models
{
    public class TutorialCarouselItemModel
    {
        public ImageSource Image { get; set; }
        public FormattedString BottomDescriptionFormattedText { get; set; }
        public int IndexOnCarouselItems { get; set; }
    }
}
