/*
 * Builds, in code, the cell that each contact row of the page's list shows, binding its labels by
 * property name to the row's item. LoadDataTemplate lays out a three-row grid and returns it
 * wrapped in a ViewCell. FindConverter looks up a named value converter for one of those bindings.
 * Taps on the phone label go to the page's DialPhone_Tapped handler, while taps on the icon run a
 * command taken from another element's binding context.
 */
using Xamarin.Forms;

namespace PrileLix.Contacts
{
    public partial class ContactListPage : ContentPage
    {
        /// <summary>
        /// The declared return type is object, so callers get the ViewCell typed as object.
        /// </summary>
        private object LoadDataTemplate()
        {
            var _grid = new Grid
            {
                Padding = new Thickness(10d),
                RowSpacing = 0d
            };
            // The three heights are equal stars, so each row takes a third. The columns at 9 and 1
            // give the first column 90% of the width, e.g. 270 of 300 units after padding.
            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.3, GridUnitType.Star) });
            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.3, GridUnitType.Star) });
            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.3, GridUnitType.Star) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(9, GridUnitType.Star) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var _stackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            Grid.SetRow(_stackLayout, 0);
            Grid.SetColumn(_stackLayout, 0);
            // Spanning both columns lets the name and job title line run the full width, above the
            // icon column too.
            Grid.SetColumnSpan(_stackLayout, 2);
            var _label = new Label
            {
                FontAttributes = FontAttributes.Bold
            };
            _label.SetBinding(Label.TextProperty, "FullNameDisplay");
            _stackLayout.Children.Add(_label);
            var _label1 = new Label();
            _label1.SetBinding(Label.TextProperty, "JobTitle");
            _stackLayout.Children.Add(_label1);
            _grid.Children.Add(_stackLayout);

            var _label2 = new Label();
            Grid.SetRow(_label2, 1);
            Grid.SetColumn(_label2, 0);
            _label2.SetBinding(Label.TextProperty, "CompanyName");
            _grid.Children.Add(_label2);

            var _stackLayout1 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            Grid.SetRow(_stackLayout1, 2);
            Grid.SetColumn(_stackLayout1, 0);
            // This prefix is fixed text; only the number beside it is bound.
            var _label3 = new Label
            {
                Text = "Office: "
            };
            _stackLayout1.Children.Add(_label3);
            var _stackLayout2 = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center
            };
            var _label4 = new Label
            {
                TextColor = new Color(0.3019607961177826, 0.5803921818733215, 1d, 1d),
                TextDecorations = TextDecorations.Underline
            };
            _label4.SetBinding(Label.TextProperty, "PhoneNumber");
            // An event handler on the page is wired here rather than a command, so the tapped
            // label arrives as the sender.
            var _tapGestureRecognizer = new TapGestureRecognizer();
            _tapGestureRecognizer.Tapped += DialPhone_Tapped;
            _label4.GestureRecognizers.Add(_tapGestureRecognizer);
            _stackLayout2.Children.Add(_label4);
            _stackLayout1.Children.Add(_stackLayout2);
            _grid.Children.Add(_stackLayout1);

            // The glyph only shows with the icon font set below. Android names the font file
            // followed by '#' and the family, while iOS uses a font name.
            var _label5 = new Label
            {
                Text = "\uF0E0",
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.End,
                TextColor = new Color(0.3019607961177826, 0.5803921818733215, 1d, 1d),
                FontFamily = new OnPlatform<string>
                {
                    Android = "Font Awesome 5 Free-Solid-900.otf#Font Awesome 5 Free Solid",
                    iOS = "FontAwesome5FreeSolid"
                }
            };
            Grid.SetRow(_label5, 1);
            // Row 1 spanning two rows puts the icon in the narrow column beside both the company
            // and office rows.
            Grid.SetRowSpan(_label5, 2);
            Grid.SetColumn(_label5, 1);
            // If FindConverter returns null, this binding runs with no converter.
            _label5.SetBinding(VisualElement.IsVisibleProperty, new Binding("Email", converter: FindConverter("StringToBool")));
            var _tapGestureRecognizer1 = new TapGestureRecognizer();
            // The command is read from the binding context of ContactListContentPage rather than
            // from the row item. The next binding's "." then passes the row item itself as the
            // command parameter.
            _tapGestureRecognizer1.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.EmailIconTappedCommand", source: ContactListContentPage));
            _tapGestureRecognizer1.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            _label5.GestureRecognizers.Add(_tapGestureRecognizer1);
            _grid.Children.Add(_label5);

            return new ViewCell
            {
                View = _grid
            };
        }

        private IValueConverter FindConverter(string key)
        {
            // Page resources take priority over application resources for the same key. A value
            // found under the key that is not an IValueConverter yields null, and the application
            // resources are then not searched.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value as IValueConverter;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as IValueConverter;
            return null;
        }
    }
}
