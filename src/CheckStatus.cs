using System.ServiceProcess;
using System.Security.Principal;
using System.Windows.Forms;
using System.Management;
using System.IO.Compression;

namespace MTRTroubleshooter
{
    /// <summary>
    /// Result of one diagnostic check: passed, warning, failed or informational.
    /// </summary>
    public enum CheckStatus { Pass, Warning, Fail, Info }
}
