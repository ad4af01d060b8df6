/*
 * Stand-in for the device library (psm_device32.dll / psm_device64.dll), which can't be had here,
 * and for the Vita and Android devices behind it. It is not the real library.
 *
 * A device is a folder under the layout's devices/ (beside this library's lib/), named by the
 * device's GUID, holding device.txt: one line "TYPE STATE DEVICEID", TYPE Vita or Android, STATE
 * on or off. The stand-in keeps there what the device would keep: apps/ (installed packages),
 * running (the running app and its end-of-log text), log.txt and log.pos (the device log and how
 * far it was read), appexekeys/ (the app exe keys set on it).
 * Packages are its own simple container: a header, then for each file its relative path, size
 * and bytes. Results are the tool's result codes; 0 is success.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <libgen.h>
#include <limits.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERR_NO_DEVICE       ((int)0x80010001)
#define ERR_NOT_PACKAGE     ((int)0x80010002)
#define ERR_NO_APPLICATION  ((int)0x80010003)
#define ERR_INVALID_PATH    ((int)0x80010004)
#define ERR_STORAGE         ((int)0x80010005)
#define ERR_CREATE_PACKAGE  ((int)0x80010008)
#define ERR_NOT_STARTED     ((int)0x8001000B)
#define ERR_PACKAGE_FILE    ((int)0x80010013)

#define DEVICE_NUM 8
#define APPLICATION_NUM 100
#define AGENT_VERSION 0x00010000
#define SEED_SIZE 1228

static const char PACKAGE_MAGIC[8] = { 'P', 'S', 'M', 'P', 'K', 'G', '0', '1' };

typedef struct {
    unsigned char guid[16];
    int type;               /* 0 Vita, 1 Android */
    int online;
    char deviceID[64];
} ScePsmDevice;

typedef struct {
    char name[128];
    long long size;
} ScePsmApplication;

typedef struct {
    char dir[PATH_MAX];
    char type[16];
    char state[8];
    char id[64];
} device;

static char adb_path[PATH_MAX];
static char last_error[1024];

static int fail(int code, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(last_error, sizeof last_error, fmt, ap);
    va_end(ap);
    return code;
}

static void devices_dir(char *out)
{
    Dl_info info;
    char lib[PATH_MAX];
    dladdr((void *)devices_dir, &info);
    if (!realpath(info.dli_fname, lib))
        snprintf(lib, sizeof lib, "%s", info.dli_fname);
    snprintf(out, PATH_MAX, "%s/../devices", dirname(lib));
}

static void guid_to_string(const unsigned char *g, char *out)
{
    sprintf(out, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
            g[3], g[2], g[1], g[0], g[5], g[4], g[7], g[6],
            g[8], g[9], g[10], g[11], g[12], g[13], g[14], g[15]);
}

/* The text form is read in the order the bytes stand in a Guid: the first three fields reversed. */
static int guid_from_string(const char *s, unsigned char *g)
{
    static const int order[16] = { 3, 2, 1, 0, 5, 4, 7, 6, 8, 9, 10, 11, 12, 13, 14, 15 };
    int n = 0;
    if (strlen(s) != 36)
        return 0;
    for (; *s && n < 16; s++) {
        unsigned int byte;
        if (*s == '-')
            continue;
        if (sscanf(s, "%2x", &byte) != 1)
            return 0;
        g[order[n++]] = (unsigned char)byte;
        s++;
    }
    return n == 16;
}

static int read_device(const char *dir, device *d)
{
    char path[PATH_MAX];
    FILE *f;
    int n;
    snprintf(d->dir, sizeof d->dir, "%s", dir);
    snprintf(path, sizeof path, "%s/device.txt", dir);
    if (!(f = fopen(path, "r")))
        return 0;
    n = fscanf(f, "%15s %7s %63s", d->type, d->state, d->id);
    fclose(f);
    return n == 3;
}

