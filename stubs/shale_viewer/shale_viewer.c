/* Stand-in for the Shale Viewer. Started by ShaleViewerLauncher as
   shale_viewer --mode=X --asset=path [--data=path] [--anchor-x=N --anchor-y=N] [extra...],
   it checks that the asset exists and reads as an image (PNG, JPEG or OpenEXR signature) and that
   the data file, when given, exists and parses as JSON. Each launch is appended as one line, with
   its arguments and the check result, to the file named by SHALE_VIEWER_LOG, else to
   shale_viewer.log beside this program. Exit code 0 when the files are valid, 1 otherwise. */
#include <cjson/cJSON.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* Returns the regular file's bytes (NUL-terminated) or NULL when it cannot be opened. */
static char *read_file(const char *path, long *length)
{
    struct stat st;
    FILE *f = stat(path, &st) == 0 && S_ISREG(st.st_mode) ? fopen(path, "rb") : NULL;
    if (!f)
        return NULL;
    *length = (long)st.st_size;
    char *bytes = calloc(1, *length + 1);
    if (fread(bytes, 1, *length, f) != (size_t)*length)
        *length = -1;
    fclose(f);
    return bytes;
}

/* Both checks name what they found and clear *valid when the file is missing or of the wrong kind. */
static const char *check_asset(const char *path, int *valid)
{
    long length;
    unsigned char *bytes = (unsigned char *)read_file(path, &length);
    const char *kind = !bytes ? "missing"
        : length >= 8 && memcmp(bytes, "\x89PNG\r\n\x1a\n", 8) == 0 ? "PNG"
        : length >= 3 && memcmp(bytes, "\xff\xd8\xff", 3) == 0 ? "JPEG"
        : length >= 4 && memcmp(bytes, "\x76\x2f\x31\x01", 4) == 0 ? "OpenEXR"
        : NULL;
    if (!bytes || !kind)
        *valid = 0;
    free(bytes);
    return kind ? kind : "not an image";
}

static const char *check_data(const char *path, int *valid)
{
    long length;
    char *bytes = read_file(path, &length);
    cJSON *json = bytes && length >= 0 ? cJSON_ParseWithLength(bytes, (size_t)length) : NULL;
    if (!json)
        *valid = 0;
    cJSON_Delete(json);
    free(bytes);
    return !bytes ? "missing" : json ? "JSON" : "not JSON";
}

int main(int argc, char **argv)
{
    const char *asset = NULL, *data = NULL;
    for (int i = 1; i < argc; i++)
    {
        if (strncmp(argv[i], "--asset=", 8) == 0)
            asset = argv[i] + 8;
        else if (strncmp(argv[i], "--data=", 7) == 0)
            data = argv[i] + 7;
    }
    int valid = asset != NULL;
    const char *assetKind = asset ? check_asset(asset, &valid) : "no --asset";
    const char *dataKind = data ? check_data(data, &valid) : "none";

    char logPath[PATH_MAX];
    const char *envLog = getenv("SHALE_VIEWER_LOG");
    if (envLog && *envLog)
        snprintf(logPath, sizeof logPath, "%s", envLog);
    else
    {
        char self[PATH_MAX] = ".";
        ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
        self[n > 0 ? n : 1] = 0;
        snprintf(logPath, sizeof logPath, "%s/shale_viewer.log", dirname(self));
    }
    FILE *log = fopen(logPath, "a");
    if (!log)
    {
        fprintf(stderr, "shale_viewer: cannot open log %s\n", logPath);
        return 1;
    }
    char stamp[32];
    time_t now = time(NULL);
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%SZ", gmtime(&now));
    fprintf(log, "%s %s asset=%s data=%s args:", stamp, valid ? "valid" : "invalid", assetKind, dataKind);
    for (int i = 1; i < argc; i++)
        fprintf(log, " \"%s\"", argv[i]);
    fprintf(log, "\n");
    fclose(log);
    if (!valid)
        fprintf(stderr, "shale_viewer: asset %s, data %s\n", assetKind, dataKind);
    return valid ? 0 : 1;
}
