/* Stand-in for the Windows functions the installer imports through DllImport, for running it
 * under Mono on Linux: kernel32 GetVolumePathNameW, GetVolumeNameForVolumeMountPointW and
 * GetDiskFreeSpaceExW (mount points and statvfs figures), shell32 SHGetKnownFolderPath
 * (FOLDERID_UserProgramFiles under the user's home) and rstrtmgr RmStartSession,
 * RmRegisterResources, RmGetList and RmEndSession (the processes that hold files, from /proc).
 * Strings are UTF-16, as the CharSet.Unicode imports pass them. */
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>

typedef uint16_t wchar16;

/* UTF-16 to UTF-8; a surrogate pair becomes one four-byte sequence. */
static void narrow(const wchar16 *in, char *out, size_t size) {
	size_t n = 0;
	for (; *in && n + 5 < size; in++) {
		uint32_t c = *in;
		if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
		if (c < 0x80) out[n++] = c;
		else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
		else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
	}
	out[n] = 0;
}

/* UTF-8 to UTF-16; returns 0 when it does not fit in size units with the terminator. */
static int widen(const char *in, wchar16 *out, size_t size) {
	const unsigned char *s = (const unsigned char *)in;
	size_t n = 0;
	while (*s) {
		uint32_t c = *s++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more) c &= 0x3F >> more;
		for (; more && *s; more--) c = c << 6 | (*s++ & 0x3F);
		if (n + (c >= 0x10000) + 2 > size) return 0;
		if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 + (c >> 10); c = 0xDC00 + (c & 0x3FF); }
		out[n++] = c;
	}
	out[n] = 0;
	return 1;
}

/* kernel32: the mount point is the highest ancestor on the same device as the file. */
int GetVolumePathNameW(const wchar16 *file, wchar16 *path, uint32_t length) {
	char name[PATH_MAX], parent[PATH_MAX];
	struct stat self, up;
	narrow(file, parent, sizeof parent);
	if (!realpath(parent, name) || stat(name, &self) != 0) return 0;
	while (strcmp(name, "/") != 0) {
		strcpy(parent, name);
		char *slash = strrchr(parent, '/');
		slash[slash == parent] = 0; /* the parent of /a is / */
		if (stat(parent, &up) != 0 || up.st_dev != self.st_dev) break;
		strcpy(name, parent);
	}
	if (!widen(name, path, length)) { errno = ERANGE; return 0; }
	return 1;
}

/* kernel32: a volume GUID name made from the mount point's device id. */
int GetVolumeNameForVolumeMountPointW(const wchar16 *mount, wchar16 *name, uint32_t length) {
	char path[PATH_MAX], volume[64];
	struct stat info;
	narrow(mount, path, sizeof path);
	if (stat(path, &info) != 0) return 0;
	snprintf(volume, sizeof volume, "\\\\?\\Volume{%08llx-0000-0000-0000-000000000000}\\", (unsigned long long)info.st_dev);
	if (!widen(volume, name, length)) { errno = ERANGE; return 0; }
	return 1;
}

/* kernel32: the bytes available to this user, the volume's size and its free bytes. */
int GetDiskFreeSpaceExW(const wchar16 *directory, uint64_t *available, uint64_t *total, uint64_t *free_bytes) {
	char path[PATH_MAX];
	struct statvfs fs;
	narrow(directory, path, sizeof path);
	if (statvfs(path, &fs) != 0) return 0;
	*available = (uint64_t)fs.f_bavail * fs.f_frsize;
	*total = (uint64_t)fs.f_blocks * fs.f_frsize;
	*free_bytes = (uint64_t)fs.f_bfree * fs.f_frsize;
	return 1;
}

/* shell32: FOLDERID_UserProgramFiles is ~/.local/share/Programs; Mono frees the string. */
int SHGetKnownFolderPath(const unsigned char *folder, uint32_t flags, void *token, wchar16 **path) {
	static const unsigned char user_program_files[16] = { 0xE2, 0xAE, 0xD7, 0x5C, 0x19, 0x22, 0x67, 0x4A, 0xB8, 0x5D, 0x6C, 0x9C, 0xE1, 0x56, 0x60, 0xCB };
	char name[PATH_MAX];
	const char *home = getenv("HOME");
	*path = NULL;
	if (memcmp(folder, user_program_files, 16) != 0 || !home) return (int)0x80070057; /* E_INVALIDARG */
	snprintf(name, sizeof name, "%s/.local/share/Programs", home);
	*path = malloc(sizeof(wchar16) * PATH_MAX);
	widen(name, *path, PATH_MAX);
	return 0;
}

