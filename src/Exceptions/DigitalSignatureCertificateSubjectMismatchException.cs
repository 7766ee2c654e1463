/*
 * Signature-validation failure for a certificate whose subject differs from the expected one; both
 * values are kept as properties and put into the message.
 */
namespace Updater.Exceptions
{
  public sealed class DigitalSignatureCertificateSubjectMismatchException : DigitalSignatureValidationException
  {
    public string Expected { get; }
    public string Actual { get; }

    public DigitalSignatureCertificateSubjectMismatchException(string expected, string actual)
      : base("The certificate subject is wrong. Expected: " + expected + "; Actual: " + actual)
    {
      Expected = expected;
      Actual = actual;
    }
  }
}
