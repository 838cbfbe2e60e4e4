// Stand-in for System.Security.Principal.WindowsIdentity, whose User Mono leaves unimplemented.
// MELVOLIN.exe and MELVOLIN.BrowserHost.exe compile it only when they are not built on Windows.
// Being in JALNETIX.Browser, it is found before the framework's type, so BrowserBridge.cs and
// Browser.cs stay as they are.
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace JALNETIX.Browser
{
    sealed class WindowsIdentity
    {
        [DllImport("libc")]
        static extern uint getuid();

        public static WindowsIdentity GetCurrent() => new WindowsIdentity();

        /// <summary>The current Unix user, as the SID that Samba gives it: S-1-22-1-uid.</summary>
        public SecurityIdentifier User => new SecurityIdentifier("S-1-22-1-" + getuid());
    }
}
