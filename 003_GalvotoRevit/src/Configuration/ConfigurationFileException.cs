using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Configuration
{
    /// <summary>
    /// Thrown when a configuration or settings file cannot be read or written.
    /// Wraps <see cref="ConfigurationFileFailure"/>.
    /// </summary>
    public sealed class ConfigurationFileException : InvalidOperationException
    {
        public ConfigurationFileFailure Failure { get; }

        public ConfigurationFileException(ConfigurationFileFailure failure, Exception? innerException = null)
            : base(Describe(failure), innerException)
        {
            Failure = failure;
        }

        private static string Describe(ConfigurationFileFailure failure)
        {
            // Describe runs in the base constructor call, so a null failure throws before Failure
            // is assigned.
            Guard.ThrowIfNull(failure);
            // The recovery instruction is added after a space only when it is not blank; otherwise
            // the message stands alone.
            return string.IsNullOrWhiteSpace(failure.RecoveryInstruction)
                ? failure.Message
                : $"{failure.Message} {failure.RecoveryInstruction}";
        }
    }
}
