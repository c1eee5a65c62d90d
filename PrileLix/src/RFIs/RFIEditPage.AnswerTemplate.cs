/*
 * Builds the view for one answer entry on RFIEditPage: a white, tappable 13-row grid of caption
 * and value labels split by thin grey lines, with each value bound by name to a property of the
 * item's binding context. Tapping the grid calls the owning page's Answer_Tapped handler and
 * passes the tapped item as the command parameter. The nested AnswerTemplate must have its root
 * field set before LoadDataTemplate is called, because the tap handler is taken from it. Each call
 * creates a new, separate set of views.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Shiny;
using System.Runtime.CompilerServices;

using Plugin.Media;
using Plugin.Media.Abstractions;

using SQLite;

using PrileLix;

namespace PrileLix.RFIs
{
	public partial class RFIEditPage : ContentPage
	{
		#region DATA LOADING

		private sealed partial class AnswerTemplate
		{
			/// <summary>
			/// Owning page whose Answer_Tapped handler is attached to every grid built here; if it
			/// is null when LoadDataTemplate runs, the handler subscription throws a
			/// NullReferenceException.
			/// </summary>
			internal RFIEditPage root;
			/// <summary>
			/// Declared to return object, but every call returns a newly built Grid.
			/// </summary>
			internal object LoadDataTemplate()
			{
				var tapGesture = new TapGestureRecognizer();
				// Uses the Tapped event rather than a command, so the page method runs directly on
				// each tap.
				tapGesture.Tapped += root.Answer_Tapped;
				// The "." path binds to the whole binding context, so the handler gets the tapped
				// answer item itself as the parameter, not one of its properties.
				tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));

				// Even rows hold content and odd rows hold separators; all rows size to their
				// content. The star widths split the space 1 : 2.5 : 0.25, so on a 375-unit-wide
				// grid, after 10 units of padding on each side, 355 / 3.75 gives columns of about
				// 94.7, 236.7 and 23.7 units.
				var grid = new Grid
				{
					Margin = new Thickness(0, 0, 0, 2),
					Padding = new Thickness(10),
					ColumnSpacing = 0,
					RowSpacing = 0,
					BackgroundColor = Color.White,
					VerticalOptions = LayoutOptions.CenterAndExpand,
					GestureRecognizers = {
						tapGesture
					},
					RowDefinitions =
							{
								new RowDefinition { Height = GridLength.Auto },  // 0 response info row
								new RowDefinition { Height = GridLength.Auto },  // 1 separator row
								new RowDefinition { Height = GridLength.Auto },  // 2 responded by
								new RowDefinition { Height = GridLength.Auto },  // 3 separator row
								new RowDefinition { Height = GridLength.Auto },  // 4 reponse date
								new RowDefinition { Height = GridLength.Auto },  // 5 separator row
								new RowDefinition { Height = GridLength.Auto },  // 6 forwarded to
								new RowDefinition { Height = GridLength.Auto },  // 7 separator row
								new RowDefinition { Height = GridLength.Auto },  // 8 forwarded date
								new RowDefinition { Height = GridLength.Auto },  // 9 separator row
								new RowDefinition { Height = GridLength.Auto },  // 10 returned date
								new RowDefinition { Height = GridLength.Auto },  // 11 separator row
								new RowDefinition { Height = GridLength.Auto },  // 12 answer
							},
					ColumnDefinitions =
							{
								new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },  // 0 caption
								new ColumnDefinition { Width = new GridLength(2.5, GridUnitType.Star) },  // 1 value
								new ColumnDefinition { Width = new GridLength(0.25, GridUnitType.Star) },  // 2 attachment icon
							}
				};

				// Row 0 is a header line with the bold response number on the left and the green
				// official-response text beside it.
				var responseNumberLabel = new Label
				{
					FontAttributes = FontAttributes.Bold,
				};
				Grid.SetRow(responseNumberLabel, 0);
				Grid.SetColumn(responseNumberLabel, 0);
				responseNumberLabel.SetBinding(Label.TextProperty, "ResponseNumberText");
				grid.Children.Add(responseNumberLabel);

				var officialResponseLabel = new Label
				{
					TextColor = Color.Green,
					FontAttributes = FontAttributes.Bold,
				};
				Grid.SetRow(officialResponseLabel, 0);
				Grid.SetColumn(officialResponseLabel, 1);
				officialResponseLabel.SetBinding(Label.TextProperty, "OfficialResponseText");
				grid.Children.Add(officialResponseLabel);

				// The -10 horizontal margin cancels the grid's 10-unit padding so the line reaches
				// the left edge of the card. All six separators repeat this same size, margin and
				// grey, so a style change has to be made in each one.
				var respondedBySeparator = new BoxView
				{
					HeightRequest = 1,
					Margin = new Thickness(-10, 0, -10, 0),
					BackgroundColor = new Color(0.85098040103912354, 0.85098040103912354, 0.85098040103912354, 1),
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				Grid.SetColumn(respondedBySeparator, 0);
				// Spans only the caption and value columns and stays out of the icon column.
				Grid.SetColumnSpan(respondedBySeparator, 2);
				Grid.SetRow(respondedBySeparator, 1);
				grid.Children.Add(respondedBySeparator);

				var respondedByCaption = new Label
				{
					Text = "Responded By:"
				};
				Grid.SetRow(respondedByCaption, 2);
				Grid.SetColumn(respondedByCaption, 0);
				grid.Children.Add(respondedByCaption);

				var respondedByLabel = new Label();
				Grid.SetRow(respondedByLabel, 2);
				Grid.SetColumn(respondedByLabel, 1);
				respondedByLabel.SetBinding(Label.TextProperty, "RespondedByText");
				grid.Children.Add(respondedByLabel);

				var responseDateSeparator = new BoxView
				{
					HeightRequest = 1,
					Margin = new Thickness(-10, 0, -10, 0),
					BackgroundColor = new Color(0.85098040103912354, 0.85098040103912354, 0.85098040103912354, 1),
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				Grid.SetColumn(responseDateSeparator, 0);
				Grid.SetColumnSpan(responseDateSeparator, 2);
				Grid.SetRow(responseDateSeparator, 3);
				grid.Children.Add(responseDateSeparator);

				var responseDateCaption = new Label
				{
					VerticalOptions = LayoutOptions.Center,
					Text = "Response Date:"
				};
				Grid.SetRow(responseDateCaption, 4);
				Grid.SetColumn(responseDateCaption, 0);
				grid.Children.Add(responseDateCaption);

				var responseDateLabel = new Label();
				Grid.SetRow(responseDateLabel, 4);
				Grid.SetColumn(responseDateLabel, 1);
				responseDateLabel.SetBinding(Label.TextProperty, "ResponseDateText");
				grid.Children.Add(responseDateLabel);

				var forwardedToSeparator = new BoxView
				{
					HeightRequest = 1,
					Margin = new Thickness(-10, 0, -10, 0),
					BackgroundColor = new Color(0.85098040103912354, 0.85098040103912354, 0.85098040103912354, 1),
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				Grid.SetColumn(forwardedToSeparator, 0);
				Grid.SetColumnSpan(forwardedToSeparator, 2);
				Grid.SetRow(forwardedToSeparator, 5);
				grid.Children.Add(forwardedToSeparator);

				/* DOCUMENT ATTACHMENT ICON */
				var attachmentIconLabel = new Label
				{
					Margin = new Thickness(0, 0, 0, 0),
					VerticalTextAlignment = TextAlignment.Center,
					HorizontalTextAlignment = TextAlignment.End,
					FontFamily = Device.RuntimePlatform == Device.Android ? "Font Awesome 5 Free-Solid-900.otf#Font Awesome 5 Free Solid"
						: Device.RuntimePlatform == Device.iOS ? "FontAwesome5FreeSolid" : null,
				};
				// Grid placement depends on the row and column settings, not on the order of Add
				// calls; the order only sets which child draws on top. This icon spans rows 0 and
				// 1 in the third column, to the right of the header.
				Grid.SetRow(attachmentIconLabel, 0);
				Grid.SetRowSpan(attachmentIconLabel, 2);
				Grid.SetColumn(attachmentIconLabel, 2);
				// The glyph, size and colour all come from the item's DocumentAttachment object.
				// If that object is null, the bindings fall back to the label defaults, so no icon
				// shows.
				attachmentIconLabel.SetBinding(Label.TextProperty, "DocumentAttachment.AttachmentIcon");
				attachmentIconLabel.SetBinding(Label.FontSizeProperty, "DocumentAttachment.AttachmentIconSize");
				attachmentIconLabel.SetBinding(Label.TextColorProperty, "DocumentAttachment.AttachmentIconColor");
				grid.Children.Add(attachmentIconLabel);

				var forwardedToCaption = new Label
				{
					Text = "Forwarded To:",
				};
				Grid.SetRow(forwardedToCaption, 6);
				Grid.SetColumn(forwardedToCaption, 0);
				grid.Children.Add(forwardedToCaption);

				var forwardedToLabel = new Label();
				Grid.SetRow(forwardedToLabel, 6);
				Grid.SetColumn(forwardedToLabel, 1);
				forwardedToLabel.SetBinding(Label.TextProperty, "ForwardedToText");
				grid.Children.Add(forwardedToLabel);

				var forwardedDateSeparator = new BoxView
				{
					HeightRequest = 1,
					Margin = new Thickness(-10, 0, -10, 0),
					BackgroundColor = new Color(0.85098040103912354, 0.85098040103912354, 0.85098040103912354, 1),
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				Grid.SetColumn(forwardedDateSeparator, 0);
				Grid.SetColumnSpan(forwardedDateSeparator, 2);
				Grid.SetRow(forwardedDateSeparator, 7);
				grid.Children.Add(forwardedDateSeparator);

				var forwardedDateCaption = new Label
				{
					VerticalOptions = LayoutOptions.Center,
					Text = "Forwarded Date:"
				};
				Grid.SetRow(forwardedDateCaption, 8);
				Grid.SetColumn(forwardedDateCaption, 0);
				grid.Children.Add(forwardedDateCaption);

				var forwardedDateLabel = new Label();
				Grid.SetRow(forwardedDateLabel, 8);
				Grid.SetColumn(forwardedDateLabel, 1);
				forwardedDateLabel.SetBinding(Label.TextProperty, "ForwardedDateText");
				grid.Children.Add(forwardedDateLabel);

				var returnedDateSeparator = new BoxView
				{
					HeightRequest = 1,
					Margin = new Thickness(-10, 0, -10, 0),
					BackgroundColor = new Color(0.85098040103912354, 0.85098040103912354, 0.85098040103912354, 1),
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				Grid.SetColumn(returnedDateSeparator, 0);
				Grid.SetColumnSpan(returnedDateSeparator, 2);
				Grid.SetRow(returnedDateSeparator, 9);
				grid.Children.Add(returnedDateSeparator);

				var returnedDateCaption = new Label
				{
					VerticalOptions = LayoutOptions.Center,
					Text = "Returned Date:"
				};
				Grid.SetRow(returnedDateCaption, 10);
				Grid.SetColumn(returnedDateCaption, 0);
				grid.Children.Add(returnedDateCaption);

				var returnedDateLabel = new Label();
				Grid.SetRow(returnedDateLabel, 10);
				Grid.SetColumn(returnedDateLabel, 1);
				returnedDateLabel.SetBinding(Label.TextProperty, "ReturnedDateText");
				grid.Children.Add(returnedDateLabel);

				var answerSeparator = new BoxView
				{
					HeightRequest = 1,
					Margin = new Thickness(-10, 0, -10, 0),
					BackgroundColor = new Color(0.85098040103912354, 0.85098040103912354, 0.85098040103912354, 1),
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				Grid.SetColumn(answerSeparator, 0);
				Grid.SetColumnSpan(answerSeparator, 2);
				Grid.SetRow(answerSeparator, 11);
				grid.Children.Add(answerSeparator);

				// HTML text type makes the platform render AnswerText as markup instead of showing
				// the tags as plain text.
				var answerLabel = new Label
				{
					TextType = TextType.Html
				};
				Grid.SetRow(answerLabel, 12);
				// No column is set, so the answer starts in column 0. Spanning all three columns
				// gives it the full card width, including the icon column.
				Grid.SetColumnSpan(answerLabel, 3);
				answerLabel.SetBinding(Label.TextProperty, "AnswerText");
				grid.Children.Add(answerLabel);

				// The grid is returned without a binding context; all the bindings above resolve
				// once a context is assigned to the grid.
				return grid;
			}
		}
		#endregion

	}
}
