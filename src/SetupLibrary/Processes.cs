/*
 * Finds, starts, waits on and stops Windows processes, and checks Authenticode signatures before
 * launching. Stop tries to close each process's windows through WindowHelper, waits for exit and
 * falls back to Kill, tallying outcomes in StopResult. The Run methods optionally check the signer
 * through CertificatesHelper, then return as soon as the program starts, wait for a window through
 * WaitForStart, or wait for exit. CertificatesHelper hashes the file for a cache, requires
 * AuthenticodeTools to accept the signature and matches the signer's name against allowed names.
 * Every outcome is logged through Logger, which writes nothing until Open has run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Security.Principal;

namespace SetupLibrary
{
    /// <summary>
    /// Stop(Process[]...) adds one per process to one of these three counts.
    /// </summary>
    public class StopResult
    {
        public int Close { get; set; }

        public int Kill { get; set; }

        public int Fail { get; set; }

        public StopResult()
        {
            this.Close = 0;
            this.Kill = 0;
            this.Fail = 0;
        }

        public override string ToString()
        {
            return $"Close: {this.Close}, Kill: {this.Kill}, Fail: {this.Fail}";
        }
    }

    class Processes
    {
        #region Process

        /// <summary>
        /// Wraps the current token in a fresh identity and reports whether it is the LocalSystem
        /// account; on any failure it logs and returns false.
        /// </summary>
        internal static bool IsSystemSession()
        {
            try
            {
                using (WindowsIdentity current = WindowsIdentity.GetCurrent())
                using (WindowsIdentity identity = new WindowsIdentity(current.Token))
                {
                    Logger.WriteLine(Logger.Loglevel.INFO, string.Format("Check Session Success, Result: {0}", identity.IsSystem));
                    return identity.IsSystem;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Check Session Exception, Reason:\n{0}", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Scans every running process rather than asking for one id, so an id that is not running
        /// yields null instead of an exception.
        /// </summary>
        internal static Process Find(int processID)
        {
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p != null && p.Id == processID)
                        return p;
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(Logger.Loglevel.ERROR, "Find Process By Id Exception, Reason:\n{0}", ex.ToString());
                }
            }
            return null;
        }

        /// <summary>
        /// Either filter may be null to match anything, but both null gives an empty array. The
        /// name test is exact and case-sensitive against ProcessName, which has no ".exe". The path
        /// test compares the main module's full file name, ignoring case. A process whose module
        /// cannot be read throws, is logged and is skipped, so a path filter can miss it.
        /// </summary>
        internal static Process[] Find(string processName, string processPath)
        {
            if (processName == null && processPath == null)
                return new Process[0];

            List<Process> procs = new List<Process>();
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p != null)
                    {
                        if (processName == null || p.ProcessName != null && p.ProcessName == processName)
                        {
                            if (processPath == null || (p.MainModule != null && p.MainModule.FileName != null && String.Compare(p.MainModule.FileName, processPath, StringComparison.InvariantCultureIgnoreCase) == 0))
                                procs.Add(p);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(Logger.Loglevel.ERROR, "Find Process By Path Exception, Reason:\n{0}", ex.ToString());
                }
            }
            return procs.ToArray();
        }

        internal static bool Exist(string processName, string processPath)
        {
            return Find(processName, processPath).Length > 0;
        }

        /// <summary>
        /// For each process, every window that FindWindowRetry returns is closed with
        /// timeoutCloseWindow, then the process gets up to timeoutExitProcess to exit. A timeout,
        /// or any exception on the way, sends it to Kill with the same timeout: it counts as Kill
        /// if it then exits in time, else as Fail. Three processes where one closes, one needs
        /// killing and one survives give "Close: 1, Kill: 1, Fail: 1".
        /// </summary>
        internal static StopResult Stop(Process[] processes, int timeoutCloseWindow, int timeoutExitProcess, string windowName, int windowNameCount, int findInterval, int findRetry)
        {
            StopResult result = new StopResult();
            foreach (Process p in processes)
            {
                try
                {
                    Logger.WriteLine(Logger.Loglevel.DEBUG, "Try To Close Process: {0}.", p.Id);
                    foreach (IntPtr hWnd in WindowHelper.FindWindowRetry(p, windowName, windowNameCount, findInterval, findRetry))
                    {
                        try
                        {
                            WindowHelper.CloseWindow(hWnd, timeoutCloseWindow);
                            Logger.WriteLine(Logger.Loglevel.INFO, "Close Window, Process: {0}, Window: {1}.", p.Id, hWnd.ToInt64());
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLine(Logger.Loglevel.ERROR, "Close Window Exception, Process: {0}, Window: {1}, Reason:\n{2}", p.Id, hWnd.ToInt64(), ex.ToString());
                        }
                    }
                    // Throwing here routes a timeout into the same catch as real errors, so both
                    // fall back to Kill.
                    if (p.WaitForExit(timeoutExitProcess))
                    {
                        Logger.WriteLine(Logger.Loglevel.INFO, "Close Process: {0}", p.Id);
                        result.Close += 1;
                    }
                    else
                        throw new Exception("Wait For Exit Timeout");
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(Logger.Loglevel.ERROR, "Close Process Exception, Reason:\n{0}", ex.ToString());
                    if (Kill(new[] { p }, timeoutExitProcess) > 0)
                    {
                        result.Kill += 1;
                    }
                    else
                    {
                        result.Fail += 1;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// No match, or an exception during the search, returns all-zero counts.
        /// </summary>
        internal static StopResult Stop(string processName, string processPath, int timeoutCloseWindow, int timeoutExitProcess, string windowName, int windowNameCount, int findInterval, int findRetry)
        {
            StopResult result = new StopResult();
            try
            {
                Process[] procs = Find(processName, processPath);
                Logger.WriteLine(Logger.Loglevel.INFO, "Running Processes Number: {0}", procs.Length);
                if (procs.Length > 0)
                {
                    result = Stop(procs, timeoutCloseWindow, timeoutExitProcess, windowName, windowNameCount, findInterval, findRetry);
                    // The braces go in as arguments because literal braces in a format string
                    // would need doubling; the entry reads like "Stop Processes Number: { Close:
                    // 2, Kill: 0, Fail: 0 }".
                    Logger.WriteLine(Logger.Loglevel.INFO, "Stop Processes Number: {0} {1} {2}", "{", result.ToString(), "}");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Stop Process Exception, Reason:\n{0}", ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Counts only processes that exit within the timeout after Kill; a failed kill or a
        /// timeout is logged and left out of the count.
        /// </summary>
        internal static int Kill(Process[] processes, int timeoutExitProcess)
        {
            int stopProcesses = 0;
            foreach (Process p in processes)
            {
                try
                {
                    p.Kill();
                    if (p.WaitForExit(timeoutExitProcess))
                    {
                        stopProcesses++;
                        Logger.WriteLine(Logger.Loglevel.INFO, "Kill Process: {0}", p.Id);
                    }
                    else
                        throw new Exception("Wait For Exit Timeout");
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(Logger.Loglevel.ERROR, "Kill Process Exception, Reason:\n{0}", ex.ToString());
                }
            }
            return stopProcesses;
        }

        /// <summary>
        /// Kills every match without trying to close windows first; returns zero when nothing
        /// matches or the search throws.
        /// </summary>
        internal static int Kill(string processName, string processPath, int timeoutExitProcess)
        {
            int stopProcesses = 0;
            try
            {
                Process[] procs = Find(processName, processPath);
                Logger.WriteLine(Logger.Loglevel.INFO, "Running Processes Number: {0}", procs.Length);
                if (procs.Length > 0)
                {
                    stopProcesses = Kill(procs, timeoutExitProcess);
                    Logger.WriteLine(Logger.Loglevel.INFO, "Kill Processes Number: {0}", stopProcesses);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Kill Process Exception, Reason:\n{0}", ex.ToString());
            }
            return stopProcesses;
        }

        /// <summary>
        /// With verifySign, a file that fails CertificatesHelper is never started and false is
        /// returned. Without windowName, success means only that Start returned. With windowName,
        /// it waits on the new pid, and the default startRetry of 0 gives WaitForStart no rounds,
        /// so it returns false; a window wait needs a positive retry count.
        /// </summary>
        internal static bool Run(string processPath, bool verifySign, string processArgs, int startInterval = 0, int startRetry = 0, string windowName = null, int windowNameCount = 0)
        {
            if (verifySign && !CertificatesHelper.IsSignLegal(processPath, CertificatesHelper.CN_BRIVERIA_List))
                return false;

            bool result = false;
            try
            {
                int? pid = null;
                // Disposing the Process object releases only this handle; the started program
                // keeps running, and its id is kept for the wait.
                using (Process exe = new Process())
                {
                    exe.StartInfo = new ProcessStartInfo() { FileName = processPath, Arguments = processArgs, UseShellExecute = false };
                    exe.Start();
                    pid = exe.Id;
                }
                if (pid != null && windowName != null)
                    result = WaitForStart((int)pid, startInterval, startRetry, windowName, windowNameCount);
                else
                    result = true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Run Process Exception, Reason:\n{0}", ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Waits with no time limit; only exit code 0 counts as success, and a start failure
        /// returns false.
        /// </summary>
        internal static bool RunAndWaitExit(string processPath, bool verifySign, string processArgs, bool createNoWindow = false, bool redirectOutput = false)
        {
            if (verifySign && !CertificatesHelper.IsSignLegal(processPath, CertificatesHelper.CN_BRIVERIA_List))
                return false;

            bool result = false;
            try
            {
                using (Process exe = new Process())
                {
                    exe.StartInfo = new ProcessStartInfo() { FileName = processPath, Arguments = processArgs, CreateNoWindow = createNoWindow, RedirectStandardOutput = redirectOutput, RedirectStandardError = redirectOutput, UseShellExecute = false };
                    // Handlers are attached before Start, and reading begins after it; both
                    // streams are drained asynchronously, so a child that fills one pipe cannot
                    // stall while WaitForExit waits.
                    if (redirectOutput)
                    {
                        exe.OutputDataReceived += OutputHandler;
                        exe.ErrorDataReceived += ErrorHandler;
                    }
                    exe.Start();
                    if (redirectOutput)
                    {
                        exe.BeginOutputReadLine();
                        exe.BeginErrorReadLine();
                    }
                    // This overload also waits for the redirected streams to end, so every
                    // captured line has reached the handlers before ExitCode is read.
                    exe.WaitForExit();
                    result = exe.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "RunAndWaitExit Process Exception, Reason:\n{0}", ex.ToString());
            }
            return result;
        }

        private static void OutputHandler(object sender, DataReceivedEventArgs e)
        {
            // Each stdout line becomes an INFO entry; the end-of-stream callback carries null
            // data, which is logged as an empty entry.
            Logger.WriteLine(Logger.Loglevel.INFO, e.Data);
        }

        private static void ErrorHandler(object sender, DataReceivedEventArgs e)
        {
            // Unlike stdout, null and empty lines are dropped, so only non-blank stderr text
            // becomes ERROR entries.
            if (!string.IsNullOrEmpty(e.Data))
                Logger.WriteLine(Logger.Loglevel.ERROR, e.Data);
        }

        /// <summary>
        /// Passes the target's path to explorer.exe, so explorer rather than this process launches
        /// it and its pid is never known; any window wait therefore searches by name and path. Both
        /// processName and windowName must be set to wait; otherwise success means only that
        /// explorer started.
        /// </summary>
        internal static bool RunDeElevate(string processPath, bool verifySign, string processName = null, int startInterval = 0, int startRetry = 0, string windowName = null, int windowNameCount = 0)
        {
            if (verifySign && !CertificatesHelper.IsSignLegal(processPath, CertificatesHelper.CN_BRIVERIA_List))
                return false;

            bool result = false;
            try
            {
                using (Process exe = new Process())
                {
                    exe.StartInfo = new ProcessStartInfo() { FileName = "explorer.exe", Arguments = processPath, UseShellExecute = false };
                    exe.Start();
                }
                if (processName != null && windowName != null)
                    result = WaitForStart(processPath, processName, startInterval, startRetry, windowName, windowNameCount);
                else
                    result = true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Run De-elevate Process Exception, Reason:\n{0}", ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Launches through explorer like RunDeElevate, then waits up to timeOutExitProcess for the
        /// explorer process, not the target. Next it runs Stop on every other process matching name
        /// and path. Success means each one exited within the timeout without a kill, or none was
        /// running. With the default timeout of 0, both exit waits return at once.
        /// </summary>
        internal static bool RunDeElevateAndWaitExit(string processPath, bool verifySign, string processName = null, int timeOutExitProcess = 0)
        {
            if (verifySign && !CertificatesHelper.IsSignLegal(processPath, CertificatesHelper.CN_BRIVERIA_List))
                return false;

            bool result = false;
            try
            {
                using (Process exe = new Process())
                {
                    exe.StartInfo = new ProcessStartInfo() { FileName = "explorer.exe", Arguments = processPath, UseShellExecute = false };
                    exe.Start();
                    exe.WaitForExit(timeOutExitProcess);
                }
                // The current process is filtered out, so a call can never stop or kill the
                // process making it, even when it matches; zeros and a null window name go to the
                // window close and search.
                var stopResult = Stop(Find(processName, processPath).Where(proc => proc.Id != Process.GetCurrentProcess().Id).ToArray(), 0, timeOutExitProcess, null, 0, 0, 0);
                result = stopResult.Fail == 0 && stopResult.Kill == 0;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "RunDeElevateAndWaitExit Process Exception, Reason:\n{0}", ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Runs up to startRetry rounds. Each round looks the pid up and asks FindWindowRetry for
        /// one immediate search; a hit ends the loop with true. Otherwise the round sleeps
        /// startInterval, even after the last one. With startRetry 10 and startInterval 500, that
        /// is at most about 5 s of sleeping before false.
        /// </summary>
        internal static bool WaitForStart(int processID, int startInterval, int startRetry, string windowName, int windowNameCount)
        {
            bool result = false;
            try
            {
                for (int i = 0; i < startRetry; i++)
                {
                    // A pid that has gone, or is not yet listed, gives null and simply counts as a
                    // missed round.
                    var proc = Find(processID);
                    try
                    {
                        if (proc != null && WindowHelper.FindWindowRetry(proc, windowName, windowNameCount, 0, 1).Count > 0)
                            result = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLine(Logger.Loglevel.ERROR, "Find Window Retry By Id Exception, Reason:\n{0}", ex.ToString());
                    }
                    if (result)
                        break;
                    Task.Delay(startInterval).Wait();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Wait For Process Start By Id Exception, Reason:\n{0}", ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Rounds run as in the pid variant, but each one checks every process matching name and
        /// path, and a window in any one of them is enough.
        /// </summary>
        internal static bool WaitForStart(string processPath, string processName, int startInterval, int startRetry, string windowName, int windowNameCount)
        {
            bool result = false;
            try
            {
                for (int i = 0; i < startRetry; i++)
                {
                    var procs = Find(processName, processPath);
                    foreach (Process p in procs)
                    {
                        try
                        {
                            if (WindowHelper.FindWindowRetry(p, windowName, windowNameCount, 0, 1).Count > 0)
                                result = true;
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteLine(Logger.Loglevel.ERROR, "Find Window Retry By Path Exception, Reason:\n{0}", ex.ToString());
                        }
                    }
                    if (result)
                        break;
                    Task.Delay(startInterval).Wait();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Wait For Process Start By Path Exception, Reason:\n{0}", ex.ToString());
            }
            return result;
        }

        #endregion
    }

    #region Certificates

    /// <summary>
    /// A file passes only when certVerify accepts its signature and the signer's simple name
    /// contains one of the allowed names.
    /// </summary>
    public class CertificatesHelper
    {
        /// <summary>
        /// Matched as case-insensitive substrings, so any signer name that contains one of these
        /// entries passes.
        /// </summary>
        public static readonly List<string> CN_BRIVERIA_List = new List<string> { @"ObroDor Computer Inc.", @"OBRODOR COMPUTER INCORPORATION" };

        /// <summary>
        /// Holds "path|SHA-256" of files that passed verification. A later call for the same path,
        /// compared ignoring case, with the same content returns true without checking the
        /// signature again for the life of the process; a replaced file is checked again. Failed
        /// checks are never stored.
        /// </summary>
        public static List<string> CheckedFile = new List<string>();

        /// <summary>
        /// legalCN must be exactly a string or a List&lt;string&gt;: any other type, string[]
        /// included, fails, and null throws inside the try and fails. Every failure, including a
        /// missing or unsigned file, returns false rather than throwing.
        /// </summary>
        public static bool IsSignLegal(string filePath, object legalCN)
        {
            Logger.WriteLine(Logger.Loglevel.DEBUG, string.Format("Start verified file : {0}", filePath));
            string fileKey;
            try
            {
                // The hash is computed before the cache lookup, so every call reads the whole
                // file, even on a cache hit.
                fileKey = filePath + "|" + FileHash(filePath);
                if (CheckedFile.Any(x => string.Equals(x, fileKey, StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.WriteLine(Logger.Loglevel.DEBUG, string.Format("File verified OK (Exist) : {0}", filePath));
                    return true;
                }
                else
                {
                    // Given a signed file, this constructor loads the signer's certificate from
                    // its Authenticode signature; an unsigned file throws and lands in the catch.
                    X509Certificate2 x509Certificate2 = new X509Certificate2(filePath);
                    if (certVerify(x509Certificate2, filePath))
                    {
                        string certCN = x509Certificate2.GetNameInfo(X509NameType.SimpleName, false);
                        if (legalCN.GetType() == typeof(string))
                        {
                            string MyLegalCN = (string)legalCN;
                            // Both sides are lowered before the substring test, so an allowed
                            // "abc" matches a signer named "The ABC Co".
                            if (!certCN.ToLower().Contains(MyLegalCN.ToLower()))
                            {
                                Logger.WriteLine(Logger.Loglevel.ERROR, string.Format("Error : Check CN fail. certCN : {0}, legalCN : {1}", certCN, MyLegalCN));
                                return false;
                            }
                        }
                        else if (legalCN.GetType() == typeof(List<string>))
                        {
                            List<string> MyLegalCNs = (List<string>)legalCN;
                            bool isCNValid = false;
                            // The loop does not stop at the first match; one hit is enough to set
                            // isCNValid, and on failure each allowed name is logged with its
                            // index.
                            foreach (string eachLegalCN in MyLegalCNs)
                            {
                                if (certCN.ToLower().Contains(eachLegalCN.ToLower()))
                                {
                                    isCNValid = true;
                                }
                            }
                            if (!isCNValid)
                            {
                                Logger.WriteLine(Logger.Loglevel.ERROR, string.Format("Error : Check CN fail. certCN : {0}, legalCN type : {1}", certCN, legalCN.GetType().ToString()));
                                foreach (string eachLegalCN in MyLegalCNs)
                                {
                                    Logger.WriteLine(Logger.Loglevel.ERROR, string.Format("Error : Check CN fail. certCN : {0}, legalCN ({1}) : {2}", certCN, MyLegalCNs.IndexOf(eachLegalCN).ToString(), eachLegalCN));
                                }
                                
                                return false;
                            }
                        }
                        else
                        {
                            Logger.WriteLine(Logger.Loglevel.ERROR, string.Format("Error : Type of legalCN is not valid. certCN type : {0}", legalCN.GetType().ToString()));
                            return false;
                        }
                    }
                    else
                    {
                        Logger.WriteLine(Logger.Loglevel.ERROR, "Error : (X509Certificate2) Verify the cert fail. " + filePath);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Error : " + e.ToString());
                Logger.WriteLine(Logger.Loglevel.ERROR, "Error : The certificate file does not exist.The certificate is invalid. " + filePath);
                return false;
            }

            // Reached only after every check has passed, and only once per path and content, since
            // cached ones return earlier.
            CheckedFile.Add(fileKey);
            Logger.WriteLine(Logger.Loglevel.DEBUG, string.Format("File verified OK : {0}", filePath));
            return true;
        }

        /// <summary>
        /// Returns the 32-byte digest as 32 upper-case hex pairs joined by dashes, 95 characters,
        /// such as "3A-0F-…"; an unreadable file throws to IsSignLegal, which returns false.
        /// </summary>
        private static string FileHash(string filePath)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(sha256.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Builds a chain with no revocation check that accepts expired or not-yet-valid
        /// certificates, then consults AuthenticodeTools.IsTrusted exactly once. Checked case by
        /// case, when nothing throws the result equals IsTrusted's answer; the chain outcome only
        /// picks the branch and whether chain details are logged. Only an exception, which is
        /// logged, forces false.
        /// </summary>
        private static bool certVerify(X509Certificate2 x509Certificate2, string filePath)
        {
            bool valid;
            try
            {
                using (X509Chain x509Chain = new X509Chain())
                {
                    x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    x509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                    valid = x509Chain.Build(x509Certificate2);
                    if (valid && !AuthenticodeTools.IsTrusted(filePath))
                    {
                        Logger.WriteLine(Logger.Loglevel.ERROR, "Verify with WinVerifyTrust fail. ({0})", filePath);
                        valid = false;
                    }
                    else if (!valid)
                    {
                        if (AuthenticodeTools.IsTrusted(filePath))
                        {
                            Logger.WriteLine(Logger.Loglevel.INFO, "Verify with WinVerifyTrust success. ({0})", filePath);
                            valid = true;
                        }
                        else
                        {
                            Logger.WriteLine(Logger.Loglevel.ERROR, "Verify with WinVerifyTrust fail. ({0})", filePath);
                            var enumerator = x509Chain.ChainElements.GetEnumerator();
                            while (enumerator.MoveNext())
                            {
                                X509ChainElement current = enumerator.Current;
                                Logger.WriteLine(Logger.Loglevel.ERROR, string.Format("Element issuer name: {0}", current.Certificate.Issuer));
                                Logger.WriteLine(Logger.Loglevel.ERROR, string.Format("Element certificate valid until: {0}", current.Certificate.NotAfter));
                                Logger.WriteLine(Logger.Loglevel.ERROR, string.Format("Element certificate is valid: {0}", current.Certificate.Verify()));
                                Logger.WriteLine(Logger.Loglevel.ERROR, string.Format("Element error status length: {0}", current.ChainElementStatus.Length));
                                Logger.WriteLine(Logger.Loglevel.ERROR, string.Format("Element information: {0}", current.Information));
                                Logger.WriteLine(Logger.Loglevel.ERROR, string.Format("Number of element extensions: {0}{1}", current.Certificate.Extensions.Count, Environment.NewLine));
                                // Per-element status lines appear only when the chain as a whole
                                // reports more than one status entry; the summary lines above are
                                // written for every element.
                                if (x509Chain.ChainStatus.Length > 1)
                                {
                                    for (int index = 0; index < current.ChainElementStatus.Length; ++index)
                                    {
                                        Logger.WriteLine(Logger.Loglevel.ERROR, "ChainElementStatus Status : " + current.ChainElementStatus[index].Status);
                                        Logger.WriteLine(Logger.Loglevel.ERROR, "ChainElementStatus StatusInformation : " + current.ChainElementStatus[index].StatusInformation);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Error : " + e.ToString());
                valid = false;
            }
            return valid;
        }
    }

    #endregion

    #region WinVerifyTrust DllImport 

    /// <summary>
    /// File part of a WinVerifyTrust request; the path marshals as a native string pointer, and
    /// hFile stays zero so the file is opened by its path.
    /// </summary>
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;

        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            // Holds the marshaled size of this struct, not its managed size.
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;

            // A non-empty subject GUID is copied into unmanaged memory owned by this value and
            // freed by Dispose; an empty one, as IsTrusted passes, leaves the pointer zero.
            if (subject != Guid.Empty)
            {
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = IntPtr.Zero;
            }
            hFile = IntPtr.Zero;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The disposing flag is not read; only the GUID block is freed here, never the path
        /// string.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(pgKnownSubject);
            }
        }
    }

    /// <summary>
    /// Mirrors the native WINTRUST_DATA, fields in native order, typed with the enums of PInvoke.cs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public UiChoice dwUIChoice;
        public RevocationCheckFlags fdwRevocationChecks;
        public UnionChoice dwUnionChoice;
        public IntPtr pFile;
        public StateAction dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public TrustProviderFlags dwProvFlags;
        public UIContext dwUIContext;
    }

    /// <summary>
    /// Verifies a file's Authenticode signature through wintrust.dll. Where that library is
    /// missing the call throws, and the caller refuses the file.
    /// </summary>
    internal static class AuthenticodeTools
    {
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, IntPtr pgActionID, IntPtr pWVTData);

        /// <summary>
        /// True only when WinVerifyTrust returns 0 for the file with no UI and no revocation check.
        /// </summary>
        internal static bool IsTrusted(string fileName)
        {
            Guid actionId = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty);
            // Three unmanaged blocks hold the action GUID, the file info and the trust data; the
            // finally frees all three whether the call returns or throws.
            IntPtr pActionId = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
            IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            IntPtr pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
            try
            {
                // fDeleteOld is false because freshly allocated memory holds no earlier structure
                // to free.
                Marshal.StructureToPtr(actionId, pActionId, false);
                Marshal.StructureToPtr(fileInfo, pFileInfo, false);
                // pFile points at the marshaled copy in pFileInfo, not at the managed fileInfo, so
                // that block must stay allocated until WinVerifyTrust returns; UI is off and
                // revocation is not checked.
                WINTRUST_DATA data = new WINTRUST_DATA()
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = UiChoice.NoUI,
                    fdwRevocationChecks = RevocationCheckFlags.None,
                    dwUnionChoice = UnionChoice.File,
                    pFile = pFileInfo,
                    dwStateAction = StateAction.Ignore,
                    dwProvFlags = TrustProviderFlags.RevocationCheckNone,
                    dwUIContext = UIContext.Execute
                };
                Marshal.StructureToPtr(data, pData, false);
                // A zero window handle with no UI means the call never prompts; only 0 counts as
                // trusted, and every other return code gives false.
                return WinVerifyTrust(IntPtr.Zero, pActionId, pData) == 0;
            }
            finally
            {
                // The marshaled file info owns a copy of the path string, freed by DestroyStructure.
                Marshal.DestroyStructure(pFileInfo, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFileInfo);
                Marshal.FreeHGlobal(pData);
                Marshal.FreeHGlobal(pActionId);
                // Frees the GUID block owned by the managed value; with Guid.Empty nothing was
                // allocated, so this does nothing.
                fileInfo.Dispose();
            }
        }
    }

    #endregion
}
