/*
 * A value type carrying one image URI string for a carousel.
 */
namespace LORRERA.Custom_Elements
{
    public struct CarouselImage
    {
        public string ImageUri { set; get; }
    }
}
