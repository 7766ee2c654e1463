/* Shared by the stand-ins for Windows DLLs in this folder. Mono hands them strings in UTF-16 and
   reads Marshal.GetLastWin32Error from errno. */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

typedef uint16_t WCHAR;

/* A UTF-8 copy of a UTF-16 string, to free. */
static inline char *narrow(const WCHAR *text)
{
  size_t length = 0;
  while (text[length])
    length++;
  size_t in = length * 2, out = length * 3 + 1;
  char *result = calloc(out, 1), *source = (char *)text, *target = result;
  iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
  iconv(converter, &source, &in, &target, &out);
  iconv_close(converter);
  return result;
}

/* Writes an ASCII string (product codes, versions, feature names) as UTF-16. */
static inline void widen(const char *text, WCHAR *out)
{
  while ((*out++ = (unsigned char)*text++))
    ;
}
