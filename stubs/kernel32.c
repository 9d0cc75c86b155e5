/* Stand-in for the Windows calls that Updater imports from kernel32.dll, which mono does not have off Windows:
   MoveFileExW, OpenProcess, QueryFullProcessImageNameW and CloseHandle. Built with cc -shared -fPIC and loaded with
   LD_PRELOAD. Strings arrive as UTF-16; "\" is taken as a path separator; a failure leaves a Windows error code in
   errno, which mono keeps for Marshal.GetLastWin32Error. */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static int win32_error(int e)
{
	switch (e)
	{
	case ENOENT: return 2;       /* ERROR_FILE_NOT_FOUND */
	case ENOTDIR: return 3;      /* ERROR_PATH_NOT_FOUND */
	case EACCES: case EPERM: case EISDIR: return 5;   /* ERROR_ACCESS_DENIED */
	case EEXIST: return 183;     /* ERROR_ALREADY_EXISTS */
	case EXDEV: return 17;       /* ERROR_NOT_SAME_DEVICE */
	default: return 31;          /* ERROR_GEN_FAILURE */
	}
}

/* UTF-16 to UTF-8, "\" to "/". */
static void to_path(const uint16_t *w, char *out, size_t cap)
{
	size_t n = 0;
	for (; *w && n + 4 < cap; w++)
	{
		uint32_t c = *w;
		if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
		if (c == '\\') c = '/';
		if (c < 0x80) out[n++] = (char)c;
		else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
		else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
	}
	out[n] = 0;
}

/* Flags: 1 replaces an existing destination, 8 returns only once the move is on disk. */
int MoveFileExW(const uint16_t *from, const uint16_t *to, int flags)
{
	char a[PATH_MAX], b[PATH_MAX];
	struct stat st;
	to_path(from, a, sizeof a);
	to_path(to, b, sizeof b);
	if (!(flags & 1) && lstat(b, &st) == 0) { errno = 183; return 0; }
	if (rename(a, b) != 0) { errno = win32_error(errno); return 0; }
	if (flags & 8)
	{
		int fd = open(b, O_RDONLY);
		if (fd >= 0) { fsync(fd); close(fd); }
	}
	return 1;
}

/* The handle is the process id. */
void *OpenProcess(int rights, int inherit, int pid)
{
	char p[64];
	snprintf(p, sizeof p, "/proc/%d", pid);
	if (pid <= 0 || access(p, F_OK) != 0) { errno = 87; return NULL; }   /* ERROR_INVALID_PARAMETER */
	return (void *)(intptr_t)pid;
}

/* The full path of the process's program; for a program run by mono, the assembly it runs. */
int QueryFullProcessImageNameW(void *process, int flags, uint16_t *name, int *size)
{
	char p[64], exe[PATH_MAX], args[8192], path[PATH_MAX];
	int pid = (int)(intptr_t)process, n, i, len;
	snprintf(p, sizeof p, "/proc/%d/exe", pid);
	n = readlink(p, exe, sizeof exe - 1);
	if (n < 0) { errno = win32_error(errno); return 0; }
	exe[n] = 0;
	strcpy(path, exe);
	const char *base = strrchr(exe, '/') ? strrchr(exe, '/') + 1 : exe;
	if (strncmp(base, "mono", 4) == 0)
	{
		FILE *f;
		snprintf(p, sizeof p, "/proc/%d/cmdline", pid);
		f = fopen(p, "rb");
		len = f ? (int)fread(args, 1, sizeof args - 1, f) : 0;
		if (f) fclose(f);
		args[len] = 0;
		/* the first argument after the program's own that is not an option */
		for (i = (int)strlen(args) + 1; i < len; i += (int)strlen(args + i) + 1)
			if (args[i] != '-')
			{
				if (args[i] == '/') snprintf(path, sizeof path, "%s", args + i);
				else
				{
					char cwd[PATH_MAX];
					snprintf(p, sizeof p, "/proc/%d/cwd", pid);
					n = readlink(p, cwd, sizeof cwd - 1);
					cwd[n < 0 ? 0 : n] = 0;
					snprintf(path, sizeof path, "%s/%s", cwd, args + i);
				}
				break;
			}
	}
	/* UTF-8 to UTF-16 */
	for (i = 0, n = 0; path[i]; n++)
	{
		unsigned char c = (unsigned char)path[i];
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		uint32_t u = more ? c & (0x3F >> more) : c;
		for (i++; more-- > 0 && path[i]; i++) u = (u << 6) | (path[i] & 0x3F);
		if (n + 3 > *size) { errno = 122; return 0; }   /* ERROR_INSUFFICIENT_BUFFER */
		if (u >= 0x10000) { name[n++] = 0xD800 + ((u - 0x10000) >> 10); u = 0xDC00 + (u & 0x3FF); }
		name[n] = (uint16_t)u;
	}
	name[n] = 0;
	*size = n;
	return 1;
}

int CloseHandle(void *handle)
{
	return 1;
}
