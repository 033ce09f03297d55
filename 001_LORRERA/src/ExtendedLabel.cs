/*
 * Swaps a label to DisabledStyle while it is disabled and back to its earlier style when it is
 * enabled again. The constructor records the starting Style and listens to the label's own
 * PropertyChanged. The handler reacts only to IsEnabled changes, and it leaves Style alone while
 * DisabledStyle is null.
 */
using System.ComponentModel;
using Xamarin.Forms;

namespace LORRERA
{
    public class ExtendedLabel : Label
    {
        #region Fields

        /// <summary>
        /// Captured each time the label is disabled; re-enabling restores this value.
        /// </summary>
        Style normalStyle;

        #endregion

        #region Constructor

        public ExtendedLabel()
        {
            this.normalStyle = this.Style;
            this.PropertyChanged += ExtendedButton_PropertyChanged;
        }

        #endregion

        #region DisabledStyle property

        /// <summary>
        /// The change callback is empty, so setting DisabledStyle on a label that is already
        /// disabled has no effect until IsEnabled next changes.
        /// </summary>
        public static readonly BindableProperty DisabledStyleProperty = BindableProperty.Create(nameof(DisabledStyle), typeof(Style), typeof(ExtendedLabel), null, BindingMode.TwoWay, propertyChanged: (obj, oldValue, newValue) =>
        {
        });

        public Style DisabledStyle
        {
            get
            {
                return (Style)GetValue(DisabledStyleProperty);
            }
            set
            {
                SetValue(DisabledStyleProperty, value);
            }
        }

        #endregion

        #region Event Handlers

        private void ExtendedButton_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IsEnabled))
            {
                if (this.DisabledStyle != null)
                {
                    if (!this.IsEnabled)
                    {
                        // Capturing here keeps any Style assigned while enabled, rather than the
                        // constructor's value.
                        this.normalStyle = this.Style;
                    }
                    this.Style = this.IsEnabled ? this.normalStyle : this.DisabledStyle;
                }
            }
        }

        #endregion
    }
}
