/*
 * Stand-in for the native SymeLia library that AntiPiracyMgr drives through P/Invoke. It is a
 * licence check and accepts no key material: WalkMaze and Check always answer SignatureError.
 * Strings are UTF-16; an out string is allocated with malloc and freed by the .NET marshaller.
 * Built with gcc into libSymeLia.so by SymeLia.targets.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

/* The numbers of AntiPiracyErrorCode. */
enum { OK = 0, ARGUMENT_ERROR = 1001, SIGNATURE_ERROR = 1002, HASH_VERIFY = 1003 };

typedef struct
{
    uint8_t server_key[32];
    uint8_t hw_info[32];
    uint64_t save_tscp;
    uint32_t routine_type;
    void *args1, *args2, *args3, *args4, *args5, *args6;
    void *args_ret;
} AP_CTX;

typedef struct
{
    uint16_t file_name[260];
    uint32_t file_checksum;
    uint32_t memory_checksum;
    uint32_t crc32_a;
    uint64_t crc32_tick_count_a;
    uint32_t new_crc32;
    uint64_t new_crc32_tick_count;
    void *buffer;
    uint32_t buffer_length;
    uint32_t param;
} ErrorInfo;

typedef void (*AP_CALLBACK)(uint32_t error_code, ErrorInfo *error);

static AP_CALLBACK callback;

static size_t u16len(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n])
    {
        n++;
    }
    return n;
}

/* Appends a UTF-16 string and returns the position after it. */
static uint16_t *append(uint16_t *out, const uint16_t *s)
{
    size_t n = u16len(s);
    memcpy(out, s, n * sizeof(uint16_t));
    return out + n;
}

static uint64_t tick_count(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static uint32_t crc32(const uint8_t *data, size_t length)
{
    uint32_t crc = 0xFFFFFFFFu;
    for (size_t i = 0; i < length; i++)
    {
        crc ^= data[i];
        for (int bit = 0; bit < 8; bit++)
        {
            crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1u)));
        }
    }
    return ~crc;
}

int SymeLiaInit(AP_CTX *ctx, AP_CALLBACK cb)
{
    (void)ctx;
    callback = cb;
    return OK;
}

/* Fills hw_info from the host name and writes "user|pid|hex(hw_info)". */
int KeyExchange(AP_CTX *ctx, const uint16_t *user, const uint16_t *pid, const uint16_t *text, uint16_t **crypt_text)
{
    (void)text;
    *crypt_text = NULL;
    if (!user || !pid)
    {
        return ARGUMENT_ERROR;
    }
    char host[33] = { 0 };
    gethostname(host, 32);
    memcpy(ctx->hw_info, host, 32);

    static const uint16_t bar[] = { '|', 0 };
    static const char hex[] = "0123456789abcdef";
    uint16_t *out = malloc((u16len(user) + u16len(pid) + 2 + 64 + 1) * sizeof(uint16_t));
    uint16_t *p = append(append(append(append(out, user), bar), pid), bar);
    for (int i = 0; i < 32; i++)
    {
        *p++ = hex[ctx->hw_info[i] >> 4];
        *p++ = hex[ctx->hw_info[i] & 15];
    }
    *p = 0;
    *crypt_text = out;
    return OK;
}

/* Keeps the low bytes of the server's reply as server_key, stamps save_tscp and hands the reply on. */
int Register(AP_CTX *ctx, const uint16_t *user, const uint16_t *pid, const uint16_t *text, uint16_t **server_text)
{
    *server_text = NULL;
    if (!user || !pid)
    {
        return ARGUMENT_ERROR;
    }
    size_t n = u16len(text);
    memset(ctx->server_key, 0, 32);
    for (size_t i = 0; i < n && i < 32; i++)
    {
        ctx->server_key[i] = (uint8_t)text[i];
    }
    ctx->save_tscp = (uint64_t)time(NULL);

    uint16_t *out = malloc((n + 1) * sizeof(uint16_t));
    *append(out, text) = 0;
    *server_text = out;
    return OK;
}

int WalkMaze(AP_CTX *ctx, const uint16_t *user, const uint16_t *pid, const uint16_t *text, uint16_t **crypt_text)
{
    (void)ctx;
    (void)text;
    *crypt_text = NULL;
    return !user || !pid ? ARGUMENT_ERROR : SIGNATURE_ERROR;
}

int Check(AP_CTX *ctx, const uint16_t *user, const uint16_t *pid)
{
    (void)ctx;
    return !user || !pid ? ARGUMENT_ERROR : SIGNATURE_ERROR;
}

int Free(AP_CTX *ctx, const uint16_t *user, const uint16_t *pid)
{
    (void)ctx;
    return !user || !pid ? ARGUMENT_ERROR : OK;
}

/*
 * Type 1: CRC-32 of args2 bytes at args1 into args_ret. A non-zero args3 that differs from it is
 * reported through the callback and answered with HashVerify.
 */
int Routine(AP_CTX *ctx, const uint16_t *user, const uint16_t *pid)
{
    if (!user || !pid || ctx->routine_type != 1)
    {
        return ARGUMENT_ERROR;
    }
    uint32_t crc = crc32(ctx->args1, (size_t)ctx->args2);
    ctx->args_ret = (void *)(uintptr_t)crc;
    uint32_t expected = (uint32_t)(uintptr_t)ctx->args3;
    if (expected == 0 || expected == crc)
    {
        return OK;
    }

    ErrorInfo error;
    memset(&error, 0, sizeof(error));
    Dl_info info;
    if (dladdr((void *)Routine, &info) && info.dli_fname)
    {
        const char *name = strrchr(info.dli_fname, '/');
        name = name ? name + 1 : info.dli_fname;
        for (int i = 0; name[i] && i < 259; i++)
        {
            error.file_name[i] = (uint8_t)name[i];
        }
    }
    error.crc32_a = expected;
    error.crc32_tick_count_a = tick_count();
    error.new_crc32 = crc;
    error.new_crc32_tick_count = tick_count();
    error.buffer = ctx->args1;
    error.buffer_length = (uint32_t)(uintptr_t)ctx->args2;
    error.param = ctx->routine_type;
    if (callback)
    {
        callback(HASH_VERIFY, &error);
    }
    return HASH_VERIFY;
}
