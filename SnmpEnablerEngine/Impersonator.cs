/*
 * Logs on as the given user and makes the current thread run as that user until Dispose reverts
 * it. Wrap it in a using block so the thread reverts even when the work throws.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SnmpEnablerEngine
{
    /// <summary>
    /// Logs on with the given credentials and impersonates that user until disposed
    /// </summary>
    public class Impersonator : IDisposable
    {
        // an interactive logon checks the password and keeps the credentials for the remote hosts
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        private IntPtr _token = IntPtr.Zero;
        private WindowsImpersonationContext _context;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public Impersonator(string domain, string login, string password)
        {
            // An empty domain is passed to LogonUser as null rather than as an empty string.
            if (!LogonUser(login, string.IsNullOrEmpty(domain) ? null : domain, password,
                LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out _token))
            {
                // GetLastWin32Error is meaningful because the import sets SetLastError; the code
                // gives the logon failure reason.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                _context = WindowsIdentity.Impersonate(_token);
            }
            catch
            {
                // A throwing constructor never reaches Dispose, so the token is closed here before
                // rethrowing.
                CloseHandle(_token);
                throw;
            }
        }

        public void Dispose()
        {
            // Reverts before closing the token, and resetting both fields makes a second Dispose
            // do nothing.
            if (_context != null)
            {
                _context.Undo();
                _context = null;
            }
            if (_token != IntPtr.Zero)
            {
                CloseHandle(_token);
                _token = IntPtr.Zero;
            }
        }
    }
}
