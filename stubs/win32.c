/* Stand-in for kernel32.dll (AttachConsole) and winscard.dll (PC/SC reader list), built with gcc
 * into both file names beside the app on non-Windows builds. The readers are the ';'-separated
 * names in the environment variable WINSCARD_READERS; unset or empty means no readers. Strings
 * are UTF-16 and lengths count chars, as Diagnostics declares SCardListReaders. */
#include <stdint.h>
#include <stdlib.h>

#define SCARD_S_SUCCESS 0
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008u
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002Eu

int32_t AttachConsole(uint32_t process_id) { (void)process_id; return 1; }

int32_t SCardEstablishContext(uint32_t scope, void *reserved1, void *reserved2, intptr_t *context)
{
    (void)scope; (void)reserved1; (void)reserved2;
    *context = 1;
    return SCARD_S_SUCCESS;
}

int32_t SCardReleaseContext(intptr_t context) { (void)context; return SCARD_S_SUCCESS; }

/* Writes the multi-string "A\0B\0\0" into out (when given) and returns its length in chars,
 * or 0 when there are no readers. Empty names between separators are skipped. */
static int32_t reader_list(uint16_t *out)
{
    const char *env = getenv("WINSCARD_READERS");
    int32_t n = 0;
    int in_name = 0;
    for (const char *p = env ? env : ""; *p; p++) {
        if (*p == ';') {
            if (in_name) { if (out) out[n] = 0; n++; }
            in_name = 0;
            continue;
        }
        if (out) out[n] = (unsigned char)*p;
        n++;
        in_name = 1;
    }
    if (in_name) { if (out) out[n] = 0; n++; }
    if (n == 0) return 0;
    if (out) out[n] = 0;
    return n + 1;
}

int32_t SCardListReaders(intptr_t context, const uint16_t *groups, uint16_t *readers, int32_t *len)
{
    (void)context; (void)groups;
    int32_t need = reader_list(NULL);
    if (need == 0) { *len = 0; return (int32_t)SCARD_E_NO_READERS_AVAILABLE; }
    if (readers == NULL) { *len = need; return SCARD_S_SUCCESS; }
    if (*len < need) { *len = need; return (int32_t)SCARD_E_INSUFFICIENT_BUFFER; }
    reader_list(readers);
    *len = need;
    return SCARD_S_SUCCESS;
}
