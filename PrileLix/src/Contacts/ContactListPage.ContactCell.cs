/*
 * Builds, in code, the row template for a contact list. Each row is a ViewCell holding a four-row,
 * two-column grid whose labels bind to properties of the row's item: name, job title, company,
 * office number, mobile number and e-mail. Taps on either phone number go to DialPhone_Tapped. A
 * tap on the e-mail icon runs EmailIconTappedCommand from the binding context of the element named
 * ContactListContentPage, with the row's item as the command parameter. The constructor only loads
 * the XAML, and CreateContactCell's lookup of that named element depends on it.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PrileLix.Logging;

namespace PrileLix.Contacts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactListPage : ContentPage
    {
        public ContactListPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Makes a new cell on each call, so every row gets its own labels, bindings and gesture
        /// recognizers.
        /// </summary>
        private ViewCell CreateContactCell()
        {
            var linkColor = Color.FromRgb(77, 148, 255);

            var cell = new ViewCell();

            var grid = new Grid
            {
                Padding = new Thickness(10),
                RowSpacing = 0
            };
            // All four rows get the same 0.3 star weight, so each gets a quarter of the cell
            // height. The absolute value only matters relative to the other rows.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.3, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.3, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.3, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.3, GridUnitType.Star) });
            // Weights 9 and 1 split the width 90/10. For example, 400 units minus 20 of padding
            // leaves 380, which becomes 342 for the text column and 38 for the icon column.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(9, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            // Name and job title
            var nameStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(nameStack, 0);
            Grid.SetColumn(nameStack, 0);
            // The name row spans both columns because the icon column holds nothing in row 0.
            Grid.SetColumnSpan(nameStack, 2);
            var fullNameLabel = new Label { FontAttributes = FontAttributes.Bold };
            fullNameLabel.SetBinding(Label.TextProperty, new Binding("FullNameDisplay"));
            nameStack.Children.Add(fullNameLabel);
            var jobTitleLabel = new Label();
            jobTitleLabel.SetBinding(Label.TextProperty, new Binding("JobTitle"));
            nameStack.Children.Add(jobTitleLabel);
            grid.Children.Add(nameStack);

            // Company
            var companyLabel = new Label();
            Grid.SetRow(companyLabel, 1);
            Grid.SetColumn(companyLabel, 0);
            companyLabel.SetBinding(Label.TextProperty, new Binding("CompanyName"));
            grid.Children.Add(companyLabel);

            // Office phone
            var officeStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(officeStack, 2);
            Grid.SetColumn(officeStack, 0);
            officeStack.Children.Add(new Label { Text = "Office: " });
            var officeNumberStack = new StackLayout { VerticalOptions = LayoutOptions.Center };
            var officeNumberLabel = new Label
            {
                TextColor = linkColor,
                TextDecorations = TextDecorations.Underline
            };
            officeNumberLabel.SetBinding(Label.TextProperty, new Binding("PhoneNumber"));
            var officeTap = new TapGestureRecognizer();
            officeTap.Tapped += DialPhone_Tapped;
            officeNumberLabel.GestureRecognizers.Add(officeTap);
            officeNumberStack.Children.Add(officeNumberLabel);
            officeStack.Children.Add(officeNumberStack);
            grid.Children.Add(officeStack);

            // Mobile phone
            var mobileStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(mobileStack, 3);
            Grid.SetColumn(mobileStack, 0);
            // The whole mobile row, caption included, is hidden when IsMobilePhonePopulated is
            // false.
            mobileStack.SetBinding(IsVisibleProperty, new Binding("IsMobilePhonePopulated"));
            mobileStack.Children.Add(new Label { Text = "Mobile: " });
            var mobileNumberStack = new StackLayout { VerticalOptions = LayoutOptions.Center };
            var mobileNumberLabel = new Label
            {
                TextColor = linkColor,
                TextDecorations = TextDecorations.Underline
            };
            mobileNumberLabel.SetBinding(Label.TextProperty, new Binding("MobileNumber"));
            var mobileTap = new TapGestureRecognizer();
            mobileTap.Tapped += DialPhone_Tapped;
            mobileNumberLabel.GestureRecognizers.Add(mobileTap);
            mobileNumberStack.Children.Add(mobileNumberLabel);
            mobileStack.Children.Add(mobileNumberStack);
            grid.Children.Add(mobileStack);

            // E-mail icon
            object stringToBool;
            // The converter is looked up in the page's own resources first, then in the
            // application's. If it is found in neither, stringToBool stays null and the Email
            // visibility binding below has no converter.
            if (!Resources.TryGetValue("StringToBool", out stringToBool) && Application.Current != null)
                Application.Current.Resources.TryGetValue("StringToBool", out stringToBool);

            string iconFont = null;
            // Android names the font by file and family joined with '#', while iOS uses the family
            // name alone. On any other platform iconFont stays null, and the label falls back to
            // the default font.
            if (Device.RuntimePlatform == Device.Android)
                iconFont = "Font Awesome 5 Free-Solid-900.otf#Font Awesome 5 Free Solid";
            else if (Device.RuntimePlatform == Device.iOS)
                iconFont = "FontAwesome5FreeSolid";

            var emailIcon = new Label
            {
                VerticalOptions = LayoutOptions.End,
                Text = "\uF0E0",
                TextColor = linkColor,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                FontFamily = iconFont
            };
            Grid.SetRow(emailIcon, 2);
            Grid.SetColumn(emailIcon, 1);
            // Rows 2 and 3 of the narrow column let the icon sit beside both phone rows. End
            // alignment pins it to the bottom-right corner.
            Grid.SetRowSpan(emailIcon, 2);
            emailIcon.SetBinding(IsVisibleProperty, new Binding("Email", converter: stringToBool as IValueConverter));
            var emailTap = new TapGestureRecognizer();
            // The source is the named page element, not the row, so the command comes from the
            // page's binding context rather than from the contact item.
            emailTap.SetBinding(TapGestureRecognizer.CommandProperty,
                new Binding("BindingContext.EmailIconTappedCommand", source: this.FindByName<object>("ContactListContentPage")));
            // "." binds the cell's own binding context, so the command receives the whole contact
            // item.
            emailTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            emailIcon.GestureRecognizers.Add(emailTap);
            grid.Children.Add(emailIcon);

            // The cell has no binding context here. The bindings resolve once the list assigns
            // each row's item to the cell.
            cell.View = grid;
            return cell;
        }
    }
}
