// Stand-in for the SDK's Windows helpers: the signature check, the session user's token, and the Win32 calls
// that find the console session and start a process as its user. There is no Windows session or impersonation
// on this machine: the host's side sets the active console session, and the process is started as this user.
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;

namespace Torritix.GalveVex.Sdk.Common.Utilities.Helpers
{
    public static class SignatureValidator
    {
        /// <exception cref="FileNotFoundException">the file is not there</exception>
        public static void ValidateAnySignature(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("no file to validate the signature of", path);
            }
        }
    }

    public static class PInvoke
    {
        public struct STARTUPINFO
        {
            public int cb;
        }

        public struct SECURITY_ATTRIBUTES
        {
        }

        public struct PROCESS_INFORMATION
        {
            public int ProcessId;
        }

        public static class Kernel32
        {
            public const uint NoConsoleSessionId = 0xFFFFFFFF;

            /// <summary>
            /// The console session that a user is logged on to, set by the host's side
            /// </summary>
            public static uint ActiveConsoleSessionId { get; set; } = NoConsoleSessionId;

            public static uint WTSGetActiveConsoleSessionId() => ActiveConsoleSessionId;
        }

        public static class Advapi32
        {
            public static bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
                ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles,
                uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
                out PROCESS_INFORMATION lpProcessInformation)
            {
                lpProcessInformation = default;
                try
                {
                    // hToken, the flags, the environment and the directory are ignored;
                    // CreateProcessAsUser in Windows uses them.
                    using var process = Process.Start(lpCommandLine.Trim('"'));
                    // Only ProcessId is filled, while the Windows call also returns process and
                    // thread handles that need closing.
                    lpProcessInformation.ProcessId = process.Id;
                    return true;
                }
                catch (Win32Exception ex)
                {
                    Marshal.SetLastPInvokeError(ex.NativeErrorCode);
                    return false;
                }
            }
        }
    }
}

namespace Torritix.GalveVex.Common.Utilities.UserSession
{
    public static class UserImpersonator
    {
        /// <summary>
        /// A handle that stands for the token of the user logged on to the session
        /// </summary>
        /// <exception cref="Win32Exception">no user is logged on to the session</exception>
        public static IntPtr GetTokenFromSession(uint sessionId, bool elevated) =>
            IsUserLoggedOn ? (IntPtr)sessionId : throw new Win32Exception(1008, "no user is logged on to the session");

        /// <summary>
        /// Whether a user is logged on to the console session, set by the host's side
        /// </summary>
        public static bool IsUserLoggedOn { get; set; } = true;

        public static (IntPtr token, PInvoke.SECURITY_ATTRIBUTES sa) DuplicateToken(IntPtr token)
        {
            return (token, new PInvoke.SECURITY_ATTRIBUTES());
        }
    }
}
