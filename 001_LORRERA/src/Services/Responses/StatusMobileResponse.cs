namespace LORRERA.Services.Responses
{
    using System.Collections.Generic;

    /// <summary>
    /// Response listing mobile statuses. Each item pairs a description with ID_STATUS_MOBILE, kept
    /// as a plain int rather than the StatusMobile enum.
    /// </summary>
    public class StatusMobileResponse : BasicResponse
    {
        #region JSON Properties

        public IList<Item> STATUS_MOBILE { get; set; }

        public class Item
        {
            public string DS_STATUS_MOBILE { get; set; }

            public int ID_STATUS_MOBILE { get; set; }
        }

        #endregion
    }
}
