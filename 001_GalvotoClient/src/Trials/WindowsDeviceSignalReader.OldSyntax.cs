/*
 * Collects up to five Windows identifiers as named raw strings: the registry MachineGuid, the BIOS
 * and baseboard serials, the system drive's volume serial and the processor ID. Each reader
 * returns null instead of throwing when its source is missing, fails or times out, and
 * AddIfPresent leaves that signal out, so the list can be shorter or even empty. Most values come
 * from running wmic with a short timeout and taking the first value line of its output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Galvoto.Client.Trials
{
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

        private static string ReadMachineGuid()
        {
            try
            {
                // Reads HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid; a missing key, a
                // non-string value or an access error all give null.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return (key != null ? key.GetValue("MachineGuid") : null) as string;
                }
            }
            catch
            {
                return null;
            }
        }

        private static string ReadWmicValue(string alias, string property)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return null;
            }

            try
            {
                using (var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "wmic",
                        Arguments = alias + " get " + property,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false
                    }
                })
                {
                    process.Start();
                    // Waits at most 1500 ms. A slow or hung wmic is killed where possible, and the
                    // signal is treated as absent.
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

                    // wmic prints a header line followed by the value, so
                    // "SerialNumber\r\r\nABC123\r\r\n" becomes ["SerialNumber", "ABC123"] and
                    // lines[1] is the value; if only the header comes back, the result is null.
                    string[] lines = process.StandardOutput.ReadToEnd()
                        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(line => line.Trim())
                        .Where(line => !string.IsNullOrWhiteSpace(line))
                        .ToArray();

                    return lines.Length >= 2 ? lines[1] : null;
                }
            }
            catch
            {
                return null;
            }
        }

        private static string ReadSystemDriveSerial()
        {
            string root = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrWhiteSpace(root))
            {
                return null;
            }

            string driveId = root.TrimEnd('\\');
            // Only a letter followed by a colon passes. For example, "C:\Windows\system32" gives
            // root "C:\" and then "C:", and only text of that shape is placed into the wmic where
            // clause; any other root shape gives null.
            if (driveId.Length != 2 || !char.IsLetter(driveId[0]) || driveId[1] != ':')
            {
                return null;
            }

            // The alias text carries the where clause, so the command becomes "logicaldisk where
            // DeviceID='C:' get VolumeSerialNumber".
            return ReadWmicValue("logicaldisk where DeviceID='" + driveId + "'", "VolumeSerialNumber");
        }

        private static string ReadProcessorId()
        {
            string processorId = ReadWmicValue("cpu", "processorid");
            if (!string.IsNullOrWhiteSpace(processorId))
            {
                return processorId;
            }

            // Falls back to the PROCESSOR_IDENTIFIER environment variable when wmic gives nothing,
            // so the signal value depends on which of the two sources answered.
            return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
        }

        private static void AddIfPresent(List<DeviceIdentitySignal> signals, string name, string value)
        {
            // Null or whitespace values are skipped, so a failed reader adds no entry rather than
            // an empty one.
            if (!string.IsNullOrWhiteSpace(value))
            {
                signals.Add(new DeviceIdentitySignal(name, value));
            }
        }
    }
}
