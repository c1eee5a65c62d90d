/*
 * Static device helpers built on Xamarin.Essentials: a description string of the device, an
 * internet-reachability check, and a shared flag that pages use to keep OnAppearing from running
 * more than once.
 */
using Xamarin.Essentials;

namespace PrileLix.Utility
{
    public static class CDevice
    {
        //-------------------------------------------------------------------------------
        // Used to prevent multiple executions of OnAppearing
        //-------------------------------------------------------------------------------
        public static bool IsOnAppearingAllowedToExecute = true;


        //-------------------------------------------------------------------------------
        // GetDeviceInformation
        //-------------------------------------------------------------------------------
        public static string GetDeviceInformation()
        {
            // Gives the platform, OS version and model separated by single spaces, for example
            // "Android 10 Pixel 3".
            string DeviceInformation = DeviceInfo.Platform.ToString() + " " + DeviceInfo.VersionString + " " + DeviceInfo.Model;
            return DeviceInformation;
        }


        //-------------------------------------------------------------------------------
        // IsDeviceConnectedToInternet
        //-------------------------------------------------------------------------------
        public static bool IsDeviceConnectedToInternet()
        {
            // Only full internet access counts. Constrained, local-only or unknown access all
            // return false.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                return true;
            }
            return false;
        }
    }
}
