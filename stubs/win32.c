/* Stand-in for the Windows DLLs user32, uxtheme, dwmapi and shell32, whose functions NativeMethods
   imports: Mono on Linux loads libNAME.so from the exe's folder for [DllImport("NAME.dll")]. Built
   once a library, with -DLIB_NAME, so each exports only its own functions. X11 windows have no
   Windows theming, so theming and window-position calls succeed and change nothing; the shell has
   no icons here. Window calls act on the Total Commander stand-in (totalcmd.c): a running process
   named TOTALCMD64.EXE or TOTALCMD.EXE is a main window whose handle is its pid. */
#include <dirent.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef intptr_t HWND;
typedef uint16_t WCHAR; /* C# passes UTF-16 strings, while Linux's wchar_t is 4 bytes */

#ifdef LIB_user32
/* Whether the process runs (a zombie is gone) under a Total Commander name, from /proc/PID/stat:
   "PID (NAME) STATE ...". */
static int total_commander(HWND pid)
{
	char path[64], line[512];
	int found = 0;
	snprintf(path, sizeof path, "/proc/%ld/stat", (long)pid);
	FILE *file = pid > 0 ? fopen(path, "r") : NULL;
	if (!file) return 0;
	if (fgets(line, sizeof line, file)) {
		char *open = strchr(line, '('), *close = strrchr(line, ')');
		if (open && close && close[1] == ' ' && close[2] != 'Z') {
			*close = 0;
			found = !strcmp(open + 1, "TOTALCMD64.EXE") || !strcmp(open + 1, "TOTALCMD.EXE");
		}
	}
	fclose(file);
	return found;
}

static int equals(const WCHAR *text, const char *ascii)
{
	while (text && *ascii && *text == (unsigned char)*ascii) text++, ascii++;
	return text && !*text && !*ascii;
}

/* The Total Commander with the lowest pid after `after`, for the class TTOTAL_CMD only. */
HWND FindWindowExW(HWND parent, HWND after, const WCHAR *class_name, const WCHAR *window_name)
{
	HWND next = 0;
	if (parent || !equals(class_name, "TTOTAL_CMD")) return 0;
	DIR *proc = opendir("/proc");
	if (!proc) return 0;
	for (struct dirent *entry; (entry = readdir(proc));) {
		char *end;
		HWND pid = strtol(entry->d_name, &end, 10);
		if (!*end && pid > after && (!next || pid < next) && total_commander(pid)) next = pid;
	}
	closedir(proc);
	return next;
}

int IsWindow(HWND window) { return total_commander(window); }

uint32_t GetWindowThreadProcessId(HWND window, uint32_t *process_id)
{
	uint32_t pid = total_commander(window) ? (uint32_t)window : 0;
	if (process_id) *process_id = pid;
	return pid;
}

/* WM_CLOSE asks the stand-in to close, as Total Commander closes when its window is told to. */
int PostMessageW(HWND window, uint32_t message, intptr_t wparam, intptr_t lparam)
{
	if (!total_commander(window)) return 0;
	return message != 0x0010 || kill((pid_t)window, SIGTERM) == 0;
}

int IsIconic(HWND window) { return 0; }
int ShowWindow(HWND window, int command) { return 1; }
int SetForegroundWindow(HWND window) { return 1; }
int SetWindowPos(HWND window, HWND after, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
int DestroyIcon(intptr_t icon) { return 1; }
#endif

#ifdef LIB_uxtheme
int32_t SetWindowTheme(HWND window, const WCHAR *app_name, const WCHAR *id_list) { return 0; }
#endif

#ifdef LIB_dwmapi
int32_t DwmSetWindowAttribute(HWND window, uint32_t attribute, const void *value, uint32_t size) { return 0; }
#endif

#ifdef LIB_shell32
#define E_FAIL ((int32_t)0x80004005)

int32_t SHGetStockIconInfo(uint32_t id, uint32_t flags, void *info) { return E_FAIL; }
intptr_t SHGetFileInfoW(const WCHAR *path, uint32_t attributes, void *info, uint32_t size, uint32_t flags) { return 0; }

uint32_t ExtractIconExW(const WCHAR *file, int index, intptr_t *large, intptr_t *small, uint32_t icons)
{
	if (small) *small = 0;
	return 0;
}
#endif
