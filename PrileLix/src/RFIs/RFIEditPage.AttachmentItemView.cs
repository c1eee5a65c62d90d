/*
 * Builds, in code, the row template for the RFI edit page's attachment list. Each row is a
 * three-column grid bound to one attachment item: a red delete icon on the left, the file name in
 * the wide middle column and a type icon on the right. Taps on the row and on the delete area both
 * pass the bound item to their handlers. Both icon labels take their font per platform from
 * IconFontFamily.
 */
using Plugin.Media.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.RFIs
{
	/// <summary>
	/// Code behind for creating/editing an RFI.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RFIEditPage : ContentPage
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:PrileLix.RFIs.RFIEditPage" /> class.
		/// </summary>
		public RFIEditPage()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Font family used for the Font Awesome solid icons on each platform.
		/// </summary>
		private static string IconFontFamily
		{
			get
			{
				// On platforms other than Android and iOS the getter returns null, so the icon
				// labels keep their default font family.
				if (Device.RuntimePlatform == Device.Android)
				{
					return "Font Awesome 5 Free-Solid-900.otf#Font Awesome 5 Free Solid";
				}
				if (Device.RuntimePlatform == Device.iOS)
				{
					return "FontAwesome5FreeSolid";
				}
				return null;
			}
		}

		/// <summary>
		/// Template for one row of the attachment list.
		/// </summary>
		private DataTemplate AttachmentTemplate
		{
			// Each read creates a new DataTemplate, and every call of CreateAttachmentItemView
			// builds a new grid, so rows never share view instances.
			get { return new DataTemplate(CreateAttachmentItemView); }
		}

		/// <summary>
		/// Builds the view for a single attachment: delete icon, file name and file type icon.
		/// </summary>
		private object CreateAttachmentItemView()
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
			// Row visibility follows the item's IsVisible property, so an item can be hidden while
			// it stays in the list.
			grid.SetBinding(VisualElement.IsVisibleProperty, "IsVisible");

			var attachmentTap = new TapGestureRecognizer();
			attachmentTap.Tapped += Attachment_Tapped;
			// Binding to "." sets the parameter to the row's BindingContext, so the handler gets
			// the attachment item this row shows.
			attachmentTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
			grid.GestureRecognizers.Add(attachmentTap);

			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			// Star widths of .25, 3 and .25 give the middle column 3/3.5, about 86% of the width,
			// and each side column about 7%.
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
				FontFamily = IconFontFamily
			};
			Grid.SetColumn(deleteIcon, 0);
			grid.Children.Add(deleteIcon);

			// The margin of -10 cancels the grid's padding of 10, so this box reaches past the
			// icon on every side and gives a larger tap target for deleting.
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

			var fileNameLabel = new Label
			{
				LineBreakMode = LineBreakMode.TailTruncation
			};
			Grid.SetColumn(fileNameLabel, 1);
			fileNameLabel.SetBinding(Label.TextProperty, "OriginalFilename");
			grid.Children.Add(fileNameLabel);

			var fileTypeIcon = new Label
			{
				Margin = new Thickness(0),
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.End,
				FontFamily = IconFontFamily
			};
			Grid.SetColumn(fileTypeIcon, 2);
			// Glyph, size and colour all come from the item, so each attachment type can show its
			// own icon.
			fileTypeIcon.SetBinding(Label.TextProperty, "AttachmentIcon");
			fileTypeIcon.SetBinding(Label.FontSizeProperty, "AttachmentIconSize");
			fileTypeIcon.SetBinding(Label.TextColorProperty, "AttachmentIconColor");
			grid.Children.Add(fileTypeIcon);

			return grid;
		}
	}
}
