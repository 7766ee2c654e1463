/*
 * Signature-validation failure raised when the signing certificate cannot be loaded, keeping the
 * underlying exception.
 */
using System;

namespace Updater.Exceptions
{
  public sealed class DigitalSignatureCertificateLoadingException : DigitalSignatureValidationException
  {
    public DigitalSignatureCertificateLoadingException(string message, Exception innerException) : base(message, innerException)
    {
    }
  }
}