/* Finds the device and checks that it is on; sets the last error when it is not. */
static int open_device(const unsigned char *guid, device *d)
{
    char root[PATH_MAX], path[PATH_MAX], name[40];
    struct dirent *e;
    DIR *dir;
    int found = 0;
    devices_dir(root);
    guid_to_string(guid, name);
    if ((dir = opendir(root))) {
        while (!found && (e = readdir(dir))) {
            if (strcasecmp(e->d_name, name) == 0) {
                snprintf(path, sizeof path, "%s/%s", root, e->d_name);
                found = read_device(path, d);
            }
        }
        closedir(dir);
    }
    if (!found || strcmp(d->state, "on") != 0)
        return fail(ERR_NO_DEVICE, "device %s is not connected", name);
    return 0;
}

static void device_path(const device *d, const char *name, char *out)
{
    snprintf(out, PATH_MAX, "%s/%s", d->dir, name);
}

static int mkdir_p(const char *path)
{
    char tmp[PATH_MAX], *p;
    snprintf(tmp, sizeof tmp, "%s", path);
    for (p = tmp + 1; *p; p++) {
        if (*p == '/') {
            *p = 0;
            mkdir(tmp, 0755);
            *p = '/';
        }
    }
    return mkdir(tmp, 0755) == 0 || access(tmp, F_OK) == 0 ? 0 : -1;
}

static int copy_stream(FILE *in, FILE *out, unsigned long long size)
{
    char buf[65536];
    while (size > 0) {
        size_t want = size < sizeof buf ? (size_t)size : sizeof buf;
        size_t got = fread(buf, 1, want, in);
        if (got == 0 || fwrite(buf, 1, got, out) != got)
            return -1;
        size -= got;
    }
    return 0;
}

static int copy_file(const char *src, const char *dst)
{
    struct stat st;
    FILE *in, *out;
    int rc = -1;
    if (stat(src, &st) != 0 || !S_ISREG(st.st_mode) || !(in = fopen(src, "rb")))
        return -1;
    if ((out = fopen(dst, "wb"))) {
        rc = copy_stream(in, out, (unsigned long long)st.st_size);
        if (fclose(out) != 0)
            rc = -1;
    }
    fclose(in);
    return rc;
}

static void log_line(const device *d, const char *fmt, ...)
{
    char path[PATH_MAX], line[4096];
    va_list ap;
    FILE *f;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line - 1, fmt, ap);
    va_end(ap);
    strcat(line, "\n");
    device_path(d, "log.txt", path);
    if ((f = fopen(path, "a"))) {
        fputs(line, f);
        fclose(f);
    }
}

static int app_exists(const device *d, const char *name)
{
    char path[PATH_MAX];
    struct stat st;
    snprintf(path, sizeof path, "%s/apps/%s", d->dir, name);
    return strchr(name, '/') == NULL && stat(path, &st) == 0 && S_ISREG(st.st_mode);
}

static int start_app(const device *d, const char *name, const char *endlog, const char *how)
{
    char path[PATH_MAX];
    FILE *f;
    if (!app_exists(d, name))
        return fail(ERR_NO_APPLICATION, "no application named %s", name);
    device_path(d, "running", path);
    if (!(f = fopen(path, "w")))
        return fail(ERR_STORAGE, "cannot write %s", path);
    fprintf(f, "%s\n%s\n", name, endlog ? endlog : "");
    fclose(f);
    log_line(d, "%s", how);
    return 0;
}

/* Ends the running app: writes how it ended, then its end-of-log text when it was given one. */
static int end_app(const device *d, const char *how)
{
    char path[PATH_MAX], name[256] = "", endlog[1024] = "";
    FILE *f;
    device_path(d, "running", path);
    if (!(f = fopen(path, "r")))
        return fail(ERR_NOT_STARTED, "no application is running");
    if (fgets(name, sizeof name, f))
        name[strcspn(name, "\n")] = 0;
    if (fgets(endlog, sizeof endlog, f))
        endlog[strcspn(endlog, "\n")] = 0;
    fclose(f);
    unlink(path);
    log_line(d, "%s %s", how, name);
    if (endlog[0])
        log_line(d, "%s", endlog);
    return 0;
}

int scePsmDevSetAdbExePath(const char *path)
{
    snprintf(adb_path, sizeof adb_path, "%s", path ? path : "");
    return 0;
}

