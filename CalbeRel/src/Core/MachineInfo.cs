using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CalbeRel.Core;

/// <summary>
/// What the machine is, for УСТАНОВКА: processor, memory, display adapters, an NVIDIA card and its
/// driver, and which PyTorch fits it.
/// </summary>
public sealed class MachineInfo
{
    /// <summary>The driver that PyTorch with CUDA 12.8 needs at the least.</summary>
    public int CudaMinimumDriver => 570;

    public string Cpu { get; set; } = "";
    public int RamGb { get; set; }
    public string Os { get; set; } = "";
    public List<string> Adapters { get; set; } = new();
    public bool Nvidia { get; set; }
    public string NvidiaName { get; set; } = "";
    public string NvidiaDriver { get; set; } = "";
    public int NvidiaMemoryGb { get; set; }
    /// <summary>Windows only: the Visual C++ x64 runtime is there; elsewhere nothing needs it.</summary>
    public bool VcRedist { get; set; } = true;
    /// <summary>Windows only: winget is on the PATH.</summary>
    public bool Winget { get; set; }
    public List<string> Problems { get; } = new();
    /// <summary>"cuda" with a usable NVIDIA card, else "cpu".</summary>
    public string Torch { get; private set; } = "cpu";

    /// <summary>Null only when the machine could not be read.</summary>
    public static Task<MachineInfo?> ReadAsync() => Task.Run(() =>
    {
        try
        {
            var machine = new MachineInfo
            {
                Os = RuntimeInformation.OSDescription,
                RamGb = (int)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0),
            };
            if (OperatingSystem.IsWindows()) machine.ReadWindows();
            else machine.ReadLinux();
            machine.ReadNvidia();
            machine.Judge();
            return machine;
        }
        catch (Exception e)
        {
            Log.Warn(Lang.F("Машина не прочитана: {0}", e.Message));
            return (MachineInfo?)null;
        }
    });

    private void ReadLinux()
    {
        Cpu = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':', 2)[1].Trim() ?? "";
        // Display adapters are the PCI devices of class 03; their names come from the PCI id list
        // where the machine has one.
        var names = File.Exists("/usr/share/misc/pci.ids") ? File.ReadAllLines("/usr/share/misc/pci.ids") : Array.Empty<string>();
        foreach (var device in Directory.Exists("/sys/bus/pci/devices") ? Directory.GetDirectories("/sys/bus/pci/devices") : Array.Empty<string>())
        {
            if (!File.ReadAllText(Path.Combine(device, "class")).StartsWith("0x03")) continue;
            var vendor = File.ReadAllText(Path.Combine(device, "vendor")).Trim()[2..];
            var model = File.ReadAllText(Path.Combine(device, "device")).Trim()[2..];
            var at = Array.FindIndex(names, l => l.StartsWith(vendor + "  "));
            var vendorName = at >= 0 ? names[at][6..] : vendor;
            var modelName = at >= 0 ? names.Skip(at + 1).TakeWhile(l => l.StartsWith('\t') || l.StartsWith('#')).FirstOrDefault(l => l.StartsWith("\t" + model + "  "))?[7..] : null;
            Adapters.Add(vendorName + " " + (modelName ?? model));
            if (vendor == "10de") Nvidia = true;
        }
    }

    private void ReadWindows()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        Cpu = (cpu?.GetValue("ProcessorNameString") as string ?? "").Trim();
        // The display class of the device manager: one numbered key an adapter.
        using var display = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        foreach (var name in display?.GetSubKeyNames().Where(n => n.All(char.IsDigit)) ?? Enumerable.Empty<string>())
        {
            using var adapter = display!.OpenSubKey(name);
            if (adapter?.GetValue("DriverDesc") is string desc) Adapters.Add(desc);
        }
        Nvidia = Adapters.Any(a => a.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase));
        using var vc = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
        VcRedist = vc?.GetValue("Installed") is int installed && installed == 1;
        Winget = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Any(d => d.Length > 0 && File.Exists(Path.Combine(d, "winget.exe")));
    }

    /// <summary>nvidia-smi, where the driver put it, tells the card's name, driver and memory.</summary>
    private void ReadNvidia()
    {
        if (!Nvidia) return;
        NvidiaName = Adapters.FirstOrDefault(a => a.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) ?? "NVIDIA";
        try
        {
            var info = new ProcessStartInfo("nvidia-smi", "--query-gpu=name,driver_version,memory.total --format=csv,noheader,nounits")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var smi = Process.Start(info)!;
            var fields = smi.StandardOutput.ReadLine()?.Split(',').Select(f => f.Trim()).ToArray() ?? Array.Empty<string>();
            smi.WaitForExit();
            if (fields.Length < 3) return;
            NvidiaName = fields[0];
            NvidiaDriver = fields[1];
            NvidiaMemoryGb = (int)Math.Round(double.Parse(fields[2], System.Globalization.CultureInfo.InvariantCulture) / 1024);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No nvidia-smi: the driver is unknown.
        }
    }

    /// <summary>
    /// The card problems in the order SetupView shows them, and the PyTorch that follows: CUDA only
    /// with an NVIDIA card of the GTX 10 series or newer and a driver of CudaMinimumDriver or newer.
    /// </summary>
    internal void Judge()
    {
        Problems.Clear();
        if (Nvidia)
        {
            // Older than the GTX 10 series: a GT or GTX number below 1000, or a Kepler or Maxwell
            // Quadro or Tesla (K, M).
            var series = Regex.Match(NvidiaName, @"\bGTX?\s*(\d{3,4})\b");
            if ((series.Success && int.Parse(series.Groups[1].Value) < 1000) || Regex.IsMatch(NvidiaName, @"\b(Quadro|Tesla)\s+[KM]\d"))
                Problems.Add("card_old_for_cuda");
            var driver = Regex.Match(NvidiaDriver, @"^(\d+)\.");
            if (!driver.Success) Problems.Add("driver_unknown");
            else if (int.Parse(driver.Groups[1].Value) < CudaMinimumDriver) Problems.Add("driver_old_for_cuda");
        }
        Torch = Nvidia && Problems.Count == 0 ? "cuda" : "cpu";
    }
}
