/*
 * Builds, in code, the row template for the contact list: each call to LoadDataTemplate assembles
 * a fresh ViewCell whose labels bind to properties of the row's contact item. Up to four detail
 * rows sit under the name, each hidden by a binding on its item. Email icons and phone links share
 * one colour and helper factories. Their taps are routed through root: the icon command is read
 * from root's binding context and phone taps go to root's DialPhone_Tapped handler.
 */
using Xamarin.Forms;

namespace PrileLix.Contacts
{
    public partial class ContactListPage : ContentPage
    {
        private sealed partial class ContactRowTemplate
        {
            private const string EmailIconGlyph = "\uF0E0";

            private static readonly Color LinkColor = new Color(0.30196078431372547, 0.5803921568627451, 1, 1);

            /// <summary>
            /// Yields an Android font file and family name, an iOS family name, and null on any
            /// other platform.
            /// </summary>
            private static string IconFontFamily =>
                Device.RuntimePlatform == Device.Android ? "Font Awesome 5 Free-Solid-900.otf#Font Awesome 5 Free Solid" :
                Device.RuntimePlatform == Device.iOS ? "FontAwesome5FreeSolid" : null;

            /// <summary>
            /// Returns a ViewCell typed as object; nothing is cached, so every call yields a
            /// separate view tree with no shared state between rows.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var fullNameLabel = new Label { FontAttributes = FontAttributes.Bold };
                fullNameLabel.SetBinding(Label.TextProperty, "FullNameDisplay");
                var jobTitleLabel = new Label();
                jobTitleLabel.SetBinding(Label.TextProperty, "JobTitle");
                var nameRow = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children = { fullNameLabel, jobTitleLabel }
                };

                var companyLabel = new Label();
                companyLabel.SetBinding(Label.TextProperty, "CompanyName");
                // Only the company icon is made bold, after the shared factory has set its other
                // properties.
                var companyEmailIcon = CreateEmailIcon("IsEmailWithCompany");
                companyEmailIcon.FontAttributes = FontAttributes.Bold;
                var companyRow = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children = { companyLabel, companyEmailIcon }
                };
                // A DataTrigger matches one Value, so null and empty company names each need their
                // own trigger to hide the row; any other value leaves it visible.
                companyRow.Triggers.Add(new DataTrigger(typeof(StackLayout)) { Binding = new Binding("CompanyName"), Value = null, Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = false } } });
                companyRow.Triggers.Add(new DataTrigger(typeof(StackLayout)) { Binding = new Binding("CompanyName"), Value = string.Empty, Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = false } } });

                var roleLabel = new Label();
                roleLabel.SetBinding(Label.TextProperty, "RoleText");
                var roleRow = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children = { roleLabel, CreateEmailIcon("IsEmailWithRoleText") }
                };
                // Unlike the company row, this row's visibility comes from a ready-made boolean on
                // the item rather than from triggers on the text.
                roleRow.SetBinding(VisualElement.IsVisibleProperty, "IsRoleTextPopulated");

                var phoneRow = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        new Label { Text = "Office: " },
                        new StackLayout { Children = { CreatePhoneLink("PhoneNumber") } },
                        CreateEmailIcon("IsEmailWithPhoneNumber")
                    }
                };
                // Hidden unless the item's IsPhoneNumberPopulated is true; the mobile row below
                // follows the same rule with its own flag.
                phoneRow.SetBinding(VisualElement.IsVisibleProperty, "IsPhoneNumberPopulated");

                var mobileRow = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        new Label { Text = "Mobile: " },
                        new StackLayout { Children = { CreatePhoneLink("MobileNumber") } },
                        CreateEmailIcon("IsEmailWithMobileNumber")
                    }
                };
                mobileRow.SetBinding(VisualElement.IsVisibleProperty, "IsMobilePhonePopulated");

                var content = new StackLayout
                {
                    Padding = new Thickness(10),
                    Children = { nameRow, companyRow, roleRow, phoneRow, mobileRow }
                };

                return new ViewCell { View = content };
            }

            /// <summary>
            /// The visibilityPath argument names a boolean on the row item that decides whether the
            /// icon shows; EndAndExpand pushes the icon to the far end of its horizontal row.
            /// </summary>
            private Label CreateEmailIcon(string visibilityPath)
            {
                var icon = new Label
                {
                    Text = EmailIconGlyph,
                    TextColor = LinkColor,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    FontFamily = IconFontFamily
                };
                icon.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);

                var tap = new TapGestureRecognizer();
                // The command is looked up on root's binding context rather than the row item, so
                // all rows share a single command.
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.EmailIconTappedCommand", source: root));
                // The "." path passes the row's whole bound item as the command parameter, letting
                // the shared command tell which contact was tapped.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                icon.GestureRecognizers.Add(tap);
                return icon;
            }

            private Label CreatePhoneLink(string numberPath)
            {
                var link = new Label
                {
                    TextColor = LinkColor,
                    TextDecorations = TextDecorations.Underline
                };
                link.SetBinding(Label.TextProperty, numberPath);

                var tap = new TapGestureRecognizer();
                // Uses an event handler rather than a command binding, so the number reaches root
                // only through the handler's arguments, not as a command parameter.
                tap.Tapped += root.DialPhone_Tapped;
                link.GestureRecognizers.Add(tap);
                return link;
            }
        }
    }
}
