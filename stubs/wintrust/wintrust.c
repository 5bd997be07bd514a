/* Stand-in for WinVerifyTrust of wintrust.dll (Windows), built as libwintrust.so, which Mono loads
 * for [DllImport("wintrust.dll")]. It takes the file path from the WINTRUST_DATA /
 * WINTRUST_FILE_INFO the caller passes (UTF-16), runs `osslsigncode verify` on that file against
 * the CA file named by the environment variable WINTRUST_CA_FILE, and returns 0 when that
 * succeeds, else a TRUST_E_ code. */
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>

#define TRUST_E_NOSIGNATURE 0x800B0100
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004

extern char **environ;

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile; /* the fields after it are not read */
} WINTRUST_DATA;

/* UTF-16 to UTF-8; returns 0 when the path does not fit. */
static int to_utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (n + 5 > size)
            return 0;
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return 1;
}

int32_t WinVerifyTrust(void *hwnd, void *pgActionID, WINTRUST_DATA *data)
{
    char path[4096];
    const char *ca = getenv("WINTRUST_CA_FILE");
    if (data == NULL || data->pFile == NULL || data->pFile->pcwszFilePath == NULL
        || !to_utf8(data->pFile->pcwszFilePath, path, sizeof path))
        return (int32_t)TRUST_E_NOSIGNATURE;
    if (ca == NULL)
        return (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;

    char *argv[] = { "osslsigncode", "verify", "-CAfile", (char *)ca, "-in", path, NULL };
    posix_spawn_file_actions_t quiet;
    posix_spawn_file_actions_init(&quiet);
    posix_spawn_file_actions_addopen(&quiet, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_adddup2(&quiet, 1, 2);
    pid_t pid;
    int status = -1;
    int rc = posix_spawnp(&pid, "osslsigncode", &quiet, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&quiet);
    if (rc != 0 || waitpid(pid, &status, 0) != pid || !WIFEXITED(status) || WEXITSTATUS(status) != 0)
        return (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;
    return 0;
}
