/*
 * Turns the raw device signals from an IDeviceSignalReader into a versioned trial fingerprint that
 * holds only SHA-256 hashes. CreateFingerprint drops empty, short or placeholder values,
 * upper-cases the rest, keeps one signal per name, sorts by name and hashes each value with a
 * fixed prefix. It then hashes the joined name:hash list into a single fingerprint hash. At least
 * two usable signals are required; with fewer it throws TrialFingerprintException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Galvoto.Client.Trials
{
    public sealed class DeviceFingerprintService : IDeviceFingerprintService
    {
        private const int CurrentVersion = 1;
        private const string HashPrefix = "galvoto-trial-v1";

        /// <summary>
        /// Compared case-insensitively against normalized values, so firmware placeholders such as
        /// "To Be Filled By O.E.M." count as missing.
        /// </summary>
        private static readonly HashSet<string> JunkValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NONE",
            "UNKNOWN",
            "DEFAULT STRING",
            "TO BE FILLED BY O.E.M.",
            "SYSTEM SERIAL NUMBER",
            "123456789",
            "0"
        };

        private readonly IDeviceSignalReader _signalReader;

        public DeviceFingerprintService(IDeviceSignalReader signalReader)
        {
            this._signalReader = signalReader ?? throw new ArgumentNullException(nameof(signalReader));
        }

        public TrialFingerprint CreateFingerprint()
        {
            // GroupBy keeps reader order, so if two signals share a name ignoring case, the first
            // one read wins and keeps its spelling. The ordinal sort then fixes the order for
            // distinct names. For example, raw " ab12cd " under "biosSerial" is hashed as
            // "galvoto-trial-v1|biosSerial|AB12CD".
            var signals = this._signalReader.ReadSignals()
                .Where(signal => IsUsable(signal.RawValue))
                .Select(signal => new
                {
                    signal.Name,
                    NormalizedValue = Normalize(signal.RawValue)
                })
                .GroupBy(signal => signal.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(signal => signal.Name, StringComparer.Ordinal)
                .Select(signal => new TrialFingerprintSignal(
                    signal.Name,
                    Sha256Hex(HashPrefix + "|" + signal.Name + "|" + signal.NormalizedValue)))
                .ToArray();

            if (signals.Length < 2)
            {
                throw new TrialFingerprintException("Device identity could not be verified. Contact support@trial-help.example.");
            }

            // Joined in sorted order as "a:<hash>|b:<hash>", so the same signal set always gives
            // the same fingerprint hash, and a change to any name, value or the prefix changes it.
            string canonical = string.Join("|", signals.Select(signal => signal.Name + ":" + signal.Hash));
            return new TrialFingerprint(
                CurrentVersion,
                Sha256Hex(HashPrefix + "|" + canonical),
                signals,
                signals.Length);
        }

        private static bool IsUsable(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string normalized = Normalize(value);
            // The check runs after normalizing, so "  none " (a listed placeholder) and "abc"
            // (only three characters) are both rejected.
            return normalized.Length >= 4 && !JunkValues.Contains(normalized);
        }

        private static string Normalize(string value) => value.Trim().ToUpperInvariant();

        private static string Sha256Hex(string value)
        {
            using (var sha = SHA256.Create())
            {
                // Each of the 32 hash bytes becomes two lowercase hex digits, giving a
                // 64-character string.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte item in hash)
                {
                    builder.Append(item.ToString("x2"));
                }

                return builder.ToString();
            }
        }
    }
}
