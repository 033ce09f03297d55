// Stand-in for SignaturePad.Forms (not served here): the image formats GetImageStreamAsync can encode.
namespace SignaturePad.Forms
{
    public enum SignatureImageFormat { Png, Jpeg }
}
