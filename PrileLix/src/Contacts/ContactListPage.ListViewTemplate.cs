/*
 * Builds the list's item template in code: each contact row is a grid of bound labels for name,
 * job title, company, role, office phone and an optional mobile phone, plus an icon in the right
 * column shown only when an email exists. Taps on either phone label go to the page's
 * DialPhone_Tapped handler. Taps on the icon run a command found on the page's own binding
 * context, with the tapped item as the parameter. LoadDataTemplate needs the page's named elements
 * and its StringToBool resource to be available when it runs.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Contacts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactListPage : ContentPage
    {
        void LoadDataTemplate()
        {
            // The factory lambda runs once for each cell the list creates, so every cell gets its
            // own controls and gesture recognizers. Bindings resolve against the item the cell
            // shows.
            this.ListView.ItemTemplate = new DataTemplate(() =>
            {
                var getcontactdetailgrid = new Grid() { Padding = 10, RowSpacing = 0 };
                // All five rows use the same star weight, so the weights cancel out and each row
                // gets one fifth of the cell height.
                getcontactdetailgrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(0.3, GridUnitType.Star) });
                getcontactdetailgrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(0.3, GridUnitType.Star) });
                getcontactdetailgrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(0.3, GridUnitType.Star) });
                getcontactdetailgrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(0.3, GridUnitType.Star) });
                getcontactdetailgrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(0.3, GridUnitType.Star) });

                // The 9 and 1 star widths split the width 90% to 10%. The second column only holds
                // the email icon in rows 3 and 4.
                getcontactdetailgrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(9, GridUnitType.Star) });
                getcontactdetailgrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

                var stackLayouttop = new StackLayout() { Orientation = StackOrientation.Horizontal };
                Grid.SetRow(stackLayouttop, 0);
                Grid.SetColumn(stackLayouttop, 0);
                // The top line spans both columns, so a long name plus job title can use the full
                // width.
                Grid.SetColumnSpan(stackLayouttop, 2);
                var namelabel = new Label() { FontAttributes = FontAttributes.Bold };
                namelabel.SetBinding(Label.TextProperty, new Binding("FullNameDisplay"));
                stackLayouttop.Children.Add(namelabel);

                var jobtitlelabel = new Label();
                jobtitlelabel.SetBinding(Label.TextProperty, new Binding("JobTitle"));
                stackLayouttop.Children.Add(jobtitlelabel);
                getcontactdetailgrid.Children.Add(stackLayouttop);

                var companyName = new Label() { };
                Grid.SetRow(companyName, 1);
                Grid.SetColumn(companyName, 0);
                companyName.SetBinding(Label.TextProperty, new Binding("CompanyName"));
                getcontactdetailgrid.Children.Add(companyName);

                var roleName = new Label();
                Grid.SetRow(roleName, 2);
                Grid.SetColumn(roleName, 0);
                roleName.SetBinding(Label.TextProperty, new Binding("RoleText"));
                getcontactdetailgrid.Children.Add(roleName);

                var officeStackLayout = new StackLayout() { Orientation = StackOrientation.Horizontal };
                Grid.SetRow(officeStackLayout, 3);
                Grid.SetColumn(officeStackLayout, 0);
                // This static caption sits beside the bound number, while the inner stack centres
                // the number vertically against it.
                officeStackLayout.Children.Add(new Label { Text = "Office: " });
                var officeheader = new StackLayout() { VerticalOptions = LayoutOptions.Center };
                var offficephoneLabel = new Label()
                {
                    TextColor = Color.FromRgba(77, 148, 255, 255),
                    TextDecorations = TextDecorations.Underline
                };
                offficephoneLabel.SetBinding(Label.TextProperty, new Binding("PhoneNumber"));
                var offficephonetap = new TapGestureRecognizer();
                // Office and mobile labels share one handler, so the handler must take the number
                // from the tapped label or its item, not from which label it was.
                offficephonetap.Tapped += DialPhone_Tapped;
                offficephoneLabel.GestureRecognizers.Add(offficephonetap);
                officeheader.Children.Add(offficephoneLabel);
                officeStackLayout.Children.Add(officeheader);
                getcontactdetailgrid.Children.Add(officeStackLayout);

                var mobileLayout = new StackLayout();
                Grid.SetRow(mobileLayout, 4);
                Grid.SetColumn(mobileLayout, 0);
                // The whole mobile row, caption included, is hidden when IsMobilePhonePopulated is
                // false, leaving row 4 empty.
                mobileLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsMobilePhonePopulated"));
                mobileLayout.Orientation = StackOrientation.Horizontal;
                mobileLayout.Children.Add(new Label() { Text = "Mobile: " });
                var mobileheader = new StackLayout() { VerticalOptions = LayoutOptions.Center };
                var contactLabel = new Label()
                {
                    TextColor = Color.FromRgba(77, 148, 255, 255)
                };
                contactLabel.SetBinding(Label.TextProperty, new Binding("MobileNumber"));
                var mobilephoneTap = new TapGestureRecognizer();
                mobilephoneTap.Tapped += DialPhone_Tapped;
                contactLabel.GestureRecognizers.Add(mobilephoneTap);

                mobileheader.Children.Add(contactLabel);
                mobileLayout.Children.Add(mobileheader);
                getcontactdetailgrid.Children.Add(mobileLayout);

                var emalilstacklayout = new Label
                {
                    VerticalOptions = LayoutOptions.End,
                    Text = "\uf0e0",
                    TextColor = Color.FromRgba(77, 148, 255, 255),
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    FontFamily = Device.RuntimePlatform == Device.Android ? "Font Awesome 5 Free-Solid-900.otf#Font Awesome 5 Free Solid" : Device.RuntimePlatform == Device.iOS ? "FontAwesome5FreeSolid" : null
                };
                Grid.SetRow(emalilstacklayout, 3);
                Grid.SetColumn(emalilstacklayout, 1);
                Grid.SetRowSpan(emalilstacklayout, 2);
                // The StringToBool converter from the page resources turns the Email string into
                // the icon's visibility.
                emalilstacklayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("Email", converter: (IValueConverter)this.Resources["StringToBool"]));
                var emailTap = new TapGestureRecognizer();
                // The Source is the named page element, not the row item. The command is read from
                // that page's BindingContext, so one page-level command serves every row.
                emailTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding { Source = this.FindByName<object>("ContactListContentPage"), Path = "BindingContext.EmailIconTappedCommand" });
                // The path "." passes the entire bound item as the command parameter, so the
                // command knows which contact was tapped.
                emailTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                emalilstacklayout.GestureRecognizers.Add(emailTap);
                getcontactdetailgrid.Children.Add(emalilstacklayout);

                // A ViewCell is needed because ListView templates must produce cells, not bare
                // views.
                return new ViewCell() { View = getcontactdetailgrid };
            });
        }
    }
}