int scePsmDevListDevices(ScePsmDevice *devices)
{
    char root[PATH_MAX], path[PATH_MAX];
    struct dirent *e;
    DIR *dir;
    int n = 0;
    device d;
    devices_dir(root);
    if (!(dir = opendir(root)))
        return 0;
    while (n < DEVICE_NUM && (e = readdir(dir))) {
        snprintf(path, sizeof path, "%s/%s", root, e->d_name);
        if (!guid_from_string(e->d_name, devices[n].guid) || !read_device(path, &d))
            continue;
        devices[n].type = strcmp(d.type, "Android") == 0 ? 1 : 0;
        devices[n].online = strcmp(d.state, "on") == 0;
        snprintf(devices[n].deviceID, sizeof devices[n].deviceID, "%s", d.id);
        n++;
    }
    closedir(dir);
    return n;
}

int scePsmDevInstall(const unsigned char *guid, const char *packageFile, const char *appName)
{
    char magic[8], dir[PATH_MAX], path[PATH_MAX];
    device d;
    FILE *f;
    int rc = open_device(guid, &d);
    if (rc)
        return rc;
    if (!(f = fopen(packageFile, "rb")))
        return fail(ERR_PACKAGE_FILE, "package file %s not found", packageFile);
    rc = fread(magic, 1, sizeof magic, f) == sizeof magic && memcmp(magic, PACKAGE_MAGIC, sizeof magic) == 0;
    fclose(f);
    if (!rc)
        return fail(ERR_NOT_PACKAGE, "%s is not a package", packageFile);
    if (!appName[0] || strchr(appName, '/'))
        return fail(ERR_NO_APPLICATION, "invalid application name %s", appName);
    device_path(&d, "apps", dir);
    snprintf(path, sizeof path, "%s/%s", dir, appName);
    if (mkdir_p(dir) != 0 || copy_file(packageFile, path) != 0)
        return fail(ERR_STORAGE, "cannot install %s", appName);
    return 0;
}

int scePsmDevUninstall(const unsigned char *guid, const char *appName)
{
    char path[PATH_MAX];
    device d;
    int rc = open_device(guid, &d);
    if (rc)
        return rc;
    if (!app_exists(&d, appName))
        return fail(ERR_NO_APPLICATION, "no application named %s", appName);
    snprintf(path, sizeof path, "%s/apps/%s", d.dir, appName);
    unlink(path);
    return 0;
}

int scePsmDevListApplications(const unsigned char *guid, ScePsmApplication *apps)
{
    char dir[PATH_MAX], path[PATH_MAX];
    struct dirent *e;
    struct stat st;
    DIR *dp;
    int n = 0;
    device d;
    int rc = open_device(guid, &d);
    if (rc)
        return rc;
    device_path(&d, "apps", dir);
    if (!(dp = opendir(dir)))
        return 0;
    while (n < APPLICATION_NUM && (e = readdir(dp))) {
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        if (stat(path, &st) != 0 || !S_ISREG(st.st_mode))
            continue;
        snprintf(apps[n].name, sizeof apps[n].name, "%s", e->d_name);
        apps[n].size = (long long)st.st_size;
        n++;
    }
    closedir(dp);
    return n;
}

int scePsmDevLaunch(const unsigned char *guid, const char *appName, const char *option1, const char *option2,
                    const char *option3, const char *logWaiting, const char *endLog)
{
    char how[1024];
    device d;
    int rc = open_device(guid, &d);
    if (rc)
        return rc;
    snprintf(how, sizeof how, "launch %s (%s %s %s %s)", appName, option1, option2, option3, logWaiting);
    return start_app(&d, appName, endLog, how);
}

int scePsmDevLaunchUnity(const unsigned char *guid, const char *appName, int argc, const char **argv)
{
    char how[4096];
    device d;
    int i, rc = open_device(guid, &d);
    if (rc)
        return rc;
    snprintf(how, sizeof how, "launch %s", appName);
    for (i = 0; i < argc; i++)
        snprintf(how + strlen(how), sizeof how - strlen(how), " %s", argv[i]);
    return start_app(&d, appName, NULL, how);
}

