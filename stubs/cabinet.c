/* Stand-in for cabinet.dll, the Windows Compression API, for running here under Mono
 * (built as libcabinet.so). It holds only the six calls that src/Lzms.cs makes and hands
 * the LZMS work on to wimlib. A handle keeps the algorithm; wimlib's (de)compressor is made
 * per call, sized to that call's block. The stream is wimlib's raw LZMS, not the Windows
 * API's own buffer format, so data packed here unpacks here. */
#include <stdlib.h>
#include <wimlib.h>

typedef int BOOL;
#define LZMS 5

typedef struct { unsigned alg; } handle;

static BOOL create(unsigned alg, handle **h)
{
    *h = NULL;
    if (alg != LZMS || !(*h = malloc(sizeof(handle)))) return 0;
    (*h)->alg = alg;
    return 1;
}

BOOL CreateCompressor(unsigned alg, void *alloc, handle **h) { return create(alg, h); }
BOOL CreateDecompressor(unsigned alg, void *alloc, handle **h) { return create(alg, h); }
BOOL CloseCompressor(handle *h) { free(h); return 1; }
BOOL CloseDecompressor(handle *h) { free(h); return 1; }

BOOL Compress(handle *h, const void *s, size_t sl, void *d, size_t dl, size_t *o)
{
    struct wimlib_compressor *c;
    *o = 0;
    if (!h || wimlib_create_compressor(WIMLIB_COMPRESSION_TYPE_LZMS, sl, 0, &c)) return 0;
    *o = wimlib_compress(s, sl, d, dl, c);
    wimlib_free_compressor(c);
    return *o != 0;
}

BOOL Decompress(handle *h, const void *s, size_t sl, void *d, size_t dl, size_t *o)
{
    struct wimlib_decompressor *x;
    int err;
    *o = 0;
    if (!h || wimlib_create_decompressor(WIMLIB_COMPRESSION_TYPE_LZMS, dl, &x)) return 0;
    err = wimlib_decompress(s, sl, d, dl, x);
    wimlib_free_decompressor(x);
    if (err) return 0;
    *o = dl;
    return 1;
}
