/*
 * Observable model of one queued notification for a technician: nested NotificacaoData, text
 * contents, status, and queue and read timestamps. Setters raise PropertyChanged so bound views
 * refresh. Timestamps travel as strings: QueuedAtStr and ReadAtStr parse into JSON-ignored
 * DateTime properties, and their getters format back using the current culture. ReadAt drives two
 * display properties, bold text and a darker card for unread items, and its setter notifies those
 * as well.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace LORRERA.Services
{
    public class NotificacaoItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private int _id;
        private string _uuid;
        private int _technicianId;
        private NotificacaoData _notificationData;
        private string _contents;
        private string _status;
        private DateTime _queuedAt;
        private DateTime? _readAt;

        [JsonProperty("id")]
        public int Id
        {
            get => this._id;
            set
            {
                this._id = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Id)));
            }
        }

        [JsonProperty("uuid")]
        public string UUID
        {
            get => this._uuid;
            set
            {
                this._uuid = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UUID)));
            }
        }

        [JsonProperty("technician_id")]
        public int TechnicianId
        {
            get => this._technicianId;
            set
            {
                this._technicianId = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TechnicianId)));
            }
        }

        [JsonProperty("notification_data")]
        public NotificacaoData NotificationData
        {
            get => this._notificationData;
            set
            {
                this._notificationData = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotificationData)));
            }
        }

        [JsonProperty("contents")]
        public string Contents
        {
            get => this._contents;
            set
            {
                this._contents = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Contents)));
            }
        }

        [JsonProperty("status")]
        public string Status
        {
            get => this._status;
            set
            {
                this._status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }

        [JsonProperty("queued_at")]
        public string QueuedAtStr
        {
            get
            {
                return this._queuedAt.ToString();
            }
            set
            {
                // A string that does not parse leaves d at DateTime.MinValue, and that value is
                // stored as the queue time.
                DateTime.TryParse(value, out DateTime d);
                this.QueuedAt = d;
            }
        }

        [JsonIgnore]
        public DateTime QueuedAt
        {
            get => this._queuedAt;
            set
            {
                this._queuedAt = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QueuedAt)));
            }
        }

        [JsonProperty("read_at")]
        public string ReadAtStr
        {
            get
            {
                // A null ReadAt yields an empty string, since Nullable ToString returns empty when
                // there is no value.
                return this._readAt.ToString();
            }
            set
            {
                DateTime.TryParse(value, out DateTime d);
                // Unparsable or missing read times map to null, so the item counts as unread. For
                // example, null or "" leaves ReadAt null and makes HighlightText Bold.
                this.ReadAt = d == DateTime.MinValue ? default(DateTime?) : d;
            }
        }

        [JsonIgnore]
        public DateTime? ReadAt
        {
            get => this._readAt;
            set
            {
                this._readAt = value;
                // Read Notify functions
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReadAt)));
                // HighlightText and CardBackground are computed from ReadAt and have no setters,
                // so this is their only change notification.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HighlightText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardBackground)));
            }
        }

        [JsonIgnore]
        public FontAttributes HighlightText
        {
            // Read items use normal weight; unread ones, with a null ReadAt, are bold.
            get => this.ReadAt != null ? Xamarin.Forms.FontAttributes.None : Xamarin.Forms.FontAttributes.Bold;
        }

        [JsonIgnore]
        public Color CardBackground
        {
            // Read cards get the lighter gray and unread cards the darker one.
            get => this.ReadAt != null ? Color.FromHex("#e7e7e7") : Color.FromHex("#c7c7c7");
        }


    }
}
