/*
 * Builds, in code, the row template for the contact list: a four-row, two-column grid whose labels
 * bind to properties of each row's contact item, with tappable phone and e-mail elements. The
 * phone label raises the page's DialPhone_Tapped handler, while the e-mail icon's tap runs a
 * command taken from the ContactListContentPage's binding context and passes the row's item as
 * parameter. FindConverter supplies the converter that decides the icon's visibility from the
 * Email value, looking in page resources before application resources.
 */
using Xamarin.Forms;

namespace PrileLix.Contacts
{
    public partial class ContactListPage : ContentPage
    {
        private static readonly Color LinkColor = Color.FromHex("#4D94FF");

        private ViewCell LoadContactCell()
        {
            // The four rows carry equal star weight and so share the height evenly; the columns
            // split the width 9:1, so with 300 units available the text column gets 270 and the
            // icon column 30.
            var grid = new Grid { Padding = new Thickness(10), RowSpacing = 0 };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.3, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.3, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.3, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.3, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(9, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // name and job title
            var nameStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(nameStack, 0);
            Grid.SetColumn(nameStack, 0);
            // Spanning both columns lets a long name and job title use the icon column's width,
            // since the icon only occupies rows 2 and 3.
            Grid.SetColumnSpan(nameStack, 2);
            var fullName = new Label { FontAttributes = FontAttributes.Bold };
            fullName.SetBinding(Label.TextProperty, "FullNameDisplay");
            nameStack.Children.Add(fullName);
            var jobTitle = new Label();
            jobTitle.SetBinding(Label.TextProperty, "JobTitle");
            nameStack.Children.Add(jobTitle);
            grid.Children.Add(nameStack);

            var company = new Label();
            Grid.SetRow(company, 1);
            Grid.SetColumn(company, 0);
            company.SetBinding(Label.TextProperty, "CompanyName");
            grid.Children.Add(company);

            var role = new Label();
            Grid.SetRow(role, 2);
            Grid.SetColumn(role, 0);
            role.SetBinding(Label.TextProperty, "RoleText");
            grid.Children.Add(role);

            // office phone
            var phoneStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(phoneStack, 3);
            Grid.SetColumn(phoneStack, 0);
            phoneStack.Children.Add(new Label { Text = "Office: " });
            // The phone label sits in its own StackLayout so that it can be vertically centered
            // beside the "Office: " prefix.
            var phoneHolder = new StackLayout { VerticalOptions = LayoutOptions.Center };
            var phone = new Label { TextColor = LinkColor, TextDecorations = TextDecorations.Underline };
            phone.SetBinding(Label.TextProperty, "PhoneNumber");
            var phoneTap = new TapGestureRecognizer();
            phoneTap.Tapped += DialPhone_Tapped;
            phone.GestureRecognizers.Add(phoneTap);
            phoneHolder.Children.Add(phone);
            phoneStack.Children.Add(phoneHolder);
            grid.Children.Add(phoneStack);

            // e-mail icon
            var emailIcon = new Label
            {
                VerticalOptions = LayoutOptions.End,
                Text = "\uF0E0",
                TextColor = LinkColor,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            Grid.SetRow(emailIcon, 2);
            Grid.SetColumn(emailIcon, 1);
            Grid.SetRowSpan(emailIcon, 2);
            // If no "StringToBool" entry is found in either resource dictionary, FindConverter
            // returns null and the binding is created without a converter.
            emailIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("Email", converter: FindConverter("StringToBool")));
            // Other platforms keep the label's default font family.
            if (Device.RuntimePlatform == Device.Android)
                emailIcon.FontFamily = "Font Awesome 5 Free-Solid-900.otf#Font Awesome 5 Free Solid";
            else if (Device.RuntimePlatform == Device.iOS)
                emailIcon.FontFamily = "FontAwesome5FreeSolid";
            var emailTap = new TapGestureRecognizer();
            // The command belongs to the page-level content's BindingContext rather than to the
            // row item, so the source is set explicitly; the "." binding below passes the row's
            // own item as the command parameter.
            emailTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.EmailIconTappedCommand", source: ContactListContentPage));
            emailTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            emailIcon.GestureRecognizers.Add(emailTap);
            grid.Children.Add(emailIcon);

            return new ViewCell { View = grid };
        }

        private IValueConverter FindConverter(string key)
        {
            // Page resources are checked first, so a page entry overrides an application entry
            // with the same key; a page entry that is not an IValueConverter yields null instead
            // of falling through to the application level.
            if (Resources != null && Resources.TryGetValue(key, out var pageValue))
                return pageValue as IValueConverter;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                return appValue as IValueConverter;
            // Reached when the key is absent at both levels or neither resource dictionary exists.
            return null;
        }
    }
}
