// Stand-in for Xamarin.Android's runtime pieces and small Android types the head calls: Android.Runtime
// (JniHandleOwnership, ResourceIdManager, GeneratedEnum), Android.OS.Bundle, Android.Graphics.Color,
// Android.Resource ids and Android.Util exceptions.
using System;

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
        DoNotRegister = 16,
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    // Called by the static constructors of the generated Resource classes. Xamarin.Android renumbers there
    // the ids of referenced library projects; this phone has no library resources, so the ids the head's
    // Resource class holds are final and there is nothing to renumber (it runs once, like the real one).
    public static class ResourceIdManager
    {
        static bool idsUpdated;

        public static void UpdateIdValues()
        {
            if (idsUpdated) return;
            idsUpdated = true;
        }
    }
}

namespace Android.OS
{
    // The saved-instance state: the phone hands an empty one to OnSaveInstanceState and none (null) to
    // OnCreate, as a freshly started process has none. Nothing in the head reads or writes one.
    public sealed class Bundle : Java.Lang.Object { }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        public Color(int argb) { this.argb = argb; }

        public int ToArgb() => argb;

        public static Color Black => new Color(unchecked((int)0xFF000000));

        public override string ToString() => "#" + argb.ToString("X8");
    }
}

namespace Android
{
    // android.R: the framework's own resource ids.
    public sealed class Resource
    {
        Resource() { }

        public sealed class Id
        {
            Id() { }

            // android.R.id.home: the toolbar's up (navigation) button.
            public const int Home = 16908332;
        }
    }
}

namespace Android.Util
{
    public class AndroidRuntimeException : Java.Lang.RuntimeException
    {
        public AndroidRuntimeException(string message) : base(message) { }
    }

    public class SuperNotCalledException : AndroidRuntimeException
    {
        public SuperNotCalledException(string message) : base(message) { }
    }
}
