/*
 * Implements the shared file service on Android, keeping app files under a root folder inside the
 * app-specific external files directory. GetExternalRootPath creates and returns that root, and
 * GetExternalFilePath, SaveExternalFileAsync, the three-argument CopyFile and OpenPdf build their
 * paths on it, while the other methods take full paths from the caller. Files meant for other apps
 * are exposed as FileProvider content URIs so viewers launched by intent can read them. The write,
 * copy, create and delete operations catch every exception and report false, or for
 * DeleteDirectory do nothing, instead of throwing.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Android.Webkit;
using AndroidX.Core.Content;
using Java.IO;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(PrileLix.Droid.FileUtility_Droid))]
namespace PrileLix.Droid
{
    class FileUtility_Droid : PrileLix.DependencyServices.IFileUtility
    {

        /// <summary>
        /// Both branches first resolve to root/FolderName/FileName, e.g. 12.pdf in Documents gives
        /// root/Documents/12.pdf. With IsFileForExternalUse that file becomes a content URI string
        /// under the authority Settings.PACKAGE_NAME plus .fileprovider; otherwise the plain path
        /// is returned.
        /// </summary>
        public string GetExternalFilePath(string FileName, string FolderName, bool IsFileForExternalUse)
        {
            string AbsoluteFilePath = "";

            if (IsFileForExternalUse)
            {
                AbsoluteFilePath = FileProvider.GetUriForFile(Application.Context, Settings.PACKAGE_NAME + ".fileprovider", new Java.IO.File(Path.Combine(GetExternalRootPath(), FolderName + "/" + FileName))).ToString();
            }
            else
            {
                AbsoluteFilePath = Path.Combine(GetExternalRootPath(), FolderName + "/" + FileName);
            }

            return AbsoluteFilePath;
        }


        /// <summary>
        /// Mkdirs is a no-op when the folder already exists, so every call guarantees the root
        /// exists before its path is returned.
        /// </summary>
        public string GetExternalRootPath()
        {
            Java.IO.File RootDirectory = new Java.IO.File(new Java.IO.File(Application.Context.GetExternalFilesDir(null).AbsolutePath), Settings.GetRootDirectoryFolderName());

            RootDirectory.Mkdirs();

            string ExternalRootPath = Application.Context.GetExternalFilesDir(null).AbsolutePath + "/" + Settings.GetRootDirectoryFolderName();

            return ExternalRootPath;
        }

        /// <summary>
        /// A null or empty Folder writes straight into the root; otherwise the subfolder and any
        /// missing parents are created first.
        /// </summary>
        public async Task<bool> SaveExternalFileAsync(string FileName, string Folder, byte[] Data)
        {
            try
            {
                Java.IO.File ExternalFolder = new Java.IO.File(GetExternalRootPath());
                Java.IO.File InternalFolder = ExternalFolder;

                if (!String.IsNullOrEmpty(Folder))
                {
                    InternalFolder = new Java.IO.File(ExternalFolder, Folder);
                    InternalFolder.Mkdirs();
                }

                using (var FileToSave = new Java.IO.File(InternalFolder, FileName))
                {
                    // CreateNewFile does nothing if the file exists, and FileOutputStream then
                    // truncates it, so an existing file is overwritten.
                    FileToSave.CreateNewFile();

                    using (var outputStream = new FileOutputStream(FileToSave))
                    {
                        await outputStream.WriteAsync(Data);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same write as SaveExternalFileAsync but for a full path, creating its parent directories
        /// first; Result becomes true only after the write completes.
        /// </summary>
        public async Task<bool> SaveFileAsync(string FilePath, byte[] FileByteArray)
        {
            bool Result = false;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));

                using (var FileToSave = new Java.IO.File(FilePath))
                {
                    FileToSave.CreateNewFile();

                    using (var OutputStream = new FileOutputStream(FileToSave))
                    {
                        await OutputStream.WriteAsync(FileByteArray);

                        Result = true;
                    }
                }
            }
            catch (Exception)
            {
                Result = false;
            }

            return Result;
        }

        /// <summary>
        /// The old file is deleted first because Files.Copy from a stream fails when the target
        /// exists and no replace option is given. If the copy then fails, false is returned with
        /// the old file already gone.
        /// </summary>
        public async Task<bool> OverwriteFileAsync(string CompleteFilePath, byte[] FileByteArray)
        {
            bool Result = false;

            try
            {
                var CompleteFilePath_Path = Java.Nio.FileNio.Paths.Get(CompleteFilePath);
                Java.Nio.FileNio.Files.DeleteIfExists(CompleteFilePath_Path);
                Java.Nio.FileNio.Files.Copy(new MemoryStream(FileByteArray), CompleteFilePath_Path);
                Result = true;
            }
            catch (Exception)
            {
                Result = false;
            }

            return Result;
        }

        /// <summary>
        /// The boolean from Mkdirs is ignored, so true means only that no exception was thrown.
        /// </summary>
        public bool CreateDirectory(string ParentPath, string DirectoryName)
        {
            bool Response = false;

            try
            {
                new Java.IO.File(ParentPath, DirectoryName).Mkdirs();

                Response = true;
            }
            catch (Exception)
            {
                Response = false;
            }

            return Response;
        }

        /// <summary>
        /// Returns false without launching anything when root/Documents/DocumentID.pdf is missing;
        /// e.g. DocumentID 42 checks root/Documents/42.pdf.
        /// </summary>
        public bool OpenPdf(int DocumentID)
        {
            string AuthorizedURL = GetExternalFilePath(DocumentID.ToString() + ".pdf", "Documents", true);

            string MimeType = "application/pdf";

            Android.Net.Uri pdfPath = Android.Net.Uri.Parse(AuthorizedURL);

            bool IsDocumentOnDevice = new Java.IO.File(Path.Combine(GetExternalRootPath(), "Documents/" + DocumentID.ToString() + ".pdf")).Exists();

            if (IsDocumentOnDevice == false)
            {
                return false;
            }

            Intent ReferenceDocumentIntent = new Intent(Intent.ActionView);
            ReferenceDocumentIntent.SetDataAndType(pdfPath, MimeType);
            // NewTask is required because the activity is started from the application context;
            // GrantReadUriPermission lets the viewer read the content URI.
            ReferenceDocumentIntent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearWhenTaskReset);
            ReferenceDocumentIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
            Android.App.Application.Context.StartActivity(ReferenceDocumentIntent);

            return true;
        }

        /// <summary>
        /// FilePath must lie inside a directory the FileProvider shares, or GetUriForFile throws
        /// before the existence check runs.
        /// </summary>
        public bool OpenFile(string FilePath, string MimeType)
        {
            string AuthorizedURL = Application.Context.ApplicationContext.PackageName + ".fileprovider";

            Android.Net.Uri FileUri = FileProvider.GetUriForFile(Application.Context, AuthorizedURL, new Java.IO.File(FilePath));

            if (new Java.IO.File(FilePath).Exists() == false)
            {
                return false;
            }

            Intent OpenPDFIntent = new Intent(Intent.ActionView);
            OpenPDFIntent.SetDataAndType(FileUri, MimeType);
            OpenPDFIntent.SetFlags(ActivityFlags.NewTask | ActivityFlags.NoHistory | ActivityFlags.ClearWhenTaskReset | ActivityFlags.GrantReadUriPermission);
            Application.Context.StartActivity(OpenPDFIntent);

            return true;
        }

        public bool DeleteFile(string FilePath)
        {
            bool DeleteSucessful = false;

            try
            {
                // Java File.Delete returns false instead of throwing when the file is missing or
                // cannot be removed.
                DeleteSucessful = new Java.IO.File(FilePath).Delete();
            }
            catch (Exception)
            {

            }

            return DeleteSucessful;
        }

        /// <summary>
        /// Only files directly inside FilePath are deleted; Directory.Delete is non-recursive, so
        /// any remaining subdirectory makes it throw and the directory stays.
        /// </summary>
        public void DeleteDirectory(string FilePath)
        {
            try
            {
                foreach (string FileInDirectory in Directory.GetFiles(FilePath, "*"))
                {
                    System.IO.File.Delete(FileInDirectory);
                }

                Directory.Delete(FilePath);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Copies into root/NewFolder/NewFileName, creating the folder and overwriting any existing
        /// file.
        /// </summary>
        public bool CopyFile(string ExistingFilePath, string NewFileName, string NewFolder)
        {
            bool Result = true;

            try
            {
                string NewFilePath = GetExternalFilePath(NewFileName, NewFolder, false);

                Directory.CreateDirectory(Path.GetDirectoryName(NewFilePath));

                System.IO.File.Copy(ExistingFilePath, NewFilePath, true);
            }
            catch (Exception)
            {
                Result = false;
            }

            return Result;
        }

        public bool CopyFile(string ExistingFilePath, string NewFilePath)
        {
            bool Result = true;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(NewFilePath));

                System.IO.File.Copy(ExistingFilePath, NewFilePath, true);
            }
            catch (Exception)
            {
                Result = false;
            }

            return Result;
        }

        public bool DoesFileExist(string FilePath)
        {
            return new Java.IO.File(FilePath).Exists();
        }

        public void SetSkipBackupAttribute(string FilePath, bool Value) { }

        /// <summary>
        /// Blank names or names without a dot give an empty string; e.g. Report.PDF gives pdf, then
        /// application/pdf. MimeTypeMap returns null for unknown extensions.
        /// </summary>
        public string GetMimeType(string FileName)
        {
            if (String.IsNullOrWhiteSpace(FileName) || FileName.Contains(".") == false)
            {
                return "";
            }

            string Extension = Path.GetExtension(FileName).TrimStart('.').ToLowerInvariant();
            return MimeTypeMap.Singleton.GetMimeTypeFromExtension(Extension);
        }
    }
}
