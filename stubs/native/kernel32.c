/* Stand-in for Windows kernel32's LoadLibraryEx, which OfflineSpeech calls to load the Vosk runtime.
   It loads like dlopen with RTLD_GLOBAL, so a later DllImport("libvosk") finds libvosk by its soname. */
#include <dlfcn.h>
#include <stdlib.h>
#include <uchar.h>

void *LoadLibraryEx(const char16_t *path, void *file, unsigned flags) {
  (void)file; (void)flags; /* LOAD_WITH_ALTERED_SEARCH_PATH means nothing to dlopen */
  if (!path) return NULL;
  size_t n = 0; while (path[n]) n++;
  /* The path arrives as UTF-16 (CharSet.Unicode); dlopen wants UTF-8. A unit takes at most 3 bytes. */
  unsigned char *s = malloc(n * 3 + 1), *o = s;
  if (!s) return NULL;
  for (size_t i = 0; i < n; i++) {
    unsigned c = path[i];
    if (c >= 0xD800 && c < 0xDC00 && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
    if (c < 0x80) *o++ = c;
    else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
    else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
  }
  *o = 0;
  void *handle = dlopen((char *)s, RTLD_NOW | RTLD_GLOBAL);
  free(s);
  return handle;
}
