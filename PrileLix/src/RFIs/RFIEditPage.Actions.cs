/*
 * Handles the user actions on the RFI edit page: opening attachments of specs, drawings, answers
 * and files, deleting attachments, saving the RFI with its files and record relations, and
 * producing or downloading its PDF. The event handlers share the Busy.IsPageBusy flag, which they
 * set on entry and clear before returning, so taps made while work is running are ignored. The tap
 * handlers take the item from the TappedEventArgs parameter and pass its attachment to
 * OpenFileAttachment, which downloads the file and hands the cached copy to the platform file
 * opener. SaveRFI checks the pickers, uploads the RFI, then uses the returned RFIID to save
 * changed files and relations, and both buttons build on it.
 */
using PrileLix.DependencyServices;
using PrileLix.Drawings;
using PrileLix.Model;
using PrileLix.Specifications;
using PrileLix.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.RFIs
{
    public partial class RFIEditPage : ContentPage
    {
        /// <summary>
        /// Opens the document attachment of a tapped spec section. A null parameter, or a section
        /// with no document attachment, only releases the busy flag.
        /// </summary>
        private async void RelatedSpec_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;
            Busy.IsPageBusy = true;

            // The cast expects the gesture's parameter to be a CSpecSection, and any other type
            // throws InvalidCastException.
            CSpecSection Parameter = (CSpecSection)((TappedEventArgs)e).Parameter;

            if (Parameter == null || Parameter.DocumentAttachment == null)
            {
                Busy.IsPageBusy = false;
                return;
            }

            await OpenFileAttachment(Parameter.DocumentAttachment);

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Follows the same pattern for a drawing revision, but opens its image attachment.
        /// </summary>
        private async void RelatedDrawing_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;
            Busy.IsPageBusy = true;

            CDrawingRevision Parameter = (CDrawingRevision)((TappedEventArgs)e).Parameter;

            if (Parameter == null || Parameter.ImageAttachment == null)
            {
                Busy.IsPageBusy = false;
                return;
            }

            await OpenFileAttachment(Parameter.ImageAttachment);

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Follows the same pattern for an RFI answer and opens its document attachment.
        /// </summary>
        private async void Answer_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;
            Busy.IsPageBusy = true;

            CRFIAnswer Parameter = (CRFIAnswer)((TappedEventArgs)e).Parameter;

            if (Parameter == null || Parameter.DocumentAttachment == null)
            {
                Busy.IsPageBusy = false;
                return;
            }

            await OpenFileAttachment(Parameter.DocumentAttachment);

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// The tapped item is itself the attachment, so only a null parameter is rejected.
        /// </summary>
        private async void Attachment_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;
            Busy.IsPageBusy = true;

            CFileAttachment Parameter = (CFileAttachment)((TappedEventArgs)e).Parameter;

            if (Parameter == null)
            {
                Busy.IsPageBusy = false;
                return;
            }

            await OpenFileAttachment(Parameter);

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Removes a file after the user confirms. Cancelling the dialog leaves both file lists
        /// unchanged.
        /// </summary>
        private async void DeleteAttachment_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;
            Busy.IsPageBusy = true;

            TappedEventArgs EventArguement = (TappedEventArgs)e;

            CFileAttachment File = (CFileAttachment)EventArguement.Parameter;

            if (File == null)
            {
                Busy.IsPageBusy = false;
                return;
            }

            if (!await DisplayAlert(CPopup.GenericDialogTitle, "Are you sure you want to delete this?", CPopup.GenericDialogAccept, CPopup.GenericDialogCancel))
            {
                Busy.IsPageBusy = false;
                return;
            }


            // A non-empty TempFileGUID marks a file that exists only in the local cache. It is
            // removed outright, and every entry sharing that GUID is dropped from both
            // AttachmentFiles and ReferenceFiles.
            if (File.TempFileGUID.Length > 0)
            {
                File.DeleteCachedFile();
                SelectedRFI.AttachmentFiles.RemoveAll(t => t.TempFileGUID == File.TempFileGUID);
                SelectedRFI.ReferenceFiles.RemoveAll(t => t.TempFileGUID == File.TempFileGUID);
                RefreshFilesUI();
            }
            else
            {
                // A file without a temp GUID stays in its list with Deleted set, so SaveRFI
                // includes it in the changed files it sends to SaveFileAttachmentsToApi.
                File.Deleted = true;
                RefreshFilesUI();
            }
            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Storage write permission is requested on every call. If permission is not granted, the
        /// method returns silently without an alert.
        /// </summary>
        private async Task OpenFileAttachment(CFileAttachment File)
        {
            var statusWrite = await Permissions.RequestAsync<Permissions.StorageWrite>();


            if (statusWrite == PermissionStatus.Granted)
            {
                // Scheduled synchronization is turned off for the duration of the download and
                // then restored to the value read here. A user who had it off therefore keeps it
                // off.
                bool SyncScheduleValue = PrileLix.Settings.SynchronizeOnSchedule();
                PrileLix.Settings.SetSynchronizeOnSchedule(false);
                try
                {
                    // A false result is turned into an exception so that it takes the same alert
                    // and Raygun path as a thrown error.
                    if (!await File.DownloadFromAPI())
                        throw new Exception("Failed to download file");

                    // The file is opened from the cached path, which relies on DownloadFromAPI
                    // having written it there.
                    DependencyService.Get<IFileUtility>().OpenFile(File.GetCachedFilePath(), File.MimeType);
                }
                catch (Exception ExceptionThrown)
                {
                    await DisplayAlert("No File Found", "Please double check your internet connection and verify the file exists in the Portal.", CPopup.GenericCancel);
                    Raygun4Xamarin.Forms.RaygunClient.Current.Send(ExceptionThrown);
                }
                // The one-second pause runs after both success and failure, so the sync setting is
                // always restored a second after the attempt ends.
                await Task.Delay(1000);
                PrileLix.Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
            }
        }

        /// <summary>
        /// The page is popped only when the RFI, its files and its relations all saved. The success
        /// message shows the number from the server's copy, and on any failure SaveRFI has already
        /// shown its alerts.
        /// </summary>
        private async void SaveButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;
            Busy.IsPageBusy = true;
            Tuple<bool, CRFI> Results = await SaveRFI();
            if(Results.Item1)
            {
                await DisplayAlert(CPopup.GenericSuccessTitle, $"Your RFI {Results.Item2.GetRFINumberForDisplay()} has been successfully uploaded ", CPopup.GenericCancel);
                await Navigation.PopAsync();
            }
            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Saves the RFI, uploads the returned copy again with WaitForPDFCache set, and reloads the
        /// page from that second response.
        /// </summary>
        private async void PDFButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;
            Busy.IsPageBusy = true;
            PDFButton.Text = "Please Wait...";
            Tuple<bool, CRFI> Results = await SaveRFI();

            // This starts as an empty CRFI with no RFIID. A failed save, a failed upload or a
            // swallowed exception therefore all end in the RFIID < 1 branch below.
            CRFI UpdatedRFI = new CRFI();
            ShowLoadingIndicator();
            try
            {
                // Item2 is the copy SaveRFI returned, not SelectedRFI, so the flag is set on that
                // copy before it is uploaded.
                Results.Item2.WaitForPDFCache = true;
                // When the save failed, a BadRequest response is built locally, so no second
                // upload is attempted and the status check below fails.
                HttpResponseMessage Result = Results.Item1 ? await Results.Item2.UploadToAPI() : new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                if (Result.IsSuccessStatusCode)
                {
                    UpdatedRFI = JsonConvert.DeserializeObject<CRFI>(await Result.Content.ReadAsStringAsync());
                }
            }
            catch { }

            // GetValueOrDefault turns a missing RFIID into 0, so a missing ID is rejected the same
            // way as a zero or negative one.
            if (UpdatedRFI.RFIID.GetValueOrDefault() < 1)
            {
                HideLoadingIndicator();
                PDFButton.Text = "Download";
                await DisplayAlert(CPopup.GenericErrorTitle, "Invalid RFI, cannot download a PDF at this time.", CPopup.GenericCancel);
                Busy.IsPageBusy = false;
                return;
            }
            // SelectedRFI is replaced by the server copy before SetupPage(true), so the page is
            // rebuilt from that copy.
            SelectedRFI = UpdatedRFI;
            SetupPage(true);
            HideLoadingIndicator();

            Busy.IsPageBusy = false;
            PDFButton.Text = "Download";
        }

        /// <summary>
        /// Looks up the RFI's cached PDF record on the API, warns when it looks stale, then
        /// downloads and opens it.
        /// </summary>
        private async void DownloadPDFCacheFile()
        {
            if (Busy.IsPageBusy)
                return;
            Busy.IsPageBusy = true;
            PDFButton.Text = "Please Wait...";
            // This needs SelectedRFI.RFIID to have a value, because .Value throws otherwise. The
            // search times out after 5 seconds and runs with WriteToSQLite set. The first match is
            // used, and no match leaves an empty CFileAttachment.
            SelectedRFI.PDFCacheFile = (await CFileAttachment.GetFromAPI(new CFileAttachmentSearchCriteria()
            {
                RecordType = CFileAttachment.eRecordType.RFI_PDF_CACHE,
                DocumentType = CFileAttachment.eDocumentType.ATTACHMENT,
                Job = SelectedRFI.Job,
                RecordID = SelectedRFI.RFIID.Value,
                WriteToSQLite = true,
                TimeoutLimit = TimeSpan.FromSeconds(5)
            })).FirstOrDefault() ?? new CFileAttachment();

            // The PDF counts as stale when its CreatedDate differs from the RFI's
            // LastModifiedDate. The warning appears only when a record was found (FileID > 0), and
            // opening still goes ahead afterwards.
            if (SelectedRFI.PDFCacheFile.FileID.GetValueOrDefault() > 0 && SelectedRFI.PDFCacheFile.CreatedDate != SelectedRFI.LastModifiedDate)
            {
                //display alert is stating that the cached pdf is out of date
                await DisplayAlert("Warning", "The PDF available is not the latest copy.", CPopup.GenericCancel);
            }

            // Unlike OpenFileAttachment, this path leaves scheduled synchronization untouched.
            var statusWrite = await Permissions.RequestAsync<Permissions.StorageWrite>();

            if (statusWrite == PermissionStatus.Granted)
            {
                try
                {
                    // When no record was found, the empty attachment still reaches
                    // DownloadFromAPI. A false result or an exception ends in the "No File Found"
                    // alert.
                    if (!await SelectedRFI.PDFCacheFile.DownloadFromAPI())
                        throw new Exception("Failed to download file");
                    DependencyService.Get<IFileUtility>().OpenFile(SelectedRFI.PDFCacheFile.GetCachedFilePath(), SelectedRFI.PDFCacheFile.MimeType);
                }
                catch (Exception ExceptionThrown)
                {
                    await DisplayAlert("No File Found", "Please double check your internet connection and verify the file exists in the Portal.", CPopup.GenericCancel);
                    Raygun4Xamarin.Forms.RaygunClient.Current.Send(ExceptionThrown);
                }
            }

            Busy.IsPageBusy = false;
            PDFButton.Text = "Download";
        }

        /// <summary>
        /// Returns a pair: overall success, and the RFI the server sent back. When the upload did
        /// not succeed, the RFI is an empty CRFI.
        /// </summary>
        private async Task<Tuple<bool, CRFI>> SaveRFI()
        {
            // RFISuccess starts false and is set only by a successful upload. Files and relations
            // start true because they are skipped when the RFI save fails, so only the metadata
            // alert shows in that case.
            bool RFISuccess = false;
            bool FilesSuccess = true;
            bool RecordRelationSuccess = true;

            CRFI RFIResult = new CRFI();

            // Validation stops at the first empty picker. Each of these exits clears the busy flag
            // itself, before the caller's own handling.
            if (TypePicker.SelectedItem == null)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "You have to enter a type to save an RFI", CPopup.GenericCancel);
                Busy.IsPageBusy = false;
                return new Tuple<bool, CRFI>(false, RFIResult);
            }


            if (StatusPicker.SelectedItem == null)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "You have to enter a status to save an RFI", CPopup.GenericCancel);
                Busy.IsPageBusy = false;
                return new Tuple<bool, CRFI>(false, RFIResult);
            }


            if (PriorityPicker.SelectedItem == null)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "You have to enter a priority to save an RFI", CPopup.GenericCancel);
                Busy.IsPageBusy = false;
                return new Tuple<bool, CRFI>(false, RFIResult);
            }

            ShowLoadingIndicator();
            try
            {
                // The response is deserialized to get the RFIID, which links the files and
                // relations below. This matters for a new RFI that has no ID until it is saved.
                HttpResponseMessage Result = await SelectedRFI.UploadToAPI();
                if (Result.IsSuccessStatusCode)
                {
                    RFISuccess = true;
                    string JsonResult = await Result.Content.ReadAsStringAsync();
                    RFIResult = JsonConvert.DeserializeObject<CRFI>(JsonResult);
                }
            }
            catch (Exception ExceptionThrown)
            {
                Raygun4Xamarin.Forms.RaygunClient.Current.Send(ExceptionThrown);
                RFISuccess = false;
            }



            if (RFISuccess)
            {
                // A success status whose copy has no positive RFIID skips files and relations,
                // while RFISuccess stays true and the save is still reported as successful.
                if (RFIResult.RFIID.GetValueOrDefault() > 0)
                {
                    try
                    {
                        List<CFileAttachment> Attachments = new List<CFileAttachment>();
                        // Every attachment and reference file is pointed at the saved RFIID, and a
                        // null FileID becomes 0.
                        SelectedRFI.AttachmentFiles.ForEach(t =>
                        {
                            t.RecordID = RFIResult.RFIID.GetValueOrDefault();
                            t.FileID = t.FileID.GetValueOrDefault();
                        });

                        SelectedRFI.ReferenceFiles.ForEach(t =>
                        {
                            t.RecordID = RFIResult.RFIID.GetValueOrDefault();
                            t.FileID = t.FileID.GetValueOrDefault();
                        });


                        //Add the attachment + reference files where either has been deleted or is locally cached only (needs uploading to API).
                        Attachments.AddRange(SelectedRFI.AttachmentFiles.Where(t => t.TempFileGUID.Length > 0 || t.Deleted == true));
                        Attachments.AddRange(SelectedRFI.ReferenceFiles.Where(t => t.TempFileGUID.Length > 0 || t.Deleted == true));

                        // Only locally cached or deleted files are sent. When there are none, no
                        // call is made and the files count as saved.
                        if (Attachments.Count > 0)
                            FilesSuccess = await CFileAttachment.SaveFileAttachmentsToApi(Attachments);
                        else
                            FilesSuccess = true;
                    }
                    catch (Exception ExceptionThrown)
                    {
                        Raygun4Xamarin.Forms.RaygunClient.Current.Send(ExceptionThrown);
                        FilesSuccess = false;
                    }

                    try
                    {
                        // A deleted drawing marks its first matching relation Deleted. A kept
                        // drawing with no live relation gets a new one with the RFI as parent.
                        // Example: newly linking drawing 12 adds a relation with ChildRecordID 12,
                        // and unlinking it on a later save marks that relation Deleted instead of
                        // removing it.
                        SelectedRFI.RelatedDrawings.ForEach(dwg =>
                        {
                            if (dwg.Deleted && SelectedRFI.RecordRelations.Exists(t => t.ChildRecordID == dwg.DrawingID && t.ChildRecordType == CRecordRelation.eRecordType.Drawing))
                                SelectedRFI.RecordRelations.Where(t => t.ChildRecordID == dwg.DrawingID && t.ChildRecordType == CRecordRelation.eRecordType.Drawing).FirstOrDefault().Deleted = true;

                            if (!dwg.Deleted && !SelectedRFI.RecordRelations.Exists(t => t.ChildRecordID == dwg.DrawingID && t.ChildRecordType == CRecordRelation.eRecordType.Drawing && !t.Deleted))
                            {
                                SelectedRFI.RecordRelations.Add(new CRecordRelation
                                {
                                    Job = SelectedRFI.Job,
                                    ParentRecordID = RFIResult.RFIID.GetValueOrDefault(),
                                    ParentRecordType = CRecordRelation.eRecordType.RFI,
                                    ChildRecordID = dwg.DrawingID,
                                    ChildRecordType = CRecordRelation.eRecordType.Drawing
                                });
                            }
                        });

                        // Specs follow the same rule keyed on SectionID. A null SectionID is
                        // compared as null in the checks but stored as 0 in a new relation.
                        SelectedRFI.RelatedSpecs.ForEach(spec =>
                        {
                            if (spec.Deleted && SelectedRFI.RecordRelations.Exists(t => t.ChildRecordID == spec.SectionID && t.ChildRecordType == CRecordRelation.eRecordType.SpecSection))
                                SelectedRFI.RecordRelations.Where(t => t.ChildRecordID == spec.SectionID && t.ChildRecordType == CRecordRelation.eRecordType.SpecSection).FirstOrDefault().Deleted = true;

                            if (!spec.Deleted && !SelectedRFI.RecordRelations.Exists(t => t.ChildRecordID == spec.SectionID && t.ChildRecordType == CRecordRelation.eRecordType.SpecSection && !t.Deleted))
                            {
                                SelectedRFI.RecordRelations.Add(new CRecordRelation
                                {
                                    Job = SelectedRFI.Job,
                                    ParentRecordID = RFIResult.RFIID.GetValueOrDefault(),
                                    ParentRecordType = CRecordRelation.eRecordType.RFI,
                                    ChildRecordID = spec.SectionID.GetValueOrDefault(),
                                    ChildRecordType = CRecordRelation.eRecordType.SpecSection
                                });
                            }
                        });

                        // The whole RecordRelations list, including unchanged and deleted entries,
                        // is sent in one call, and success is taken from the HTTP status.
                        if (SelectedRFI.RecordRelations.Count > 0)
                        {
                            HttpResponseMessage Results = await CRecordRelation.SaveRecordRelationsToApi(SelectedRFI.RecordRelations);
                            RecordRelationSuccess = Results.IsSuccessStatusCode;
                        }
                        else
                            RecordRelationSuccess = true;
                    }
                    catch (Exception ExceptionThrown)
                    {
                        Raygun4Xamarin.Forms.RaygunClient.Current.Send(ExceptionThrown);
                        RecordRelationSuccess = false;
                    }
                }
            }

            // Each failed stage gets its own alert. A failed RFI upload leaves the other two flags
            // true, so at most two alerts (files and relations) can appear in a row.
            HideLoadingIndicator();
            if (!RFISuccess)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "We failed to save RFI details (metadata) to the API. Please confirm data connection. If this error continues to occur please contact HelpDesk", CPopup.GenericCancel);
            }

            if (!FilesSuccess)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "We failed to save RFI details (files) to the API. Please confirm data connection. If this error continues to occur please contact HelpDesk", CPopup.GenericCancel);
            }

            if (!RecordRelationSuccess)
            {
                await DisplayAlert(CPopup.GenericErrorTitle, "We failed to save RFI details (record relations) to the API. Please confirm data connection. If this error continues to occur please contact HelpDesk", CPopup.GenericCancel);
            }


            // The RelatedSpecs, RelatedDrawings and SQLiteID of SelectedRFI are copied onto the
            // server copy before it is passed to onSaveRecord.
            if (RFISuccess && FilesSuccess && RecordRelationSuccess)
            {
                if (onSaveRecord != null)
                {
                    RFIResult.RelatedSpecs = SelectedRFI.RelatedSpecs;
                    RFIResult.RelatedDrawings = SelectedRFI.RelatedDrawings;
                    RFIResult.SQLiteID = SelectedRFI.SQLiteID;
                    //This method is used to update the RFI in the list when this page is called.
                    onSaveRecord(RFIResult);
                }


                return new Tuple<bool, CRFI>(true, RFIResult);
            }

            // Any partial failure returns false, along with whatever RFIResult holds, which may
            // already carry a valid ID. PDFButton_Clicked only checks Item1 before uploading
            // again.
            return new Tuple<bool, CRFI>(false, RFIResult);
        }

        /// <summary>
        /// A tap anywhere on the due date row is forwarded as Focus on the DueDate picker.
        /// </summary>
        private void DueDateRow_Tapped(object sender, EventArgs e)
        {
            DueDate.Focus();
        }

        private void DueDate_DateSelected(object sender, DateChangedEventArgs e)
        {
            // Raises change notifications for every property of SelectedRFI, so bindings that
            // depend on the picked date refresh.
            SelectedRFI.TriggerAllPropertiesChanged();
        }

        private void ReceivedDateRow_Tapped(object sender, EventArgs e)
        {
            // A tap on the received date row is forwarded the same way, to the ReceivedDate
            // picker.
            ReceivedDate.Focus();
        }

        private void ReceivedDate_DateSelected(object sender, DateChangedEventArgs e)
        {
            // Refreshes all bindings on SelectedRFI after a received date is picked, as is done
            // for the due date.
            SelectedRFI.TriggerAllPropertiesChanged();
        }


    }
}
