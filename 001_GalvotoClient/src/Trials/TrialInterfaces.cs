using System.Collections.Generic;

namespace Galvoto.Client.Trials;

public interface IDeviceSignalReader
{
    IReadOnlyList<DeviceIdentitySignal> ReadSignals();
}

public interface IDeviceFingerprintService
{
    /// <summary>Throws TrialFingerprintException when fewer than two usable signals exist.</summary>
    TrialFingerprint CreateFingerprint();
}
