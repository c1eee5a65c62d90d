/*
 * Builds the cell template for the related-drawing list on the RFI edit page, and picks the icon
 * font for the current platform. Each cell is a three-column grid showing a delete icon, the bound
 * item's display name and an attachment icon. Taps on the row and on the delete area both pass the
 * bound item to their handlers through the recognizer's CommandParameter.
 */
using Xamarin.Forms;

namespace PrileLix.RFIs
{
    public partial class RFIEditPage : ContentPage
    {
        private DataTemplate CreateRelatedDrawingTemplate()
        {
            // The factory runs once per realized cell, so each row gets its own controls and
            // gesture recognizers.
            return new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    Margin = new Thickness(0, 0, 0, 2),
                    Padding = new Thickness(10),
                    ColumnSpacing = 0,
                    RowSpacing = 0,
                    BackgroundColor = Color.White,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                // Lets an item hide its row through its own IsVisible value without being removed
                // from the list.
                grid.SetBinding(VisualElement.IsVisibleProperty, "IsVisible");

                var drawingTap = new TapGestureRecognizer();
                drawingTap.Tapped += RelatedDrawing_Tapped;
                // The "." path binds to the item itself, so the tap handler can read the tapped
                // drawing from the recognizer.
                drawingTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
                grid.GestureRecognizers.Add(drawingTap);

                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Star widths .25 : 3 : .25 split the width left after the 10-unit padding. For
                // example, 330 units gives about 23.6, 282.9 and 23.6.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.25, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.25, GridUnitType.Star) });

                var deleteIcon = new Label
                {
                    Margin = new Thickness(0),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    Text = "\uF057",
                    FontSize = 20,
                    TextColor = Color.Red,
                    FontFamily = SolidIconFontFamily()
                };
                Grid.SetColumn(deleteIcon, 0);
                grid.Children.Add(deleteIcon);

                // Added after the icon, so it sits above it in column 0 and receives taps there.
                var deleteArea = new BoxView
                {
                    Margin = new Thickness(-10),
                    VerticalOptions = LayoutOptions.Fill,
                    HorizontalOptions = LayoutOptions.Fill,
                    Opacity = 1
                };
                Grid.SetColumn(deleteArea, 0);
                var deleteTap = new TapGestureRecognizer();
                deleteTap.Tapped += DeleteDrawing_Tapped;
                deleteTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
                deleteArea.GestureRecognizers.Add(deleteTap);
                grid.Children.Add(deleteArea);

                var nameLabel = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                Grid.SetColumn(nameLabel, 1);
                nameLabel.SetBinding(Label.TextProperty, "DisplayNameText");
                grid.Children.Add(nameLabel);

                var attachmentIcon = new Label
                {
                    Margin = new Thickness(0),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.End,
                    FontFamily = SolidIconFontFamily()
                };
                Grid.SetColumn(attachmentIcon, 2);
                // These paths go through the item's ImageAttachment, so the icon's text, size and
                // colour all come from that object.
                attachmentIcon.SetBinding(Label.TextProperty, "ImageAttachment.AttachmentIcon");
                attachmentIcon.SetBinding(Label.FontSizeProperty, "ImageAttachment.AttachmentIconSize");
                attachmentIcon.SetBinding(Label.TextColorProperty, "ImageAttachment.AttachmentIconColor");
                grid.Children.Add(attachmentIcon);

                return grid;
            });
        }

        private static string SolidIconFontFamily()
        {
            // Android names the bundled font file and its family after '#'. iOS uses the
            // registered font name. Other platforms get null, so labels keep the default font.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    return "Font Awesome 5 Free-Solid-900.otf#Font Awesome 5 Free Solid";
                case Device.iOS:
                    return "FontAwesome5FreeSolid";
                default:
                    return null;
            }
        }
    }
}
