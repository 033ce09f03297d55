/*
 * Request body bytes that RequestManager stores in the local cache, plus a description and a Wi-Fi
 * flag.
 */
namespace LORRERA.API
{
    public class SavedRequest
    {
        public byte[] Contents { set; get; }

        public string Description { set; get; }

        public bool SendOnlyOnWiFi { set; get; }
    }
}
