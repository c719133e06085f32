/* Stand-in for the Vosk speech library (libvosk), handing recognition on to pocketsphinx.
   Only the vosk_* calls OfflineSpeech makes. The model folder holds Debian's en-us pocketsphinx
   model: the acoustic model en-us/, the language model en-us.lm.bin and cmudict-en-us.dict. */
#include <pocketsphinx.h>
#include <sphinxbase/err.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *dir; ps_decoder_t *ps; int busy; } VoskModel;
typedef struct { char *s; size_t n, cap; } Buf;
typedef struct { VoskModel *m; ps_decoder_t *ps; int words; Buf pcm, out; } VoskRecognizer;

static int grow(Buf *b, size_t k) {
  if (b->n + k + 1 <= b->cap) return 1;
  char *s = realloc(b->s, (b->n + k + 1) * 2);
  if (!s) return 0;
  b->s = s; b->cap = (b->n + k + 1) * 2; return 1;
}
static void put(Buf *b, const char *fmt, ...) {
  va_list a; va_start(a, fmt); int k = vsnprintf(NULL, 0, fmt, a); va_end(a);
  if (!grow(b, k)) return;
  va_start(a, fmt); vsnprintf(b->s + b->n, k + 1, fmt, a); va_end(a); b->n += k;
}
static void put_str(Buf *b, const char *s) { /* as a JSON string */
  put(b, "\"");
  for (; *s; s++)
    if (*s == '"' || *s == '\\') put(b, "\\%c", *s);
    else if ((unsigned char)*s < 0x20) put(b, "\\u%04x", *s);
    else put(b, "%c", *s);
  put(b, "\"");
}
static void put_num(Buf *b, double v) { /* fixed digits, whatever the locale's decimal point */
  long u = (long)(v * 1e6 + .5); put(b, "%ld.%06ld", u / 1000000, u % 1000000);
}

/* bestpath makes ps_seg_prob give each word's posterior, which Vosk reports as conf. */
static ps_decoder_t *open_decoder(const char *dir, float rate) {
  char hmm[4096], lm[4096], dict[4096], sr[32];
  snprintf(hmm, sizeof hmm, "%s/en-us", dir); snprintf(lm, sizeof lm, "%s/en-us.lm.bin", dir);
  snprintf(dict, sizeof dict, "%s/cmudict-en-us.dict", dir); snprintf(sr, sizeof sr, "%d", (int)rate);
  cmd_ln_t *cfg = cmd_ln_init(NULL, ps_args(), TRUE, "-hmm", hmm, "-lm", lm, "-dict", dict,
                              "-samprate", sr, "-bestpath", "yes", NULL);
  if (!cfg) return NULL;
  ps_decoder_t *ps = ps_init(cfg);
  cmd_ln_free_r(cfg); /* the decoder keeps its own reference */
  return ps;
}

void vosk_set_log_level(int level) { err_set_logfp(level < 0 ? NULL : stderr); }

VoskModel *vosk_model_new(const char *path) {
  VoskModel *m = calloc(1, sizeof *m);
  if (m && (m->ps = open_decoder(path, 16000))) { m->dir = strdup(path); return m; }
  free(m); return NULL;
}

void vosk_recognizer_free(VoskRecognizer *r) {
  if (!r) return;
  if (r->ps == r->m->ps) __atomic_store_n(&r->m->busy, 0, __ATOMIC_RELEASE); else ps_free(r->ps);
  free(r->pcm.s); free(r->out.s); free(r);
}

VoskRecognizer *vosk_recognizer_new(VoskModel *m, float rate) {
  VoskRecognizer *r = calloc(1, sizeof *r); int idle = 0;
  if (!r) return NULL;
  r->m = m;
  /* Loading a decoder takes about half a second, so the model's 16 kHz one is lent to one
     recognizer at a time; others load their own. */
  if ((int)rate == 16000 && __atomic_compare_exchange_n(&m->busy, &idle, 1, 0, __ATOMIC_ACQ_REL, __ATOMIC_ACQUIRE))
    r->ps = m->ps;
  else if (!(r->ps = open_decoder(m->dir, rate))) { free(r); return NULL; }
  return r;
}

void vosk_recognizer_set_words(VoskRecognizer *r, int words) { r->words = words; }

/* The audio is kept and decoded whole at the final result: pocketsphinx's batch normalisation then
   covers the utterance and no state leaks between recognizers. Vosk returns 1 at an endpoint;
   with one utterance there is none, so 0 (or -1 when out of memory). */
int vosk_recognizer_accept_waveform(VoskRecognizer *r, const char *data, int length) {
  if (length < 0 || !grow(&r->pcm, length)) return -1;
  memcpy(r->pcm.s + r->pcm.n, data, length); r->pcm.n += length;
  return 0;
}

/* {"result":[{"conf":..,"end":..,"start":..,"word":".."}...],"text":".."}, times in seconds.
   Samples are 16-bit little-endian, the host's own order. */
const char *vosk_recognizer_final_result(VoskRecognizer *r) {
  Buf text = {0}; put(&text, ""); r->out.n = 0;
  if (r->pcm.n >= 2 && ps_start_stream(r->ps) >= 0 && ps_start_utt(r->ps) >= 0) {
    ps_process_raw(r->ps, (const int16 *)r->pcm.s, r->pcm.n / 2, FALSE, TRUE);
    if (ps_end_utt(r->ps) >= 0 && ps_get_hyp(r->ps, NULL)) {
      logmath_t *lm = ps_get_logmath(r->ps);
      double frate = cmd_ln_int32_r(ps_get_config(r->ps), "-frate");
      for (ps_seg_t *seg = ps_seg_iter(r->ps); seg; seg = ps_seg_next(seg)) {
        const char *w = ps_seg_word(seg); int sf, ef, a, l, b;
        if (strchr("<[(", w[0])) continue; /* silence, noise and null words */
        char word[256]; snprintf(word, sizeof word, "%s", w);
        char *alt = strchr(word, '('); if (alt) *alt = 0; /* "carry(2)": a second pronunciation */
        ps_seg_frames(seg, &sf, &ef);
        double conf = logmath_exp(lm, ps_seg_prob(seg, &a, &l, &b));
        put(&text, text.n ? " %s" : "%s", word);
        if (!r->words) continue;
        put(&r->out, r->out.n ? ",{\"conf\":" : "{\"result\":[{\"conf\":"); put_num(&r->out, conf > 1 ? 1 : conf);
        put(&r->out, ",\"end\":"); put_num(&r->out, (ef + 1) / frate);
        put(&r->out, ",\"start\":"); put_num(&r->out, sf / frate);
        put(&r->out, ",\"word\":"); put_str(&r->out, word); put(&r->out, "}");
      }
    }
  }
  r->pcm.n = 0; /* the next waveform starts a new utterance, as after Vosk's final result */
  put(&r->out, r->out.n ? "],\"text\":" : "{\"text\":"); put_str(&r->out, text.s ? text.s : ""); put(&r->out, "}");
  free(text.s);
  return r->out.s ? r->out.s : "{\"text\":\"\"}";
}
