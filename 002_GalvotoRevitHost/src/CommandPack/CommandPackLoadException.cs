/*
 * Exception for command pack loading failures, carrying a message and optionally the underlying
 * cause.
 */
using System;

namespace Galvoto.Revit.Host.CommandPack;

public sealed class CommandPackLoadException : Exception
{
    public CommandPackLoadException(string message) : base(message) { }
    public CommandPackLoadException(string message, Exception innerException) : base(message, innerException) { }
}
