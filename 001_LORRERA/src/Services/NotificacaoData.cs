/*
 * Notification payload for data binding: each setter stores its value and raises PropertyChanged
 * for that property. The date arrives as a string and is parsed into the nullable Date, so
 * listeners see changes under Date, never under DateStr. NotificationID is excluded from JSON, so
 * only code that sets it directly gives it a value.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace LORRERA.Services
{
    public class NotificacaoData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _route;
        private DateTime? _date;
        private string _visitaTakiID;
        private string _notificationID;

        [JsonProperty("route")]
        public string Route
        {
            get => this._route;
            set
            {
                this._route = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Route)));
            }
        }

        [JsonProperty("date")]
        public string DateStr
        {
            get
            {
                // A null date serializes back as an empty string; otherwise formatting follows the
                // current culture.
                return this._date.ToString();
            }
            set
            {
                // On a failed parse temp is DateTime.MinValue, so Date becomes MinValue rather
                // than null.
                DateTime.TryParse(value, out DateTime temp);
                this.Date = temp;
            }
        }

        public DateTime? Date
        {
            get => this._date;
            set
            {
                this._date = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Date)));
            }
        }

        [JsonProperty("id_visita_taki")]
        public string VisitaTakiID
        {
            get => this._visitaTakiID;
            set
            {
                this._visitaTakiID = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisitaTakiID)));
            }
        }

        [JsonIgnore]
        public string NotificationID
        {
            get => this._notificationID;
            set
            {
                this._notificationID = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotificationID)));
            }
        }
    }
}