int scePsmDevLaunchDev(const unsigned char *guid, const char *appName, const char *endLog)
{
    char how[1024];
    device d;
    int rc = open_device(guid, &d);
    if (rc)
        return rc;
    snprintf(how, sizeof how, "launch %s (monitoring)", appName);
    return start_app(&d, appName, endLog, how);
}

int scePsmDevKill(const unsigned char *guid)
{
    device d;
    int rc = open_device(guid, &d);
    return rc ? rc : end_app(&d, "kill");
}

int scePsmDevGetPsmAppStatus(const unsigned char *guid)
{
    char path[PATH_MAX];
    device d;
    int rc = open_device(guid, &d);
    if (rc)
        return rc;
    device_path(&d, "running", path);
    return access(path, F_OK) == 0 ? 1 : 0;
}

int scePsmDevRequestEndPsmApp(const unsigned char *guid, const char *message)
{
    char how[1024];
    device d;
    int rc = open_device(guid, &d);
    if (rc)
        return rc;
    snprintf(how, sizeof how, "request end (%s)", message);
    return end_app(&d, how);
}

int scePsmDevResponseEndPsmApp(const unsigned char *guid, int code, const char *message)
{
    device d;
    int rc = open_device(guid, &d);
    if (rc)
        return rc;
    log_line(&d, "response end %d %s", code, message);
    return 0;
}

/* Hands back the next whole line of the device log after the last one read: 1, or 0 when none. */
int scePsmDevGetLog(const unsigned char *guid, const char *filter, char *line, int size)
{
    char path[PATH_MAX], pospath[PATH_MAX];
    long pos = 0;
    device d;
    FILE *f;
    int rc = open_device(guid, &d);
    (void)filter;
    if (rc)
        return rc;
    device_path(&d, "log.pos", pospath);
    if ((f = fopen(pospath, "r"))) {
        if (fscanf(f, "%ld", &pos) != 1)
            pos = 0;
        fclose(f);
    }
    device_path(&d, "log.txt", path);
    if (!(f = fopen(path, "r")))
        return 0;
    rc = 0;
    if (fseek(f, pos, SEEK_SET) == 0 && fgets(line, size, f) && strchr(line, '\n')) {
        line[strcspn(line, "\n")] = 0;
        pos = ftell(f);
        rc = 1;
    }
    fclose(f);
    if (rc && (f = fopen(pospath, "w"))) {
        fprintf(f, "%ld\n", pos);
        fclose(f);
    }
    return rc;
}

int scePsmDevClearLog(const unsigned char *guid)
{
    char path[PATH_MAX];
    device d;
    int rc = open_device(guid, &d);
    if (rc)
        return rc;
    device_path(&d, "log.txt", path);
    truncate(path, 0);
    device_path(&d, "log.pos", path);
    unlink(path);
    return 0;
}

int scePsmDevGetErrStr(const unsigned char *guid, char *text, int size)
{
    (void)guid;
    snprintf(text, (size_t)size, "%s", last_error);
    return 0;
}

int scePsmDevGetDeviceSeed(const unsigned char *guid, const char *seedFile)
{
    unsigned char seed[SEED_SIZE];
    uint64_t x = 1469598103934665603ULL;
    const char *p;
    device d;
    FILE *f;
    int i, rc = open_device(guid, &d);
    if (rc)
        return rc;
    for (p = d.id; *p; p++)
        x = (x ^ (unsigned char)*p) * 1099511628211ULL;
    for (i = 0; i < SEED_SIZE; i++) {
        x ^= x << 13;
        x ^= x >> 7;
        x ^= x << 17;
        seed[i] = (unsigned char)(x >> 24);
    }
    if (!(f = fopen(seedFile, "wb")))
        return fail(ERR_INVALID_PATH, "cannot write %s", seedFile);
    rc = fwrite(seed, 1, sizeof seed, f) == sizeof seed;
    return fclose(f) == 0 && rc ? 0 : fail(ERR_STORAGE, "cannot write %s", seedFile);
}