/* rstrtmgr: a session holds the registered files' real paths. */
typedef struct {
	uint32_t process_id, start_low, start_high;
	wchar16 app_name[256], service_name[64];
	int32_t application_type;
	uint32_t app_status, session_id;
	int32_t restartable;
} process_info;

#define SESSIONS 64
static struct { int used; uint32_t count; char **files; } sessions[SESSIONS];

int RmStartSession(uint32_t *session, int flags, wchar16 *key) {
	for (uint32_t i = 0; i < SESSIONS; i++) {
		if (sessions[i].used) continue;
		sessions[i].used = 1;
		*session = i;
		char text[33];
		snprintf(text, sizeof text, "%032x", i);
		widen(text, key, 33);
		return 0;
	}
	return 353; /* ERROR_MAX_SESSIONS_REACHED */
}

int RmRegisterResources(uint32_t session, uint32_t count, const wchar16 **names, uint32_t applications, void *processes, uint32_t services, void *service_names) {
	if (session >= SESSIONS || !sessions[session].used) return 87; /* ERROR_INVALID_PARAMETER */
	sessions[session].files = realloc(sessions[session].files, sizeof(char *) * (sessions[session].count + count));
	for (uint32_t i = 0; i < count; i++) {
		char name[PATH_MAX], real[PATH_MAX];
		narrow(names[i], name, sizeof name);
		sessions[session].files[sessions[session].count++] = strdup(realpath(name, real) ? real : name);
	}
	return 0;
}

/* Whether one of the process's open descriptors is one of the session's files. */
static int holds(const char *pid, uint32_t session) {
	char dir[64], link[PATH_MAX + 64], target[PATH_MAX];
	snprintf(dir, sizeof dir, "/proc/%s/fd", pid);
	DIR *fds = opendir(dir);
	if (!fds) return 0;
	int found = 0;
	for (struct dirent *fd; !found && (fd = readdir(fds));) {
		snprintf(link, sizeof link, "%s/%s", dir, fd->d_name);
		ssize_t n = readlink(link, target, sizeof target - 1);
		if (n <= 0) continue;
		target[n] = 0;
		for (uint32_t i = 0; i < sessions[session].count; i++) found |= strcmp(target, sessions[session].files[i]) == 0;
	}
	closedir(fds);
	return found;
}

/* The process's start as a FILETIME (100 ns since 1601). */
static void started(const char *pid, process_info *info) {
	char path[64], line[1024], *fields;
	unsigned long long ticks = 0, boot = 0;
	FILE *file;
	snprintf(path, sizeof path, "/proc/%s/stat", pid);
	if ((file = fopen(path, "r"))) { if (fgets(line, sizeof line, file) && (fields = strrchr(line, ')'))) sscanf(fields + 2, "%*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %llu", &ticks); fclose(file); }
	if ((file = fopen("/proc/stat", "r"))) { while (fgets(line, sizeof line, file)) sscanf(line, "btime %llu", &boot); fclose(file); }
	unsigned long long filetime = (boot * 10000000ULL + ticks * 10000000ULL / sysconf(_SC_CLK_TCK)) + 116444736000000000ULL;
	info->start_low = (uint32_t)filetime;
	info->start_high = (uint32_t)(filetime >> 32);
}

int RmGetList(uint32_t session, uint32_t *needed, uint32_t *count, process_info *processes, uint32_t *reboot_reasons) {
	if (session >= SESSIONS || !sessions[session].used) return 87;
	DIR *proc = opendir("/proc");
	if (!proc) return 29; /* ERROR_READ_FAULT */
	uint32_t n = 0;
	for (struct dirent *entry; (entry = readdir(proc));) {
		if (entry->d_name[0] < '0' || entry->d_name[0] > '9' || !holds(entry->d_name, session)) continue;
		if (processes && n < *count) {
			memset(&processes[n], 0, sizeof *processes);
			processes[n].process_id = (uint32_t)atol(entry->d_name);
			started(entry->d_name, &processes[n]);
		}
		n++;
	}
	closedir(proc);
	*needed = n;
	*reboot_reasons = 0;
	if (n > *count) return 234; /* ERROR_MORE_DATA */
	*count = n;
	return 0;
}

int RmEndSession(uint32_t session) {
	if (session >= SESSIONS || !sessions[session].used) return 87;
	for (uint32_t i = 0; i < sessions[session].count; i++) free(sessions[session].files[i]);
	free(sessions[session].files);
	sessions[session].files = NULL;
	sessions[session].count = 0;
	sessions[session].used = 0;
	return 0;
}
