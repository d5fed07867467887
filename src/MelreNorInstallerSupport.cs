/*
 * Checks disk space and finds processes holding files, for use by an installer on Windows. Run
 * reads seven arguments, measures the archive file and passes ReadVolume to Cost, which merges
 * paths that resolve to the same volume key so their demands add up on one disk. Run returns exit
 * code 0 when every volume has room, 112 after trying to write a short report when one does not,
 * and 1 on any exception. Query opens a Restart Manager session, registers the files, resizes its
 * buffer when RmGetList asks for more room, and ends the session on every path out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace MelreNor.Installer
{
    internal static class InstallerPreflight
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathName(string file, StringBuilder path, int length);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPoint(string mount, StringBuilder name, int length);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string directory, out ulong available, out ulong total, out ulong free);

        internal sealed class Volume
        {
            internal string Key;
            internal string Path;
            internal ulong Available;
            internal ulong Required;
        }

        private static Volume ReadVolume(string path)
        {
            // The path may not exist yet, so this climbs to the nearest existing ancestor; once
            // GetDirectoryName returns null at the root, it throws.
            string existing = Path.GetFullPath(path);
            while (!Directory.Exists(existing))
            {
                existing = Path.GetDirectoryName(existing);
                if (existing == null) throw new DirectoryNotFoundException(path);
            }
            StringBuilder name = new StringBuilder(32768);
            if (!GetVolumePathName(existing, name, name.Capacity)) throw new Win32Exception(Marshal.GetLastWin32Error());
            StringBuilder guid = new StringBuilder(32768);
            // The volume GUID name is preferred as the key so one volume reached through different
            // mount points merges; if the lookup fails, the mount path is used.
            string key = GetVolumeNameForVolumeMountPoint(name.ToString(), guid, guid.Capacity) ? guid.ToString() : name.ToString();
            ulong available;
            ulong total;
            ulong free;
            if (!GetDiskFreeSpaceEx(existing, out available, out total, out free)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return new Volume { Key = key, Path = name.ToString(), Available = available };
        }

        /// <summary>
        /// Temporary needs archive plus unpacked, target needs unpacked and cache needs archive.
        /// With archive 100 and unpacked 300, and temporary and target on one volume, that volume
        /// needs 400 + 300 = 700 and the cache volume needs 100. Checked sums throw
        /// OverflowException, which Run turns into 1.
        /// </summary>
        internal static List<Volume> Cost(string temporary, string target, string cache, ulong archive, ulong unpacked, Func<string, Volume> read)
        {
            Dictionary<string, Volume> volumes = new Dictionary<string, Volume>(StringComparer.OrdinalIgnoreCase);
            Action<string, ulong> add = delegate (string path, ulong size)
            {
                Volume found = read(path);
                Volume volume;
                if (!volumes.TryGetValue(found.Key, out volume))
                {
                    volume = found;
                    volumes.Add(found.Key, volume);
                }
                // The first Volume read for a key is stored and updated in place; Available keeps
                // the smallest figure any of its paths reported.
                volume.Available = Math.Min(volume.Available, found.Available);
                volume.Required = checked(volume.Required + size);
            };
            add(temporary, checked(archive + unpacked));
            add(target, unpacked);
            add(cache, archive);
            return new List<Volume>(volumes.Values);
        }

        internal static int Run(string[] args)
        {
            try
            {
                // Arguments used: 1 archive file, 2 temporary, 3 target, 4 cache, 5 unpacked size,
                // 6 report file.
                if (args.Length != 7) throw new ArgumentException("Invalid space-check arguments");
                // The unpacked size is given in KiB and converted to bytes, so "2048" becomes
                // 2097152.
                ulong unpacked = checked(ulong.Parse(args[5], CultureInfo.InvariantCulture) * 1024UL);
                ulong archive = checked((ulong)new FileInfo(args[1]).Length);
                List<Volume> costed = Cost(args[2], args[3], args[4], archive, unpacked, ReadVolume);
                foreach (Volume volume in costed)
                {
                    if (volume.Available < volume.Required)
                    {
                        // The report is the volume path, then available MiB rounded down over
                        // required MiB rounded up, in UTF-16. Available 1.5 MiB and required 2.1
                        // MiB give "1 / 3 MiB". A failed write is ignored so the exit code is
                        // still returned.
                        try { File.WriteAllText(args[6], volume.Path + "\r\n" + Math.Floor(volume.Available / 1048576.0) + " / " + Math.Ceiling(volume.Required / 1048576.0) + " MiB", Encoding.Unicode); } catch (Exception) { }
                        return 112;
                    }
                }
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }
    }

    internal static class InstallerFileUsers
    {
        /// <summary>
        /// Sequential layout with fixed-size inline strings lets the marshaller fill an array of
        /// these from RmGetList.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessInfo
        {
            internal UniqueProcess Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string AppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            internal string ServiceName;
            internal int ApplicationType;
            internal uint AppStatus;
            internal uint SessionId;
            [MarshalAs(UnmanagedType.Bool)]
            internal bool Restartable;
        }

        private struct UniqueProcess
        {
            internal uint ProcessId;
            internal System.Runtime.InteropServices.ComTypes.FILETIME StartTime;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint session, int flags, StringBuilder key);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint session, uint files, string[] names, uint applications, IntPtr processes, uint services, IntPtr serviceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint session, out uint needed, ref uint count, [In][Out] ProcessInfo[] processes, out uint rebootReasons);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint session);

        internal static object Query(string[] files)
        {
            uint session;
            // The session key buffer is filled by the call but not read afterwards.
            int rc = RmStartSession(out session, 0, new StringBuilder(33));
            if (rc != 0) throw new Win32Exception(rc);
            try
            {
                rc = RmRegisterResources(session, (uint)files.Length, files, 0U, IntPtr.Zero, 0U, IntPtr.Zero);
                if (rc != 0) throw new Win32Exception(rc);
                uint needed;
                uint count = 0;
                uint reasons;
                ProcessInfo[] buffer = null;
                // The first call passes a null buffer and a count of zero to learn how many
                // entries are needed. Three attempts allow the list to grow between calls; if none
                // succeeds, the last code is thrown.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    rc = RmGetList(session, out needed, ref count, buffer, out reasons);
                    if (rc == 0)
                    {
                        List<object> users = new List<object>();
                        for (int i = 0; i < count; i++)
                        {
                            ProcessInfo info = buffer[i];
                            // The two FILETIME halves join into one 64-bit value; the low half is
                            // cast to uint to stop sign extension, so high 1 and low -1 give
                            // 0x1FFFFFFFF.
                            users.Add(new { processId = info.Process.ProcessId, startTime = ((long)info.Process.StartTime.dwHighDateTime << 32) | (uint)info.Process.StartTime.dwLowDateTime, type = info.ApplicationType, restartable = info.Restartable });
                        }
                        return new { files = files, users = users, rebootReasons = reasons };
                    }
                    // Only return code 234 leads to a retry, with a buffer sized to needed; any
                    // other nonzero code throws.
                    if (rc != 234) throw new Win32Exception(rc);
                    // The buffer is capped at 1024 entries.
                    if (needed > 1024U) throw new InvalidOperationException("Restart Manager result exceeds 1024 processes");
                    buffer = new ProcessInfo[needed];
                    count = needed;
                }
                throw new Win32Exception(rc);
            }
            finally
            {
                // Runs on success and on every throw, so the session never stays open.
                RmEndSession(session);
            }
        }

    }
}
