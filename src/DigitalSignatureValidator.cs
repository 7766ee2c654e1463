/*
 * Checks a file's Authenticode signature in two stages: WinVerifyTrust must return zero, and then
 * the first signer's certificate is read from the verification state and its subject values are
 * matched against the expected list. Both native structures are copied into unmanaged memory. The
 * file info is copied first, because the trust data holds its address.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Updater.Exceptions;
using Updater.Win32;

namespace Updater
{
  /// <summary>
  /// Checks a file's Authenticode signature with WinVerifyTrust, then the subject of the signer's
  /// certificate.
  /// </summary>
  class DigitalSignatureValidator
  {
    /// <summary>
    /// Throws a DigitalSignatureValidationException when the signature does not verify, the
    /// signer's certificate cannot be read, or its subject lacks one of the expected values.
    /// </summary>
    public void VerifyFile(string filePath, string[] subjectAttributes)
    {
      var fileInfo = new NativeMethods.WINTRUST_FILE_INFO();
      fileInfo.cbStruct = (uint)Marshal.SizeOf(fileInfo);
      fileInfo.pcwszFilePath = filePath;

      // The file info stays in unmanaged memory for the whole verification, since trustData.pFile
      // holds its raw address rather than a copy.
      using (var fileInfoHandle = AllocateStructure(fileInfo))
      {
        var trustData = new NativeMethods.WINTRUST_DATA();
        trustData.cbStruct = (uint)Marshal.SizeOf(trustData);
        trustData.dwUIChoice = NativeMethods.WTD_UI_NONE;
        trustData.dwUnionChoice = NativeMethods.WTD_CHOICE_FILE;
        trustData.pFile = fileInfoHandle.DangerousGetHandle();
        trustData.dwStateAction = NativeMethods.WTD_STATEACTION_VERIFY;

        using (var trustDataHandle = AllocateStructure(trustData))
        {
          var action = NativeMethods.WINTRUST_ACTION_GENERIC_VERIFY_V2;
          int result = NativeMethods.WinVerifyTrust(IntPtr.Zero, ref action, trustDataHandle.DangerousGetHandle());
          try
          {
            // A nonzero result throws with the returned code, and the finally block below still
            // runs the close call.
            if (result != 0)
            {
              throw new DigitalSignatureWinVerifyTrustException(result);
            }

            // WinVerifyTrust writes the state handle into the unmanaged copy, so the structure is
            // read back; the managed trustData still holds the values from before the call.
            trustData = Marshal.PtrToStructure<NativeMethods.WINTRUST_DATA>(trustDataHandle.DangerousGetHandle());
            CheckSubject(LoadSignerCertificate(trustData.hWVTStateData), subjectAttributes);
          }
          finally
          {
            // The state that the verification opened is closed whatever its result.
            Marshal.WriteInt32(trustDataHandle.DangerousGetHandle(), (int)Marshal.OffsetOf<NativeMethods.WINTRUST_DATA>("dwStateAction"), (int)NativeMethods.WTD_STATEACTION_CLOSE);
            // Only dwStateAction was rewritten in that block, so the state handle the verify call
            // stored there is the one passed to the close call.
            NativeMethods.WinVerifyTrust(IntPtr.Zero, ref action, trustDataHandle.DangerousGetHandle());
          }
        }
      }
    }

    /// <summary>
    /// Copies the structure into a new HGlobal block of its marshalled size and gives the handle
    /// both that block and Marshal.DestroyStructure&lt;T&gt;.
    /// </summary>
    private static HGlobalStructSafeHandle AllocateStructure<T>(T structure)
    {
      IntPtr memory = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
      Marshal.StructureToPtr(structure, memory, false);
      return new HGlobalStructSafeHandle(Marshal.DestroyStructure<T>, memory, true);
    }

    private static X509Certificate2 LoadSignerCertificate(IntPtr stateData)
    {
      try
      {
        IntPtr providerData = NativeMethods.WTHelperProvDataFromStateData(stateData);
        // Index 0 with false picks the first primary signer rather than a countersigner;
        // certificate index 0 of that signer is the signing certificate itself.
        IntPtr signer = NativeMethods.WTHelperGetProvSignerFromChain(providerData, 0, false, 0);
        IntPtr providerCertificate = NativeMethods.WTHelperGetProvCertFromChain(signer, 0);
        var certificate = Marshal.PtrToStructure<NativeMethods.CRYPT_PROVIDER_CERT>(providerCertificate);
        var context = Marshal.PtrToStructure<NativeMethods.CERT_CONTEXT>(certificate.pCert);

        var encoded = new byte[context.cbCertEncoded];
        Marshal.Copy(context.pbCertEncoded, encoded, 0, encoded.Length);
        return new X509Certificate2(encoded);
      }
      catch (Exception e)
      {
        // Any exception in these steps is rethrown with one message, and the cause is kept as the
        // inner exception.
        throw new DigitalSignatureCertificateLoadingException("The signer's certificate could not be loaded.", e);
      }
    }

    /// <summary>
    /// Each expected value must equal the value of one attribute of the subject, so "PrineLin"
    /// matches CN=PrineLin.
    /// </summary>
    private static void CheckSubject(X509Certificate2 certificate, string[] subjectAttributes)
    {
      // UseNewLines puts each attribute on its own line; the text after the first '=' is kept,
      // trimmed and unquoted, so CN=Other gives Other, and a line without '=' is kept whole
      // because IndexOf returns -1.
      var subjectValues = certificate.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines)
        .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
        .Select(attribute => attribute.Substring(attribute.IndexOf('=') + 1).Trim().Trim('"'))
        .ToArray();

      // Matching is exact and case-sensitive; with an empty list nothing is required, so any
      // certificate that verified passes.
      foreach (var expected in subjectAttributes)
      {
        if (!subjectValues.Contains(expected))
        {
          throw new DigitalSignatureCertificateSubjectMismatchException(expected, certificate.Subject);
        }
      }
    }
  }
}