int scePsmDevSetAppExeKey(const unsigned char *guid, const char *keyFile)
{
    char dir[PATH_MAX], path[PATH_MAX], name[PATH_MAX];
    device d;
    int rc = open_device(guid, &d);
    if (rc)
        return rc;
    snprintf(name, sizeof name, "%s", keyFile);
    device_path(&d, "appexekeys", dir);
    snprintf(path, sizeof path, "%s/%s", dir, basename(name));
    if (mkdir_p(dir) != 0 || copy_file(keyFile, path) != 0)
        return fail(ERR_INVALID_PATH, "cannot read %s", keyFile);
    return 0;
}

/* 1 once a key file named after the title (up to its first dot) is stored, 0 before. */
int scePsmDevExistAppExeKey(const unsigned char *guid, const char *accountId, const char *titleIdentifier, const char *env)
{
    char dir[PATH_MAX];
    struct dirent *e;
    DIR *dp;
    device d;
    int rc = open_device(guid, &d);
    (void)accountId;
    (void)env;
    if (rc)
        return rc;
    device_path(&d, "appexekeys", dir);
    if (!(dp = opendir(dir)))
        return 0;
    while (rc == 0 && (e = readdir(dp)))
        rc = strncmp(e->d_name, titleIdentifier, strlen(titleIdentifier)) == 0 &&
             (e->d_name[strlen(titleIdentifier)] == '.' || e->d_name[strlen(titleIdentifier)] == 0);
    closedir(dp);
    return rc;
}

int scePsmDevGetDeviceFile(const unsigned char *guid, const char *deviceFile, const char *hostFile)
{
    char path[PATH_MAX];
    device d;
    int rc = open_device(guid, &d);
    if (rc)
        return rc;
    device_path(&d, deviceFile, path);
    if (copy_file(path, hostFile) != 0)
        return fail(ERR_INVALID_PATH, "cannot copy %s to %s", deviceFile, hostFile);
    return 0;
}

int scePsmDevDelDeviceFile(const unsigned char *guid, const char *deviceFile)
{
    char path[PATH_MAX];
    device d;
    int rc = open_device(guid, &d);
    if (rc)
        return rc;
    device_path(&d, deviceFile, path);
    if (unlink(path) != 0)
        return fail(ERR_INVALID_PATH, "no device file %s", deviceFile);
    return 0;
}

int scePsmDevGetAgentVersion(const unsigned char *guid)
{
    device d;
    int rc = open_device(guid, &d);
    return rc ? rc : AGENT_VERSION;
}

/* ---- packages ---- */

static int pack_dir(FILE *out, const char *root, const char *rel, const char *skip)
{
    char path[PATH_MAX], sub[PATH_MAX], real[PATH_MAX];
    struct dirent *e;
    struct stat st;
    DIR *dir;
    int rc = 0;
    snprintf(path, sizeof path, "%s/%s", root, rel);
    if (!(dir = opendir(path)))
        return -1;
    while (rc == 0 && (e = readdir(dir))) {
        FILE *in;
        uint32_t len;
        uint64_t size;
        if (strcmp(e->d_name, ".") == 0 || strcmp(e->d_name, "..") == 0)
            continue;
        snprintf(sub, sizeof sub, "%s%s%s", rel, rel[0] ? "/" : "", e->d_name);
        snprintf(path, sizeof path, "%s/%s", root, sub);
        if (stat(path, &st) != 0)
            continue;
        if (S_ISDIR(st.st_mode)) {
            rc = pack_dir(out, root, sub, skip);
            continue;
        }
        if (!S_ISREG(st.st_mode) || (realpath(path, real) && strcmp(real, skip) == 0))
            continue;
        if (!(in = fopen(path, "rb")))
            return -1;
        len = (uint32_t)strlen(sub);
        size = (uint64_t)st.st_size;
        if (fwrite(&len, sizeof len, 1, out) != 1 || fwrite(sub, 1, len, out) != len ||
            fwrite(&size, sizeof size, 1, out) != 1 || copy_stream(in, out, size) != 0)
            rc = -1;
        fclose(in);
    }
    closedir(dir);
    return rc;
}

