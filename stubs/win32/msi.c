/* Stand-in for Windows Installer's msi.dll (libmsi.so for Mono). It answers from the record of
   installed products that stubs/msiexec keeps in $MSI_INSTALLED_DIR (default ~/.msi-installed):
   a file named by each product code, holding its upgrade code, its version, then one installed
   feature a line. */
#include "win32.h"
#include <dirent.h>
#include <strings.h>

#define ERROR_SUCCESS 0
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define INSTALLSTATE_UNKNOWN -1
#define INSTALLSTATE_LOCAL 3

static const char *store(void)
{
  static char path[4096];
  if (getenv("MSI_INSTALLED_DIR"))
    return getenv("MSI_INSTALLED_DIR");
  snprintf(path, sizeof path, "%s/.msi-installed", getenv("HOME"));
  return path;
}

/* Reads line `index` of the product's record: -1 when the product is not installed, 0 when the
   record is shorter, 1 when found. */
static int record_line(const char *product, int index, char line[256])
{
  char path[8192];
  snprintf(path, sizeof path, "%s/%s", store(), product);
  FILE *record = fopen(path, "r");
  if (!record)
    return -1;
  int found = 0;
  while (!found && fgets(line, 256, record))
    if (index-- == 0) {
      line[strcspn(line, "\n")] = 0;
      found = 1;
    }
  fclose(record);
  return found;
}

uint32_t MsiEnumRelatedProductsW(const WCHAR *upgradeCode, uint32_t reserved, uint32_t productIndex, WCHAR *productBuffer)
{
  char *code = narrow(upgradeCode), line[256];
  uint32_t result = ERROR_NO_MORE_ITEMS, found = 0;
  DIR *products = opendir(store());
  struct dirent *entry;
  while (products && (entry = readdir(products)))
    if (entry->d_name[0] != '.' && record_line(entry->d_name, 0, line) == 1 && !strcasecmp(line, code)
        && found++ == productIndex) {
      widen(entry->d_name, productBuffer);
      result = ERROR_SUCCESS;
      break;
    }
  if (products)
    closedir(products);
  free(code);
  return result;
}

uint32_t MsiGetProductInfoW(const WCHAR *product, const WCHAR *property, WCHAR *valueBuffer, uint32_t *valueLength)
{
  char *code = narrow(product), *name = narrow(property), line[256];
  uint32_t result = ERROR_SUCCESS;
  if (record_line(code, 1, line) < 0)
    result = ERROR_UNKNOWN_PRODUCT;
  else if (strcmp(name, "VersionString"))
    result = ERROR_UNKNOWN_PROPERTY;
  else if (valueBuffer && *valueLength <= strlen(line))
    result = ERROR_MORE_DATA;
  else if (valueBuffer)
    widen(line, valueBuffer);
  if (result == ERROR_SUCCESS || result == ERROR_MORE_DATA)
    *valueLength = strlen(line);
  free(code);
  free(name);
  return result;
}

uint32_t MsiEnumFeaturesW(const WCHAR *product, uint32_t featureIndex, WCHAR *featureBuffer, WCHAR *parentBuffer)
{
  char *code = narrow(product), line[256];
  int found = record_line(code, 2 + featureIndex, line);
  free(code);
  if (found < 0)
    return ERROR_UNKNOWN_PRODUCT;
  if (found == 0)
    return ERROR_NO_MORE_ITEMS;
  widen(line, featureBuffer);
  if (parentBuffer)
    parentBuffer[0] = 0;
  return ERROR_SUCCESS;
}

int MsiQueryFeatureStateW(const WCHAR *product, const WCHAR *feature)
{
  char *code = narrow(product), *name = narrow(feature), line[256];
  int state = INSTALLSTATE_UNKNOWN;
  for (int index = 2; state == INSTALLSTATE_UNKNOWN && record_line(code, index, line) == 1; index++)
    if (!strcmp(line, name))
      state = INSTALLSTATE_LOCAL;
  free(code);
  free(name);
  return state;
}
