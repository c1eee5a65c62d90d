/*
 * Builds the row template for the attachment list. Each row is a white grid with a tap target over
 * the whole row, a delete tap target over the first column, a truncated file name and a type icon
 * whose glyph, size and colour come from the item. Both tap recognizers pass the bound item to
 * handlers elsewhere in the partial class.
 */
using Xamarin.Forms;

namespace PrileLix.RFIs
{
	public partial class RFIEditPage : ContentPage
	{
		private DataTemplate CreateAttachmentTemplate()
		{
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
				// Rows stay in the list but collapse when the item's IsVisible is false.
				grid.SetBinding(VisualElement.IsVisibleProperty, "IsVisible");

				var attachmentTap = new TapGestureRecognizer();
				attachmentTap.Tapped += Attachment_Tapped;
				// The "." path binds the parameter to the row's binding context, which is the
				// attachment item itself.
				attachmentTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
				grid.GestureRecognizers.Add(attachmentTap);

				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				// Star widths 0.25 : 3 : 0.25 split 3.5 shares, so each icon column gets about 7%
				// and the name about 86%.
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
					FontFamily = IconFontFamily()
				};
				Grid.SetColumn(deleteIcon, 0);
				grid.Children.Add(deleteIcon);

				// The negative margin cancels the grid's 10-unit padding, so the delete tap area
				// reaches the row edge. It is added after the icon, so it lies over it and takes
				// the taps.
				var deleteArea = new BoxView
				{
					Margin = new Thickness(-10),
					VerticalOptions = LayoutOptions.Fill,
					HorizontalOptions = LayoutOptions.Fill,
					Opacity = 1
				};
				Grid.SetColumn(deleteArea, 0);
				var deleteTap = new TapGestureRecognizer();
				deleteTap.Tapped += DeleteAttachment_Tapped;
				deleteTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
				deleteArea.GestureRecognizers.Add(deleteTap);
				grid.Children.Add(deleteArea);

				var fileName = new Label
				{
					LineBreakMode = LineBreakMode.TailTruncation
				};
				Grid.SetColumn(fileName, 1);
				fileName.SetBinding(Label.TextProperty, "OriginalFilename");
				grid.Children.Add(fileName);

				var typeIcon = new Label
				{
					Margin = new Thickness(0),
					VerticalTextAlignment = TextAlignment.Center,
					HorizontalTextAlignment = TextAlignment.End,
					FontFamily = IconFontFamily()
				};
				Grid.SetColumn(typeIcon, 2);
				typeIcon.SetBinding(Label.TextProperty, "AttachmentIcon");
				typeIcon.SetBinding(Label.FontSizeProperty, "AttachmentIconSize");
				typeIcon.SetBinding(Label.TextColorProperty, "AttachmentIconColor");
				grid.Children.Add(typeIcon);

				return grid;
			});
		}

		private static string IconFontFamily()
		{
			switch (Device.RuntimePlatform)
			{
				case Device.Android:
					return "Font Awesome 5 Free-Solid-900.otf#Font Awesome 5 Free Solid";
				case Device.iOS:
					return "FontAwesome5FreeSolid";
				default:
					// Other platforms get null, so the labels keep their default font.
					return null;
			}
		}
	}
}
