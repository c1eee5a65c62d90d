/*
 * Contract for a per-platform file service that covers paths, saving and copying bytes or files,
 * directories, opening files, deletion, existence checks, a backup flag and MIME lookup. Most
 * members return bool or Task<bool>, and each platform implementation defines what those values
 * mean.
 */
using System.Threading.Tasks;

namespace PrileLix.DependencyServices
{
    public interface IFileUtility
    {
        string GetExternalFilePath(string FileName, string FolderName, bool IsFileForExternalUse);

        string GetExternalRootPath();

        Task<bool> SaveExternalFileAsync(string FileName, string Folder, byte[] Data);

        Task<bool> SaveFileAsync(string FilePath, byte[] FileByteArray);

        Task<bool> OverwriteFileAsync(string CompleteFilePath, byte[] FileByteArray);

        bool CreateDirectory(string ParentPath, string DirectoryName);

        bool OpenPdf(int DocumentID);

        bool OpenFile(string FilePath, string MimeType);

        bool DeleteFile(string FilePath);

        void DeleteDirectory(string FilePath);

        /// <summary>
        /// Two CopyFile overloads: this one takes a new file name and a folder, and the next takes
        /// a complete destination path.
        /// </summary>
        bool CopyFile(string ExistingFilePath, string NewFileName, string NewFolder);

        bool CopyFile(string ExistingFilePath, string NewFilePath);

        bool DoesFileExist(string FilePath);

        void SetSkipBackupAttribute(string FilePath, bool Value);

        string GetMimeType(string FileName);
    }
}
