/* Stand-in for wintrust.dll (libwintrust.so for Mono). WinVerifyTrust checks a file's Authenticode
   signature with `osslsigncode verify`, trusting the certificates in $WINTRUST_CAFILE (default:
   the system's bundle). With state action VERIFY it keeps the signer's certificate, which the
   WTHelper functions hand out as a CERT_CONTEXT; CLOSE frees it. The state stands in for the
   provider data and for the signer. */
#include "win32.h"
#include <fcntl.h>
#include <openssl/pkcs7.h>
#include <openssl/x509.h>

#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004
#define TRUST_E_NOSIGNATURE 0x800B0100
#define WTD_STATEACTION_VERIFY 1
#define WTD_STATEACTION_CLOSE 2

typedef struct {
  uint32_t cbStruct;
  const WCHAR *pcwszFilePath;
  void *hFile, *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
  uint32_t cbStruct;
  void *pPolicyCallbackData, *pSIPClientData;
  uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice;
  WINTRUST_FILE_INFO *pFile;
  uint32_t dwStateAction;
  void *hWVTStateData;
  WCHAR *pwszURLReference;
  uint32_t dwProvFlags, dwUIContext;
  void *pSignatureSettings;
} WINTRUST_DATA;

typedef struct {
  uint32_t dwCertEncodingType;
  unsigned char *pbCertEncoded;
  uint32_t cbCertEncoded;
  void *pCertInfo, *hCertStore;
} CERT_CONTEXT;

/* The first members of CRYPT_PROVIDER_CERT. */
typedef struct {
  uint32_t cbStruct;
  CERT_CONTEXT *pCert;
} CRYPT_PROVIDER_CERT;

typedef struct {
  CRYPT_PROVIDER_CERT signer;
  CERT_CONTEXT certificate;
} STATE;

static int run(char *const command[])
{
  int status;
  pid_t child = fork();
  if (child == 0) {
    int null = open("/dev/null", O_WRONLY);
    dup2(null, 1);
    dup2(null, 2);
    execvp(command[0], command);
    _exit(127);
  }
  if (waitpid(child, &status, 0) < 0)
    return -1;
  return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

static STATE *load_signer(const char *signaturePath)
{
  FILE *file = fopen(signaturePath, "rb");
  PKCS7 *signature = file ? d2i_PKCS7_fp(file, NULL) : NULL;
  STACK_OF(X509) *signers = signature ? PKCS7_get0_signers(signature, NULL, 0) : NULL;
  STATE *state = NULL;
  if (signers && sk_X509_num(signers) > 0) {
    state = calloc(1, sizeof *state);
    state->certificate.dwCertEncodingType = 0x00010001; /* X509_ASN_ENCODING | PKCS_7_ASN_ENCODING */
    state->certificate.cbCertEncoded = i2d_X509(sk_X509_value(signers, 0), &state->certificate.pbCertEncoded);
    state->signer.cbStruct = sizeof state->signer;
    state->signer.pCert = &state->certificate;
  }
  sk_X509_free(signers);
  PKCS7_free(signature);
  if (file)
    fclose(file);
  return state;
}

int32_t WinVerifyTrust(void *window, void *action, WINTRUST_DATA *data)
{
  if (data->dwStateAction == WTD_STATEACTION_CLOSE) {
    STATE *state = data->hWVTStateData;
    if (state)
      OPENSSL_free(state->certificate.pbCertEncoded);
    free(state);
    data->hWVTStateData = NULL;
    return 0;
  }

  char *file = narrow(data->pFile->pcwszFilePath), folder[] = "/tmp/wintrust-XXXXXX", signature[64];
  char *trusted = getenv("WINTRUST_CAFILE") ? getenv("WINTRUST_CAFILE") : "/etc/ssl/certs/ca-certificates.crt";
  mkdtemp(folder);
  snprintf(signature, sizeof signature, "%s/signature.der", folder);
  char *extract[] = {"osslsigncode", "extract-signature", "-in", file, "-out", signature, NULL};
  char *verify[] = {"osslsigncode", "verify", "-in", file, "-CAfile", trusted, NULL};

  int32_t result = run(extract) ? TRUST_E_NOSIGNATURE : run(verify) ? TRUST_E_SUBJECT_NOT_TRUSTED : 0;
  if (result == 0 && data->dwStateAction == WTD_STATEACTION_VERIFY)
    data->hWVTStateData = load_signer(signature);
  unlink(signature);
  rmdir(folder);
  free(file);
  return result;
}

void *WTHelperProvDataFromStateData(void *state)
{
  return state;
}

void *WTHelperGetProvSignerFromChain(void *providerData, uint32_t signerIndex, int counterSigner, uint32_t counterSignerIndex)
{
  return signerIndex == 0 && !counterSigner ? providerData : NULL;
}

CRYPT_PROVIDER_CERT *WTHelperGetProvCertFromChain(STATE *signer, uint32_t certificateIndex)
{
  return signer && certificateIndex == 0 ? &signer->signer : NULL;
}
