/*
 * Shows a form template as editable sections and lets the user fill in, save, submit, delete, copy
 * or export one form to PDF. A constructor takes either a template for a new form or an existing
 * form, then SetupFormPage builds one grid per section, binds each field list to a StackLayout
 * through a template selector, and keeps a JSON snapshot of the template so unsaved edits can be
 * found later. Field templates and child pages talk to the page through MessagingCenter messages
 * subscribed in OnAppearing. A Handle* method records SelectedFormField and opens a child page,
 * and that page's reply message is copied back into the field through UpdateSelectedFormField.
 * OnDisappearing caches the form as unsaved unless CacheUnsavedForm was cleared, and drops the
 * subscriptions unless a child page is open. SaveForm writes the form row first, then every field
 * value, then the link to the parent record.
 */
using static PrileLix.App;
using FFImageLoading;
using PrileLix.Contacts;
using PrileLix.CustomControls;
using PrileLix.DependencyServices;
using PrileLix.Forms.DataTemplates;
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using PrileLix.View;
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Raygun4Xamarin.Forms;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;

namespace PrileLix.Forms
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FormPage : BackButtonOverride, IAppStateAware
	{
		/// <summary>
		/// The field whose child page (comments, drop-down, signature, annotation) is open. The
		/// reply handlers in OnAppearing write into this instance, so it has to be set before the
		/// child page is pushed.
		/// </summary>
		public CFormField SelectedFormField;
		/// <summary>
		/// Starts as an empty template so the field loops never see null before a constructor
		/// assigns the real one.
		/// </summary>
		public CFormTemplate SelectedFormTemplate { get; set; } = new CFormTemplate();
		/// <summary>
		/// The template-only constructors keep this empty default, so SetupFormPage still has a
		/// Status to set the buttons from.
		/// </summary>
		public CForm SelectedForm { get; set; } = new CForm();
		/// <summary>
		/// Deep copy made by a JSON round trip. The back button compares its serialized JSON with
		/// SelectedFormTemplate to decide whether to ask before leaving, and a manual save
		/// refreshes it.
		/// </summary>
		public CFormTemplate UnmodifiedFormTemplate = new CFormTemplate();
		/// <summary>
		/// IsPageBusy turns away taps that arrive while a handler runs. IsUserInModal tells
		/// OnAppearing and OnDisappearing that a child page is covering this one, so the
		/// subscriptions stay in place and can receive its reply.
		/// </summary>
		public CBusy Busy { get; set; } = new CBusy();

		/// <summary>
		/// Called with true before a save or a delete. It stays null when the page is built through
		/// the constructors that take no callback, hence the ?. at each call.
		/// </summary>
		private readonly Action<object> onSaveRecord;

		/// <summary>
		/// Becomes null when no parent record is passed. SaveForm and SetFieldDefaults both allow
		/// for that.
		/// </summary>
		private CRecordRelation ParentRecordRelation = new CRecordRelation();

		/// <summary>
		/// When true, OnDisappearing stores the current form through Settings.SetUnsavedForm.
		/// Confirmed back navigation, submit and delete set it false, so the stored copy is cleared
		/// instead.
		/// </summary>
		public bool CacheUnsavedForm = true;

		/// <summary>
		/// Chains to the template constructor, which builds the whole page, and only then stores
		/// the callback.
		/// </summary>
		public FormPage(CFormTemplate SelectedFormTemplate, Action<object> onSaveRecord, CRecordRelation SelectedParentRecord = null)
			: this(SelectedFormTemplate, SelectedParentRecord)
		{
			// Assigned after SetupFormPage has run. This is safe because nothing during setup
			// calls the callback.
			this.onSaveRecord = onSaveRecord;
		}

		/// <summary>
		/// Same as the template overload, but for an existing form.
		/// </summary>
		public FormPage(CForm SelectedForm, Action<object> onSaveRecord, CRecordRelation SelectedParentRecord = null)
			: this(SelectedForm, SelectedParentRecord)
		{
			this.onSaveRecord = onSaveRecord;
		}

		/// <summary>
		/// New form from a template. Defaults are filled in before SetupFormPage, so the JSON
		/// snapshot already holds them and the back button does not count them as user edits.
		/// </summary>
		public FormPage(CFormTemplate SelectedFormTemplate, CRecordRelation SelectedParentRecord = null)
		{
			this.SelectedFormTemplate = SelectedFormTemplate;
			ParentRecordRelation = SelectedParentRecord;
			// Must run before SetupFormPage for the snapshot reason above.
			SetFieldDefaults();
			SetupFormPage();
		}

		/// <summary>
		/// Existing form. The template comes from the form itself, and no defaults are applied, so
		/// the stored values stay exactly as they were saved.
		/// </summary>
		public FormPage(CForm SelectedForm, CRecordRelation SelectedParentRecord = null)
		{
			this.SelectedForm = SelectedForm;
			SelectedFormTemplate = SelectedForm.FormTemplate;
			ParentRecordRelation = SelectedParentRecord;
			SetupFormPage();
		}

		private void SetupFormPage()
		{
			// Creates the named XAML controls (buttons, labels, containers). Every line below uses
			// them, so this call must come first.
			InitializeComponent();
			if (SelectedForm.Status == CForm.eStatus.REJECTED)
			{
				txtRejectionComments.IsVisible = true;
				// For example, a rejected form with empty comments shows only "This Form was
				// Rejected. ". With comments, they are appended after "Comments: ".
				txtRejectionComments.Text = "This Form was Rejected. " + (SelectedForm.RejectionComments.Length > 0 ? "Comments: " + SelectedForm.RejectionComments : "");
			}
			else
			{
				txtRejectionComments.IsVisible = false;
			}
			// Submit is enabled only for draft, rejected and pending-wet-signature forms. For any
			// other status it keeps whatever the XAML gave it.
			if (SelectedForm.Status == CForm.eStatus.DRAFT || SelectedForm.Status == CForm.eStatus.REJECTED || SelectedForm.Status == CForm.eStatus.PENDING_WET_SIGNATURES)
			{
				SubmitButton.IsEnabled = true;
				// A user who does not own a form that is pending wet signatures sees this hint in
				// the same label instead.
				if (!SelectedForm.IsOwnedByUser && SelectedForm.Status == CForm.eStatus.PENDING_WET_SIGNATURES)
				{
					txtRejectionComments.IsVisible = true;
					txtRejectionComments.Text = "Please sign and submit the form to upload your signature.";
				}
			}
			// A complete form can be neither saved nor submitted from here.
			if (SelectedForm.Status == CForm.eStatus.COMPLETE)
			{
				SaveButton.IsEnabled = false;
				SubmitButton.IsEnabled = false;
			}
			// Only drafts and rejected forms can be deleted.
			if (SelectedForm.Status != CForm.eStatus.DRAFT && SelectedForm.Status != CForm.eStatus.REJECTED)
			{
				DeleteButton.IsEnabled = false;
			}

			// With copying turned off, the button only loses its text. CopyLastButton_Clicked
			// checks the same flag, so a tap on it does nothing.
			if (SelectedFormTemplate.AllowCopyFromPriorForms)
			{
				CopyLastButton.Text = "Copy Last";
			}
			else
			{
				CopyLastButton.Text = "";
			}

			// Both preview passes run before the snapshot below, so any field properties they set
			// are part of the baseline comparison.
			SetSignaturePreviews();

			SetMediaPreviews();

			FormContentPage.Title = SelectedFormTemplate.TemplateName;

			// The JSON round trip gives a copy that shares no objects with SelectedFormTemplate,
			// so later edits to fields do not change it.
			UnmodifiedFormTemplate = JsonConvert.DeserializeObject<CFormTemplate>(JsonConvert.SerializeObject(SelectedFormTemplate));

			// Each section gets a two-row grid: row 0 holds the title and row 1 the field columns.
			// All three field lists are bound, but only those the column layout places in the grid
			// are shown.
			foreach (CFormSection FormSection in SelectedFormTemplate.Sections)
			{
				StackLayout FormFieldsContainer = new StackLayout
				{
					Margin = 0,
					Padding = 0,
					Spacing = 0,
					BackgroundColor = Color.FromHex("#EEE")
				};
				// BindableLayout creates one child per field, and FormFieldTemplateSelector picks
				// the view for each field.
				BindableLayout.SetItemsSource(FormFieldsContainer, FormSection.FormFields);
				BindableLayout.SetItemTemplateSelector(FormFieldsContainer, new FormFieldTemplateSelector());

				StackLayout FormFieldsContainer2 = new StackLayout
				{
					Margin = 0,
					Padding = 0,
					Spacing = 0,
					BackgroundColor = Color.FromHex("#EEE")
				};
				BindableLayout.SetItemsSource(FormFieldsContainer2, FormSection.FormFields2);
				BindableLayout.SetItemTemplateSelector(FormFieldsContainer2, new FormFieldTemplateSelector());


				StackLayout FormFieldsContainer3 = new StackLayout
				{
					Margin = 0,
					Padding = 0,
					Spacing = 0,
					BackgroundColor = Color.FromHex("#EEE")
				};
				BindableLayout.SetItemsSource(FormFieldsContainer3, FormSection.FormFields3);
				BindableLayout.SetItemTemplateSelector(FormFieldsContainer3, new FormFieldTemplateSelector());

				Grid FormSectionContainer = new Grid
				{
					Padding = new Thickness(5, 0, 5, 2),
					Margin = 0,
					RowSpacing = 0,
					ColumnSpacing = 4,
					BackgroundColor = Color.FromHex("#EEE"),
					RowDefinitions = new RowDefinitionCollection
					{
						new RowDefinition{ Height = GridLength.Auto },
						new RowDefinition{ Height = GridLength.Auto }
					}
				};

				// Each section takes the template's Scoring value.
				FormSection.Scoring = SelectedFormTemplate.Scoring;

				Label FormSectionTitle = new Label
				{
					Padding = 5,
					Margin = 0,
					BackgroundColor = Color.LightGray,
					TextColor = (Color)Xamarin.Forms.Application.Current.Resources["DarkGrey"],
					FontAttributes = FontAttributes.Bold,
					VerticalTextAlignment = TextAlignment.Center,
					IsVisible = string.IsNullOrWhiteSpace(FormSection.Title) ? false : true,
					Text = FormSection.TitleForDisplay
				};

				// Single-column and unknown layouts place only FormFields. Two-column layouts add
				// FormFields2 and stretch the title over 2 columns, and three-column layouts add
				// FormFields3 and stretch it over 3. Widths are star weights: TWO_COL_33_66 gives
				// 0.33 against 0.66, so the first column gets about a third of the width.
				switch (FormSection.ColumnLayout)
				{
					case CFormSection.eColumnLayout.SINGLE_COLUMN:
						FormSectionContainer.Children.Add(FormSectionTitle, 0, 0);
						FormSectionContainer.Children.Add(FormFieldsContainer, 0, 1);
						break;
					case CFormSection.eColumnLayout.TWO_COL_50_50:
						FormSectionContainer.ColumnDefinitions = new ColumnDefinitionCollection
						{
							new ColumnDefinition{ Width = new GridLength(0.5,GridUnitType.Star) },
							new ColumnDefinition{ Width = new GridLength(0.5,GridUnitType.Star) }
						};
						FormSectionContainer.Children.Add(FormSectionTitle, 0, 0);
						FormSectionTitle.SetValue(Grid.ColumnSpanProperty, 2);
						FormSectionContainer.Children.Add(FormFieldsContainer, 0, 1);
						FormSectionContainer.Children.Add(FormFieldsContainer2, 1, 1);
						break;
					case CFormSection.eColumnLayout.TWO_COL_33_66:
						FormSectionContainer.ColumnDefinitions = new ColumnDefinitionCollection
						{
							new ColumnDefinition{ Width = new GridLength(0.33,GridUnitType.Star) },
							new ColumnDefinition{ Width = new GridLength(0.66,GridUnitType.Star) }
						};
						FormSectionContainer.Children.Add(FormSectionTitle, 0, 0);
						FormSectionTitle.SetValue(Grid.ColumnSpanProperty, 2);
						FormSectionContainer.Children.Add(FormFieldsContainer, 0, 1);
						FormSectionContainer.Children.Add(FormFieldsContainer2, 1, 1);
						break;
					case CFormSection.eColumnLayout.TWO_COL_66_33:
						FormSectionContainer.ColumnDefinitions = new ColumnDefinitionCollection
						{
							new ColumnDefinition{ Width = new GridLength(0.66,GridUnitType.Star) },
							new ColumnDefinition{ Width = new GridLength(0.33,GridUnitType.Star) }
						};
						FormSectionContainer.Children.Add(FormSectionTitle, 0, 0);
						FormSectionTitle.SetValue(Grid.ColumnSpanProperty, 2);
						FormSectionContainer.Children.Add(FormFieldsContainer, 0, 1);
						FormSectionContainer.Children.Add(FormFieldsContainer2, 1, 1);
						break;
					case CFormSection.eColumnLayout.TWO_COL_25_75:
						FormSectionContainer.ColumnDefinitions = new ColumnDefinitionCollection
						{
							new ColumnDefinition{ Width = new GridLength(0.25,GridUnitType.Star) },
							new ColumnDefinition{ Width = new GridLength(0.75,GridUnitType.Star) }
						};
						FormSectionContainer.Children.Add(FormSectionTitle, 0, 0);
						FormSectionTitle.SetValue(Grid.ColumnSpanProperty, 2);
						FormSectionContainer.Children.Add(FormFieldsContainer, 0, 1);
						FormSectionContainer.Children.Add(FormFieldsContainer2, 1, 1);
						break;
					case CFormSection.eColumnLayout.TWO_COL_75_25:
						FormSectionContainer.ColumnDefinitions = new ColumnDefinitionCollection
						{
							new ColumnDefinition{ Width = new GridLength(0.75,GridUnitType.Star) },
							new ColumnDefinition{ Width = new GridLength(0.25,GridUnitType.Star) }
						};
						FormSectionContainer.Children.Add(FormSectionTitle, 0, 0);
						FormSectionTitle.SetValue(Grid.ColumnSpanProperty, 2);
						FormSectionContainer.Children.Add(FormFieldsContainer, 0, 1);
						FormSectionContainer.Children.Add(FormFieldsContainer2, 1, 1);
						break;
					case CFormSection.eColumnLayout.THREE_COL_33_33_33:
						FormSectionContainer.ColumnDefinitions = new ColumnDefinitionCollection
						{
							new ColumnDefinition{ Width = new GridLength(0.33,GridUnitType.Star) },
							new ColumnDefinition{ Width = new GridLength(0.33,GridUnitType.Star) },
							new ColumnDefinition{ Width = new GridLength(0.33,GridUnitType.Star) }
						};
						FormSectionContainer.Children.Add(FormSectionTitle, 0, 0);
						FormSectionTitle.SetValue(Grid.ColumnSpanProperty, 3);
						FormSectionContainer.Children.Add(FormFieldsContainer, 0, 1);
						FormSectionContainer.Children.Add(FormFieldsContainer2, 1, 1);
						FormSectionContainer.Children.Add(FormFieldsContainer3, 2, 1);
						break;
					case CFormSection.eColumnLayout.THREE_COL_50_25_25:
						FormSectionContainer.ColumnDefinitions = new ColumnDefinitionCollection
						{
							new ColumnDefinition{ Width = new GridLength(0.5,GridUnitType.Star) },
							new ColumnDefinition{ Width = new GridLength(0.25,GridUnitType.Star) },
							new ColumnDefinition{ Width = new GridLength(0.25,GridUnitType.Star) }
						};
						FormSectionContainer.Children.Add(FormSectionTitle, 0, 0);
						FormSectionTitle.SetValue(Grid.ColumnSpanProperty, 3);
						FormSectionContainer.Children.Add(FormFieldsContainer, 0, 1);
						FormSectionContainer.Children.Add(FormFieldsContainer2, 1, 1);
						FormSectionContainer.Children.Add(FormFieldsContainer3, 2, 1);
						break;
					default:
						FormSectionContainer.Children.Add(FormSectionTitle, 0, 0);
						FormSectionContainer.Children.Add(FormFieldsContainer, 0, 1);
						break;
				}

				// Sections are stacked in the order they appear in the template.
				FormSectionsContainer.Children.Add(FormSectionContainer);
			}

			if (EnableBackButtonOverride)
			{
				// If the serialized snapshot differs from the current template, the user must
				// confirm before leaving. Both leaving paths clear CacheUnsavedForm first, so
				// OnDisappearing removes the unsaved-form cache. Declining keeps the user on the
				// page.
				CustomBackButtonAction = async () =>
				{
					if (!JsonConvert.SerializeObject(UnmodifiedFormTemplate).Equals(JsonConvert.SerializeObject(SelectedFormTemplate)))
					{
						if (await DisplayAlert(Settings.GenericDialogTitle, "Are you sure you want to navigate away from this form without saving your changes? Your changes will be lost.", Settings.GenericDialogAccept, Settings.GenericDialogCancel))
						{
							CacheUnsavedForm = false;
							await Navigation.PopAsync();
						}
					}
					else
					{
						CacheUnsavedForm = false;
						await Navigation.PopAsync();
					}
				};
			}

			// Set last, so the XAML bindings resolve against the fully built page, including Busy.
			BindingContext = this;
		}

		/// <summary>
		/// Part of IAppStateAware. Resuming needs no work here.
		/// </summary>
		public Task OnResumeApplicationAsync()
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// On iOS, going to sleep runs OnDisappearing on a background task so the unsaved form gets
		/// cached. Other platforms do nothing here.
		/// </summary>
		public Task OnSleepApplicationAsync()
		{
			if (Device.RuntimePlatform == "iOS")
			{
				return Task.Run(() =>
				{
					OnDisappearing();
				});
			}
			else
			{
				return Task.CompletedTask;
			}
		}

		public Task OnStartApplicationAsync()
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// This also fires when a child page is pushed over this one, so the current state is
		/// cached then as well. Subscriptions are kept while IsUserInModal is set, so the child
		/// page's reply can still arrive.
		/// </summary>
		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			if (CacheUnsavedForm)
			{
				// The edited template is attached to the form before caching, so the cached copy
				// carries the field values.
				SelectedForm.FormTemplate = SelectedFormTemplate;
				Settings.SetUnsavedForm(SelectedForm);
			}
			else
			{
				Settings.SetUnsavedForm(null);
			}
			// When no child page is open, the page is really going away, so every handler is
			// removed. This stops a hidden page from reacting to later messages.
			if (!Busy.IsUserInModal)
			{
				UnsubscribeFromAllMessages();
			}
		}

		/// <summary>
		/// Walks all three field lists of every section, the same loop used by several methods
		/// below. Only MEDIA fields get an image preview source prepared.
		/// </summary>
		private void SetMediaPreviews()
		{
			foreach (CFormSection FormSection in SelectedFormTemplate.Sections)
			{
				foreach (List<CFormField> FormFieldList in new List<CFormField>[] { FormSection.FormFields, FormSection.FormFields2, FormSection.FormFields3 })
				{
					foreach (CFormField FormField in FormFieldList)
					{
						if (FormField.FieldType == CFormField.eFieldType.MEDIA)
						{
							FormField.MediaFile.SetupImagePreviewSource();
						}
					}
				}
			}
		}

		/// <summary>
		/// Prefills only empty values. DATE fields with PrefillDate get today's date. TEXTBOX
		/// fields get the current time or the user's full name. Employee drop-downs get the option
		/// for the logged-in employee, and job drop-downs get the option for the parent record's
		/// job. Any missing FieldValue is created with the field's FieldID.
		/// </summary>
		private void SetFieldDefaults()
		{
			foreach (CFormSection FormSection in SelectedFormTemplate.Sections)
			{
				foreach (List<CFormField> FormFieldList in new List<CFormField>[] { FormSection.FormFields, FormSection.FormFields2, FormSection.FormFields3 })
				{
					foreach (CFormField FormField in FormFieldList)
					{
						if (FormField.FieldType == CFormField.eFieldType.DATE && FormField.PrefillDate)
						{
							if (FormField.FieldValue == null)
							{
								FormField.FieldValue = new CFormData
								{
									FieldID = FormField.FieldID
								};
							}
							if (!FormField.FieldValue.ValueDate.HasValue)
							{
								FormField.FieldValue.ValueDate = DateTime.Now.Date;
							}
						}
						if (FormField.FieldType == CFormField.eFieldType.TEXTBOX && FormField.PrefillTime)
						{
							if (FormField.FieldValue == null)
							{
								FormField.FieldValue = new CFormData
								{
									FieldID = FormField.FieldID
								};
							}
							if (string.IsNullOrWhiteSpace(FormField.FieldValue.ValueVarChar))
							{
								// Formatted with "h:mm tt", so a quarter past two in the afternoon
								// becomes "2:15 PM". A field with both PrefillTime and PrefillName
								// gets the time, because the name step below then sees a non-blank
								// value and skips.
								FormField.FieldValue.ValueVarChar = DateTime.Now.ToString("h:mm tt");
							}
						}
						if (FormField.FieldType == CFormField.eFieldType.TEXTBOX && FormField.PrefillName)
						{
							if (FormField.FieldValue == null)
							{
								FormField.FieldValue = new CFormData
								{
									FieldID = FormField.FieldID
								};
							}
							if (string.IsNullOrWhiteSpace(FormField.FieldValue.ValueVarChar))
							{
								FormField.FieldValue.ValueVarChar = CAuthentication.GetLoggedInFullName();
							}
						}
						if (FormField.FieldType == CFormField.eFieldType.DROP_DOWN && FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_EMPLOYEE && FormField.PrefillName)
						{
							// The cleaned username is matched against the stored employees. When
							// none matches, Employee is null, and the ?. makes the option lookup
							// compare EmpNo with null.
							string Username = CAuthentication.CleanUsername(CAuthentication.GetLoggedInDisplayInfo());
							CEmployee Employee = CEmployee.GetFromStorage().Where(t => t.Username == Username).FirstOrDefault();
							CFormFieldDropDownOption FormFieldDropDownOptionThatMatches = FormField.DropDownOptions.Where(t => t.EmpNo == Employee?.HREmpNo).FirstOrDefault();
							// FieldValue is created and assigned only when an employee or a
							// matching option was found. An existing selection with a non-blank
							// EmpNo is always kept.
							if (Employee != null || FormFieldDropDownOptionThatMatches != null)
							{
								if (FormField.FieldValue == null)
								{
									FormField.FieldValue = new CFormData
									{
										FieldID = FormField.FieldID
									};
								}
								if (FormField.FieldValue.SelectedDropDownOption == null || string.IsNullOrWhiteSpace(FormField.FieldValue.SelectedDropDownOption.EmpNo))
								{
									FormField.FieldValue.SelectedDropDownOption = FormFieldDropDownOptionThatMatches;
								}
							}
						}
						if (FormField.FieldType == CFormField.eFieldType.DROP_DOWN && FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_JOB)
						{
							// The ?? "" covers both a missing parent relation and a null Job, so
							// job prefill happens only when a parent job is known.
							if ((ParentRecordRelation?.Job ?? "").Length > 0)
							{
								CFormFieldDropDownOption FormFieldDropDownOptionThatMatches = FormField.DropDownOptions.Where(t => t.Job == ParentRecordRelation?.Job).FirstOrDefault();
								if (FormFieldDropDownOptionThatMatches != null)
								{
									if (FormField.FieldValue == null)
									{
										FormField.FieldValue = new CFormData
										{
											FieldID = FormField.FieldID
										};
									}
									// An existing selection that already names a job is not
									// replaced.
									if (FormField.FieldValue.SelectedDropDownOption == null || string.IsNullOrWhiteSpace(FormField.FieldValue.SelectedDropDownOption.Job))
									{
										FormField.FieldValue.SelectedDropDownOption = FormFieldDropDownOptionThatMatches;
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The selection is cleared after every pick, so no row stays highlighted.
		/// </summary>
		private void FormFieldsListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			((ListView)sender).SelectedItem = null;
		}

		/// <summary>
		/// Opens the browser only when ValueVarChar parses as an absolute URI. Any other text is
		/// ignored without a message.
		/// </summary>
		public async void HandleWebsiteLinkTapped(CFormField ParentFormField)
		{
			if (Uri.TryCreate(ParentFormField.FieldValue.ValueVarChar, UriKind.Absolute, out Uri WebsiteUri))
			{
				await Browser.OpenAsync(WebsiteUri, BrowserLaunchMode.SystemPreferred);
			}
		}

		/// <summary>
		/// The pattern shared by the child-page handlers: leave if busy, set IsUserInModal so
		/// OnDisappearing keeps the subscriptions, and record SelectedFormField for the reply
		/// handler. PushAsync is not awaited, so IsPageBusy is cleared straight after the push
		/// starts.
		/// </summary>
		public void HandleCommentsButtonClick(CFormField ParentFormField)
		{
			if (Busy.IsPageBusy)
			{
				return;
			}
			Busy.IsPageBusy = true;
			Busy.IsUserInModal = true;
			SelectedFormField = ParentFormField;
			Navigation.PushAsync(new CommentsPage("Comments", ParentFormField));
			Busy.IsPageBusy = false;
		}

		/// <summary>
		/// Address-book and employee subtypes open ContactSelectPage, filtered by the form's Job.
		/// The fourth argument is true only for the employee subtypes. All other drop-downs, action
		/// items and signature approvers use DropDownSelectionPage. Any other field type pushes
		/// nothing. Replies arrive as ContactSelected or DropDownSelectionUpdated.
		/// </summary>
		public void HandleDropDownSelectionButtonClick(CFormField ParentFormField)
		{
			if (Busy.IsPageBusy)
			{
				return;
			}
			Busy.IsPageBusy = true;
			Busy.IsUserInModal = true;
			SelectedFormField = ParentFormField;
			if (ParentFormField.FieldType == CFormField.eFieldType.DROP_DOWN)
			{
				if (ParentFormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_ADDRESS_BOOK || ParentFormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_ADDRESS_BOOK_WITH_EXTERNAL)
				{
					Navigation.PushAsync(new ContactSelectPage(SelectedForm.Job, ParentFormField, ParentFormField.FieldName, false, false));
				}
				else if (ParentFormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_EMPLOYEE || ParentFormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_EMPLOYEE_WITH_EXTERNAL)
				{
					Navigation.PushAsync(new ContactSelectPage(SelectedForm.Job, ParentFormField, ParentFormField.FieldName, true, false));
				}
				else
				{
					Navigation.PushAsync(new DropDownSelectionPage(ParentFormField.FieldName, ParentFormField));
				}
			}
			else if (ParentFormField.FieldType == CFormField.eFieldType.ACTION_ITEM)
			{
				Navigation.PushAsync(new DropDownSelectionPage("Responsible Person", ParentFormField));
			}
			else if (ParentFormField.FieldType == CFormField.eFieldType.SIGNATURE)
			{
				Navigation.PushAsync(new DropDownSelectionPage("Select an Approver", ParentFormField));
			}
			Busy.IsPageBusy = false;
		}

		/// <summary>
		/// An existing signature file has to be on the device before the signature page opens. It
		/// is downloaded when missing, and the user sees an error if that fails. With no
		/// attachment, the page opens for a new signature.
		/// </summary>
		public async void HandleSignatureButtonClick(CFormField ParentFormField)
		{
			if (Busy.IsPageBusy)
			{
				return;
			}
			Busy.IsPageBusy = true;
			if (ParentFormField.FieldValue.AttachmentFiles == null)
			{
				ParentFormField.FieldValue.AttachmentFiles = new List<CFileAttachment>();
			}
			if (ParentFormField.FieldValue.AttachmentFiles.ElementAtOrDefault(0) != null)
			{
				bool DoesExist = ParentFormField.FieldValue.AttachmentFiles[0].DoesFileExistInStorage();
				if (!DoesExist)
				{
					DoesExist = await ParentFormField.FieldValue.AttachmentFiles[0].DownloadFromAPI(true);
				}
				if (!DoesExist)
				{
					await DisplayAlert(Settings.GenericErrorTitle, "Cannot download the signature at this time. Please try again later. ", Settings.GenericCancel);
				}
				else
				{
					Busy.IsUserInModal = true;
					SelectedFormField = ParentFormField;
					// Opened modally. The result comes back through the SignatureUpdated message.
					await Navigation.PushModalAsync(new SignaturePage(ParentFormField));
				}
			}
			else
			{
				Busy.IsUserInModal = true;
				SelectedFormField = ParentFormField;
				await Navigation.PushModalAsync(new SignaturePage(ParentFormField));
			}
			Busy.IsPageBusy = false;
		}

		/// <summary>
		/// Opens the selected attachment with the platform viewer. Scheduled sync is switched off
		/// while the file opens and restored to its earlier setting after a one-second delay.
		/// Nothing opens without storage-write permission, without a selected index, or when the
		/// index is out of range, because ElementAtOrDefault then returns null.
		/// </summary>
		public async void HandleOpenAttachmentButtonClick(CFormField ParentFormField)
		{
			if (Busy.IsPageBusy)
			{
				return;
			}
			Busy.IsPageBusy = true;
			bool SyncScheduleValue = Settings.SynchronizeOnSchedule();
			Settings.SetSynchronizeOnSchedule(false);
			if (await Permissions.RequestAsync<Permissions.StorageWrite>() == PermissionStatus.Granted)
			{
				try
				{
					if (ParentFormField.FieldValue.SelectedAttachmentIndex.HasValue)
					{
						if (ParentFormField.FieldValue.AttachmentFiles.ElementAtOrDefault(ParentFormField.FieldValue.SelectedAttachmentIndex.GetValueOrDefault()) != null)
						{
							// A local copy is used when present. Otherwise the file is fetched
							// before opening.
							bool DoesExist = ParentFormField.FieldValue.AttachmentFiles[ParentFormField.FieldValue.SelectedAttachmentIndex.GetValueOrDefault()].DoesFileExistInStorage();
							if (!DoesExist)
							{
								DoesExist = await ParentFormField.FieldValue.AttachmentFiles[ParentFormField.FieldValue.SelectedAttachmentIndex.GetValueOrDefault()].DownloadFromAPI(true);
							}
							if (!DoesExist)
							{
								await DisplayAlert(Settings.GenericErrorTitle, "Cannot download the attachment at this time. Please try again later. ", Settings.GenericCancel);
							}
							else
							{
								// The MIME type comes from the stored file name and is passed to
								// the viewer together with the cached file path.
								string MimeType = DependencyService.Get<IFileUtility>().GetMimeType(ParentFormField.FieldValue.AttachmentFiles[ParentFormField.FieldValue.SelectedAttachmentIndex.GetValueOrDefault()].FileName);
								DependencyService.Get<IFileUtility>().OpenFile(ParentFormField.FieldValue.AttachmentFiles[ParentFormField.FieldValue.SelectedAttachmentIndex.GetValueOrDefault()].GetCachedFilePath(), MimeType);
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Errors are reported to Raygun and go no further, so the sync setting and
					// busy flag below are still restored.
					RaygunClient.Current.Send(ex);
				}
			}
			await Task.Delay(1000);
			Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
			Busy.IsPageBusy = false;
		}

		/// <summary>
		/// Removes the attachment at SelectedAttachmentIndex only when that index exists in the
		/// list. TriggerAllPropertiesChanged makes the bound views redraw the shorter list.
		/// </summary>
		public async void HandleDeleteAttachmentButtonClick(CFormField ParentFormField)
		{
			if (Busy.IsPageBusy)
			{
				return;
			}
			Busy.IsPageBusy = true;
			if (ParentFormField.FieldValue.AttachmentFiles == null)
			{
				ParentFormField.FieldValue.AttachmentFiles = new List<CFileAttachment>();
			}
			if (ParentFormField.FieldValue.SelectedAttachmentIndex.HasValue)
			{
				if (ParentFormField.FieldValue.AttachmentFiles.ElementAtOrDefault(ParentFormField.FieldValue.SelectedAttachmentIndex.GetValueOrDefault()) != null)
				{
					ParentFormField.FieldValue.AttachmentFiles.RemoveAt(ParentFormField.FieldValue.SelectedAttachmentIndex.GetValueOrDefault());
					ParentFormField.FieldValue.TriggerAllPropertiesChanged();
				}
			}
			Busy.IsPageBusy = false;
		}

		/// <summary>
		/// A field holds at most 5 attachments, and the check runs before any picker opens. Android
		/// uses the file picker after storage permission, iOS uses the photo library at full size,
		/// and other platforms add nothing. A cancelled picker returns null and adds nothing.
		/// </summary>
		public async void HandleAttachmentButtonClick(CFormField ParentFormField)
		{
			if (Busy.IsPageBusy)
			{
				return;
			}
			Busy.IsPageBusy = true;
			if (ParentFormField.FieldValue.AttachmentFiles == null)
			{
				ParentFormField.FieldValue.AttachmentFiles = new List<CFileAttachment>();
			}
			if (ParentFormField.FieldValue.AttachmentFiles.Count >= 5)
			{
				await DisplayAlert(Settings.GenericErrorTitle, "Cannot exceed 5 attachments per field at this time.", Settings.GenericCancel);
				Busy.IsPageBusy = false;
				return;
			}

			// The sync schedule setting is saved here and restored at the end, so the pause lasts
			// only while the picker is open.
			bool SyncScheduleValue = Settings.SynchronizeOnSchedule();
			Settings.SetSynchronizeOnSchedule(false);

			if (Device.RuntimePlatform == "Android")
			{
				if (await Permissions.RequestAsync<Permissions.StorageWrite>() == PermissionStatus.Granted)
				{
					FileResult FilePickerResult = await FilePicker.PickAsync();
					if (FilePickerResult == null)
					{
						Busy.IsPageBusy = false;
					}
					else
					{
						// A new attachment starts unsynchronized. Its bytes are written to its
						// cache path before it joins the field's list, so the file exists by the
						// time the list changes.
						CFileAttachment NewAttachment = new CFileAttachment();
						NewAttachment.RecordType = CFileAttachment.eRecordType.FORM_BUILDER_FIELD_VALUE;
						NewAttachment.Synchronized = false;
						NewAttachment.OriginalFilename = FilePickerResult.FileName;
						string FilePath = NewAttachment.GetCachedFilePath();
						// .Result blocks until the picked file's stream is open, and the bytes are
						// then written to the cache path.
						await DependencyService.Get<IFileUtility>().SaveFileAsync(FilePath, FilePickerResult.OpenReadAsync().Result.ToByteArray());
						ParentFormField.FieldValue.AttachmentFiles.Add(NewAttachment);
						ParentFormField.FieldValue.TriggerAllPropertiesChanged();
						Busy.IsPageBusy = false;
					}
				}
			}
			else if (Device.RuntimePlatform == "iOS")
			{
				MediaFile mediaFile = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
				{
					PhotoSize = PhotoSize.Full
				});
				if (mediaFile == null)
				{
					Busy.IsPageBusy = false;
				}
				else
				{
					CFileAttachment NewAttachment = new CFileAttachment();
					NewAttachment.RecordType = CFileAttachment.eRecordType.FORM_BUILDER_FIELD_VALUE;
					NewAttachment.Synchronized = false;
					NewAttachment.OriginalFilename = System.IO.Path.GetFileName(mediaFile.Path);
					string FilePath = NewAttachment.GetCachedFilePath();
					// On iOS, the stored bytes come from the image stream rotated for external
					// storage.
					await DependencyService.Get<IFileUtility>().SaveFileAsync(FilePath, mediaFile.GetStreamWithImageRotatedForExternalStorage().ToByteArray());
					ParentFormField.FieldValue.AttachmentFiles.Add(NewAttachment);
					ParentFormField.FieldValue.TriggerAllPropertiesChanged();
					Busy.IsPageBusy = false;
				}
			}

			// Every path past the limit check reaches this point, so the busy flag and the sync
			// schedule are always restored.
			Busy.IsPageBusy = false;
			Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
		}

		/// <summary>
		/// Same five-attachment limit. Needs camera permission, and when permission is denied it
		/// falls through to the final reset. The photo is also saved to the album with metadata,
		/// and every capture is stored as "Camera Photo.jpg". Scheduled sync is paused only while
		/// the camera is in use.
		/// </summary>
		public async void HandlePhotoButtonClick(CFormField ParentFormField)
		{
			if (Busy.IsPageBusy)
			{
				return;
			}
			Busy.IsPageBusy = true;
			if (ParentFormField.FieldValue.AttachmentFiles == null)
			{
				ParentFormField.FieldValue.AttachmentFiles = new List<CFileAttachment>();
			}
			if (ParentFormField.FieldValue.AttachmentFiles.Count >= 5)
			{
				await DisplayAlert(Settings.GenericErrorTitle, "Cannot exceed 5 attachments per field at this time.", Settings.GenericCancel);
				Busy.IsPageBusy = false;
				return;
			}

			if (await Permissions.RequestAsync<Permissions.Camera>() == PermissionStatus.Granted)
			{
				bool SyncScheduleValue = Settings.SynchronizeOnSchedule();
				Settings.SetSynchronizeOnSchedule(false);
				var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
				{
					DefaultCamera = CameraDevice.Rear,
					Directory = "Ralroria App",
					Name = "Camera Photo.jpg",
					AllowCropping = false,
					SaveMetaData = true,
					SaveToAlbum = true
				});
				if (file == null)
				{
					Busy.IsPageBusy = false;
				}
				else
				{
					CFileAttachment NewAttachment = new CFileAttachment();
					NewAttachment.RecordType = CFileAttachment.eRecordType.FORM_BUILDER_FIELD_VALUE;
					NewAttachment.Synchronized = false;
					NewAttachment.OriginalFilename = "Camera Photo.jpg";
					string FilePath = NewAttachment.GetCachedFilePath();
					await DependencyService.Get<IFileUtility>().SaveFileAsync(FilePath, file.GetStream().ToByteArray());
					ParentFormField.FieldValue.AttachmentFiles.Add(NewAttachment);
					ParentFormField.FieldValue.TriggerAllPropertiesChanged();
					Busy.IsPageBusy = false;
				}
				Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
				return;
			}

			Busy.IsPageBusy = false;
		}

		/// <summary>
		/// For each of a section's three field lists, copies the first MEDIA field that has an
		/// image into this field as a new attachment file. The five-attachment check runs once,
		/// before the loop, and each matching list then adds one attachment.
		/// </summary>
		public void HandleAttachMediaButtonClick(CFormField ParentFormField)
		{
			if (Busy.IsPageBusy)
			{
				return;
			}
			Busy.IsPageBusy = true;
			if (ParentFormField.FieldValue.AttachmentFiles == null)
			{
				ParentFormField.FieldValue.AttachmentFiles = new List<CFileAttachment>();
			}
			if (ParentFormField.FieldValue.AttachmentFiles.Count >= 5)
			{
				DisplayAlert(Settings.GenericErrorTitle, "Cannot exceed 5 attachments per field at this time.", Settings.GenericCancel);
				Busy.IsPageBusy = false;
				return;
			}

			foreach (CFormSection FormSection in SelectedFormTemplate.Sections)
			{
				foreach (List<CFormField> FormFieldList in new List<CFormField>[] { FormSection.FormFields, FormSection.FormFields2, FormSection.FormFields3 })
				{
					// DefaultIfEmpty puts a fresh CFormField in place when no entry matches, so
					// the HasImage test below decides whether anything is copied.
					CFormField MediaFormField = FormFieldList.Where(t => t.FieldType == CFormField.eFieldType.MEDIA && t.MediaFile.HasImage).DefaultIfEmpty(new CFormField()).FirstOrDefault();
					if (MediaFormField.MediaFile.HasImage)
					{
						try
						{
							CFileAttachment NewAttachment = new CFileAttachment();
							NewAttachment.RecordType = CFileAttachment.eRecordType.FORM_BUILDER_FIELD_VALUE;
							NewAttachment.Synchronized = false;
							NewAttachment.OriginalFilename = MediaFormField.MediaFile.OriginalFilename;
							string FilePath = NewAttachment.GetCachedFilePath();
							DependencyService.Get<IFileUtility>().CopyFile(MediaFormField.MediaFile.GetCachedFilePath(), FilePath);
							ParentFormField.FieldValue.AttachmentFiles.Add(NewAttachment);
							ParentFormField.FieldValue.TriggerAllPropertiesChanged();
						}
						catch (Exception)
						{
						}
					}
				}
			}
			Busy.IsPageBusy = false;
		}

		/// <summary>
		/// Opens the annotation editor. With no selected index the result counts as a new
		/// attachment, so the limit applies. A missing index reads as 0, so with no selection but
		/// two attachments present, attachment 0 is downloaded if needed and opened. With an empty
		/// list the editor opens blank.
		/// </summary>
		public async void HandleAnnotateButtonClick(CFormField ParentFormField)
		{
			if (Busy.IsPageBusy)
			{
				return;
			}
			Busy.IsPageBusy = true;

			if (ParentFormField.FieldValue.AttachmentFiles == null)
			{
				ParentFormField.FieldValue.AttachmentFiles = new List<CFileAttachment>();
			}

			if (!ParentFormField.FieldValue.SelectedAttachmentIndex.HasValue && ParentFormField.FieldValue.AttachmentFiles.Count >= 5)
			{
				await DisplayAlert(Settings.GenericErrorTitle, "Cannot exceed 5 attachments per field at this time.", Settings.GenericCancel);
				Busy.IsPageBusy = false;
				return;
			}

			if (ParentFormField.FieldValue.AttachmentFiles.ElementAtOrDefault(ParentFormField.FieldValue.SelectedAttachmentIndex.GetValueOrDefault()) != null)
			{
				bool DoesExist = ParentFormField.FieldValue.AttachmentFiles[ParentFormField.FieldValue.SelectedAttachmentIndex.GetValueOrDefault()].DoesFileExistInStorage();
				if (!DoesExist)
				{
					DoesExist = await ParentFormField.FieldValue.AttachmentFiles[ParentFormField.FieldValue.SelectedAttachmentIndex.GetValueOrDefault()].DownloadFromAPI(false);
				}
				if (!DoesExist)
				{
					await DisplayAlert(Settings.GenericErrorTitle, "Cannot download the attachment at this time. Please try again later. ", Settings.GenericCancel);
				}
				else
				{
					Busy.IsUserInModal = true;
					SelectedFormField = ParentFormField;
					// The edited attachments come back through the AttachmentUpdated message.
					await Navigation.PushModalAsync(new AnnotationPage(ParentFormField));
				}
			}
			else
			{
				Busy.IsUserInModal = true;
				SelectedFormField = ParentFormField;
				await Navigation.PushModalAsync(new AnnotationPage(ParentFormField));
			}
			Busy.IsPageBusy = false;
		}

		/// <summary>
		/// Opens a MEDIA field's cached file with its own MIME type. There is no busy check here.
		/// Scheduled sync is paused and restored after a one-second delay, but only when storage
		/// permission is granted.
		/// </summary>
		public async void HandleMediaOpenButtonClick(CFormField ParentFormField)
		{
			if (await Permissions.RequestAsync<Permissions.StorageWrite>() == PermissionStatus.Granted)
			{
				bool SyncScheduleValue = Settings.SynchronizeOnSchedule();
				Settings.SetSynchronizeOnSchedule(false);
				try
				{
					DependencyService.Get<IFileUtility>().OpenFile(ParentFormField.MediaFile.GetCachedFilePath(), ParentFormField.MediaFile.MimeType);
				}
				catch (Exception ex)
				{
					RaygunClient.Current.Send(ex);
				}
				await Task.Delay(1000);
				Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
			}
		}

		/// <summary>
		/// After a successful manual save the snapshot is refreshed, so leaving through the back
		/// button no longer asks for confirmation.
		/// </summary>
		private async void SaveButton_Clicked(object sender, EventArgs e)
		{
			if (Busy.IsPageBusy)
			{
				return;
			}
			Busy.IsPageBusy = true;
			if (SaveForm())
			{
				await DisplayAlert(Settings.GenericSuccessTitle, "Your form has been successfully saved.", Settings.GenericCancel);
				UnmodifiedFormTemplate = JsonConvert.DeserializeObject<CFormTemplate>(JsonConvert.SerializeObject(SelectedFormTemplate));
			}
			else
			{
				await DisplayAlert(Settings.GenericErrorTitle, "Something went very wrong while saving your form. Please contact IT Helpdesk.", Settings.GenericCancel);
			}
			Busy.IsPageBusy = false;
		}

		/// <summary>
		/// Submit saves silently first, so the data is kept even when validation fails. The wording
		/// of the confirmation depends on whether the form is pending wet signatures. Only drafts
		/// and rejected forms become SUBMITTED with today's date. A form pending wet signatures
		/// keeps its status and is saved again.
		/// </summary>
		private async void SubmitButton_Clicked(object sender, EventArgs e)
		{
			if (Busy.IsPageBusy)
			{
				return;
			}
			Busy.IsPageBusy = true;

			/* Silent Save before checking if Form is Filled */
			SaveForm(); 
			// Validation runs on the template after the silent save. A missing required field
			// stops the submit here.
			if (!SelectedFormTemplate.IsFormTemplateFilled())
			{
				await DisplayAlert(Settings.GenericErrorTitle, "A required field was left unfilled. Please fill out any required fields.", Settings.GenericCancel);
				Busy.IsPageBusy = false;
				return;
			}

			string DialogMessage = "Are you sure you want to submit your form?";
			if (SelectedForm.Status == CForm.eStatus.PENDING_WET_SIGNATURES)
			{
				DialogMessage = "Are you sure you want to update this submitted form?";
			}

			bool UserAccepted = await DisplayAlert(Settings.GenericDialogTitle, DialogMessage, Settings.GenericDialogAccept, Settings.GenericDialogCancel);
			if (UserAccepted)
			{
				if (SelectedForm.Status == CForm.eStatus.DRAFT || SelectedForm.Status == CForm.eStatus.REJECTED)
				{
					SelectedForm.Status = CForm.eStatus.SUBMITTED;
					SelectedForm.SubmittedDate = DateTime.Today;
				}
			}

			// The second save stores the new status. Upload is attempted only for a form that
			// already has a local SQLite row.
			if (UserAccepted && SaveForm())
			{
				if (SelectedForm.SQLiteID.GetValueOrDefault() > 0)
				{
					// Started without waiting. The success message and the navigation back go
					// ahead while the upload runs.
					UploadSubmittedForm();
				}
				// Cleared before leaving, so OnDisappearing removes the unsaved-form cache instead
				// of writing it.
				CacheUnsavedForm = false;
				await DisplayAlert(Settings.GenericSuccessTitle, "Your form has been successfully submitted.", Settings.GenericCancel);
				await Navigation.PopAsync();
			}

			Busy.IsPageBusy = false;
		}

		/// <summary>
		/// Uses the same sync-busy flag as the sync page and the PDF export. When another sync
		/// holds it, the upload is skipped entirely. The form is reloaded from storage with its
		/// sync data prepared. If the row is not found, the empty CForm placeholder has no SQLiteID
		/// and no upload happens.
		/// </summary>
		private async void UploadSubmittedForm()
		{
			if (Settings.IsSyncPageBusy())
			{
				return;
			}
			Settings.SetIsSyncPageBusy(true);

			CForm FormToUpload = CForm.GetFromStorage(new CFormSearchCriteria()
			{
				SQLiteFormID = SelectedForm.SQLiteID.Value,
				PrepareDataForSync = true,
				OwnedByUserOnly = false
			}).DefaultIfEmpty(new CForm()).FirstOrDefault();
			if (FormToUpload.SQLiteID.GetValueOrDefault() > 0)
			{
				await FormToUpload.UploadToApi(false);
			}

			Settings.SetIsSyncPageBusy(false);
		}

		/// <summary>
		/// Deletes after confirmation. A form the server already knows (FormID &gt; 0) is only
		/// flagged Deleted and saved. A form that exists only on the device loses its
		/// parent-relation row and its own stored record.
		/// </summary>
		private async void DeleteButton_Clicked(object sender, EventArgs e)
		{
			if (Busy.IsPageBusy)
			{
				return;
			}
			Busy.IsPageBusy = true;

			if (!await DisplayAlert(Settings.GenericDialogTitle, "Are you sure you want to delete this form? This can't be undone.", Settings.GenericDialogAccept, Settings.GenericDialogCancel))
			{
				Busy.IsPageBusy = false;
				return;
			}

			// The callback is invoked before the delete itself runs.
			onSaveRecord?.Invoke(true);

			if (SelectedForm.FormID > 0)
			{
				SelectedForm.Deleted = true;
				SelectedForm.SaveForm();
			}
			else
			{
				CRecordRelation.DeleteChildRecordRelation(SelectedForm.SQLiteID.GetValueOrDefault(), CRecordRelation.eRecordType.Form);
				SelectedForm.DeleteFromStorage();
			}
			CacheUnsavedForm = false;
			await Navigation.PopAsync();
			Busy.IsPageBusy = false;
		}

		/// <summary>
		/// The form row is saved first so it has a SQLiteID, which the field values and the parent
		/// relation below refer to. The Synchronized argument is passed through to the form's own
		/// save. Any exception makes the method return false after being reported, and the loading
		/// indicator is hidden either way.
		/// </summary>
		private bool SaveForm(bool Synchronized = false)
		{
			bool Success = true;
			ShowLoadingIndicator();
			onSaveRecord?.Invoke(true);
			try
			{
				SelectedForm.TemplateID = SelectedFormTemplate.TemplateID;
				SelectedForm.LastModifiedDate = DateTime.Now;
				SelectedForm.LastModifiedBy = CAuthentication.CleanUsername(CAuthentication.GetLoggedInDisplayInfo());
				SelectedForm.SaveForm(Synchronized);
				SaveValues();
				// Links the parent record to this form only when a parent with a stored SQLite id
				// was given.
				if (ParentRecordRelation != null && ParentRecordRelation.ParentRecordSQLiteID > 0)
				{
					ParentRecordRelation.ChildRecordSQLiteID = SelectedForm.SQLiteID.GetValueOrDefault();
					ParentRecordRelation.ChildRecordType = CRecordRelation.eRecordType.Form;
					ParentRecordRelation.SaveRecordRelation();
				}
				// Once the data is stored, the unsaved-form cache is no longer needed.
				Settings.SetUnsavedForm(null);
			}
			catch (Exception ex)
			{
				Success = false;
				RaygunClient.Current.Send(ex);
			}
			HideLoadingIndicator();
			return Success;
		}

		public void ShowLoadingIndicator()
		{
			LoadingIndicator.IsVisible = true;
			LoadingIndicator.IsRunning = true;
		}

		public void HideLoadingIndicator()
		{
			LoadingIndicator.IsVisible = false;
			LoadingIndicator.IsRunning = false;
		}

		/// <summary>
		/// Returning from a child page finds IsUserInModal set and the subscriptions still active,
		/// so only the flag is cleared; subscribing again would deliver each message twice.
		/// Signature previews are refreshed on every appearance.
		/// </summary>
		protected override void OnAppearing()
		{
			Busy.IsPageBusy = false;
			if (!Busy.IsUserInModal)
			{
				/* Subscribe to all possible page commands/messages here */
				MessagingCenter.Subscribe<MediaTemplate, CFormField>(this, "MediaOpenCommand", (Sender, SelectedFormField) =>
				{
					HandleMediaOpenButtonClick(SelectedFormField);
				});

				MessagingCenter.Subscribe<AttachmentTemplate, CFormField>(this, "AttachMediaCommand", (Sender, SelectedFormField) =>
				{
					HandleAttachMediaButtonClick(SelectedFormField);
				});

				MessagingCenter.Subscribe<AttachmentTemplate, CFormField>(this, "AttachmentCommand", (Sender, SelectedFormField) =>
				{
					HandleAttachmentButtonClick(SelectedFormField);
				});

				MessagingCenter.Subscribe<AttachmentTemplate, CFormField>(this, "PhotoCommand", (Sender, SelectedFormField) =>
				{
					HandlePhotoButtonClick(SelectedFormField);
				});

				// These subscriptions use the string "GLOBAL" as the subscriber instead of this
				// page, and string senders. They are removed by the matching "GLOBAL" Unsubscribe
				// calls.
				MessagingCenter.Subscribe<string, CFormField>("GLOBAL", "OpenAttachmentCommand", (Sender, SelectedFormField) =>
				{
					HandleOpenAttachmentButtonClick(SelectedFormField);
				});

				MessagingCenter.Subscribe<AttachmentTemplate, CFormField>(this, "DeleteAttachmentCommand", (Sender, SelectedFormField) =>
				{
					HandleDeleteAttachmentButtonClick(SelectedFormField);
				});

				MessagingCenter.Subscribe<AttachmentTemplate, CFormField>(this, "AnnotateCommand", (Sender, SelectedFormField) =>
				{
					HandleAnnotateButtonClick(SelectedFormField);
				});

				// Replaces this field's attachment list with the edited copy from the annotation
				// page. It relies on SelectedFormField having been set when the annotation page
				// was opened.
				MessagingCenter.Subscribe<AnnotationPage, CFormField>(this, "AttachmentUpdated", (Sender, SelectedFormField) =>
				{
					this.SelectedFormField.FieldValue.AttachmentFiles.Clear();
					this.SelectedFormField.FieldValue.AttachmentFiles.AddRange(SelectedFormField.FieldValue.AttachmentFiles);
					UpdateSelectedFormField();
				});

				MessagingCenter.Subscribe<SignatureTemplate, CFormField>(this, "SignatureCommand", (Sender, SelectedFormField) =>
				{
					HandleSignatureButtonClick(SelectedFormField);
				});

				// Copies the signature files, signer values, date, status and type into the field
				// that opened the signature page. It then redraws that field and rebuilds the
				// status texts.
				MessagingCenter.Subscribe<SignaturePage, CFormField>(this, "SignatureUpdated", (Sender, SelectedFormField) =>
				{
					this.SelectedFormField.FieldValue.AttachmentFiles.Clear();
					this.SelectedFormField.FieldValue.AttachmentFiles.AddRange(SelectedFormField.FieldValue.AttachmentFiles);
					this.SelectedFormField.FieldValue.ValueInt = SelectedFormField.FieldValue.ValueInt;
					this.SelectedFormField.FieldValue.ValueInt2 = SelectedFormField.FieldValue.ValueInt2;
					this.SelectedFormField.FieldValue.ValueText = SelectedFormField.FieldValue.ValueText;
					this.SelectedFormField.FieldValue.ValueDate = SelectedFormField.FieldValue.ValueDate;
					this.SelectedFormField.FieldValue.SignatureStatus = SelectedFormField.FieldValue.SignatureStatus;
					this.SelectedFormField.FieldValue.SignatureType = SelectedFormField.FieldValue.SignatureType;
					UpdateSelectedFormField();
					SetSignaturePreviews();
				});

				MessagingCenter.Subscribe<string, CFormField>("GLOBAL", "CommentsCommand", (Sender, SelectedFormField) =>
				{
					HandleCommentsButtonClick(SelectedFormField);
				});

				MessagingCenter.Subscribe<CommentsPage, CFormField>(this, "CommentsUpdated", (Sender, SelectedFormField) =>
				{
					this.SelectedFormField.FieldValue.Comments = SelectedFormField.FieldValue.Comments;
					UpdateSelectedFormField();
				});

				MessagingCenter.Subscribe<string, CFormField>("GLOBAL", "DropDownSelectionCommand", (Sender, SelectedFormField) =>
				{
					HandleDropDownSelectionButtonClick(SelectedFormField);
				});

				MessagingCenter.Subscribe<DropDownSelectionPage, CFormField>(this, "DropDownSelectionUpdated", (Sender, SelectedFormField) =>
				{
					this.SelectedFormField.FieldValue.SelectedDropDownOption = SelectedFormField.FieldValue.SelectedDropDownOption;
					// After taking the chosen option, SetValuesFromSelectedDropDown(true) copies
					// its values into the field before the redraw.
					this.SelectedFormField?.SetValuesFromSelectedDropDown(true);
					UpdateSelectedFormField();
				});

				MessagingCenter.Subscribe<ContactSelectPage, CFormField>(this, "ContactSelected", (Sender, SelectedFormField) =>
				{
					this.SelectedFormField.FieldValue.SelectedDropDownOption = SelectedFormField.FieldValue.SelectedDropDownOption;
					this.SelectedFormField?.SetValuesFromSelectedDropDown(true);
					UpdateSelectedFormField();
				});

				// Reply from Copy Last. The chosen form is loaded by its SQLite id. When it is not
				// found, the placeholder has no SQLiteID and nothing happens. Otherwise it is
				// copied to a new draft. This page unsubscribes first so the new FormPage, pushed
				// on the main thread, is the only one that receives messages.
				MessagingCenter.Subscribe<GenericSelectionPage, CGenericSelectionObject>(this, "GenericSelectionObjectPicked", (Sender, SelectedObject) =>
				{
					if (SelectedObject.ObjectType == CGenericSelectionObject.eGenericSelectionType.Form)
					{
						SelectedFormField = null;
						CForm CopiedForm = CForm.GetFromStorage(new CFormSearchCriteria
						{
							SQLiteFormID = SelectedObject.ObjectID,
							OwnedByUserOnly = false
						}).DefaultIfEmpty(new CForm()).SingleOrDefault();
						if (CopiedForm.SQLiteID.HasValue)
						{
							Busy.IsPageBusy = true;
							CForm NewForm = CopiedForm.CopyThisForm();
							DisplayAlert(Settings.GenericDialogTitle, "The selected form has been copied as a new Draft", Settings.GenericCancel);
							UnsubscribeFromAllMessages();
							Device.BeginInvokeOnMainThread(() => Navigation.PushAsync(new FormPage(NewForm)));
						}
					}
				});
			}
			else
			{
				Busy.IsUserInModal = false;
			}

			SetSignaturePreviews();
		}

		/// <summary>
		/// Sets the header and status text for every field with FieldID &gt; 0. Subtypes whose name
		/// contains SIGNATURE_ON_SUBMIT show a signed, skipped, sign-later or pending status. The
		/// date is formatted as "MMM dd yyyy @ hh:mm tt". Every other field gets the
		/// approval-after-submit note.
		/// </summary>
		private void SetSignaturePreviews()
		{
			foreach (CFormSection FormSection in SelectedFormTemplate.Sections)
			{
				foreach (List<CFormField> FormFieldList in new List<CFormField>[] { FormSection.FormFields, FormSection.FormFields2, FormSection.FormFields3 })
				{
					foreach (CFormField FormField in FormFieldList.Where(t => t.FieldID > 0))
					{
						FormField.CustomHeader = FormField.GetSubTypeText();
						if (FormField.FieldSubType.ToString().Contains("SIGNATURE_ON_SUBMIT"))
						{
							// A field counts as signed only when a date is present and the
							// signature was not skipped.
							if (FormField.FieldValue != null && FormField.FieldValue.ValueDate.HasValue && FormField.FieldValue.SignatureStatus != CFormData.eSignatureStatus.SKIPPED)
							{
								FormField.CustomStatus = "Signed by " + FormField.FieldValue.ValueText + " on " + FormField.FieldValue.ValueDate.Value.ToString("MMM dd yyyy @ hh:mm tt");
							}
							else
							{
								if (FormField.FieldValue?.SignatureStatus == CFormData.eSignatureStatus.SKIPPED)
								{
									FormField.CustomStatus = "Signature Skipped" + (FormField.FieldValue.ValueDate.HasValue ? " on " + FormField.FieldValue.ValueDate.Value.ToString("MMM dd yyyy @ hh:mm tt") : "");
								}
								else if (FormField.FieldValue?.SignatureStatus == CFormData.eSignatureStatus.SIGN_LATER)
								{
									FormField.CustomStatus = "Set to Sign later";
								}
								else
								{
									FormField.CustomStatus = "Pending Signature";
								}
							}
						}
						else
						{
							FormField.CustomStatus = "Will be approved after the form is submitted.";
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads all attachment rows from SQLite once and passes that same list to each saved
		/// field's SaveValue. Fields with FieldID 0 or less are not saved.
		/// </summary>
		private void SaveValues()
		{
			List<CFileAttachment> AllAttachments = CSQLite.GetSQLiteConnectionObject().Table<CFileAttachment>().ToList();
			foreach (CFormSection FormSection in SelectedFormTemplate.Sections)
			{
				foreach (List<CFormField> FormFieldList in new List<CFormField>[] { FormSection.FormFields, FormSection.FormFields2, FormSection.FormFields3 })
				{
					foreach (CFormField FormField in FormFieldList.Where(t => t.FieldID > 0))
					{
						FormField.SaveValue(SelectedForm, AllAttachments);
					}
				}
			}
		}

		/// <summary>
		/// Finds the first field with SelectedFormField's FieldID, checking each section's three
		/// lists in order, and puts SelectedFormField in its place. Raising property changes then
		/// redraws the bound view. With no match, nothing changes.
		/// </summary>
		private void UpdateSelectedFormField()
		{
			int FormFieldIndex = -1;
			foreach (CFormSection FormSection in SelectedFormTemplate.Sections)
			{
				FormFieldIndex = FormSection.FormFields.FindIndex(o => o.FieldID == SelectedFormField.FieldID);
				if (FormFieldIndex != -1)
				{
					FormSection.FormFields[FormFieldIndex] = SelectedFormField;
					FormSection.FormFields[FormFieldIndex].FieldValue.TriggerAllPropertiesChanged();
					return;
				}
				FormFieldIndex = FormSection.FormFields2.FindIndex(o => o.FieldID == SelectedFormField.FieldID);
				if (FormFieldIndex != -1)
				{
					FormSection.FormFields2[FormFieldIndex] = SelectedFormField;
					FormSection.FormFields2[FormFieldIndex].FieldValue.TriggerAllPropertiesChanged();
					return;
				}
				FormFieldIndex = FormSection.FormFields3.FindIndex(o => o.FieldID == SelectedFormField.FieldID);
				if (FormFieldIndex != -1)
				{
					FormSection.FormFields3[FormFieldIndex] = SelectedFormField;
					FormSection.FormFields3[FormFieldIndex].FieldValue.TriggerAllPropertiesChanged();
					return;
				}
			}
		}

		/// <summary>
		/// Must cover every subscription made in OnAppearing. A message added there needs a
		/// matching Unsubscribe here, or it will still reach a page that has been left.
		/// </summary>
		private void UnsubscribeFromAllMessages()
		{
			MessagingCenter.Unsubscribe<ContactSelectPage, CFormField>(this, "ContactSelected");
			MessagingCenter.Unsubscribe<MediaTemplate, CFormField>(this, "MediaOpenCommand");
			MessagingCenter.Unsubscribe<AttachmentTemplate, CFormField>(this, "AttachmentCommand");
			MessagingCenter.Unsubscribe<AttachmentTemplate, CFormField>(this, "PhotoCommand");
			MessagingCenter.Unsubscribe<string, CFormField>("GLOBAL", "OpenAttachmentCommand");
			MessagingCenter.Unsubscribe<AttachmentTemplate, CFormField>(this, "DeleteAttachmentCommand");
			MessagingCenter.Unsubscribe<AttachmentTemplate, CFormField>(this, "AttachMediaCommand");
			MessagingCenter.Unsubscribe<AttachmentTemplate, CFormField>(this, "AnnotateCommand");
			MessagingCenter.Unsubscribe<AnnotationPage, CFormField>(this, "AttachmentUpdated");
			MessagingCenter.Unsubscribe<SignatureTemplate, CFormField>(this, "SignatureCommand");
			MessagingCenter.Unsubscribe<SignaturePage, CFormField>(this, "SignatureUpdated");
			MessagingCenter.Unsubscribe<string, CFormField>("GLOBAL", "CommentsCommand");
			MessagingCenter.Unsubscribe<CommentsPage, CFormField>(this, "CommentsUpdated");
			MessagingCenter.Unsubscribe<string, CFormField>("GLOBAL", "DropDownSelectionCommand");
			MessagingCenter.Unsubscribe<DropDownSelectionPage, CFormField>(this, "DropDownSelectionUpdated");
			MessagingCenter.Unsubscribe<GenericSelectionPage, CGenericSelectionObject>(this, "GenericSelectionObjectPicked");
		}

		/// <summary>
		/// Refuses to run while a sync is in progress, then pauses scheduled sync and takes the
		/// sync-busy flag. A complete form downloads its PDF directly. Any other form is saved,
		/// reloaded with sync data (by FormID when the server knows it, otherwise by SQLiteID),
		/// uploaded, and then downloaded.
		/// </summary>
		private async void PDFButton_Clicked(object sender, EventArgs e)
		{
			if (Busy.IsPageBusy)
			{
				return;
			}
			Busy.IsPageBusy = true;
			PDFButton.Text = "Please Wait...";

			if (Settings.IsSyncPageBusy())
			{
				await DisplayAlert(Settings.GenericErrorTitle, "The app is currently busy synchronizing data. Please wait a moment before trying again.", Settings.GenericCancel);
				Busy.IsPageBusy = false;
				PDFButton.Text = "PDF";
				return;
			}

			bool SyncScheduleValue = Settings.SynchronizeOnSchedule();
			Settings.SetSynchronizeOnSchedule(false);
			Settings.SetIsSyncPageBusy(true);

			if (SelectedForm.Status == CForm.eStatus.COMPLETE)
			{
				DownloadOpenPDF();
			}
			else if (SaveForm())
			{
				CForm FormWithSyncData = new CForm();
				if (SelectedForm.FormID > 0)
				{
					FormWithSyncData = CForm.GetFromStorage(new CFormSearchCriteria()
					{
						FormID = SelectedForm.FormID.Value,
						PrepareDataForSync = true,
						OwnedByUserOnly = false
					}).DefaultIfEmpty(new CForm()).SingleOrDefault();
				}
				else
				{
					FormWithSyncData = CForm.GetFromStorage(new CFormSearchCriteria()
					{
						SQLiteFormID = SelectedForm.SQLiteID.Value,
						PrepareDataForSync = true,
						OwnedByUserOnly = false
					}).DefaultIfEmpty(new CForm()).SingleOrDefault();
				}

				HttpResponseMessage response = await FormWithSyncData.UploadToApi(false);

				if (response.IsSuccessStatusCode)
				{
					// The response body holds the server's FormID, for example "42" gives FormID
					// 42. The form is then saved again with Synchronized set to true.
					SelectedForm.FormID = JsonConvert.DeserializeObject<int>(await response.Content.ReadAsStringAsync());
					SaveForm(true);

					DownloadOpenPDF();
				}
				else
				{
					await DisplayAlert(Settings.GenericErrorTitle, "Something went wrong trying to sync the Form with the API. Please contact IT Helpdesk.", Settings.GenericCancel);
				}
			}
			else
			{
				await DisplayAlert(Settings.GenericErrorTitle, "Something went very wrong while saving your form. Please contact IT Helpdesk.", Settings.GenericCancel);
			}
			// After a one-second delay, the sync schedule, the sync-busy flag, the page busy flag
			// and the button text are all restored, whatever the outcome.
			await Task.Delay(1000);
			Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
			Settings.SetIsSyncPageBusy(false);
			Busy.IsPageBusy = false;
			PDFButton.Text = "PDF";
		}

		/// <summary>
		/// Sends a GET to Forms/GetFormPDF with the FormID as a URI parameter. The PDF is written
		/// to FormPDFs under the external root, so FormID 42 becomes ".../FormPDFs/42.pdf". The
		/// file is opened only when the save reports success.
		/// </summary>
		public async void DownloadOpenPDF()
		{
			HttpResponseMessage PDFResponse = await new CApiRequest().SendRequest(new CApiRequestParameters
			{
				RequestURL = Settings.API_URL + "Forms/GetFormPDF",
				RequestMethod = HttpMethod.Get,
				UriParameterNames = new List<string> { "FormID" },
				UriParameterValues = new List<string> { SelectedForm.FormID.ToString() }
			});

			if (PDFResponse.IsSuccessStatusCode)
			{
				string tmpFile = DependencyService.Get<IFileUtility>().GetExternalRootPath() + "/FormPDFs/" + SelectedForm.FormID.ToString() + ".pdf";
				if (await DependencyService.Get<IFileUtility>().SaveFileAsync(tmpFile, await PDFResponse.Content.ReadAsByteArrayAsync()))
				{
					DependencyService.Get<IFileUtility>().OpenFile(tmpFile, "application/pdf");
				}
			}
			else
			{
				await DisplayAlert(Settings.GenericErrorTitle, "Something went wrong trying to download the PDF from the API. Please contact IT Helpdesk.", Settings.GenericCancel);
			}
		}

		/// <summary>
		/// Lists stored forms with the same template and job, from any owner, newest first, with
		/// descriptions such as "Job # None - status - yyyy-MM-dd". IsUserInModal keeps the
		/// subscriptions alive, so the pick arrives as GenericSelectionObjectPicked.
		/// </summary>
		private void CopyLastButton_Clicked(object sender, EventArgs e)
		{
			if (!SelectedFormTemplate.AllowCopyFromPriorForms)
			{
				return;
			}
			Busy.IsPageBusy = true;
			Busy.IsUserInModal = true;
			List<CGenericSelectionObject> GenericSelectionObjects = new List<CGenericSelectionObject>();
			List<CForm> PreviousForms = CForm.GetFromStorage(new CFormSearchCriteria
			{
				TemplateID = SelectedForm.TemplateID,
				Job = SelectedForm.Job,
				OwnedByUserOnly = false
			});
			foreach (CForm PreviousForm in PreviousForms.OrderByDescending(t => t.LastModifiedDate))
			{
				GenericSelectionObjects.Add(new CGenericSelectionObject
				{
					Name = PreviousForm.FormTemplate.TemplateName,
					Description = "Job # " + (PreviousForm.Job.Length > 0 ? PreviousForm.Job : "None") + " - " + PreviousForm.GetStatusText(false) + " - " + PreviousForm.LastModifiedDate.Value.ToString("yyyy-MM-dd"),
					ObjectID = PreviousForm.SQLiteID.GetValueOrDefault(),
					ObjectType = CGenericSelectionObject.eGenericSelectionType.Form
				});
			}
			Navigation.PushAsync(new GenericSelectionPage(GenericSelectionObjects, false, "Copy Last"));
			Busy.IsPageBusy = false;
		}
	}
}
