/*
 * Prepares the machine for a program at a fixed path under the 32-bit Program Files folder. It
 * reserves an HTTP URL namespace on port 43731, adds inbound firewall rules, and creates a shared
 * folder under the common application data folder that the Everyone group may modify. Main runs
 * each step as a separate external command or filesystem call, in its own try block, so one
 * failure never stops the later steps. Launched processes are never awaited, so their exit codes
 * are ignored and they may overlap.
 */
using System;
using Microsoft.VisualBasic.CompilerServices;


namespace HttpServerRegistraion
{
    /// <summary>
    /// Holds the entry point and the lookup that resolves the 32-bit Program Files folder.
    /// </summary>
    internal static class Module1
    {
        /// <summary>
        /// Takes no notice of cmdArgs and returns nothing, so a caller learns nothing about which
        /// steps succeeded.
        /// </summary>
        [STAThread()]
        public static void Main(string[] cmdArgs)
        {
            // If ProgramFilesx86 returns null, the concatenation yields only the relative suffix.
            string programPath = ProgramFilesx86() + @"\SellaVan\Work Time Recorder\WorkTimeRecorder.exe";
            try
            {
                new System.Diagnostics.Process() { StartInfo = { UseShellExecute = false, CreateNoWindow = true, FileName = "netsh.exe", Arguments = ' ' + "http add urlacl url=http://+:" + 43731 + "/ user=Everyone" } }.Start();
            }
            catch (Exception ex)
            {
                // These two VB runtime calls record the exception in Err and clear it at once, so
                // the exception is dropped and Main moves on.
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                // Repeats the reservation with a different account name literal.
                System.Diagnostics.Process process = new System.Diagnostics.Process() { StartInfo = { UseShellExecute = false, CreateNoWindow = true, FileName = "netsh.exe", Arguments = ' ' + "http add urlacl url=http://+:" + 43731 + "/ user=Все" } };
                process.Start();
                // Converts the UTF-8 bytes of the same text back through the system default code
                // page, so non-ASCII characters reach netsh in a different form. Starting the same
                // Process object again then launches a second netsh with these arguments.
                process.StartInfo.Arguments = System.Text.Encoding.Default.GetString(System.Text.Encoding.UTF8.GetBytes(' ' + "http add urlacl url=http://+:" + 43731 + "/ user=Все"));
                process.Start();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                // httpcfg.exe is the older tool for the same reservation; the SDDL grants GX and
                // GW to WD. If the executable is absent, Start throws and the catch skips it.
                new System.Diagnostics.Process() { StartInfo = { UseShellExecute = false, CreateNoWindow = true, FileName = "httpcfg.exe", Arguments = ' ' + "set urlacl /u http://+:" + 43731 + "/ /a \"D:(A;;GXGW;;;WD)\"" } }.Start();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                // Adds an inbound allow rule keyed to programPath, using the advfirewall syntax.
                new System.Diagnostics.Process() { StartInfo = { UseShellExecute = false, CreateNoWindow = true, FileName = "netsh.exe", Arguments = ' ' + "advfirewall firewall add rule name=\"WORKTIME RECORDER\" dir=in action=allow program=\"" + programPath + "\" enable=yes" } }.Start();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                // Adds the same program exception using the older netsh firewall syntax.
                new System.Diagnostics.Process() { StartInfo = { UseShellExecute = false, CreateNoWindow = true, FileName = "netsh.exe", Arguments = ' ' + "firewall set allowedprogram \"" + programPath + "\" \"WORKTIME RECORDER\" ENABLE" } }.Start();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                // Opens UDP 43731 inbound under the same rule name.
                new System.Diagnostics.Process() { StartInfo = { UseShellExecute = false, CreateNoWindow = true, FileName = "netsh.exe", Arguments = ' ' + "advfirewall firewall add rule name=\"WORKTIME RECORDER\" protocol=UDP localport=43731 action=allow dir=IN" } }.Start();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                // Opens TCP 43731 through the older firewall syntax.
                new System.Diagnostics.Process() { StartInfo = { UseShellExecute = false, CreateNoWindow = true, FileName = "netsh.exe", Arguments = ' ' + "firewall add portopening TCP 43731 \"WORKTIME RECORDER\" ENABLE" } }.Start();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\SellaVan\WorkTimeRecorder\";
                // Creating only when missing leaves an existing folder and its contents untouched.
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\SellaVan\WorkTimeRecorder\";
                // If the folder could not be created above, this throws and the permission step is
                // skipped.
                var directorySecurity = System.IO.Directory.GetAccessControl(path);
                // WorldSid resolves to Everyone regardless of the system language. A null domain
                // SID is accepted for this well-known type.
                var securityIdentifier = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
                // Grants read, write, delete and execute, but not ChangePermissions or
                // TakeOwnership. ContainerInherit with ObjectInherit and no propagation limits
                // applies the rule to the folder, its subfolders and its files.
                directorySecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(securityIdentifier, System.Security.AccessControl.FileSystemRights.ReadData | System.Security.AccessControl.FileSystemRights.WriteData | System.Security.AccessControl.FileSystemRights.AppendData | System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes | System.Security.AccessControl.FileSystemRights.ExecuteFile | System.Security.AccessControl.FileSystemRights.ReadAttributes | System.Security.AccessControl.FileSystemRights.WriteAttributes | System.Security.AccessControl.FileSystemRights.Delete | System.Security.AccessControl.FileSystemRights.ReadPermissions | System.Security.AccessControl.FileSystemRights.Synchronize, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                System.IO.Directory.SetAccessControl(path, directorySecurity);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        public static string ProgramFilesx86()
        {
            string result;
            // Example: a 64-bit process has IntPtr.Size 8. A 32-bit process on a 64-bit OS sees
            // PROCESSOR_ARCHITEW6432 set. Both read ProgramFiles(x86), and only a 32-bit OS falls
            // through to ProgramFiles.
            if (8 == System.IntPtr.Size || (!String.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                result = System.Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            else
            {
                result = System.Environment.GetEnvironmentVariable("ProgramFiles");
            }
            return result;
        }
    }
}
