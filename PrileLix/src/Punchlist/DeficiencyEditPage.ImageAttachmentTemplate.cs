/*
 * Builds the view for one image attachment on the deficiency edit page: a white two-column grid
 * with a cached preview image on the left and a Remove button on the right. The image's source and
 * the button's visibility bind to the attachment item. Tapping the image or the button runs
 * commands on the page's own view model and passes that item along. FindResource supplies the
 * converter and parameter for the visibility binding, searching the page's resources before the
 * application's.
 */
using FFImageLoading.Forms;
using PrileLix.CustomControls;
using Xamarin.Forms;

namespace PrileLix.Punchlist
{
    public partial class DeficiencyEditPage : BackButtonOverride
    {
        private object LoadImageAttachmentTemplate()
        {
            var grid = new Grid
            {
                Padding = new Thickness(5),
                BackgroundColor = Color.White
            };
            // Star weights 1.3 and 1 split the width so the image column gets 1.3/2.3, about 57%.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var image = new CachedImage
            {
                WidthRequest = 200,
                HeightRequest = 200,
                ErrorPlaceholder = "no_image_available.png",
                LoadingPlaceholder = "loading.png",
                DownsampleToViewSize = true,
                Aspect = Aspect.AspectFill
            };
            Grid.SetColumn(image, 0);
            // This path is relative to the attachment item, which is the grid's binding context.
            image.SetBinding(CachedImage.SourceProperty, "ImageAttachment.ImagePreviewImageSource");

            var imageTap = new TapGestureRecognizer();
            // Using source: this resolves the command on the page's view model rather than on the
            // item, while the "." parameter passes the item itself.
            imageTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.ImageTappedCommand", source: this));
            imageTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            image.GestureRecognizers.Add(imageTap);
            grid.Children.Add(image);

            var buttonStack = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(buttonStack, 1);

            var removeButton = new Button
            {
                BackgroundColor = Color.FromRgb(0x1D, 0x22, 0x28),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = "Remove \uF2ED",
                FontFamily = Device.RuntimePlatform == Device.Android
                    ? "Font Awesome 5 Free-Solid-900.otf#Font Awesome 5 Free Solid"
                    : Device.RuntimePlatform == Device.iOS
                        ? "FontAwesome5FreeSolid"
                        : null
            };
            // If either resource key is missing, FindResource returns null, and the binding runs
            // without that converter or parameter.
            removeButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(
                "DeficiencyImageID",
                converter: FindResource("IntToBool") as IValueConverter,
                converterParameter: FindResource("BooleanTrue")));
            removeButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.DeleteImageButtonTappedCommand", source: this));
            removeButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            buttonStack.Children.Add(removeButton);
            grid.Children.Add(buttonStack);

            return grid;
        }

        private object FindResource(string key)
        {
            // Page resources are checked first, so a page-level key overrides an application-level
            // key with the same name.
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return value;
            }

            // Application.Current can be null, and the null-conditional check then skips this
            // lookup so the method returns null.
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value;
            }

            return null;
        }
    }
}
