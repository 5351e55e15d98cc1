/*
 * Owns the engine's child process. On Windows the process is put in a job object that kills it
 * when the app's handle closes, so the engine cannot outlive the app. StopAsync asks the engine to
 * stop as a console program is asked (Ctrl+C on Windows, SIGINT elsewhere) and falls back to a
 * kill; DisposeAndWait kills what is left and reports whether the process is gone.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Tortetix.Windows.Core
{
    internal sealed class OwnedProcess
    {
        private static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        private readonly object sync = new object();
        private Process process;
        private IntPtr job;
        private int exitCode = -1;

        public void Start(string file, string arguments, string workingDirectory)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = workingDirectory, UseShellExecute = false, CreateNoWindow = true
            };
            lock (sync)
            {
                if (Windows) job = CreateKillOnCloseJob();
                process = Process.Start(info);
                // A process that cannot join the job is not kept running without that guarantee.
                if (Windows && !AssignProcessToJobObject(job, process.Handle))
                {
                    int error = Marshal.GetLastWin32Error();
                    DisposeAndWait();
                    throw new Win32Exception(error);
                }
            }
        }

        public bool Running
        {
            get { lock (sync) { try { return process != null && !process.HasExited; } catch (InvalidOperationException) { return false; } } }
        }

        public int ExitCode
        {
            get { lock (sync) { return process != null && process.HasExited ? process.ExitCode : exitCode; } }
        }

        /// <summary>
        /// True when the engine exited within five seconds of being asked; otherwise it is killed.
        /// </summary>
        public async Task<bool> StopAsync()
        {
            Process current;
            lock (sync) { current = process; }
            if (current == null) return true;
            if (current.HasExited) return true;
            bool asked = Windows ? SendCtrlC(current.Id) : kill(current.Id, 2) == 0;
            for (int i = 0; asked && i < 50; i++)
            {
                if (current.HasExited) return true;
                await Task.Delay(100).ConfigureAwait(false);
            }
            try { current.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
            return false;
        }

        public bool DisposeAndWait()
        {
            lock (sync)
            {
                if (process == null) return true;
                try
                {
                    if (!process.HasExited) process.Kill();
                    if (!process.WaitForExit(5000)) return false;
                    exitCode = process.ExitCode;
                }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { if (!process.WaitForExit(5000)) return false; }
                process.Dispose();
                process = null;
                if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; }
                return true;
            }
        }

        /// <summary>
        /// Quotes one argument so that the usual command-line parsing gives it back unchanged:
        /// backslashes are doubled only where a quote follows them.
        /// </summary>
        public static string Quote(string argument)
        {
            StringBuilder result = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\') { backslashes++; continue; }
                result.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            return result.Append('\\', backslashes * 2).Append('"').ToString();
        }

        private static bool SendCtrlC(int id)
        {
            // The app has no console of its own: it joins the engine's console, ignores the event
            // itself while sending it, and leaves again.
            if (!AttachConsole((uint)id)) return false;
            try
            {
                SetConsoleCtrlHandler(IntPtr.Zero, true);
                return GenerateConsoleCtrlEvent(0, 0);
            }
            finally
            {
                FreeConsole();
                SetConsoleCtrlHandler(IntPtr.Zero, false);
            }
        }

        private static IntPtr CreateKillOnCloseJob()
        {
            IntPtr handle = CreateJobObject(IntPtr.Zero, null);
            if (handle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE in JobObjectExtendedLimitInformation (class 9).
            ExtendedLimits limits = new ExtendedLimits { LimitFlags = 0x2000 };
            int size = Marshal.SizeOf(typeof(ExtendedLimits));
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(limits, buffer, false);
                if (!SetInformationJobObject(handle, 9, buffer, (uint)size))
                {
                    int error = Marshal.GetLastWin32Error();
                    CloseHandle(handle);
                    throw new Win32Exception(error);
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            return handle;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ExtendedLimits
        {
            public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass, SchedulingClass;
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
            public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(IntPtr job, int infoClass, IntPtr info, uint length);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AttachConsole(uint processId);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool FreeConsole();
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);
        [DllImport("libc", SetLastError = true)] private static extern int kill(int pid, int signal);
    }
}
