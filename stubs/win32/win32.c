/*
 * Stand-in for the Windows DLLs that AirTouch.Service calls through P/Invoke, so the service runs on
 * Linux: build.sh builds this one file as libcrypt32.dll.so, libkernel32.dll.so and
 * libwtsapi32.dll.so, which .NET finds through LD_LIBRARY_PATH for DllImport("crypt32.dll") etc.
 *  - CryptProtectData / CryptUnprotectData (DPAPI): AES-256-GCM under a per-machine random key kept
 *    in one file (AIRTOUCH_DPAPI_KEY_FILE, default /var/tmp/airtouch-dpapi.key); the entropy blob is
 *    the GCM associated data, so a wrong entropy or a damaged blob makes Unprotect return FALSE.
 *    Output is malloc'ed, and LocalFree frees it.
 *  - WTSGetActiveConsoleSessionId / WTSDisconnectSession: there is no console session to lock here;
 *    the lock is recorded as a line on stderr and in the file that AIRTOUCH_LOCK_LOG names.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

typedef struct { uint32_t cbData; unsigned char *pbData; } DATA_BLOB;

#define MAGIC "ATDP"
#define NONCE_LEN 12
#define TAG_LEN 16
#define HEADER_LEN (4 + NONCE_LEN + TAG_LEN)

/* Reads the machine key, creating it with 32 random bytes on first use. */
static int load_key(unsigned char key[32])
{
    const char *path = getenv("AIRTOUCH_DPAPI_KEY_FILE");
    if (!path || !*path) path = "/var/tmp/airtouch-dpapi.key";
    int fd = open(path, O_RDONLY);
    if (fd < 0) {
        unsigned char fresh[32];
        if (RAND_bytes(fresh, sizeof fresh) != 1) return 0;
        fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd >= 0) {
            int ok = write(fd, fresh, sizeof fresh) == (ssize_t)sizeof fresh;
            close(fd);
            if (!ok) { unlink(path); return 0; }
        }
        fd = open(path, O_RDONLY); /* another process may have won the race: read what is there */
        if (fd < 0) return 0;
    }
    ssize_t n = read(fd, key, 32);
    close(fd);
    return n == 32;
}

static int gcm(int encrypt, const unsigned char *key, const unsigned char *nonce, const DATA_BLOB *aad,
               const unsigned char *in, int len, unsigned char *out, unsigned char *tag)
{
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int n = 0, ok = ctx != NULL
        && EVP_CipherInit_ex(ctx, EVP_aes_256_gcm(), NULL, key, nonce, encrypt) == 1
        && (!aad || !aad->cbData || EVP_CipherUpdate(ctx, NULL, &n, aad->pbData, (int)aad->cbData) == 1)
        && (len == 0 || EVP_CipherUpdate(ctx, out, &n, in, len) == 1)
        && (encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG_LEN, tag) == 1)
        && EVP_CipherFinal_ex(ctx, out + n, &n) == 1
        && (!encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG_LEN, tag) == 1);
    EVP_CIPHER_CTX_free(ctx);
    return ok;
}

int CryptProtectData(DATA_BLOB *in, const void *descr, DATA_BLOB *entropy, void *reserved, void *prompt,
                     int flags, DATA_BLOB *out)
{
    (void)descr; (void)reserved; (void)prompt; (void)flags;
    unsigned char key[32];
    if (!in || !out || !load_key(key)) return 0;
    unsigned char *buf = malloc(HEADER_LEN + in->cbData + 1);
    if (!buf) return 0;
    memcpy(buf, MAGIC, 4);
    if (RAND_bytes(buf + 4, NONCE_LEN) != 1
        || !gcm(1, key, buf + 4, entropy, in->pbData, (int)in->cbData, buf + HEADER_LEN, buf + 4 + NONCE_LEN)) {
        free(buf);
        return 0;
    }
    out->cbData = HEADER_LEN + in->cbData;
    out->pbData = buf;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *descr, DATA_BLOB *entropy, void *reserved, void *prompt,
                       int flags, DATA_BLOB *out)
{
    (void)descr; (void)reserved; (void)prompt; (void)flags;
    unsigned char key[32];
    if (!in || !out || in->cbData < HEADER_LEN || memcmp(in->pbData, MAGIC, 4) != 0 || !load_key(key)) return 0;
    int len = (int)in->cbData - HEADER_LEN;
    unsigned char *buf = malloc(len + 1);
    if (!buf) return 0;
    if (!gcm(0, key, in->pbData + 4, entropy, in->pbData + HEADER_LEN, len, buf, in->pbData + 4 + NONCE_LEN)) {
        free(buf);
        return 0;
    }
    out->cbData = (uint32_t)len;
    out->pbData = buf;
    return 1;
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}

uint32_t WTSGetActiveConsoleSessionId(void)
{
    return 1;
}

int WTSDisconnectSession(void *server, uint32_t session, int wait)
{
    (void)server; (void)wait;
    char line[96];
    snprintf(line, sizeof line, "%ld WTSDisconnectSession session=%u locked\n", (long)time(NULL), session);
    fprintf(stderr, "[win32 stub] %s", line);
    const char *path = getenv("AIRTOUCH_LOCK_LOG");
    if (path && *path) {
        FILE *f = fopen(path, "a");
        if (f) { fputs(line, f); fclose(f); }
    }
    return 1;
}
