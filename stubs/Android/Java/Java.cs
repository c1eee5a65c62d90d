// Stand-in for the Java API bound by Xamarin.Android (Java.Lang.Object, Java.IO files and streams, Java.Nio
// files) as the head calls it: real file operations on the paths given, with Java's answers and exceptions.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Runtime;

namespace Java.Lang
{
    // Base of every bound Java type. There is no Java VM behind it: the handle is always zero.
    public class Object : IDisposable
    {
        public Object() { }
        public Object(IntPtr handle, JniHandleOwnership transfer) { Handle = handle; }

        public IntPtr Handle { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases nothing in this stub, unlike Xamarin.Android, where disposing a bound object
        /// drops its reference to the Java object.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }
    }

    // java.lang.Throwable and java.lang.Exception are .NET exceptions in Xamarin.Android.
    public class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
        public Throwable(string message, System.Exception inner) : base(message, inner) { }
    }

    public class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
        public Exception(string message, System.Exception inner) : base(message, inner) { }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message) { }
    }

    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message) { }
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message) { }
        public IOException(string message, System.Exception inner) : base(message, inner) { }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message) { }
    }

    // java.io.File: a path; every query and operation goes to the real file system.
    public class File : Java.Lang.Object
    {
        readonly string path;

        public File(string pathname)
        {
            if (pathname == null) throw new ArgumentNullException(nameof(pathname));
            path = Normalize(pathname);
        }

        public File(File parent, string child) : this(parent == null ? child : Join(parent.path, child)) { }

        public File(string parent, string child) : this(parent == null ? child : Join(Normalize(parent), child)) { }

        static string Join(string parent, string child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (parent.Length == 0) return "/" + child.TrimStart('/');
            return parent.TrimEnd('/') + "/" + child.TrimStart('/');
        }

        // Java drops duplicate and trailing separators.
        static string Normalize(string p)
        {
            p = p.Replace('\\', '/');
            while (p.Contains("//")) p = p.Replace("//", "/");
            if (p.Length > 1 && p.EndsWith("/")) p = p.TrimEnd('/');
            return p;
        }

        public string Path => path;

        public string AbsolutePath => path.StartsWith("/") ? path : System.IO.Path.GetFullPath(path.Length == 0 ? "." : path).Replace('\\', '/');

        public string Name
        {
            get
            {
                int slash = path.LastIndexOf('/');
                return slash < 0 ? path : path.Substring(slash + 1);
            }
        }

        // The empty path names no file (Java: it exists not, though its absolute path is the working directory).
        public bool IsDirectory => path.Length > 0 && Directory.Exists(AbsolutePath);

        public bool IsFile => path.Length > 0 && System.IO.File.Exists(AbsolutePath);

        public bool Exists() => IsFile || IsDirectory;

        // Creates the directory and any missing parents; false when nothing was created.
        public bool Mkdirs()
        {
            if (Exists()) return false;
            try
            {
                Directory.CreateDirectory(AbsolutePath);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        // Creates an empty file if none exists; false when it already exists; IOException when it cannot.
        public bool CreateNewFile()
        {
            var full = AbsolutePath;
            if (Exists()) return false;
            var parent = System.IO.Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                throw new IOException("No such file or directory");
            try
            {
                using (new FileStream(full, FileMode.CreateNew, FileAccess.Write)) { }
                return true;
            }
            catch (System.IO.IOException) when (Exists())
            {
                return false;
            }
            catch (UnauthorizedAccessException e)
            {
                throw new IOException("Permission denied", e);
            }
        }

        // Deletes a file or an empty directory.
        public bool Delete()
        {
            var full = AbsolutePath;
            try
            {
                if (System.IO.File.Exists(full)) { System.IO.File.Delete(full); return true; }
                if (Directory.Exists(full))
                {
                    if (Directory.EnumerateFileSystemEntries(full).Any()) return false;
                    Directory.Delete(full);
                    return true;
                }
            }
            catch (System.Exception) { }
            return false;
        }

        // The files and directories in this directory; null when this is not a directory.
        public File[] ListFiles()
        {
            var full = AbsolutePath;
            if (!Directory.Exists(full)) return null;
            // Entries are sorted by ordinal name here, whereas Java's listFiles promises no
            // particular order.
            return Directory.EnumerateFileSystemEntries(full).OrderBy(e => e, StringComparer.Ordinal)
                .Select(e => new File(this, System.IO.Path.GetFileName(e))).ToArray();
        }

        public override string ToString() => path;
    }

    public abstract class OutputStream : Java.Lang.Object
    {
        public abstract void Write(byte[] buffer);

        public virtual Task WriteAsync(byte[] buffer) => Task.Run(() => Write(buffer));

        public virtual void Close() { }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }

    // java.io.FileOutputStream: opens (creating or truncating) the file for writing.
    public class FileOutputStream : OutputStream
    {
        FileStream stream;

        public FileOutputStream(File file)
        {
            var full = file.AbsolutePath;
            if (Directory.Exists(full)) throw new FileNotFoundException(full + ": open failed: EISDIR (Is a directory)");
            try
            {
                stream = new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            catch (DirectoryNotFoundException)
            {
                throw new FileNotFoundException(full + ": open failed: ENOENT (No such file or directory)");
            }
            catch (UnauthorizedAccessException)
            {
                throw new FileNotFoundException(full + ": open failed: EACCES (Permission denied)");
            }
        }

        FileStream Stream => stream ?? throw new IOException("Stream Closed");

        public override void Write(byte[] buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            Stream.Write(buffer, 0, buffer.Length);
        }

        public override async Task WriteAsync(byte[] buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            await Stream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
        }

        public override void Close()
        {
            stream?.Dispose();
            stream = null;
        }
    }
}

namespace Java.Nio.FileNio
{
    // java.nio.file.Path (its text is ToString()).
    public interface IPath { }

    // Options of Files.Copy (none is used by the head).
    public interface ICopyOption { }

    public class FileSystemException : Java.IO.IOException
    {
        public FileSystemException(string file) : base(file) { File = file; }
        public string File { get; }
    }

    public class FileAlreadyExistsException : FileSystemException
    {
        public FileAlreadyExistsException(string file) : base(file) { }
    }

    public class NoSuchFileException : FileSystemException
    {
        public NoSuchFileException(string file) : base(file) { }
    }

    public class DirectoryNotEmptyException : FileSystemException
    {
        public DirectoryNotEmptyException(string dir) : base(dir) { }
    }

    public static class Paths
    {
        public static IPath Get(string first, params string[] more)
        {
            if (first == null) throw new ArgumentNullException(nameof(first));
            var joined = string.Join("/", new[] { first }.Concat(more ?? Array.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)));
            return new UnixPath(joined);
        }

        sealed class UnixPath : IPath
        {
            readonly string path;
            public UnixPath(string path)
            {
                path = path.Replace('\\', '/');
                while (path.Contains("//")) path = path.Replace("//", "/");
                if (path.Length > 1) path = path.TrimEnd('/');
                this.path = path;
            }
            public override string ToString() => path;
        }
    }

    public static class Files
    {
        static string Full(IPath path) => System.IO.Path.GetFullPath(path.ToString());

        // Deletes the file (or empty directory) if it exists; true when it was deleted.
        public static bool DeleteIfExists(IPath path)
        {
            var full = Full(path);
            if (System.IO.File.Exists(full)) { System.IO.File.Delete(full); return true; }
            if (Directory.Exists(full))
            {
                if (Directory.EnumerateFileSystemEntries(full).Any()) throw new DirectoryNotEmptyException(path.ToString());
                Directory.Delete(full);
                return true;
            }
            return false;
        }

        // Copies all bytes of the stream into a new file; the file must not exist yet.
        public static long Copy(Stream @in, IPath target, params ICopyOption[] options)
        {
            if (@in == null) throw new ArgumentNullException(nameof(@in));
            var full = Full(target);
            // The copy options are ignored, so an existing target always throws here, unlike
            // Java's Files.copy, which replaces it when REPLACE_EXISTING is given.
            if (System.IO.File.Exists(full) || Directory.Exists(full)) throw new FileAlreadyExistsException(target.ToString());
            var parent = System.IO.Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)) throw new NoSuchFileException(target.ToString());
            using (var output = new FileStream(full, FileMode.CreateNew, FileAccess.Write))
            {
                @in.CopyTo(output);
                return output.Length;
            }
        }
    }
}