int scePsmDevCreatePackage(const char *packageFile, const char *directory)
{
    char real[PATH_MAX] = "";
    struct stat st;
    FILE *out;
    int rc;
    if (stat(directory, &st) != 0 || !S_ISDIR(st.st_mode))
        return fail(ERR_INVALID_PATH, "directory %s not found", directory);
    if (!(out = fopen(packageFile, "wb")))
        return fail(ERR_CREATE_PACKAGE, "cannot write %s", packageFile);
    realpath(packageFile, real);
    rc = fwrite(PACKAGE_MAGIC, 1, sizeof PACKAGE_MAGIC, out) == sizeof PACKAGE_MAGIC ? pack_dir(out, directory, "", real) : -1;
    if (fclose(out) != 0 || rc != 0) {
        unlink(packageFile);
        return fail(ERR_CREATE_PACKAGE, "cannot create %s", packageFile);
    }
    return 0;
}

/* Calls take() for each file of the package, with the stream at its bytes; take() reads them. */
typedef int (*package_entry)(void *ctx, const char *path, FILE *in, uint64_t size);

static int walk_package(const char *packageFile, package_entry take, void *ctx)
{
    char magic[8], path[PATH_MAX];
    uint32_t len;
    uint64_t size;
    FILE *in;
    int rc = 0;
    if (!(in = fopen(packageFile, "rb")))
        return fail(ERR_PACKAGE_FILE, "package file %s not found", packageFile);
    if (fread(magic, 1, sizeof magic, in) != sizeof magic || memcmp(magic, PACKAGE_MAGIC, sizeof magic) != 0)
        rc = fail(ERR_NOT_PACKAGE, "%s is not a package", packageFile);
    while (rc == 0 && fread(&len, sizeof len, 1, in) == 1) {
        if (len >= sizeof path || fread(path, 1, len, in) != len || fread(&size, sizeof size, 1, in) != 1) {
            rc = fail(ERR_NOT_PACKAGE, "%s is damaged", packageFile);
            break;
        }
        path[len] = 0;
        rc = take(ctx, path, in, size);
    }
    fclose(in);
    return rc;
}

static int write_entry(const char *dst, FILE *in, uint64_t size)
{
    char dir[PATH_MAX];
    FILE *out;
    int rc;
    snprintf(dir, sizeof dir, "%s", dst);
    if (mkdir_p(dirname(dir)) != 0 || !(out = fopen(dst, "wb")))
        return fail(ERR_STORAGE, "cannot write %s", dst);
    rc = copy_stream(in, out, size);
    if (fclose(out) != 0 || rc != 0)
        return fail(ERR_STORAGE, "cannot write %s", dst);
    return 0;
}

static int extract_entry(void *ctx, const char *path, FILE *in, uint64_t size)
{
    char dst[PATH_MAX];
    snprintf(dst, sizeof dst, "%s/%s", (const char *)ctx, path);
    return write_entry(dst, in, size);
}

int scePsmDevExtractPackage(const char *directory, const char *packageFile)
{
    return walk_package(packageFile, extract_entry, (void *)directory);
}

typedef struct {
    const char *outFile;
    char name[PATH_MAX];
    int found;
} pick;

static int pick_entry(void *ctx, const char *path, FILE *in, uint64_t size)
{
    pick *p = ctx;
    if (p->found || strcmp(path, p->name) != 0)
        return fseek(in, (long)size, SEEK_CUR) == 0 ? 0 : fail(ERR_NOT_PACKAGE, "package is damaged");
    p->found = 1;
    return write_entry(p->outFile, in, size);
}

int scePsmDevPickFileFromPackage(const char *outFile, const char *packageFile, const char *nameInPackage)
{
    pick p = { outFile, "", 0 };
    char *c;
    int rc;
    snprintf(p.name, sizeof p.name, "%s", nameInPackage + strspn(nameInPackage, "/\\"));
    for (c = p.name; *c; c++)
        if (*c == '\\')
            *c = '/';
    rc = walk_package(packageFile, pick_entry, &p);
    if (rc == 0 && !p.found)
        return fail(ERR_INVALID_PATH, "%s is not in %s", nameInPackage, packageFile);
    return rc;
}
