/*
 * Gathers up to five Windows identifiers as named raw strings: MachineGuid from the registry, the
 * BIOS and baseboard serials, the system drive's volume serial and the processor ID. Each reader
 * swallows failures and returns null, and AddIfPresent then omits that signal, so the result may
 * be short or empty. Most values come from a wmic call that is limited to 1500 ms and whose second
 * non-blank output line is taken as the value.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Galvoto.Client.Trials;

[SupportedOSPlatform("windows")]
public sealed class WindowsDeviceSignalReader : IDeviceSignalReader
{
    public IReadOnlyList<DeviceIdentitySignal> ReadSignals()
    {
        var signals = new List<DeviceIdentitySignal>();
        AddIfPresent(signals, "windowsMachineGuid", ReadMachineGuid());
        AddIfPresent(signals, "biosSerial", ReadWmicValue("bios", "serialnumber"));
        AddIfPresent(signals, "baseboardSerial", ReadWmicValue("baseboard", "serialnumber"));
        AddIfPresent(signals, "systemDriveSerial", ReadSystemDriveSerial());
        AddIfPresent(signals, "processorId", ReadProcessorId());
        return signals;
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // A missing key yields null through the ?. operator, and a non-string value yields
            // null through the as cast.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadWmicValue(string alias, string property)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            return null;
        }

        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "wmic",
                    Arguments = $"{alias} get {property}",
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                }
            };

            process.Start();
            // If wmic has not exited within 1500 ms, a kill is attempted and the signal counts as
            // absent.
            if (!process.WaitForExit(1500))
            {
                try
                {
                    process.Kill();
                }
                catch
                {
                    // Best effort only.
                }

                return null;
            }

            // The first non-blank line is wmic's column header, so
            // "SerialNumber\r\r\nABC123\r\r\n" yields "ABC123"; header-only output yields null.
            var lines = process.StandardOutput.ReadToEnd()
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToArray();

            return lines.Length >= 2 ? lines[1] : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadSystemDriveSerial()
    {
        var systemDirectory = Environment.SystemDirectory;
        // An empty SystemDirectory short-circuits to null before any path parsing.
        var root = string.IsNullOrEmpty(systemDirectory) ? null : Path.GetPathRoot(systemDirectory);
        if (string.IsNullOrWhiteSpace(root))
        {
            return null;
        }

        var driveId = root.TrimEnd('\\');
        // "C:\Windows\system32" becomes root "C:\" and then "C:"; any other shape returns null, so
        // only a drive letter and a colon reach the wmic where clause.
        if (driveId.Length != 2 || !char.IsLetter(driveId[0]) || driveId[1] != ':')
        {
            return null;
        }

        return ReadWmicValue($"logicaldisk where DeviceID='{driveId}'", "VolumeSerialNumber");
    }

    private static string? ReadProcessorId()
    {
        var processorId = ReadWmicValue("cpu", "processorid");
        if (!string.IsNullOrWhiteSpace(processorId))
        {
            return processorId;
        }

        // Used only when wmic returns nothing usable; this environment text may differ from the
        // wmic processor ID for the same machine.
        return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
    }

    private static void AddIfPresent(List<DeviceIdentitySignal> signals, string name, string? value)
    {
        // Whitespace-only values are dropped here as well as null, so a failed reader leaves no
        // entry.
        if (!string.IsNullOrWhiteSpace(value))
        {
            signals.Add(new DeviceIdentitySignal(name, value));
        }
    }
}
