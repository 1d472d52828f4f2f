/*
 * Runs once when the module loads to record the application's folder in the process environment
 * and then make sure the Windows App SDK runtime is loaded, before any other code in the assembly
 * runs.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

#pragma warning disable CS8600 // Converting null literal or possible null value to non-nullable type.
#pragma warning disable CS8603 // Possible null reference return.
#pragma warning disable CS8618 // Non-nullable variable must contain a value when exiting constructor. Consider declaring as nullable.

#pragma warning disable CA1060
#pragma warning disable CA1401 // PInvoke method should not be visible
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'NativeMethods.WindowsAppRuntime_EnsureIsLoaded()' is unsupported on: 'android', 'browser', 'ios', 'maccatalyst', 'tvos'

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    internal class AutoInitialize
    {
        /// <summary>
        /// ModuleInitializer makes the runtime call this before any other code in the module, so
        /// the runtime is loaded before any WinUI type is touched.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }

    }
}

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }

    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // The variable is set first so it is already in the environment when the load call
            // runs, and BaseDirectory is the folder holding the app's assemblies.
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
