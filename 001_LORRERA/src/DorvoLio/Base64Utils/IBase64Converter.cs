/*
 * Converts what the given path points to into a Base64 string.
 */
namespace DorvoLio.Base64Utils {
    public interface IBase64Converter {
        string ToBase64(string path);
    }
}
