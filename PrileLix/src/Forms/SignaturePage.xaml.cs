/*
 * Captures a handwritten signature on a SkiaSharp canvas and stores it as a JPEG attachment on a
 * copy of a form field, along with the signatory name, a timestamp and contact IDs. Touch events
 * build SKPaths, which UpdateBitmap draws onto the off-screen bitmap BitMapToSave. The paint
 * handler creates or grows that bitmap and draws it on screen. Save encodes the bitmap, writes it
 * through the file utility dependency service, sends "SignatureUpdated" with the field copy via
 * MessagingCenter and closes the page; Delete and the sign-later/skipped path clear the values and
 * send the same message. While the contact picker is open, IsPageBusy makes OnDisappearing keep
 * the "ContactSelected" subscription and OnAppearing skip subscribing again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Newtonsoft.Json;

using SkiaSharp;
using SkiaSharp.Views.Forms;

using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using PrileLix.Contacts;
using PrileLix.Drawing;

namespace PrileLix.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignaturePage : ContentPage
    {
        /// <summary>
        /// Set when the address book is opened and cleared when a contact arrives; while it is
        /// true, OnAppearing and OnDisappearing leave the ContactSelected subscription as it is.
        /// </summary>
        public bool IsPageBusy = false;
        /// <summary>
        /// Replaced in the constructor by a deep copy, so edits here don't reach the caller's field
        /// until it is sent back with SignatureUpdated.
        /// </summary>
        public CFormField SelectedFormField { get; set; } = new CFormField();
        /// <summary>
        /// Starts from the IDs stored in ValueInt/ValueInt2, is replaced by a picker selection, and
        /// is written back on save.
        /// </summary>
        public CContact SelectedContact { get; set; } = new CContact();
        public string LoggedInName = "";

        /// <summary>
        /// Strokes being drawn, keyed by touch ID so several fingers can draw at once; a path moves
        /// to CompletedPaths on release and is dropped on cancel.
        /// </summary>
        Dictionary<long, SKPath> InProgressPaths = new Dictionary<long, SKPath>();
        List<SKPath> CompletedPaths = new List<SKPath>();

        SKPaintStyle PaintBrushStyle = SKPaintStyle.Stroke;
        SKColor PaintBrushColor = SKColors.Black;
        int PaintBrushStrokeWidth = 5;
        SKStrokeCap PaintBrushStrokeCap = SKStrokeCap.Round;
        SKStrokeJoin PaintBrushStrokeJoin = SKStrokeJoin.Round;

        /// <summary>
        /// Holds the drawn signature; it is both what the canvas shows and what Save encodes. It
        /// stays null until OnAppearing loads a saved file or the first paint creates a blank one.
        /// </summary>
        SKBitmap BitMapToSave;
        byte[] ByteArrayOfFile;
        /// <summary>
        /// Set by Clear or by a failed load; the next paint then replaces BitMapToSave with a fresh
        /// white bitmap sized to the surface.
        /// </summary>
        bool GenerateNewBitmap = false;

        public SignaturePage() //Default for Xaml Viewer
        {
            InitializeComponent();
        }

        public SignaturePage(CFormField FormField)
        {
            InitializeComponent();

            //Deep copy the form field object
            SelectedFormField = JsonConvert.DeserializeObject<CFormField>(JsonConvert.SerializeObject(FormField));
            // A field that was never signed has null IDs, so both become 0.
            SelectedContact.ContactID = SelectedFormField.FieldValue.ValueInt.GetValueOrDefault();
            SelectedContact.CompanyID = SelectedFormField.FieldValue.ValueInt2.GetValueOrDefault();

            CanvasGrid.HeightRequest = 300;

            LoggedInName = CAuthentication.GetLoggedInFullName();

            // SetupPage uses LoggedInName, so the name has to be read first.
            SetupPage();
            BindingContext = this;
        }

        /// <summary>
        /// Applies the field's settings and status to the controls, and runs again from
        /// SignatureStatus_CheckedChanged so the enabled state follows the chosen status. The
        /// DIGITAL check comes last and overrides: for example, status NONE with type DIGITAL
        /// leaves the button enabled with "Sign as Someone Else" and the name box locked.
        /// </summary>
        public void SetupPage()
        {
            LabelTitle.Text = SelectedFormField.GetSubTypeText() + " - Sign Below";

            SignatoryNameEntry.Text = SelectedFormField.FieldValue.ValueText ?? "";

            ButtonSignAs.Text = "Sign as " + LoggedInName;

            if (SelectedFormField.PrefillNameButtonInSignature == false) { ButtonSignAs.IsVisible = false; }
            if (SelectedFormField.EnableAddressBookInSignature == false) { ButtonOpenAddressBook.IsVisible = false; }

            // Sign later and skipped lock the name entry and the sign-as button; touch drawing is
            // also ignored in those states.
            if (SelectedFormField.FieldValue.SignatureStatus == CFormData.eSignatureStatus.SIGN_LATER ||
                SelectedFormField.FieldValue.SignatureStatus == CFormData.eSignatureStatus.SKIPPED)
            {
                ButtonSignAs.IsEnabled = false;
                SignatoryNameEntry.IsEnabled = false;
            }
            else
            {
                ButtonSignAs.IsEnabled = true;
                SignatoryNameEntry.IsEnabled = true;
            }

            if (SelectedFormField.FieldValue.SignatureType == CFormData.eSignatureType.DIGITAL)
            {
                ButtonSignAs.Text = "Sign as Someone Else";
                SignatoryNameEntry.IsEnabled = false;
            }
        }

        /// <summary>
        /// Clearing the lists alone would not erase anything, because UpdateBitmap only draws on
        /// top of the bitmap's existing pixels; raising GenerateNewBitmap makes the next paint swap
        /// in a blank white bitmap.
        /// </summary>
        void OnClearButton_Clicked(object sender, EventArgs args)
        {
            InProgressPaths.Clear();
            CompletedPaths.Clear();

            canvasView.InvalidateSurface(); //Force update
            GenerateNewBitmap = true;
            canvasView.InvalidateSurface(); //Force update
        }

        async void OnSaveButton_Clicked(object sender, EventArgs args) //User clicked on the "Save" button
        {
            //Check entry
            if (SelectedFormField.FieldSubType == CFormField.eFieldSubType.SIGNATURE_ON_SUBMIT_WORKER && string.IsNullOrWhiteSpace(SignatoryNameEntry.Text))
            {
                await DisplayAlert(Settings.GenericErrorTitle, "A name is required.", Settings.GenericCancel);
                return;
            }

            // For sign later or skipped, no image is saved. The delete routine runs with a null
            // sender, which keeps the chosen status and, for skipped, stamps the time.
            if (SelectedFormField.FieldValue.SignatureStatus == CFormData.eSignatureStatus.SIGN_LATER ||
                    SelectedFormField.FieldValue.SignatureStatus == CFormData.eSignatureStatus.SKIPPED) //Signed Later or Skipped
            {
                OnDeleteButton_Clicked(null, null); //Delete the files - sign later
                return;
            }

            // The JPEG comes from BitMapToSave, which holds every stroke drawn so far plus any
            // saved image loaded in OnAppearing.
            SKData SignatureData = SKImage.FromBitmap(BitMapToSave).Encode(SKEncodedImageFormat.Jpeg, 1000);

            // The first attachment is the signature file; one is created only when the list is
            // empty.
            if (SelectedFormField.FieldValue.AttachmentFiles.Count == 0) //New
            {
                CFileAttachment NewFile = new CFileAttachment();
                NewFile.RecordType = CFileAttachment.eRecordType.FORM_BUILDER_FIELD_VALUE;
                NewFile.GetCachedFilePath(); //Update file ID
                SelectedFormField.FieldValue.AttachmentFiles.Add(NewFile);
            }

            string Filepath = SelectedFormField.FieldValue.AttachmentFiles[0].GetCachedFilePath();

            // A blank original filename gets a default, and the path is fetched again after the
            // name is set; that second path is the one written to.
            if (SelectedFormField.FieldValue.AttachmentFiles[0].OriginalFilename.Length == 0) //Force a default
            {
                SelectedFormField.FieldValue.AttachmentFiles[0].OriginalFilename = "Signature.jpeg";
                Filepath = SelectedFormField.FieldValue.AttachmentFiles[0].GetCachedFilePath();
            }

            bool Success = await DependencyService.Get<DependencyServices.IFileUtility>().SaveFileAsync(Filepath, SignatureData.ToArray());

            // These values are set even if the save failed, but only a successful save sends them
            // to the caller; a failure closes the page without sending anything.
            SelectedFormField.FieldValue.ValueText = SignatoryNameEntry.Text; //Name of signatory
            SelectedFormField.FieldValue.ValueDate = DateTime.Now; //Timestamp of signature
            SelectedFormField.FieldValue.ValueInt = SelectedContact.ContactID;
            SelectedFormField.FieldValue.ValueInt2 = SelectedContact.CompanyID;

            if (Success)
            {
                // A name typed without pressing sign-as leaves the type NONE, which becomes APP;
                // DIGITAL, set by the sign-as button, is kept.
                if (SelectedFormField.FieldValue.SignatureType == CFormData.eSignatureType.NONE)
                {
                    SelectedFormField.FieldValue.SignatureType = CFormData.eSignatureType.APP;
                }

                // The attachment's file has just changed, so it is flagged as not synchronized.
                SelectedFormField.FieldValue.AttachmentFiles[0].Synchronized = false;
                MessagingCenter.Send(this, "SignatureUpdated", SelectedFormField);
            }
            else
            {
                await DisplayAlert(Settings.GenericErrorTitle, "An error occurred while trying to save", Settings.GenericCancel);
            }

            await Navigation.PopModalAsync(); //Close
        }

        /// <summary>
        /// Called with a real sender from the Delete button, which also resets the status to NONE,
        /// and with a null sender from Save for sign later or skipped, which keeps that status. The
        /// try block makes a missing attachment or a failed delete harmless, so the values below
        /// are still reset.
        /// </summary>
        async void OnDeleteButton_Clicked(object sender, EventArgs args) //User clicked on the "Delete" button, get rid of everything
        {
            try
            {
                string Filepath = SelectedFormField.FieldValue.AttachmentFiles[0].GetCachedFilePath();
                DependencyService.Get<DependencyServices.IFileUtility>().DeleteFile(Filepath);
                SelectedFormField.FieldValue.AttachmentFiles = new List<CFileAttachment>(); //Remove file
            }
            catch
            {
                //Do nothing, it needs to clear these out.
            }


            SelectedFormField.FieldValue.ValueInt = null;
            SelectedFormField.FieldValue.ValueInt2 = null;
            SelectedFormField.FieldValue.ValueDate = null;
            SelectedFormField.FieldValue.ValueText = "";
            SelectedFormField.FieldValue.ValueVarChar = "";
            SelectedFormField.FieldValue.SignatureType = CFormData.eSignatureType.NONE;

            // Only the skipped path through Save keeps a timestamp; sign later leaves ValueDate
            // null.
            if (sender == null && SelectedFormField.FieldValue.SignatureStatus == CFormData.eSignatureStatus.SKIPPED)
            {
                SelectedFormField.FieldValue.ValueDate = DateTime.Now; //Remember when the user clicked skip
            }

            if (sender != null)
            {
                SelectedFormField.FieldValue.SignatureStatus = CFormData.eSignatureStatus.NONE;
            }

            // Sent in every case so that the caller gets this cleared copy.
            MessagingCenter.Send(this, "SignatureUpdated", SelectedFormField);

            await Navigation.PopModalAsync(); //Close
        }

        async void OnBackButton_Clicked(object sender, EventArgs args) //User clicked on the "Back" button, return without making changes
        {
            await Navigation.PopModalAsync(); //Close
        }

        /// <summary>
        /// Each touch ID owns one path: a press starts it at the touch point, a move extends it
        /// with a line, a release commits it and a cancel discards it. Every change redraws the
        /// off-screen bitmap and invalidates the canvas.
        /// </summary>
        void OnTouchEffectAction(object sender, TouchActionEventArgs args) //User is drawing on the canvas
        {
            if (SelectedFormField.FieldValue.SignatureStatus == CFormData.eSignatureStatus.SIGN_LATER ||
                SelectedFormField.FieldValue.SignatureStatus == CFormData.eSignatureStatus.SKIPPED)
            { return; }

            switch (args.Type)
            {
                case TouchActionType.Pressed:
                    // A repeated press for an ID that is already drawing is ignored.
                    if (!InProgressPaths.ContainsKey(args.Id))
                    {
                        SKPath path = new SKPath();
                        path.MoveTo(ConvertToPixel(args.Location));
                        InProgressPaths.Add(args.Id, path);
                        UpdateBitmap();
                    }
                    break;

                case TouchActionType.Moved:
                    if (InProgressPaths.ContainsKey(args.Id))
                    {
                        InProgressPaths[args.Id].LineTo(ConvertToPixel(args.Location));
                        UpdateBitmap();
                    }
                    break;
                case TouchActionType.Released:
                    if (InProgressPaths.ContainsKey(args.Id))
                    {
                        CompletedPaths.Add(InProgressPaths[args.Id]);
                        InProgressPaths.Remove(args.Id);
                        UpdateBitmap();
                    }
                    break;

                case TouchActionType.Cancelled:
                    if (InProgressPaths.ContainsKey(args.Id))
                    {
                        InProgressPaths.Remove(args.Id);
                        UpdateBitmap();
                    }
                    break;
            }
        }

        /// <summary>
        /// Touch locations arrive in the view's device-independent units, while the canvas works in
        /// pixels. Scaling by CanvasSize over the view size converts them: for example, a
        /// 300-unit-wide view with a 900-pixel canvas maps X=100 to 300.
        /// </summary>
        SKPoint ConvertToPixel(Point Pt)
        {
            return new SKPoint((float)(canvasView.CanvasSize.Width * Pt.X / canvasView.Width),
                               (float)(canvasView.CanvasSize.Height * Pt.Y / canvasView.Height));
        }

        /// <summary>
        /// Makes sure BitMapToSave exists and covers the surface, then draws it at the origin.
        /// </summary>
        void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;

            if (GenerateNewBitmap || BitMapToSave == null)
            {
                GenerateNewBitmap = false;
                // Scaling a single white pixel into the new bitmap with box filtering fills it
                // with white, which gives the saved JPEG a white background.
                BitMapToSave = new SKBitmap(info.Width, info.Height, false);

                var bitmap = new SKBitmap(1, 1, false);
                bitmap.SetPixel(0, 0, new SKColor(255, 255, 255));
                bitmap.Resize(BitMapToSave, SKBitmapResizeMethod.Box);
            }
            else if (BitMapToSave.Width < info.Width || BitMapToSave.Height < info.Height)
            {
                // The bitmap only grows: each dimension becomes the larger of the old and new
                // sizes. For example, 800×300 with a 600×400 surface becomes 800×400, and the old
                // image is copied to the top-left of the cleared new bitmap.
                SKBitmap ResizeBitmap = new SKBitmap(Math.Max(BitMapToSave.Width, info.Width), Math.Max(BitMapToSave.Height, info.Height), false);
                using (SKCanvas backgroundCanvas = new SKCanvas(ResizeBitmap))
                {
                    backgroundCanvas.Clear();
                    backgroundCanvas.DrawBitmap(BitMapToSave, 0, 0);
                }

                BitMapToSave = ResizeBitmap;
            }

            canvas.DrawBitmap(BitMapToSave, 0, 0);
        }

        /// <summary>
        /// Draws every completed and in-progress path onto BitMapToSave on top of what it already
        /// holds, so earlier pixels, including a loaded saved signature, are kept. Erasing only
        /// happens when Clear causes the bitmap to be replaced.
        /// </summary>
        private void UpdateBitmap()
        {
            using (SKCanvas offscreenCanvas = new SKCanvas(BitMapToSave))
            {
                offscreenCanvas.DrawBitmap(BitMapToSave, 0, 0);

                foreach (SKPath path in CompletedPaths)
                {
                    offscreenCanvas.DrawPath(path, GetPaintBrush());
                }

                foreach (SKPath path in InProgressPaths.Values)
                {
                    offscreenCanvas.DrawPath(path, GetPaintBrush());
                }
            }

            canvasView.InvalidateSurface();
        }

        /// <summary>
        /// A new paint is created for each path drawn; strokes use this black 4-pixel stroke with
        /// butt caps and bevel joins.
        /// </summary>
        private SKPaint GetPaintBrush() =>
            new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = SKColors.Black,
                StrokeWidth = 4,
                StrokeCap = SKStrokeCap.Butt,
                StrokeJoin = SKStrokeJoin.Bevel
            };

        /// <summary>
        /// Loads the saved signature from the first attachment's cached file, so an existing
        /// signature is shown and can be drawn over. If there is no attachment or reading fails,
        /// the empty bitmap is returned and GenerateNewBitmap makes the next paint replace it with
        /// a blank white one.
        /// </summary>
        private SKBitmap GetNewBitmap()
        {
            SKBitmap tmpSignature = new SKBitmap();

            try
            {
                string Filepath = SelectedFormField.FieldValue.AttachmentFiles[0].GetCachedFilePath();
                ByteArrayOfFile = File.ReadAllBytes(Filepath);
                tmpSignature = SKBitmap.Decode(ByteArrayOfFile);
            }
            catch (Exception)
            {
                GenerateNewBitmap = true;
            }

            return tmpSignature;
        }

        protected override void OnAppearing()
        {
            // The bitmap is only loaded once, so returning from the contact picker keeps the
            // strokes drawn so far.
            BitMapToSave = BitMapToSave ?? GetNewBitmap();
            canvasView.InvalidateSurface();

            // While the picker is open IsPageBusy is true, and subscribing is skipped because
            // OnDisappearing left the earlier subscription in place.
            if (IsPageBusy == false)
            {
                MessagingCenter.Subscribe<ContactSelectPage, CContact>
                (
                    this, "ContactSelected", (Sender, SentContact) =>
                    {
                        IsPageBusy = false;

                        // A contact ID of zero or less counts as no selection and clears both the
                        // name and the contact.
                        if (SentContact.ContactID > 0)
                        {
                            // The entry shows "FullName (CompanyName)", and Save stores that text
                            // as the signatory name.
                            SignatoryNameEntry.Text = SentContact.FullName + " (" + SentContact.CompanyName + ")";
                            SelectedContact = SentContact;
                        }
                        else
                        {
                            SignatoryNameEntry.Text = "";
                            SelectedContact = new CContact();
                        }


                    }
                );
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Pushing the picker makes this page disappear; keeping the subscription at that point
            // lets the picker's ContactSelected message reach this page.
            if (IsPageBusy == false)
            {
                MessagingCenter.Unsubscribe<ContactSelectPage, CContact>(this, "ContactSelected");
            }
        }

        /// <summary>
        /// Toggles between signing as the logged-in user (type DIGITAL, name locked to
        /// LoggedInName) and letting someone else sign (type NONE, empty editable name); the button
        /// text always names the other choice.
        /// </summary>
        private void ButtonSignAs_Clicked(object sender, EventArgs e)
        {
            if (SelectedFormField.FieldValue.SignatureType == CFormData.eSignatureType.DIGITAL)
            {
                //Was digital, clear and let other person sign
                ButtonSignAs.Text = "Sign as " + LoggedInName;
                SignatoryNameEntry.Text = "";
                SignatoryNameEntry.IsEnabled = true;
                SelectedFormField.FieldValue.SignatureType = CFormData.eSignatureType.NONE;
            }
            else
            {
                //Not digital, sign as the user and prevent changing
                ButtonSignAs.Text = "Sign as Someone Else";
                SignatoryNameEntry.Text = LoggedInName;
                SignatoryNameEntry.IsEnabled = false;
                SelectedFormField.FieldValue.SignatureType = CFormData.eSignatureType.DIGITAL;
            }
        }

        async private void SignatureStatus_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            try
            {
                RadioButton StatusButton = (RadioButton)sender;
                // Each radio button's Value holds the integer of an eSignatureStatus. A parse or
                // cast failure is swallowed and leaves the status unchanged; otherwise SetupPage
                // re-applies the enabled states.
                SelectedFormField.FieldValue.SignatureStatus = (CFormData.eSignatureStatus)int.Parse(StatusButton.Value.ToString());
                SetupPage();
            }
            catch (Exception)
            { }
        }

        private async void ButtonOpenAddressBook_Clicked(object sender, EventArgs e)
        {
            // Repeated taps push only one picker; the flag is cleared when ContactSelected
            // arrives.
            if (IsPageBusy) { return; }
            IsPageBusy = true;

            await Navigation.PushModalAsync(
                new ContactSelectPage
                (
                    "", null, "Default", false, true
                )
            );
        }




    }

}
