/*
 * Wraps the kernel32 process calls behind static methods, and each method opens and closes its own
 * handles. Snapshot walks a Toolhelp snapshot. ProcessPath and ProcessStartTime each open a
 * query-only handle for one read. Terminate opens one handle with both query and terminate rights,
 * reads through it and then ends the process. Failures to open or read give "" or null instead of
 * exceptions; only a failed snapshot throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace TrayProcessSniper {

    // The Win32 process calls: the list of running processes, and a process' path, start time and end.
    internal static class Native {
        const uint SnapProcess = 0x2;
        const uint ProcessTerminate = 0x1;
        const uint ProcessQueryLimitedInformation = 0x1000;
        const int ErrorInvalidParameter = 87;
        /// <summary>
        /// CreateToolhelp32Snapshot reports failure with this all-ones handle, not zero, so
        /// Snapshot compares against it while the OpenProcess callers compare against IntPtr.Zero.
        /// </summary>
        static readonly IntPtr InvalidHandle = new IntPtr(-1);

        /// <summary>
        /// What Terminate found: Gone when the process had already exited, otherwise its path and
        /// start time ("" and null when unreadable) and Error, null when it was ended.
        /// </summary>
        public class Ended {
            public bool Gone;
            public string Path = "";
            public DateTime? Started;
            public string Error;
        }

        /// <summary>
        /// The field order and Unicode layout follow the Win32 PROCESSENTRY32W structure.
        /// DefaultHeapId is pointer-sized, so the marshaled size differs between 32- and 64-bit
        /// processes, and Size is computed from the layout instead of being fixed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct ProcessEntry {
            public uint Size;
            public uint Usage;
            public uint ProcessId;
            public IntPtr DefaultHeapId;
            public uint ModuleId;
            public uint Threads;
            public uint ParentProcessId;
            public int PriorityClassBase;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageNameW(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool TerminateProcess(IntPtr process, uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        // Every running process, named by its exe file without the extension; Started is left null.
        public static List<ProcessInfo> Snapshot() {
            IntPtr snapshot = CreateToolhelp32Snapshot(SnapProcess, 0);
            if (snapshot == InvalidHandle) throw new Win32Exception(Marshal.GetLastWin32Error());
            try {
                var processes = new List<ProcessInfo>();
                // Process32FirstW refuses an entry whose Size isn't the structure's size, so Size
                // must be set before the first call. The same entry is then refilled by every
                // call.
                var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf(typeof(ProcessEntry)) };
                // When Process32FirstW returns false, as on an empty or failed walk, the loop ends
                // at once and the method returns an empty list instead of throwing.
                for (bool more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                    processes.Add(new ProcessInfo { Id = (int)entry.ProcessId, ParentId = (int)entry.ParentProcessId, Name = System.IO.Path.GetFileNameWithoutExtension(entry.ExeFile) });
                return processes;
            } finally {
                CloseHandle(snapshot);
            }
        }

        /// <summary>
        /// Gives "" when the process can't be opened, for instance because it exited or access is
        /// refused, and also when its path can't be read. Each of these two readers opens its own
        /// handle, so a path and a start time fetched by separate calls may come from different
        /// processes if the id was reused between the calls.
        /// </summary>
        public static string ProcessPath(int pid) {
            IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (process == IntPtr.Zero) return "";
            try { return ImagePath(process); } finally { CloseHandle(process); }
        }

        public static DateTime? ProcessStartTime(int pid) {
            IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (process == IntPtr.Zero) return null;
            try { return StartTime(process); } finally { CloseHandle(process); }
        }

        // The path and start time are read through the same handle that ends the process, so they
        // can't belong to another process that reused its id.
        public static Ended Terminate(int pid) {
            IntPtr process = OpenProcess(ProcessTerminate | ProcessQueryLimitedInformation, false, pid);
            if (process == IntPtr.Zero) {
                int error = Marshal.GetLastWin32Error();
                // OpenProcess refuses an id that no running process has with an invalid parameter.
                if (error == ErrorInvalidParameter) return new Ended { Gone = true };
                return new Ended { Error = new Win32Exception(error).Message };
            }
            try {
                // The path and start time are read before TerminateProcess, while the process
                // still exists. A failed read doesn't stop the ending; it only leaves Path as ""
                // or Started as null.
                var ended = new Ended { Path = ImagePath(process), Started = StartTime(process) };
                // Error stays null only when TerminateProcess succeeds; 1 is the exit code the
                // ended process reports.
                if (!TerminateProcess(process, 1)) ended.Error = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return ended;
            } finally {
                CloseHandle(process);
            }
        }

        /// <summary>
        /// Under UAC a filtered administrator token doesn't report the Administrator role, so this
        /// is true only for an elevated run.
        /// </summary>
        public static bool IsAdministrator() {
            using (var identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        static string ImagePath(IntPtr process) {
            // The size passed in is the buffer's capacity in characters. On success the call
            // overwrites it with the length written, without the terminator, and ToString cuts the
            // result to that length. Flag 0 asks for a Win32 path, and a path longer than the
            // buffer makes the call fail and gives "".
            var name = new StringBuilder(1024);
            int size = name.Capacity;
            return QueryFullProcessImageNameW(process, 0, name, ref size) ? name.ToString(0, size) : "";
        }

        static DateTime? StartTime(IntPtr process) {
            long creation, exit, kernel, user;
            if (!GetProcessTimes(process, out creation, out exit, out kernel, out user)) return null;
            // Only the creation time is used; FromFileTime turns the FILETIME ticks into local
            // time.
            return DateTime.FromFileTime(creation);
        }
    }
}
