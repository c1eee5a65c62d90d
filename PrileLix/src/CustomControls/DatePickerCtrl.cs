/*
 * DatePicker variant whose nullable Date shadows the base one. The nullable Date is the bound
 * value: when it receives a value, OnDateChanged copies it into the base DatePicker's Date for
 * display. Dates picked in the dialog flow back through DateSelected or Unfocused.
 */
using System;
using Xamarin.Forms;

namespace PrileLix.CustomControls
{
    /// <summary>
    /// DatePicker whose Date can be empty (null), showing the Placeholder until a date is picked
    /// </summary>
    public class DatePickerCtrl : DatePicker
    {
        /// <summary>
        /// The new modifier hides the base DateProperty. The binding is two-way by default, so
        /// picked dates reach the bound source.
        /// </summary>
        public static readonly new BindableProperty DateProperty =
            BindableProperty.Create(nameof(Date), typeof(DateTime?), typeof(DatePickerCtrl), null, BindingMode.TwoWay, propertyChanged: OnDateChanged);

        public static readonly BindableProperty OriginalDateProperty =
            BindableProperty.Create(nameof(OriginalDate), typeof(DateTime?), typeof(DatePickerCtrl), null, BindingMode.TwoWay);

        public static readonly BindableProperty PlaceholderProperty =
            BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(DatePickerCtrl), "");

        public new DateTime? Date
        {
            get { return (DateTime?)GetValue(DateProperty); }
            set { SetValue(DateProperty, value); }
        }

        public DateTime? OriginalDate
        {
            get { return (DateTime?)GetValue(OriginalDateProperty); }
            set { SetValue(OriginalDateProperty, value); }
        }

        public string Placeholder
        {
            get { return (string)GetValue(PlaceholderProperty); }
            set { SetValue(PlaceholderProperty, value); }
        }

        public DatePickerCtrl()
        {
            DateSelected += DatePickerCtrl_DateSelected;
            // The date dialog closes when a date is picked: the one shown, unchanged, becomes the Date too
            Unfocused += (sender, e) => Date = base.Date;
        }

        /// <summary>
        /// Setting Date to null does not clear the date shown; only real values are pushed to the
        /// base control.
        /// </summary>
        private static void OnDateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            DateTime? NewDate = (DateTime?)newValue;
            if (NewDate.HasValue)
            {
                ((DatePicker)bindable).Date = NewDate.Value;
            }
        }

        /// <summary>
        /// Writing the base Date in OnDateChanged raises this event, which sets the same value
        /// back. An equal value raises no further change, so this does not loop.
        /// </summary>
        private void DatePickerCtrl_DateSelected(object sender, DateChangedEventArgs e)
        {
            Date = e.NewDate;
        }
    }
}
