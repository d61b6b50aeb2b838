using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Zalriza.Common.WinOper
{
    /// <summary>
    /// 本机信息(签章日志用): 主板、主机名、IP、CPU、硬盘
    /// </summary>
    public class HostInformation
    {
        public string MainboardId { get; set; } = "";
        public string HostName { get; set; } = "";
        public List<string> LocalIPs { get; set; } = new List<string>();
        public List<string> CpuIds { get; set; } = new List<string>();
        public List<string> DiskIds { get; set; } = new List<string>();

        /// <summary>
        /// 从本机读取; 读不到的项留空
        /// </summary>
        public void LoadFromSystem()
        {
            // Only Linux paths are read. On other systems each read fails quietly and the field
            // keeps its default.
            HostName = Dns.GetHostName();
            MainboardId = ReadFirstLine("/sys/class/dmi/id/board_serial");
            if (MainboardId == "")
                MainboardId = ReadFirstLine("/etc/machine-id");
            try
            {
                // Only IPv4 addresses of non-loopback interfaces are kept. Interfaces that are
                // down are not filtered out.
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                            if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                                LocalIPs.Add(a.Address.ToString());
            }
            catch { }
            try
            {
                // This gives distinct model names, not per-core ids, so a machine whose cores are
                // all alike yields one entry.
                CpuIds = File.ReadAllLines("/proc/cpuinfo").Where(l => l.StartsWith("model name"))
                    .Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).Distinct().ToList();
            }
            catch { }
            try
            {
                // Partition links are dropped, but a disk listed under several ids still appears
                // once per id.
                DiskIds = new DirectoryInfo("/dev/disk/by-id").GetFileSystemInfos()
                    .Select(f => f.Name).Where(n => !n.Contains("-part")).ToList();
            }
            catch { }
        }

        private static string ReadFirstLine(string file)
        {
            // An empty or unreadable file gives "".
            try { return File.ReadAllLines(file).FirstOrDefault()?.Trim() ?? ""; }
            catch { return ""; }
        }
    }
}
