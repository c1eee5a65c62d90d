// The menu, sign-in and company choice, logout, the job picker, the settings and synchronizing (manual, at
// launch and in the background), used as a user does on the phone against the server stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using FFImageLoading.Forms;
using Microsoft.AspNetCore.Builder;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json.Linq;
using PrileLix.Forms;
using PrileLix.Model;
using PrileLix.Punchlist;
using PrileLix.Server;
using PrileLix.Synchronize;
using PrileLix.Utility;
using PrileLix.View;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace PrileLix.Tests
{
    /// <summary>
    /// Each test inherits the harness, whose constructor gives it a new temporary data folder, a
    /// server started from the default data file at ApiUrl, and a freshly started app, so no test
    /// sees another's sign-in, database or settings.
    /// </summary>
    public class LoginSyncTests : PhoneTest
    {
        /// <summary>
        /// The exact success message of the sync page; the helper and several tests compare the
        /// open alert against it, so any change to that wording breaks them all.
        /// </summary>
        const string Synchronized = "Your data has been successfully synchronized.";
        /// <summary>
        /// Switch names on the settings page, in the same order as the expected defaults (five
        /// true, then two false) and as the Settings getters read back in the settings test;
        /// reordering one list without the others breaks that test.
        /// </summary>
        static readonly string[] Switches =
        {
            "ExpensePhotosCachingSwitch", "ProjectPhotosCachingSwitch", "PunchlistPhotosCachingSwitch",
            "PurchaseOrderPhotosCachingSwitch", "VPOCachingSwitch", "AutoSyncSwitch", "SynchronizePhotos",
        };

        [Fact]
        public void The_menu_shows_the_version_the_login_state_and_the_built_in_company_logo_and_opens_settings()
        {
            // The version theory below depends on this being 1.0, since its alerts come from
            // comparing 1.0 with the served minimum and latest.
            Assert.Equal("1.0", Text("AppVersionLabel"));
            Assert.IsType<StreamImageSource>(Phone.Find<CachedImage>("MenuLogo").Source); // the embedded logo
            // The glyph and its red colour are read in one tuple, so a single assertion covers the
            // icon shown while nobody is signed in; the same red is checked again after logout.
            Assert.Equal(("\uF235", Color.Red), (LoginIcon().Text, LoginIcon().TextColor));

            Phone.Tap("#1"); // the gear
            Assert.IsType<SettingsPage>(Phone.TopPage);
            Assert.Empty(Phone.Dialogs);
            Assert.Empty(Phone.Crashes);
        }

        /// <summary>
        /// Traced with app version 1.0: minimum 0.9 and latest 1.0 give no alert; latest 1.1 above
        /// 1.0 gives one update alert; minimum 1.1 also above 1.0 adds the unsupported alert after
        /// it, in that order.
        /// </summary>
        [Theory]
        [InlineData("0.9", "1.0")]
        [InlineData("0.9", "1.1", "New Version Available")]
        [InlineData("1.1", "1.2", "New Version Available", "Version Unsupported")]
        public void The_menu_warns_when_the_latest_or_the_minimum_version_is_above_the_app_s(string minimum, string latest, params string[] alerts)
        {
            // The server returned here is not the one the harness holds, so it must be stopped in
            // the finally block to free the port even when an assertion fails.
            var server = ServeVersions(minimum, latest);
            try
            {
                SignIn(); // back on the menu, it asks the server for the versions
                foreach (var title in alerts)
                {
                    // The alerts must appear in exactly the listed order; answering OK on one
                    // brings up the next, and the check on Dialogs afterwards rules out any extra
                    // alert.
                    Assert.Equal(title, Phone.OpenDialog?.Title);
                    Phone.Answer("OK");
                }
                Assert.Empty(Phone.Dialogs);
            }
            finally { server.StopAsync().GetAwaiter().GetResult(); }
        }

        [Fact]
        public void Signing_in_shows_the_account_and_a_JV_user_picks_a_company_from_the_server_list()
        {
            // Tapping the version label in the title bar is how the login page is reached.
            Phone.Tap("AppVersionLabel");
            Assert.IsType<LoginPage>(Phone.TopPage);
            Assert.Equal("Not logged in.", Text("LoggedInTextLabel"));
            Phone.Tap("Login with @corp.example");
            // The main sign-in button asks for the main tenant's authority.
            Assert.Equal("https://login.microsoftonline.com/main_tenant_id_placeholder/", Phone.SignInPrompt);
            // An empty answer stands for a cancelled sign-in, which must leave no alert and no
            // account.
            Phone.Answer(""); // cancelled: no error
            Assert.Empty(Phone.Dialogs);
            Assert.Equal("Not logged in.", Text("LoggedInTextLabel"));

            Phone.Tap("Login with @corp.example");
            Phone.Answer("jane.doe@corp.example");
            Assert.Equal("Welcome!", Phone.OpenDialog?.Message);
            Phone.Answer("OK");
            Assert.Equal("jane.doe@corp.example", Text("LoggedInTextLabel"));
            Assert.Empty(Phone.Visible<Picker>()); // the cache was just cleared

            Phone.Tap("Login with @jv.corp.example");
            // The JV button uses a different tenant authority from the main button.
            Assert.EndsWith("/jv_tenant_id_placeholder/", Phone.SignInPrompt);
            Phone.Answer("sam.jones@jv.corp.example");
            Phone.Answer("OK");
            var picker = Phone.Find<Picker>("CompanyPicker");
            // The company list arrives in server order and the first entry is preselected.
            Assert.Equal(new[] { "Velromex Construction Ltd.", "Harbour Bridge JV" }, picker.Items);
            Assert.Equal("Velromex Construction Ltd.", ((CompanySelector)picker.SelectedItem).CompanyName);
            Phone.Pick("CompanyPicker", "Harbour Bridge JV");

            // Single() proves the second sign-in replaced the first account in the token cache
            // rather than adding to it.
            var user = TokenCache.DefaultShared.ReadItems().Single();
            Assert.Equal(("sam.jones@jv.corp.example", "1"), (user.DisplayableId, CompanySelector.GetFavoriteCompany().CompanyID));
            // Picking a company moves the photo URLs from their defaults to buckets on the API.
            Assert.Equal(ApiUrl + "buckets/project-photos/", Settings.PROJECT_PHOTO_URL);
            Assert.Equal(ApiUrl + "buckets/punchlist-photos/", Settings.PUNCHLIST_PHOTO_URL);
            Assert.Equal(ApiUrl + "logos/1.png", ((UriImageSource)Phone.Find<CachedImage>("CompanyLogo").Source).Uri.ToString());
            // The database path is built as files, then the user's unique id joined directly with
            // the company id (here "1"), then the SQLite file name.
            Assert.Equal(Path.Combine(DataDirectory, "files", user.UniqueId + "1", Settings.SQLITE_FILE_NAME), CSQLite.GetSQLiteConnectionObject().DatabasePath);

            Restart(); // the login page shows who is signed in, and their company, when it opens
            Phone.Tap("AppVersionLabel");
            Assert.Equal("sam.jones@jv.corp.example", Text("LoggedInTextLabel"));
            Assert.Equal("Harbour Bridge JV", ((CompanySelector)Phone.Find<Picker>("CompanyPicker").SelectedItem).CompanyName);
            // The root folder name is that same user-id-plus-company string, read back after a
            // restart.
            Assert.Equal(user.UniqueId + "1", Settings.GetRootDirectoryFolderName());
            Phone.Back(); // and the menu picked up the company the user chose: its logo, the JV's jobs
            Assert.Equal(ApiUrl + "logos/1.png", ((UriImageSource)Phone.Find<CachedImage>("MenuLogo").Source).Uri.ToString());
            // Once signed in, the login icon switches to a different glyph shown in white.
            Assert.Equal(("\uF4FC", Color.White), (LoginIcon().Text, LoginIcon().TextColor));
            Synchronize();
            // The JV company yields only 25-2001, unlike the two 24- jobs the main company syncs
            // in the other tests.
            Assert.Equal(new[] { "25-2001" }, CJob.GetJobListFromStorage().Select(j => j.JobNumber));
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void Logging_out_forgets_the_user_and_deletes_the_user_s_folder_not_the_signed_out_one()
        {
            SignIn();
            Synchronize();
            // The signed-out data lives under the "Northwind" folder; both databases must exist
            // and differ before logout for the checks below to mean anything.
            string userDb = CSQLite.GetSQLiteConnectionObject().DatabasePath, signedOutDb = Path.Combine(DataDirectory, "files", "Northwind", Settings.SQLITE_FILE_NAME);
            Assert.True(File.Exists(userDb) && File.Exists(signedOutDb) && userDb != signedOutDb);

            Phone.Tap("AppVersionLabel");
            Phone.Tap("Logout");
            Assert.Equal("You've been logged out", Phone.OpenDialog?.Message);
            Phone.Answer("OK");
            Assert.Equal("Not logged in.", Text("LoggedInTextLabel"));
            // Logout removes the signed-in user's database but leaves the signed-out one in place.
            Assert.False(File.Exists(userDb));
            Assert.True(File.Exists(signedOutDb));
            Assert.Equal(0, TokenCache.DefaultShared.Count);
            Assert.Empty(CompanySelector.GetCachedUserCompanies());
            // After logout the folder falls back to Northwind and the job selection to "Show All".
            Assert.Equal(("Northwind", "Show All"), (Settings.GetRootDirectoryFolderName(), Settings.GetSelectedJobNumber()));
            Phone.Back();
            Assert.Equal(Color.Red, LoginIcon().TextColor);
        }

        [Fact]
        public void The_job_picker_lists_the_stored_jobs_searches_them_and_stores_or_returns_the_one_tapped()
        {
            // No job stored yet: the picker says so and closes.
            MainLoop.Post(() => Phone.TopPage.Navigation.PushModalAsync(new JobListPage(true, false)));
            MainLoop.RunUntilIdle(TimeSpan.FromSeconds(30));
            // With no stored jobs the picker shows this alert, and answering it closes the picker
            // back to the menu.
            Assert.Equal("Unable to get any jobs. Try synchronizing your app on the sync page.", Phone.OpenDialog?.Message);
            Phone.Answer("OK");
            Assert.IsType<MenuPage>(Phone.TopPage);

            SignIn();
            Synchronize();
            Phone.Tap("Job Contacts");
            Phone.Tap("Show All"); // the job toolbar item
            // The Job Contacts picker puts "Show All" ahead of the stored jobs.
            Assert.Equal(new[] { "Show All", "24-1001", "24-1002" }, Jobs());
            Phone.Type("JobSearchBar", "1002");
            Assert.Equal(new[] { "24-1002" }, Jobs());
            // An uppercase query that is not in any job number still matches 24-1002, so the
            // search reaches beyond the number.
            Phone.Type("JobSearchBar", "LIBRARY");
            Assert.Equal(new[] { "24-1002" }, Jobs());
            // Clearing the search brings back all three rows, "Show All" included.
            Phone.Type("JobSearchBar", "");
            Assert.Equal(3, Jobs().Count);
            Phone.Select("JobsListView", "24-1002");
            Assert.Equal("24-1002", Settings.GetSelectedJobNumber());
            // The stored job becomes the page's only toolbar item, and the contact list then has
            // three rows.
            Assert.Equal("24-1002", Phone.TopPage.ToolbarItems.Single().Text);
            Assert.Equal(3, Phone.Rows("ContactListView").Count);

            // A list page that takes the job back: no "Show All".
            Phone.Back();
            Phone.Tap("PunchlistButton");
            Phone.Tap("24-1002");
            // The punchlist picker leaves out "Show All", and the job chosen in it goes back to
            // the deficiency list.
            Assert.Equal(new[] { "24-1001", "24-1002" }, Jobs());
            Phone.Select("JobsListView", "24-1001");
            Assert.IsType<DeficiencyListPage>(Phone.TopPage);
            Assert.Equal(("24-1001", "24-1001"), (Phone.TopPage.ToolbarItems.Single().Text, Settings.GetSelectedJobNumber()));
            Assert.Empty(Phone.Crashes);
        }

        [Fact]
        public void The_seven_settings_persist_and_synchronize_on_app_launch_runs_the_sync_at_the_next_start()
        {
            SignIn();
            Phone.Tap("#1"); // the gear
            var before = Switches.Select(s => Phone.Find<Switch>(s).IsToggled).ToList();
            // By default the five photo-caching switches are on, while auto-sync and photo sync
            // are off.
            Assert.Equal(new[] { true, true, true, true, true, false, false }, before);
            // Flipping every switch and then restarting checks that each value comes from storage,
            // not from the page.
            foreach (var name in Switches) Phone.Toggle(name);
            Restart();

            // Because auto-sync is now on, the restart runs the sync page, which returns to the
            // menu after its success alert.
            Assert.Equal(Synchronized, Phone.OpenDialog?.Message); // the sync page ran at start and went back to the menu
            Phone.Answer("OK");
            Assert.IsType<MenuPage>(Phone.TopPage);
            // Two jobs are stored although this test never tapped Synchronize, so the data came
            // from the sync at launch.
            Assert.Equal(2, CJob.GetJobListFromStorage().Count);
            Phone.Tap("#1");
            Assert.Equal(before.Select(b => !b), Switches.Select(s => Phone.Find<Switch>(s).IsToggled));
            // The stored values, read in Switches order, are the exact inverse of the defaults.
            Assert.Equal(new[] { false, false, false, false, false, true, true }, new[]
            {
                Settings.GetAreExpensePhotosCached(), Settings.GetAreProjectPhotosCached(), Settings.GetArePunchlistPhotosCached(),
                Settings.GetArePurchaseOrderPhotosCached(), Settings.GetAreVPOPhotosCached(), Settings.GetSyncOnAppLaunch(), Settings.GetSyncNewProjectPhotos(),
            });
        }

        [Fact]
        public void Synchronize_downloads_jobs_employees_forms_and_templates_and_uploads_what_is_pending_with_its_progress()
        {
            SignIn();
            Synchronize();
            var db = CSQLite.GetSQLiteConnectionObject();
            Assert.Equal(new[] { "24-1001", "24-1002" }, db.Table<CJob>().ToList().Select(j => j.JobNumber));
            // Besides the two jobs, the first sync stores four employees, two form templates and
            // form 5001.
            Assert.Equal(4, db.Table<CEmployee>().Count());
            Assert.Equal(2, db.Table<CFormTemplate>().Count());
            Assert.Contains(db.Table<CForm>().ToList(), f => f.FormID == 5001);

            NewDeficiency("Loose handrail");
            // The button label counts what is waiting to upload; here it is the one new
            // deficiency.
            Assert.Equal("Synchronize (1)", Phone.Find<Button>("SynchronizeButton").Text);
            var progress = new List<double>();
            // The subscription is made before the tap and removed after it, so it records only
            // this sync's progress values.
            MessagingCenter.Subscribe<CSynchronize>(this, "UpdateProgressBarCommand", s => progress.Add(s.LoadingPercent));
            Phone.Tap("SynchronizeButton");
            Phone.Tap("Start Syncing");
            MessagingCenter.Unsubscribe<CSynchronize>(this, "UpdateProgressBarCommand");
            Assert.Equal(Synchronized, Phone.OpenDialog?.Message);
            Assert.Equal(1, progress.Last());
            // The progress ends at exactly 1, and comparing the list with a sorted copy proves it
            // never went down.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Contains(ServerGet("Punchlist/GetProject?Job=24-1001")["Deficiencies"], d => (string)d["Title"] == "Loose handrail");

            Phone.Answer("OK");
            Phone.Tap("Go to Home Screen");
            Assert.IsType<MenuPage>(Phone.TopPage);
            // After the upload the button labels lose their counts.
            Assert.Equal(("Synchronize", "Punchlist"), (Phone.Find<Button>("SynchronizeButton").Text, Phone.Find<Button>("PunchlistButton").Text));
        }

        [Fact]
        public void Synchronize_says_when_the_phone_is_offline_or_nobody_is_signed_in_and_then_opens_the_login_page()
        {
            // Nobody is signed in and the network is off only after the sync page opens, so the
            // offline check is reached first.
            Phone.Tap("SynchronizeButton");
            Phone.Network(false);
            Phone.Tap("Start Syncing");
            Assert.StartsWith("Your device is not currently connected to the internet.", Phone.OpenDialog?.Message);
            Phone.Answer("OK");
            // After the failure the sync button is enabled again and the busy flag is cleared.
            Assert.True(Phone.Find<Button>("SyncButton").IsEnabled && !Settings.IsSyncPageBusy());

            Phone.Network(true);
            Phone.Back();
            Phone.Tap("#1"); // the gear
            // Turning on sync at launch makes the next start open the sync page and sync at once,
            // this time online but still signed out.
            Phone.Toggle("AutoSyncSwitch");
            Restart(); // the sync page starts syncing as it opens
            Assert.Equal("Failed to authenticate you. Please log in.", Phone.OpenDialog?.Message);
            Phone.Answer("OK");
            Assert.IsType<LoginPage>(Phone.TopPage);
            Assert.False(Settings.IsSyncPageBusy());
        }

        [Fact]
        public void A_deficiency_photo_missing_from_storage_fails_the_sync_which_still_completes_and_its_log_can_be_sent()
        {
            SignIn();
            Synchronize();
            NewDeficiency("Cracked tile", NewPhoto("#8b4513", "photo.jpg"));
            // Only the stored copies under SavedPhotos are deleted; the file the photo was picked
            // from sits outside the files folder and is kept.
            foreach (var saved in Directory.GetFiles(Path.Combine(DataDirectory, "files"), "*.jpg", SearchOption.AllDirectories).Where(f => f.Contains("SavedPhotos")))
                File.Delete(saved);

            Phone.Tap("SynchronizeButton");
            Phone.Tap("Start Syncing");
            Assert.Equal("Your data failed to synchronize properly. See what went wrong below.", Phone.OpenDialog?.Message);
            Phone.Answer("OK");
            const string missing = "Deficiency photo data is missing from storage. Please re-select from photo gallery and try again.";
            // Each error row holds exactly one text, so Single() fails on any extra label.
            Assert.Equal(new[] { missing }, Phone.Rows("ErrorListView").Select(r => PrileLix.Device.Phone.RowTexts(r).Single()));
            Assert.True(Phone.Find<Button>("SyncButton").IsEnabled && !Settings.IsSyncPageBusy());
            // No activity indicator may still be spinning once the sync has failed.
            Assert.DoesNotContain(Phone.Visible<ActivityIndicator>(), a => a.IsRunning);

            Phone.Tap("Save to Clipboard");
            // Reports collects what the clipboard and email actions hand over, including the
            // recipient line of the email.
            Assert.Contains(Phone.Reports, r => r.Contains(missing));
            Phone.Tap("Email");
            Assert.Contains(Phone.Reports, r => r.Contains("To: " + Settings.IT_SUPPORT_EMAIL_ADDRESS));
            Assert.Contains(Phone.Reports, r => r.Contains(missing));
            Phone.Tap("Go to Home Screen");
            Assert.IsType<MenuPage>(Phone.TopPage);
        }

        [Fact]
        public void When_the_server_cannot_be_reached_every_step_fails_into_the_log_and_the_sync_still_completes()
        {
            SignIn();
            Synchronize();
            NewDeficiency("Cracked tile", NewPhoto("#8b4513", "photo.jpg")); // its photo is counted as failed when the deficiency is
            // Stopping the harness's own server makes every request of the next sync fail.
            Server.StopAsync().GetAwaiter().GetResult();

            Phone.Tap("SynchronizeButton");
            Phone.Tap("Start Syncing");
            Assert.Equal("Your data failed to synchronize properly. See what went wrong below.", Phone.OpenDialog?.Message);
            Phone.Answer("OK");
            var log = Phone.Rows("ErrorListView").Select(r => PrileLix.Device.Phone.RowTexts(r).Single()).ToList();
            // Each log entry is compared only up to its " - " separator, so this checks the order
            // of the failed steps, with the deficiency upload last.
            Assert.Equal(new[] { "Failed to get employees", "Failed to get jobs", "Failed to get My Forms", "Failed to get form templates", "Failed to upload deficiencies" },
                log.Select(l => l.Substring(0, l.IndexOf(" - "))));
            Assert.True(Phone.Find<Button>("SyncButton").IsEnabled && !Settings.IsSyncPageBusy());
            // The deficiency that failed to upload stays pending for the next sync.
            Assert.Equal(1, CDeficiency.GetNumberOfDeficienciesToUpload());
        }

        [Fact]
        public void The_background_sync_runs_only_in_the_background_online_signed_in_and_while_no_sync_page_is_busy()
        {
            SignIn();
            Synchronize();
            NewDeficiency("Loose handrail");
            int runs = 0;
            MessagingCenter.Subscribe<CSynchronize>(this, "SyncingCompleteCommand", s => runs++);
            try
            {
                Assert.Equal(new[] { "CSynchronize" }, Phone.RunJobs()); // in the foreground: nothing
                Phone.Sleep();
                Phone.Network(false);
                Assert.Empty(Phone.RunJobs());
                Phone.Network(true);
                // While the sync page is marked busy, the job runs without syncing: no completion
                // message arrives and the deficiency stays pending.
                Settings.SetIsSyncPageBusy(true);
                Phone.RunJobs();
                Assert.Equal((0, 1), (runs, CDeficiency.GetNumberOfDeficienciesToUpload()));

                Settings.SetIsSyncPageBusy(false);
                Phone.RunJobs();
                // runs is only required to be positive, not exactly one.
                Assert.True(runs > 0);
                Assert.Equal(0, CDeficiency.GetNumberOfDeficienciesToUpload());
                Assert.Contains(ServerGet("Punchlist/GetProject?Job=24-1001")["Deficiencies"], d => (string)d["Title"] == "Loose handrail");
                // The background sync never shows an alert.
                Assert.Empty(Phone.Dialogs);

                // After resuming, the menu counts again and the upload has cleared the deficiency
                // count.
                Phone.Resume(); // the menu counts again
                Assert.Equal("Punchlist", Phone.Find<Button>("PunchlistButton").Text);
                // Signed out, it does nothing.
                Phone.Tap("AppVersionLabel");
                Phone.Tap("Logout");
                Phone.Answer("OK");
                Phone.Sleep();
                // The count is reset so that only runs after logout are measured.
                runs = 0;
                Phone.RunJobs();
                Assert.Equal(0, runs);
            }
            finally { MessagingCenter.Unsubscribe<CSynchronize>(this, "SyncingCompleteCommand"); }
        }

        // ================= helpers =================

        // Synchronizes from the menu and goes back to it.
        void Synchronize()
        {
            Phone.Tap("SynchronizeButton");
            Phone.Tap("Start Syncing");
            // The success alert is asserted here, so a failed sync fails the calling test instead
            // of leaving the app on the sync page.
            Assert.Equal(Synchronized, Phone.OpenDialog?.Message);
            Phone.Answer("OK");
            Phone.Tap("Go to Home Screen");
        }

        // A new deficiency on 24-1001 (with a photo from the gallery), saved, back on the menu.
        void NewDeficiency(string title, string photo = null)
        {
            Phone.Tap("PunchlistButton");
            // The job picker opens only when the app asks for a job; 24-1001 is picked then.
            if (Phone.TopPage is JobListPage) Phone.Select("JobsListView", "24-1001");
            Phone.Tap("New Deficiency");
            Phone.Type("TitleEntry", title);
            if (photo != null)
            {
                // The file is handed to the phone before the gallery button is tapped, so the
                // picker returns it.
                Phone.HandPhoto(photo);
                Phone.Tap("PickPhotoFromLibraryButton");
            }
            Phone.Tap("SaveButton");
            // Dismisses the alert that confirms the save before going back to the menu.
            Phone.Answer("OK");
            Phone.Back();
        }

        string Text(string label) => Phone.Find<Label>(label).Text;

        // The login icon beside the version in the menu's title bar.
        Label LoginIcon() => ((Grid)Phone.Find<Label>("AppVersionLabel").Parent).Children.OfType<Label>().Last();

        /// <summary>
        /// Rows are compared by the bound job's number, not by their display text.
        /// </summary>
        List<string> Jobs() => Phone.Rows("JobsListView").Select(r => ((CJob)r.BindingContext).JobNumber).ToList();

        // Serves the shipped data with other Android app versions, in place of the test's server.
        WebApplication ServeVersions(string minimum, string latest)
        {
            // The running server is stopped first so that the new one can take the same ApiUrl
            // port.
            Server.StopAsync().GetAwaiter().GetResult();
            var data = (JObject)J.Parse(File.ReadAllText(ServerHost.DefaultDataFile));
            // Single() requires exactly one Android entry in the default data.
            var android = data["AppVersions"].Single(v => (string)v["Platform"] == "Android");
            android["MinimumVersion"] = minimum;
            android["LatestVersion"] = latest;
            // The edited data is written inside the test's data folder, so it is deleted with that
            // folder at disposal.
            string file = Path.Combine(DataDirectory, "data.json");
            File.WriteAllText(file, data.ToString());
            return ServerHost.Start(ApiUrl, file);
        }
    }
}
