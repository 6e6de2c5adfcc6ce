/*
 * Exception for failed GPU queries; its message gets a fixed prefix and a trailing period.
 */
using System;

namespace Eltador.ViewModels;

public class GpuQueryException : ApplicationException
{
    public GpuQueryException(string message) : base(string.Concat("Unable to query GPU information: ", message, "."))
    {
    }
}
