/*
 * Runs an async callback under the Windows identity of a given account. An interactive logon is
 * tried first. If that fails, a new-credentials logon is tried, which keeps the local identity and
 * uses the credentials only for outbound connections. The token is disposed when the callback
 * finishes or throws.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;

namespace PelreRex
{
    public static class Impersonate
    {
        const int LOGON32_LOGON_INTERACTIVE = 2; //  interactive logon
        const int LOGON32_LOGON_NETWORK = 3; //  network logon
        const int LOGON32_LOGON_BATCH = 4; //  batch logon
        const int LOGON32_LOGON_SERVICE = 5; //   services logon
        const int LOGON32_LOGON_UNLOCK = 7; //  Unlock workstation
        const int LOGON32_LOGON_NETWORK_CLEARTEXT = 8; // network logon with cleartext credentials
        const int LOGON32_LOGON_NEW_CREDENTIALS = 9; // caller can authenticate outbound connections as different user
        const int LOGON32_PROVIDER_DEFAULT = 0;
        const int LOGON32_PROVIDER_WINNT35 = 1;
        const int LOGON32_PROVIDER_WINNT40 = 2;
        const int LOGON32_PROVIDER_WINNT50 = 3;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(string Username, string Domain, string Password, int LogonType, int LogonProvider, out SafeAccessTokenHandle Token);

        /// <summary>
        /// On any platform other than Windows this returns at once without calling fn. Otherwise fn
        /// is awaited inside the impersonated context, and its exceptions reach the caller after
        /// the token has been released.
        /// </summary>
        public static async Task RunAsync(string user, string domain, string password, Func<Task> fn)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                SafeAccessTokenHandle token = SafeAccessTokenHandle.InvalidHandle;
                try
                {
                    if (!LogonUser(user, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token))
                    {
                        // The fallback runs only after the interactive logon fails, so the error
                        // code read in the message below comes from this second call. Failure of
                        // both calls throws Win32Exception.
                        if (!LogonUser(user, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out token))
                        {
                            throw new System.ComponentModel.Win32Exception($"Personificare esuata pentru '{domain}\\{user}'; " + Marshal.GetLastWin32Error().ToString());
                        }
                    }
                    await WindowsIdentity.RunImpersonatedAsync(token, fn);
                }
                finally
                {
                    token?.Dispose();
                }
            }
        }
    }
}
