/*
 * Base type for signature-validation failures; its message-only constructor is protected, so only
 * subclasses can be built without an inner exception.
 */
using System;

namespace Updater.Exceptions
{
  public class DigitalSignatureValidationException : Exception
  {
    protected DigitalSignatureValidationException(string message) : base(message)
    {
    }

    public DigitalSignatureValidationException(string message, Exception innerException) : base(message, innerException)
    {
    }
  }
}
