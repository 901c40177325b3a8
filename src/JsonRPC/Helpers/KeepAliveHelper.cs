/*
 * Decides whether keep-alive is required by checking, on Windows only, whether a fixed service key
 * exists under HKEY_LOCAL_MACHINE. Every other outcome yields false, including other platforms and
 * any exception.
 */
namespace Torritix.RPC.Management.JsonRPC.Helpers
{
    using Microsoft.Win32;
    using System.Diagnostics;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Keep alive helper class
    /// </summary>
    public static class KeepAliveHelper
    {
        #region Private member variables

        private const string DDPE_KEY = "SYSTEM\\CurrentControlSet\\Services\\CmgShieldFFE";
        #endregion

        #region Public methods

        /// <summary>
        /// To check is keep alive required or not
        /// </summary>
        /// <returns>
        /// Returns true or false
        /// </returns>
        public static bool IsKeepAliveRequired(TraceSource TraceSource = null)
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // OpenSubKey returns null when the key is absent, so null means keep-alive is
                    // not required. The using block disposes the handle once the answer is known.
                    using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(DDPE_KEY))
                    {
                        TraceSource?.TraceEvent(TraceEventType.Information, 1, $"{nameof(IsKeepAliveRequired)}: {registryKey != null}.");
                        return registryKey != null;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Failures such as denied registry access are traced at Information level rather
                // than rethrown, and fall through to false.
                TraceSource?.TraceEvent(TraceEventType.Information, 1, $"{nameof(IsKeepAliveRequired)}:Unexpected exception thrown - {ex.Message}");
            }
            return false;
        }

        #endregion
    }
}
