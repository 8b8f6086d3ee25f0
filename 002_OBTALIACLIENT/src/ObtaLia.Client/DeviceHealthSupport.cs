/*
 * Holds disk health state and checks whether the process has administrator rights.
 * DiskHealthSnapshot carries the disk list, scan time, status text and scan interval, and Clone
 * builds an independent copy with every disk entry rebuilt field by field. ElevationManager tests
 * the current Windows role and, when it is not Administrator, asks the shell to start the same
 * executable again elevated with the same arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Diagnostics;

namespace ObtaLia.Client;

internal sealed class DiskHealthSnapshot
{
    public List<ObtaLia.Shared.PhysicalDiskHealthSnapshot> Disks { get; init; } = new();
    public DateTimeOffset? ScanUtc { get; init; }
    /// <summary>
    /// Starts with the same status text that Waiting sets, so a snapshot built without the factory
    /// still reads as waiting.
    /// </summary>
    public string Status { get; set; } = "BEKLENİYOR";
    public string Message { get; set; } = string.Empty;
    public bool ScanInProgress { get; set; } = false;
    public int IntervalMinutes { get; init; } = 60;

    public static DiskHealthSnapshot Waiting()
    {
        return new DiskHealthSnapshot
        {
            Status = "BEKLENİYOR",
            Message = "Disk Doktoru ilk düşük yük anını bekliyor. Tarama oyun sırasında zorlanmayacak.",
            IntervalMinutes = 60
        };
    }

    /// <summary>
    /// Changes to the copy's list or its disk entries do not reach this snapshot; ScanUtc and the
    /// strings are carried over as they are.
    /// </summary>
    public DiskHealthSnapshot Clone()
    {
        return new DiskHealthSnapshot
        {
            Disks = Disks.Select(CloneDisk).ToList(),
            ScanUtc = ScanUtc,
            Status = Status,
            Message = Message,
            ScanInProgress = ScanInProgress,
            IntervalMinutes = IntervalMinutes
        };
    }

    private static ObtaLia.Shared.PhysicalDiskHealthSnapshot CloneDisk(ObtaLia.Shared.PhysicalDiskHealthSnapshot x)
    {
        return new ObtaLia.Shared.PhysicalDiskHealthSnapshot
        {
            Id = x.Id,
            Model = x.Model,
            SerialNumber = x.SerialNumber,
            FirmwareVersion = x.FirmwareVersion,
            MediaType = x.MediaType,
            BusType = x.BusType,
            SizeBytes = x.SizeBytes,
            HealthStatus = x.HealthStatus,
            OperationalStatus = x.OperationalStatus,
            IsVirtual = x.IsVirtual,
            SmartSupported = x.SmartSupported,
            TemperatureC = x.TemperatureC,
            WearPercent = x.WearPercent,
            RemainingLifePercent = x.RemainingLifePercent,
            PowerOnHours = x.PowerOnHours,
            ReadErrorsTotal = x.ReadErrorsTotal,
            ReadErrorsUncorrected = x.ReadErrorsUncorrected,
            WriteErrorsTotal = x.WriteErrorsTotal,
            WriteErrorsUncorrected = x.WriteErrorsUncorrected,
            ReadLatencyMaxMs = x.ReadLatencyMaxMs,
            WriteLatencyMaxMs = x.WriteLatencyMaxMs,
            FlushLatencyMaxMs = x.FlushLatencyMaxMs,
            Source = x.Source
        };
    }
}

internal static class ElevationManager
{
    public static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Any failure while reading the identity counts as not being an administrator.
            return false;
        }
    }

    /// <summary>
    /// Returns true only when already elevated; otherwise it tries an elevated relaunch and returns
    /// false whether or not that launch started, so this process itself stays unelevated.
    /// </summary>
    public static bool EnsureAdministrator(string[] args)
    {
        if (IsAdministrator())
        {
            return true;
        }

        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe))
            {
                return false;
            }

            // The runas verb needs shell execution, and it raises the elevation prompt.
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory
            };

            foreach (var arg in args)
            {
                psi.ArgumentList.Add(arg);
            }

            // If this throws, for example when the user declines the prompt, the exception is
            // swallowed and the method still returns false.
            Process.Start(psi);
        }
        catch
        {
        }

        return false;
    }
}
