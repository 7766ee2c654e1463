/*
 * Signature-validation failure carrying a nonzero WinVerifyTrust result in ErrorCode; the message
 * shows it in hex, so 255 reads 0xFF.
 */
namespace Updater.Exceptions
{
  public sealed class DigitalSignatureWinVerifyTrustException : DigitalSignatureValidationException
  {
    public int ErrorCode { get; }

    public DigitalSignatureWinVerifyTrustException(int errorCode)
      : base("WinVerifyTrust returned a value other than zero: 0x" + errorCode.ToString("X"))
    {
      ErrorCode = errorCode;
    }
  }
}
