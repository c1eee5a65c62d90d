using PrileLix.Forms;
using PrileLix.Model;
using PrileLix.ProjectPhotos;
using PrileLix.Punchlist;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using Shiny.Jobs;
using SQLite;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrileLix.Synchronize
{
    /// <summary>
    /// Synchronizes employees, jobs, forms, templates, punchlist, project photos and record
    /// relations. It runs as a Shiny background job and also manually. Progress is the share of
    /// successful API calls against a total fixed when the object is built, and pages learn about
    /// it through MessagingCenter.
    /// </summary>
    public class CSynchronize : IJob
    {
        /// <summary>
        /// Each failed step adds a readable message here. Run replaces the list before every
        /// synchronization.
        /// </summary>
        public List<string> ErrorList = new List<string>();
        public bool DisplayResultPopup { get; set; } = true;
        private int totalNumberOfApiCalls { get; set; }
        public int TotalNumberOfApiCalls 
        {
            get 
            {
                return totalNumberOfApiCalls;
            }
            // Changing the total recomputes the percentage. That also reruns the completion check,
            // so lowering the total can send SyncingCompleteCommand on its own.
            set
            {
                totalNumberOfApiCalls = value;
                this.LoadingPercent = (double)this.NumberOfSuccessfulApiCalls / (double)this.TotalNumberOfApiCalls;
            }
        }

        //After any change to a property, we want to update the status bar
        private int numberOfSuccessfulApiCalls { get; set; }
        public int NumberOfSuccessfulApiCalls 
        {
            get
            {
                return numberOfSuccessfulApiCalls;
            }
            set
            {
                numberOfSuccessfulApiCalls = value;
                // Only successes raise the fraction, so a run with failures ends below 1. For
                // example, 9 successes and 3 failures out of 12 gives 0.75.
                this.LoadingPercent = (double)this.NumberOfSuccessfulApiCalls / (double)this.TotalNumberOfApiCalls;
            }
        }
        private int numberOfFailedApiCalls { get; set; }
        public int NumberOfFailedApiCalls 
        {
            get
            {
                return numberOfFailedApiCalls;
            }
            set
            {
                // Assigning an unchanged value, such as adding zero, sends no completion message.
                if (this.numberOfFailedApiCalls != value)
                {
                    numberOfFailedApiCalls = value;
                    // Completion means successes plus failures have reached the total. Every step
                    // must therefore count each planned call exactly once, as a success or a
                    // failure, or this message is never sent.
                    if ((this.NumberOfSuccessfulApiCalls + this.NumberOfFailedApiCalls) >= this.TotalNumberOfApiCalls)
                    {
                        //send message to parent page to tell them that it is finished
                        MessagingCenter.Send(this, "SyncingCompleteCommand");
                    }
                }
            }
        }
        private double loadingPercent;
        public double LoadingPercent 
        {
            get
            {
                return loadingPercent;
            }
            set
            {
                loadingPercent = value;
                //send a message to the parent page to update progress bar since we can't send the entire page
                MessagingCenter.Send(this, "UpdateProgressBarCommand");
                // This check also runs from the success and total setters, so subscribers may
                // receive SyncingCompleteCommand more than once in a run.
                if ((this.NumberOfSuccessfulApiCalls + this.NumberOfFailedApiCalls) >= this.TotalNumberOfApiCalls)
                {
                    //send message to parent page to tell them that it is finished
                    MessagingCenter.Send(this, "SyncingCompleteCommand");
                }
            }
        }
        public bool ReturnToMenuOnSuccess { get; set; }

        public async Task Run(JobInfo jobInfo, CancellationToken cancelToken)
        {
            try
            {
                if (App.IsInForeground) //don't run ths automatic sync job if we are in the middle of a manual sync - because of to Shiny coding limiations, jobs won't be limited to 1 even if the job has no repeated flag
                //reason could be (since running manually will cause the sync progress page to appear twice, once for the auto sync, once for the manual sync - or just in general we don't want manual syncs to have conflicts with auto syncs
                {
                    return;
                }
                if (Connectivity.NetworkAccess != NetworkAccess.Internet) //Only proceed if we have good internet connection
                {
                    return;
                }
                //Only proceed if the user is currently authenticated
                if (await CAuthentication.GetAuthenticationResultOfLoggedInUser(DependencyService.Get<PrileLix.DependencyServices.IAuthenticator>().GetPlatformParameters()) == null)
                {
                    return;
                }
                if (Settings.IsSyncPageBusy()) //another sync job is already running (can't limit Shiny to 1 job, so don't start another if one is already in progess)
                {
                    return;
                }
                //Success! Do work

                this.DisplayResultPopup = false; //the sync is triggered on login - often the user doesn't want or need to see a message if it successfully syncs
                // Clears messages left over from an earlier run of this same job object.
                this.ErrorList = new List<string>();

                await this.SynchronizeAll();

                //mark it as completed
                if (this.ErrorList.Count > 0)
                {
                    // Writes the backing fields directly so no progress or completion messages are
                    // sent for this reset.
                    loadingPercent = 0;
                    numberOfSuccessfulApiCalls = 0;
                }
                else
                {
                    loadingPercent = 1;
                    numberOfSuccessfulApiCalls = 0;
                }
            }
            catch (Exception e)
            {
                Raygun4Xamarin.Forms.RaygunClient.Current.Send(e); //do not show error to user, otherwise can get double error with failed to connect to server
            }
        }

        public CSynchronize()
        {
            this.SetTotalNumberOfApiCalls();
        }

        /// <summary>
        /// The total is built from counts of pending items at construction time. Items queued later
        /// in the same run are uploaded but not counted.
        /// </summary>
        private void SetTotalNumberOfApiCalls()
        {
            this.TotalNumberOfApiCalls += CEmployee.NumberOfApiCalls; //GetEmployee
            this.TotalNumberOfApiCalls += CJob.NumberOfApiCalls;      //GetJobList
            this.TotalNumberOfApiCalls += CFormTemplate.NumberOfApiCalls; //GetFormTemplateList
            this.TotalNumberOfApiCalls += CForm.GetNumberOfFormsToUpload() + 1;  //(Upload Forms * Number of Forms), Get My Forms
            this.TotalNumberOfApiCalls += CDeficiency.NumberOfApiCalls; //(Upload Deficiencies)
            this.TotalNumberOfApiCalls += CDeficiencyImage.GetNumberOfImagesToUpload(); //(Upload Deficiency Images * Number of Images)
            this.TotalNumberOfApiCalls += CProjectPhoto.GetNumberOfProjectPhotosToUpload(); //(Upload Project Photos * Number of Photos)
            // This is the one call reserved for the final step. UploadRecordRelations takes it
            // back when there is nothing to send.
            this.TotalNumberOfApiCalls += 1;  //This is for a final call to purge project photos
        }

        public async Task SynchronizeAll()
        {
            // Run reads this flag to skip overlapping background jobs. The finally block clears it
            // even when a step throws.
            Settings.SetIsSyncPageBusy(true);
            try
            {
                await this.SynchronizeEmployees();
                await this.SynchronizeJobs();
                await this.SynchronizeForms();
                await this.SynchronizeFormTemplates();
                await this.SynchronizePunchlist();
                await this.SynchronizeProjectPhotos();

                await this.SynchronizeRecordRelations();
            }
            finally
            {
                Settings.SetIsSyncPageBusy(false);
            }
        }

        public async Task SynchronizeJobs()
        {
            HttpResponseMessage APIResponse = new HttpResponseMessage();

            //do not keep local changes to the jobs
            APIResponse = await CJob.GetJobListFromAPI();
            if (APIResponse.IsSuccessStatusCode)
            {
                this.NumberOfSuccessfulApiCalls++;
            }
            else
            {
                // A failed step is recorded and counted but does not stop the later steps.
                this.ErrorList.Add(String.Format("Failed to get jobs - the server responded with {0}: {1}"
                        ,APIResponse.StatusCode
                        ,APIResponse.ReasonPhrase));
                this.NumberOfFailedApiCalls++;
            }
        }

        public async Task SynchronizeEmployees()
        {
            HttpResponseMessage APIResponse = new HttpResponseMessage();

            //do not keep any local changes that have not yet been uploaded to the API
            //POSSIBLE ERROR => I believe this overwrites local changes, which means any changes to the employee table by the synchronize
            //that have not yet been uploaded to the server are lost (can that even happen...?)
            //The only table relation that relies on employee ID is the submitted to/group table so it seems unlikely this will be a 
            //problem at this time
            APIResponse = await CEmployee.GetFromAPI(null);
            if (APIResponse.IsSuccessStatusCode)
            {
                this.NumberOfSuccessfulApiCalls++;
            }
            else
            {
                this.ErrorList.Add(String.Format("Failed to get employees - the server responded with {0}: {1}"
                    ,APIResponse.StatusCode
                    ,APIResponse.ReasonPhrase));
                this.NumberOfFailedApiCalls++;
            }
        }

        public async Task SynchronizeFormTemplates()
        {
            HttpResponseMessage APIResponse = new HttpResponseMessage();

            //do not keep local changes to the form templates
            APIResponse = await CFormTemplate.GetFromAPI();
            if (APIResponse.IsSuccessStatusCode)
            {
                this.NumberOfSuccessfulApiCalls++;
            }
            else
            {
                this.ErrorList.Add(String.Format("Failed to get form templates - the server responded with {0}: {1}."
                    ,APIResponse.StatusCode
                    ,APIResponse.ReasonPhrase));
                this.NumberOfFailedApiCalls++;
            }
        }

        public async Task SynchronizeForms()
        {
            bool UploadFormsSuccess = true;
            // Uploads queued forms first, then downloads My Forms only if every upload succeeded.
            HttpResponseMessage APIResponse = new HttpResponseMessage();                       

            //Upload all forms that are in storage ready to be uploaded (don't just upload all forms in the DB Forms Table, because even if synchronization hapens to close and set a form's isbeingsubmitted flag to true, we want to leave it in local storage for the user to open, edit and possibly resubmit
            foreach (CForm Form in CForm.GetFromStorage(new CFormSearchCriteria { PrepareDataForSync= true, OwnedByUserOnly= false }))  //for each form that was ready to be uploaded at the time of syncing...
            {
                APIResponse = await Form.UploadToApi(true);
                if (APIResponse.IsSuccessStatusCode)
                {
                    NumberOfSuccessfulApiCalls++;
                }
                else
                {
                    this.ErrorList.Add(String.Format("Failed to upload forms - the server responded with {0}: {1}."
                        , APIResponse.StatusCode
                        , await CRequests.GetContentStreamText(APIResponse)));
                    //We want to only upload My Forms if we were successful - otherwise if we can only download and an error occurs, we get multiple copies of forms in local storage and the form table
                    UploadFormsSuccess = false;
                    this.NumberOfFailedApiCalls++;
                }
            }

            //Only Download My Forms if UploadFormsSuccess == true, i.e., there are no errors in uploading forms
            if (UploadFormsSuccess == true)
            {
                APIResponse = await CForm.GetMyFormsFromAPI(); //get the my forms
                if (APIResponse.IsSuccessStatusCode)
                {
                    this.NumberOfSuccessfulApiCalls++;
                }
                else
                {
                    this.ErrorList.Add(String.Format("Failed to get My Forms - the server responded with {0}: {1}."
                        , APIResponse.StatusCode
                        , await CRequests.GetContentStreamText(APIResponse)));
                    this.NumberOfFailedApiCalls++;
                }
            }
            else
            {
                // The skipped download is counted as failed so the reserved My Forms call still
                // reaches the completion total.
                this.ErrorList.Add(String.Format("My Forms download paused. Must sync successfully first before new forms can be downloaded."));
                this.NumberOfFailedApiCalls++;
            }

            //Cleanup after uploading and downloading forms changes
            if (UploadFormsSuccess == true)
            {
                // Attachment cleanup is skipped whenever any upload failed.
                CForm.CleanupFileAttachments();
            }
        }

        /// <summary>
        /// Image uploads run only after deficiencies upload successfully.
        /// </summary>
        public async Task SynchronizePunchlist()
        {
            bool UploadingDeficienciesSuccess = false;

            //must be run synchronously - uploading deficiency photos relies on the uploaded record number
            UploadingDeficienciesSuccess = await this.UploadDeficiencies();

            if (UploadingDeficienciesSuccess == true)
            {

                await this.UploadDeficiencyPhotos();            
            }

            //if upload deficiencies failed, we need to estimate the amount of api calls that were not made due to that error
            if (UploadingDeficienciesSuccess == false)
            {
                // When deficiencies fail, every pending image upload is counted as failed so the
                // total can still be reached.
                NumberOfFailedApiCalls += CDeficiencyImage.GetNumberOfImagesToUpload();
            }
        }

        /// <summary>
        /// Returns whether the single deficiency upload call succeeded, and counts it either way.
        /// </summary>
        public async Task<bool> UploadDeficiencies()
        {
            HttpResponseMessage APIResponse = new HttpResponseMessage();

            //do not keep any local changes that have not yet been uploaded to the API
            APIResponse = await CDeficiency.UploadDeficiencies();
            if (APIResponse.IsSuccessStatusCode)
            {
                this.NumberOfSuccessfulApiCalls++;
            }
            else
            {
                this.ErrorList.Add(String.Format("Failed to upload deficiencies - the server responded with {0}: {1}"
                    ,APIResponse.StatusCode
                    ,APIResponse.ReasonPhrase));
                this.NumberOfFailedApiCalls++;
            }

            return APIResponse.IsSuccessStatusCode;
        }

        /// <summary>
        /// Uploads pending deficiency images, then deletes locally stored deficiencies that have no
        /// images left to send. Returns false if any image failed or the run was cut short.
        /// </summary>
        public async Task<bool> UploadDeficiencyPhotos()
        {
            bool Success = true;
            // Tracks uploads not yet counted, so an early return or an exception can count every
            // remaining one as failed. For example, with 5 images of which 2 are uploaded, a
            // missing third image adds 3 failures.
            int ImagesNotCounted = CDeficiencyImage.GetNumberOfImagesToUpload(); //upload calls not yet counted as made or failed
            HttpResponseMessage APIResponse = new HttpResponseMessage();
            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();

            try
            {
                List<CDeficiencyImage> SuccessfullyUploadedDeficiencyImageList = new List<CDeficiencyImage>(); //clear the list first
                foreach (CDeficiencyImage ImageToUpload in CDeficiencyImage.GetDeficiencyImagesToUpload())
                {
                    //check to make sure there is no image with a bad path
                    if (ImageToUpload.ImageAttachment.HasImage == false)
                    {
                        // The bad record is deleted and the whole loop stops, so later images in
                        // this run are counted as failed rather than attempted.
                        DatabaseConnection.Delete(ImageToUpload);

                        this.ErrorList.Add("Deficiency photo data is missing from storage. Please re-select from photo gallery and try again.");
                        this.NumberOfFailedApiCalls += ImagesNotCounted;
                        return false;
                    }

                    APIResponse = await CDeficiencyImage.UploadDeficiencyImage(ImageToUpload);
                    // Decremented before the result is checked, because the call now counts as
                    // either a success or a failure.
                    ImagesNotCounted--;
                    if (APIResponse.IsSuccessStatusCode)
                    {
                        this.NumberOfSuccessfulApiCalls++;
                        SuccessfullyUploadedDeficiencyImageList.Add(ImageToUpload);
                    }
                    else
                    {
                        this.ErrorList.Add(String.Format("Failed to upload a deficiency photo - the server responded with {0}: {1}"
                            , APIResponse.StatusCode
                            , APIResponse.ReasonPhrase));
                        this.NumberOfFailedApiCalls++;
                        Success = false;
                    }
                }

                //After final upload, cleanup and remove all images that are attached to deficiencies that have already by deleted or are marked as Ready To Upload, where the deficiency in general is already uploaded
                //we don't rely on isreadytoupload flags in the images table, because if synchronization fails for some reason in the middle, we don't know what the true status of various items being uploaded, are. It's not a problem to cleanup every time
                List<CDeficiencyImage> RemainingDeficiencyImageList = CDeficiencyImage.GetDeficiencyImagesToUpload();
                List<CDeficiency> AllDeficienciesInStorageList = CDeficiency.GetFromStorage(new CDeficiencySearchCriteria { GetAllDeficiencies = true });
                foreach (CDeficiencyImage SuccessfullyUploadedImage in SuccessfullyUploadedDeficiencyImageList)
                {
                    //if the deficiency that is attached to an image that was successfully uploaded, no longer has images to upload, then we can delete it from storage and doesn't waste space anymore
                    if (RemainingDeficiencyImageList.FindAll(o => o.DeficiencyID == SuccessfullyUploadedImage.DeficiencyID).Count == 0)
                    {
                        AllDeficienciesInStorageList.Find(o => o.SQLiteID == SuccessfullyUploadedImage.DeficiencyID).DeleteDeficiencyFromStorage(true);
                    }
                }

                //Regardless of whether we had any new photos to upload, reset LastCachedDate on all projects to force re-download of all deficiency images on the next sync
                foreach (CProject Project in CProject.GetProjectListFromStorage(false))
                {
                    Project.LastCachedDate = new DateTime(1900, 1, 1);
                    DatabaseConnection.Update(Project);
                }
            }
            catch(Exception e)
            {
                this.ErrorList.Add(String.Format("Failed to upload deficiency photos - {0}", e.Message));
                this.NumberOfFailedApiCalls += ImagesNotCounted;
                Success = false;
            }

            return Success;
        }



        public async Task SynchronizeProjectPhotos()
        {
            await this.UploadProjectPhotos();
        }

        /// <summary>
        /// Uploads every photo marked for synchronization, one call each, and counts each call
        /// once.
        /// </summary>
        public async Task UploadProjectPhotos()
        {
            HttpResponseMessage APIResponse = new HttpResponseMessage();

            //do not keep any local changes that have not yet been uploaded to the API
            List<CProjectPhoto> ProjectPhotoList = await CProjectPhoto.GetProjectPhotoList(new CProjectPhotosSearchCriteria { IsMarkedForSynchronization = true, GetImageThumbnails = false });
            foreach (CProjectPhoto ProjectPhoto in ProjectPhotoList)
            {
                APIResponse = await ProjectPhoto.UploadProjectPhoto();
                if (APIResponse.IsSuccessStatusCode)
                {
                    this.NumberOfSuccessfulApiCalls++;
                }
                else
                {
                    // A photo marked deleted is reported as a failed delete. Any other photo is
                    // reported as a failed save.
                    if (ProjectPhoto.Deleted == 1)
                    {
                        this.ErrorList.Add(String.Format("Failed to delete a {0} photo for {1} - the server responded with {2}: {3}"
                            , CProjectPhoto.GetCategoryText(ProjectPhoto.Category)
                            , ProjectPhoto.ProjectNumber
                            , APIResponse.StatusCode
                            , APIResponse.ReasonPhrase));
                    }
                    else
                    {
                        this.ErrorList.Add(String.Format("Failed to save a {0} photo for {1} - the server responded with {2}: {3}"
                            , CProjectPhoto.GetCategoryText(ProjectPhoto.Category)
                            , ProjectPhoto.ProjectNumber
                            , APIResponse.StatusCode
                            , APIResponse.ReasonPhrase));
                    }
                    this.NumberOfFailedApiCalls++;
                }
            }
        }

        public async Task SynchronizeRecordRelations()
        {
            await this.UploadRecordRelations();
        }

        public async Task UploadRecordRelations()
        {
            // With nothing to send no call is made, so the reserved call is removed from the
            // total.
            if (CRecordRelation.GetRecordRelationsForSync().Count == 0)
            {
                //subtract amount of API calls that would have been made
                this.TotalNumberOfApiCalls -= 1;
                return;
            }

            HttpResponseMessage APIResponse = new HttpResponseMessage();

            //do not keep any local changes that have not yet been uploaded to the API
            APIResponse = await CRecordRelation.SaveRecordRelationsToApi(null);
            if (APIResponse.IsSuccessStatusCode)
            {
                this.NumberOfSuccessfulApiCalls++;
            }
            else
            {
                this.ErrorList.Add(String.Format("Failed to save record relations - the server responded with {0}: {1}"
                    ,APIResponse.StatusCode
                    ,APIResponse.ReasonPhrase));
                this.NumberOfFailedApiCalls++;
            }

        }
    }
}
