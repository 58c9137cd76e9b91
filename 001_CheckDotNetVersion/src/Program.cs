using System;

namespace CheckDotNetVersion
{
    /// <summary>
    /// Prints one line for each SystemInfoProvider getter: its label and the display string it
    /// returned, followed by the exception's message where the getter passed one out.
    /// </summary>
    internal class Program
    {
        private delegate string SystemInfoGetter(out Exception exception);

        private static void Main()
        {
            Print(".NET Framework", SystemInfoProvider.GetLatestDotNetFrameworkVersion);
            Print("IIS", SystemInfoProvider.GetIisVersion);
            Print("Computer", SystemInfoProvider.GetComputerName);
            Print("User", SystemInfoProvider.GetUserName);
            Print("Administrator", SystemInfoProvider.IsUserAdministrator);
            Print("Operating system", SystemInfoProvider.GetOperatingSystem);
            Print("Windows Server", SystemInfoProvider.IsWindowsServer);
        }

        private static void Print(string label, SystemInfoGetter getter)
        {
            Exception exception;
            string value = getter(out exception);
            Console.WriteLine(label + ": " + value + (exception != null ? " (" + exception.Message + ")" : ""));
        }
    }
}
