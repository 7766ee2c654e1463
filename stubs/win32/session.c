/* Stand-in for the session calls of kernel32.dll, wtsapi32.dll and advapi32.dll (libkernel32.so,
   libwtsapi32.so and libadvapi32.so for Mono). An X display (DISPLAY set) stands for the active
   console session, session 1; CreateProcessAsUserW starts the command line's program under mono
   in it, without waiting. The handles it returns are plain numbers, so CloseHandle has nothing to
   release. */
#include "win32.h"

#define ERROR_NO_TOKEN 1008
#define CONSOLE_SESSION 1

uint32_t WTSGetActiveConsoleSessionId(void)
{
  return getenv("DISPLAY") ? CONSOLE_SESSION : 0xFFFFFFFF;
}

int WTSQueryUserToken(uint32_t sessionId, void **token)
{
  if (sessionId != WTSGetActiveConsoleSessionId()) {
    errno = ERROR_NO_TOKEN;
    return 0;
  }
  *token = (void *)(intptr_t)sessionId;
  return 1;
}

typedef struct {
  void *hProcess, *hThread;
  uint32_t dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

int CreateProcessAsUserW(void *token, const WCHAR *applicationName, const WCHAR *commandLine, void *processAttributes,
                         void *threadAttributes, int inheritHandles, uint32_t creationFlags, void *environment,
                         const WCHAR *currentDirectory, void *startupInfo, PROCESS_INFORMATION *processInformation)
{
  char *arguments = narrow(commandLine), *command = malloc(strlen(arguments) + 16);
  sprintf(command, "exec mono %s", arguments);
  pid_t child = fork();
  if (child == 0) {
    execl("/bin/sh", "sh", "-c", command, NULL);
    _exit(127);
  }
  free(arguments);
  free(command);
  if (child < 0)
    return 0;
  processInformation->hProcess = processInformation->hThread = (void *)(intptr_t)child;
  processInformation->dwProcessId = processInformation->dwThreadId = child;
  return 1;
}

int CloseHandle(void *handle)
{
  return 1;
}
