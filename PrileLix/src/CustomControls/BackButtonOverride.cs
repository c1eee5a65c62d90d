using System;
using Xamarin.Forms;

namespace PrileLix.CustomControls
{
    /// <summary>
    /// Page whose hardware back and navigation bar back buttons run CustomBackButtonAction (see MainActivity)
    /// </summary>
    public class BackButtonOverride : ContentPage
    {
        /// <summary>
        /// May be null. This class only holds the action and the flag below; it never runs the
        /// action itself.
        /// </summary>
        public Action CustomBackButtonAction { get; set; }

        /// <summary>
        /// Defaults to false, so the back buttons behave normally unless a page turns this on.
        /// </summary>
        public static readonly BindableProperty EnableBackButtonOverrideProperty =
            BindableProperty.Create(nameof(EnableBackButtonOverride), typeof(bool), typeof(BackButtonOverride), false);

        public bool EnableBackButtonOverride
        {
            get { return (bool)GetValue(EnableBackButtonOverrideProperty); }
            set { SetValue(EnableBackButtonOverrideProperty, value); }
        }
    }
}
