/*
 * Stand-in for the native path-tracing renderer vspt_native, which cannot be had here (no GPU, no
 * Vulkan). It exports every vsrtx_* entry point the add-on declares, with the structs its
 * DllImports imply, and renders nothing: it keeps what it is sent (handles, chunk regions staged,
 * committed and dropped, vertices, entities, atlas pages and regions, settings, frames) and
 * answers stats, probes and progress from that. Shader compiles finish after a few seconds. Photo
 * captures and cloud dumps write plain one-colour images at the size asked. Shared images are
 * memfd handles. Built by stubs/native/Native.csproj with cc. Not a renderer.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ABI 72
#define COMPILE_MS 750 /* one pipeline a step */
#define PIPELINES 4
#define SLOTS 8        /* aux atlas slots: 0 entity, 1 item, 2 decal, 3 far */
#define LARGE (1u << 20)
#define LIQUID 4       /* EnumChunkRenderPass.Liquid */

/* ---- structs as the add-on lays them out ---- */
typedef struct { uint32_t abi, flags; void *parent; void (*log)(int, const char *, void *); void *user;
    uint32_t maxVertices, maxIndices, maxChunks; void *wlDisplay, *wlSurface; } LiveDesc;
typedef struct { int pass, page, lod, vertices, indices; float *xyz, *uv; int *flags; uint8_t *frost;
    int *ints; int intCount; short *shorts; int shortCount; int *index; uint32_t *puddle; } Mesh;
typedef struct { int pass, page, vertices, indices; float *xyz, *uv; int *flags, *joints; int jointStride, reserved;
    int *index; } EntityMesh;
typedef struct { int64_t id; double x, y, z; float model[16]; float *joints; int jointCount, flags;
    float lumens, temperature, gain; int tint; } Pose;
typedef struct { uint8_t **normal, **surface; uint16_t **ids; void *table; uint32_t count; } Materials;
typedef struct { uint32_t gen; int w, h, layers, firstAux, reserved; intptr_t handle; uint64_t size; } AtlasTarget;
typedef struct { uint32_t shown, meshes, vertices, reserved; uint64_t builds; } EntityStats;
typedef struct { char name[48]; float ms; } GpuSlice;
typedef struct { uint64_t number; int64_t start; float interval, gpuBusy, waitGame; uint32_t shown, flags; } FrameSample;
typedef struct { int dlssRr, dlssSr, hdr; float peak; char rrWhy[256], srWhy[256], hdrWhy[256]; } Capabilities;
typedef struct { uint32_t gen; int w, h, reserved; intptr_t handle[4]; uint64_t size[4]; } FrameTarget;
typedef struct { uint32_t gen; int w, h, reserved; intptr_t handle[3]; uint64_t size[3]; } GuiTarget;
typedef struct { double x, y, rawX, rawY; int64_t qpc, lastEvent, lastAbsolute; uint64_t events, absolute; } MouseTotals;
typedef struct { uint32_t full; float fitReach, tracedReach; uint32_t waiting; uint64_t chunkVertices, roomVertices, sampledMs; } Room;
typedef struct { uint32_t chunks, pending, dropped, vertices, indices, samples; float fps; int hdr, ready, failed, dlss;
    uint32_t swayingChunks, swayingVertices; } Stats;
/* Frame: the leading fields only; the rest of the add-on's Frame is not read. */
typedef struct { double x, y, z; float yaw, pitch, fov, sunX, sunY, sunZ, exposure; int width, height, visible,
    diffuseOnly, dlss, dlssMode, maxBounces; float bias; int forceSdr; float peak, paperWhite, uiWhite; int debugView;
    float moonX, moonY, moonZ; int windEnabled; float windSpeed; } Frame;
typedef struct { uint32_t size; int32_t before[23]; int32_t pathsPerPixel, regirCell, particleLayer; float glassNormal;
    int32_t solidGlass; float waterWaveScale; int32_t oceanWaves; float oceanWind; } QualityHead;
typedef struct { uint32_t size, textureCount, bufferCount; uint64_t framebuffers, shadowMaps, atlases, textures, buffers,
    renderbuffers, window; } GlMemory;
typedef struct { uint32_t size, flags; uint64_t geometry, atlases, renderer, view, oursOther, dlss, frameGeneration, driver,
    others, glFramebuffers, glAtlases, glTextures, glBuffers, glOther, openGl, unattributed, budget, process; } Shares;
typedef struct { uint32_t size, flags; uint64_t nativeBytes, nativeLarge, allocations, foreignFrees, vulkan, workingSet,
    privateWorkingSet, commit, writeCombined, arenas, arenasCommitted, defaultHeap, gc, heapsAllocated, heapsCommitted,
    image, mapped, otherPrivate, readMicroseconds; } Ram;
typedef struct { int fsr3, needsRestart; const char *reason; } FgStatus;
typedef struct { int available, needsRestart, maxMultiplier; const char *reason; } DlssStatus;
typedef struct { uint32_t size, pathsPerPixel, settleFrames; const char *basePath; } Capture;
typedef struct { uint32_t size; int active, hold; double x, y, z; float yaw, pitch, fov, exposure, aperture, focus;
    int sunGiven; float sun[3], moon[3]; } View;
typedef struct { uint32_t serial; int state; uint32_t frames, target, width, height; char message[512]; } PhotoStatus;
typedef struct { uint32_t abi; void *parent; void (*log)(int, const char *, void *); void *user; void *wlDisplay, *wlSurface;
    const char *picture; } MenuDesc;
typedef struct { int state; float peak; char reason[256]; } MenuStatus;
typedef struct { int width, height, logicalWidth, logicalHeight; float bx, by, bw, bh; int visible;
    float peak, paperWhite, uiWhite, exposure; } MenuFrame;

/* ---- what it holds ---- */
typedef struct { int ox, oy, oz, dim, edge, committed; int64_t ticket; uint32_t vertices, indices, swaying; float *xyz;
    uint32_t waterVertices; float *water; } Chunk;
typedef struct { int64_t id; uint32_t meshes, vertices; float *xyz; } Entity;
typedef struct { int w, h, n; uint8_t **rgba, **normal; uint32_t materials; } PageSet;
typedef struct { uint32_t gen; int w, h, image, reading; intptr_t fd[3]; } Gui;
typedef struct { void *data; size_t size; int count; } Kept;

typedef struct {
    LiveDesc desc; int64_t born; int profiling, farBlocks, farWalls, nearPercent, fgMode, fgHold, seaSet;
    Chunk *chunks; int nChunks, capChunks; int64_t tickets; uint32_t dropped, marked, hidden;
    Entity *entities; int nEntities, capEntities; uint32_t shown; uint64_t builds;
    PageSet sets[1 + SLOTS]; uint32_t atlasGen, atlasAcked, atlasMadeGen; intptr_t atlasFd;
    Frame frame; uint64_t frames, takenAt; int64_t lastFrame; float fps; FrameSample samples[64];
    uint32_t targetGen; int targetW, targetH, lastImage; intptr_t targetFd[4];
    Gui gui; GlMemory gl; unsigned char quality[1024]; View view;
    Kept sun, moon, sky, glow, night, tiles, lines[4], damage, rifts, aurora, particles[8], tints;
    int tilesAcross, floatsPerTile, bolts; float riftCounter, riftClose, sea[4];
    PhotoStatus photo; char photoBase[480];
    int cloudMessages, reloadAsked; char cloudMessage[1024], dumpTo[512];
    int cloudKind, cloudSwitches; float cloudHigh, cloudMid, cloudCover, cloudSwitch[32];
} Live;
typedef struct { MenuDesc desc; MenuStatus status; MenuFrame frame; Gui gui; uint64_t raised; } Menu;

static pthread_mutex_t big = PTHREAD_MUTEX_INITIALIZER;
#define LOCK pthread_mutex_lock(&big)
#define UNLOCK pthread_mutex_unlock(&big)

/* ---- the core's own heap, by site, for RamNative ---- */
enum { S_CHUNKS, S_ENTITIES, S_ATLAS, S_SCENE, S_SITES };
static const char *siteNames[S_SITES] = { "chunk vertices", "entity vertices", "atlas pages", "sky, clouds and lists" };
static uint64_t siteBytes[S_SITES], siteBlocks[S_SITES], largeBytes;
typedef struct { size_t n; int site; int pad; } Head;

static void *take(size_t n, int site)
{
    Head *h = malloc(sizeof(Head) + n);
    if (!h) return NULL;
    h->n = n; h->site = site; siteBytes[site] += n; siteBlocks[site]++;
    if (n >= LARGE) largeBytes += n;
    return h + 1;
}

static void give(void *p)
{
    if (!p) return;
    Head *h = (Head *)p - 1;
    siteBytes[h->site] -= h->n; siteBlocks[h->site]--;
    if (h->n >= LARGE) largeBytes -= h->n;
    free(h);
}

static void keep(Kept *k, const void *src, size_t size, int count)
{
    give(k->data);
    k->data = src && size ? take(size, S_SCENE) : NULL;
    if (k->data) memcpy(k->data, src, size);
    k->size = k->data ? size : 0; k->count = count;
}

static int64_t nowNs(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)t.tv_sec * 1000000000 + t.tv_nsec;
}

static void *grow(void *array, int *cap, int need, size_t size)
{
    if (need <= *cap) return array;
    int next = *cap ? *cap * 2 : 16;
    while (next < need) next *= 2;
    void *more = realloc(array, (size_t)next * size);
    if (more) *cap = next;
    return more ? more : array;
}

/* A shared image: a memory file of the size asked, as the real core hands out exported memory. */
static intptr_t shared(uint64_t size)
{
    int fd = memfd_create("vspt_native", 0);
    if (fd >= 0 && ftruncate(fd, (off_t)size) != 0) { close(fd); fd = -1; }
    return fd;
}

/* ---- plain one-colour images ---- */
static uint32_t crc(uint32_t c, const uint8_t *p, size_t n)
{
    c = ~c;
    while (n--) { c ^= *p++; for (int k = 0; k < 8; k++) c = c >> 1 ^ (0xEDB88320u & -(c & 1)); }
    return ~c;
}

static void chunk(FILE *f, const char *type, const uint8_t *data, uint32_t n)
{
    uint8_t len[4] = { n >> 24, n >> 16, n >> 8, n };
    fwrite(len, 1, 4, f); fwrite(type, 1, 4, f); fwrite(data, 1, n, f);
    uint32_t c = crc(crc(0, (const uint8_t *)type, 4), data, n);
    uint8_t sum[4] = { c >> 24, c >> 16, c >> 8, c };
    fwrite(sum, 1, 4, f);
}

/* RGBA PNG of one colour, its rows in stored (uncompressed) deflate blocks. */
static int png(const char *path, int w, int h, const uint8_t rgba[4])
{
    size_t row = (size_t)w * 4 + 1, raw = row * h, blocks = (raw + 65534) / 65535;
    uint8_t *px = malloc(raw), *z = malloc(raw + blocks * 5 + 6);
    FILE *f = fopen(path, "wb");
    if (!px || !z || !f) { free(px); free(z); if (f) fclose(f); return 0; }
    for (size_t i = 0; i < raw; i++) px[i] = i % row ? rgba[(i % row - 1) % 4] : 0;
    size_t at = 0, done = 0;
    uint32_t a = 1, b = 0;
    z[at++] = 0x78; z[at++] = 1;
    while (done < raw) {
        size_t n = raw - done < 65535 ? raw - done : 65535;
        z[at++] = done + n == raw; z[at++] = n; z[at++] = n >> 8; z[at++] = ~n; z[at++] = ~n >> 8;
        memcpy(z + at, px + done, n); at += n;
        for (size_t i = 0; i < n; i++) { a = (a + px[done + i]) % 65521; b = (b + a) % 65521; }
        done += n;
    }
    uint32_t adler = b << 16 | a;
    z[at++] = adler >> 24; z[at++] = adler >> 16; z[at++] = adler >> 8; z[at++] = adler;
    uint8_t ihdr[13] = { w >> 24, w >> 16, w >> 8, w, h >> 24, h >> 16, h >> 8, h, 8, 6, 0, 0, 0 };
    fwrite("\x89PNG\r\n\x1a\n", 1, 8, f);
    chunk(f, "IHDR", ihdr, 13); chunk(f, "IDAT", z, (uint32_t)at); chunk(f, "IEND", NULL, 0);
    free(px); free(z);
    return fclose(f) == 0;
}

/* Radiance RGBE of one colour, flat rows, top row first. */
static int hdr(const char *path, int w, int h, const uint8_t rgbe[4])
{
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    fprintf(f, "#?RADIANCE\nFORMAT=32-bit_rle_rgbe\n\n-Y %d +X %d\n", h, w);
    for (long i = 0; i < (long)w * h; i++) fwrite(rgbe, 1, 4, f);
    return fclose(f) == 0;
}

static int mkdirs(const char *path)
{
    char p[512];
    snprintf(p, sizeof p, "%s", path);
    for (char *s = p + 1; *s; s++)
        if (*s == '/') { *s = 0; mkdir(p, 0755); *s = '/'; }
    return mkdir(p, 0755) == 0 || errno == EEXIST;
}

/* ---- the core ---- */
uint32_t vsrtx_abi_version(void) { return ABI; }

void *vsrtx_live_create(LiveDesc *desc)
{
    if (!desc) return NULL;
    if (desc->abi != ABI) {
        if (desc->log) desc->log(2, "ABI version mismatch", desc->user);
        return NULL;
    }
    Live *l = calloc(1, sizeof *l);
    if (!l) return NULL;
    l->desc = *desc; l->born = nowNs(); l->gui.image = l->gui.reading = l->lastImage = -1; l->atlasFd = -1;
    ((QualityHead *)l->quality)->pathsPerPixel = 1;
    if (desc->log) desc->log(0, "renderer stand-in (no GPU): it keeps what it is sent and draws nothing", desc->user);
    return l;
}

static void dropChunk(Chunk *c) { give(c->xyz); give(c->water); }

static void clearScene(Live *l)
{
    for (int i = 0; i < l->nChunks; i++) dropChunk(&l->chunks[i]);
    for (int i = 0; i < l->nEntities; i++) give(l->entities[i].xyz);
    l->nChunks = l->nEntities = 0;
    for (int i = 0; i < 4; i++) keep(&l->lines[i], NULL, 0, 0);
    for (int i = 0; i < 8; i++) keep(&l->particles[i], NULL, 0, 0);
    keep(&l->damage, NULL, 0, 0); keep(&l->rifts, NULL, 0, 0);
}

static void dropPages(PageSet *s)
{
    for (int i = 0; i < s->n; i++) { give(s->rgba[i]); if (s->normal) give(s->normal[i]); }
    free(s->rgba); free(s->normal);
    memset(s, 0, sizeof *s);
}

void vsrtx_live_destroy(void *live)
{
    Live *l = live;
    if (!l) return;
    LOCK;
    clearScene(l);
    free(l->chunks); free(l->entities);
    for (int i = 0; i <= SLOTS; i++) dropPages(&l->sets[i]);
    Kept *k[] = { &l->sun, &l->moon, &l->sky, &l->glow, &l->night, &l->tiles, &l->aurora, &l->tints };
    for (size_t i = 0; i < sizeof k / sizeof *k; i++) keep(k[i], NULL, 0, 0);
    UNLOCK;
    free(l);
}

int vsrtx_live_wait_started(void *live) { return live != NULL; }
int vsrtx_live_set_profiling(void *live, int on) { ((Live *)live)->profiling = on; return 1; }

static uint32_t elapsedMs(Live *l) { return (uint32_t)((nowNs() - l->born) / 1000000); }

/* 1 while the shader pipelines compile; they finish one every COMPILE_MS. */
int vsrtx_live_pipeline_progress(void *live, uint32_t *elapsed, uint32_t *compiled, uint32_t *total)
{
    uint32_t ms = elapsedMs(live), done = ms / COMPILE_MS < PIPELINES ? ms / COMPILE_MS : PIPELINES;
    if (elapsed) *elapsed = ms;
    if (compiled) *compiled = done;
    if (total) *total = PIPELINES;
    return done < PIPELINES;
}

/* ---- chunks ---- */
/* A committed chunk unit by place and half (edge -1: either half), a staged one by ticket. */
static Chunk *find(Live *l, int ox, int oy, int oz, int dim, int edge, int committed, int64_t ticket)
{
    for (int i = 0; i < l->nChunks; i++) {
        Chunk *c = &l->chunks[i];
        if (c->committed != committed) continue;
        if (committed ? c->ox == ox && c->oy == oy && c->oz == oz && c->dim == dim && (edge < 0 || c->edge == edge) : c->ticket == ticket) return c;
    }
    return NULL;
}

static void removeAt(Live *l, Chunk *c)
{
    dropChunk(c);
    *c = l->chunks[--l->nChunks];
}

static Chunk *addChunk(Live *l, int ox, int oy, int oz, int dim, int edge, Mesh *meshes, int n)
{
    if (n < 0 || (n > 0 && !meshes)) return NULL;
    l->chunks = grow(l->chunks, &l->capChunks, l->nChunks + 1, sizeof(Chunk));
    if (l->nChunks >= l->capChunks) return NULL;
    Chunk *c = &l->chunks[l->nChunks++];
    memset(c, 0, sizeof *c);
    c->ox = ox; c->oy = oy; c->oz = oz; c->dim = dim; c->edge = edge;
    for (int m = 0; m < n; m++) {
        c->vertices += meshes[m].vertices; c->indices += meshes[m].indices;
        if (meshes[m].pass == LIQUID) c->waterVertices += meshes[m].vertices;
    }
    c->xyz = c->vertices ? take((size_t)c->vertices * 12, S_CHUNKS) : NULL;
    /* The liquid faces apart, for where the sea is. */
    c->water = c->waterVertices ? take((size_t)c->waterVertices * 12, S_CHUNKS) : NULL;
    for (int m = 0, at = 0; m < n && c->water; m++)
        if (meshes[m].pass == LIQUID && meshes[m].xyz) { memcpy(c->water + (size_t)at * 3, meshes[m].xyz, (size_t)meshes[m].vertices * 12); at += meshes[m].vertices; }
    for (int m = 0, at = 0; m < n; at += meshes[m].vertices, m++) {
        if (c->xyz && meshes[m].xyz) memcpy(c->xyz + (size_t)at * 3, meshes[m].xyz, (size_t)meshes[m].vertices * 12);
        for (int v = 0; meshes[m].flags && v < meshes[m].vertices; v++)
            c->swaying += (meshes[m].flags[v] >> 25 & 0xF) != 0; /* VertexFlags.WindMode */
    }
    return c;
}

static void commit(Live *l, Chunk *c)
{
    Chunk *old = find(l, c->ox, c->oy, c->oz, c->dim, c->edge, 1, 0);
    if (old) {
        if (c == &l->chunks[l->nChunks - 1]) c = old;
        removeAt(l, old);
    }
    c->committed = 1;
}

int vsrtx_live_update_region(void *live, int ox, int oy, int oz, int dim, int edge, Mesh *meshes, int n)
{
    LOCK;
    Chunk *c = addChunk(live, ox, oy, oz, dim, edge, meshes, n);
    if (c) commit(live, c);
    UNLOCK;
    return c != NULL;
}

int64_t vsrtx_live_stage_region(void *live, int ox, int oy, int oz, int dim, int edge, Mesh *meshes, int n, int draws)
{
    Live *l = live;
    LOCK;
    Chunk *c = addChunk(l, ox, oy, oz, dim, edge, meshes, n);
    int64_t ticket = c ? (c->ticket = ++l->tickets) : -1;
    UNLOCK;
    return ticket;
}

int vsrtx_live_commit_region(void *live, int64_t ticket)
{
    LOCK;
    Chunk *c = find(live, 0, 0, 0, 0, 0, 0, ticket);
    if (c) commit(live, c);
    UNLOCK;
    return c != NULL;
}

int vsrtx_live_drop_region(void *live, int64_t ticket)
{
    Live *l = live;
    LOCK;
    Chunk *c = find(l, 0, 0, 0, 0, 0, 0, ticket);
    if (c) { removeAt(l, c); l->dropped++; }
    UNLOCK;
    return c != NULL;
}

int vsrtx_live_remove_chunk(void *live, int ox, int oy, int oz, int dim)
{
    LOCK;
    Chunk *c;
    int n = 0;
    for (; (c = find(live, ox, oy, oz, dim, -1, 1, 0)); n++) removeAt(live, c); /* both halves */
    UNLOCK;
    return n != 0;
}

int vsrtx_live_mark_changed(void *live, int x, int y, int z, int dim, int draws) { ((Live *)live)->marked++; return 1; }
int vsrtx_live_hide_changed(void *live, int x, int y, int z, int dim) { ((Live *)live)->hidden++; return 1; }
int vsrtx_live_clear(void *live) { LOCK; clearScene(live); UNLOCK; return 1; }

int vsrtx_live_set_far_region(void *live, int blocks, int walls)
{
    ((Live *)live)->farBlocks = blocks; ((Live *)live)->farWalls = walls;
    return 1;
}

int vsrtx_live_set_terrain_budget(void *live, int nearPercent)
{
    ((Live *)live)->nearPercent = nearPercent < 0 ? 0 : nearPercent > 100 ? 100 : nearPercent;
    return 1;
}

/* ---- entities ---- */
static Entity *entity(Live *l, int64_t id)
{
    for (int i = 0; i < l->nEntities; i++)
        if (l->entities[i].id == id) return &l->entities[i];
    return NULL;
}

int vsrtx_live_remove_entity(void *live, int64_t id)
{
    Live *l = live;
    LOCK;
    Entity *e = entity(l, id);
    if (e) { give(e->xyz); *e = l->entities[--l->nEntities]; }
    UNLOCK;
    return e != NULL;
}

int vsrtx_live_set_entity_mesh(void *live, int64_t id, EntityMesh *meshes, int n)
{
    Live *l = live;
    if (n < 0 || (n > 0 && !meshes)) return 0;
    vsrtx_live_remove_entity(l, id);
    LOCK;
    l->entities = grow(l->entities, &l->capEntities, l->nEntities + 1, sizeof(Entity));
    int ok = l->nEntities < l->capEntities;
    if (ok) {
        Entity *e = &l->entities[l->nEntities++];
        memset(e, 0, sizeof *e);
        e->id = id; e->meshes = n;
        for (int m = 0; m < n; m++) e->vertices += meshes[m].vertices;
        e->xyz = e->vertices ? take((size_t)e->vertices * 12, S_ENTITIES) : NULL;
        for (int m = 0, at = 0; m < n; at += meshes[m].vertices, m++)
            if (e->xyz && meshes[m].xyz) memcpy(e->xyz + (size_t)at * 3, meshes[m].xyz, (size_t)meshes[m].vertices * 12);
        l->builds++;
    }
    UNLOCK;
    return ok;
}

int vsrtx_live_set_entity_poses(void *live, Pose *poses, int n)
{
    Live *l = live;
    LOCK;
    l->shown = 0;
    for (int i = 0; poses && i < n; i++) l->shown += entity(l, poses[i].id) != NULL;
    UNLOCK;
    return 1;
}

int vsrtx_live_get_entity_stats(void *live, EntityStats *s)
{
    Live *l = live;
    LOCK;
    memset(s, 0, sizeof *s);
    s->shown = l->shown; s->builds = l->builds;
    for (int i = 0; i < l->nEntities; i++) { s->meshes += l->entities[i].meshes; s->vertices += l->entities[i].vertices; }
    UNLOCK;
    return 1;
}

/* ---- atlas pages: the block pages first, then each aux slot's, in slot order ---- */
static int firstPage(Live *l, int set)
{
    int first = 0;
    for (int i = 0; i < set; i++) first += l->sets[i].n;
    return first;
}

static int setPages(Live *l, int set, int w, int h, int n, uint8_t **pages)
{
    if (w <= 0 || h <= 0 || n <= 0 || !pages) return 0;
    LOCK;
    PageSet *s = &l->sets[set];
    if (s->n != n || s->w != w || s->h != h) {
        dropPages(s);
        s->w = w; s->h = h; s->n = n;
        s->rgba = calloc(n, sizeof *s->rgba);
        for (int i = 0; s->rgba && i < n; i++) s->rgba[i] = take((size_t)w * h * 4, S_ATLAS);
        l->atlasGen++;
    }
    for (int i = 0; s->rgba && i < n; i++)
        if (s->rgba[i] && pages[i]) memcpy(s->rgba[i], pages[i], (size_t)w * h * 4);
    UNLOCK;
    return s->rgba != NULL;
}

static int setMaterials(Live *l, int set, int w, int h, int n, Materials *m)
{
    LOCK;
    PageSet *s = &l->sets[set];
    int ok = m && s->n == n && s->w == w && s->h == h;
    if (ok) {
        if (!s->normal) s->normal = calloc(n, sizeof *s->normal);
        for (int i = 0; s->normal && m->normal && i < n; i++) {
            if (!s->normal[i]) s->normal[i] = take((size_t)w * h * 4, S_ATLAS);
            if (s->normal[i] && m->normal[i]) memcpy(s->normal[i], m->normal[i], (size_t)w * h * 4);
        }
        s->materials = m->count;
    }
    UNLOCK;
    return ok;
}

static int region(Live *l, int page, int x, int y, int w, int h, const uint8_t *px, int normal)
{
    if (!px || page < 0 || w <= 0 || h <= 0) return 0;
    LOCK;
    int set = 0;
    while (set <= SLOTS && page >= l->sets[set].n) page -= l->sets[set++].n;
    PageSet *s = set <= SLOTS ? &l->sets[set] : NULL;
    int ok = s && x >= 0 && y >= 0 && x + w <= s->w && y + h <= s->h;
    if (ok && normal) {
        if (!s->normal) s->normal = calloc(s->n, sizeof *s->normal);
        if (s->normal && !s->normal[page]) s->normal[page] = take((size_t)s->w * s->h * 4, S_ATLAS);
    }
    uint8_t *into = !ok ? NULL : normal ? (s->normal ? s->normal[page] : NULL) : s->rgba[page];
    for (int r = 0; into && r < h; r++) memcpy(into + ((size_t)(y + r) * s->w + x) * 4, px + (size_t)r * w * 4, (size_t)w * 4);
    UNLOCK;
    return into != NULL;
}

int vsrtx_live_set_atlas(void *live, int w, int h, int n, uint8_t **pages, Materials *m)
{
    return setPages(live, 0, w, h, n, pages) && (!m || setMaterials(live, 0, w, h, n, m));
}

int vsrtx_live_set_entity_atlas(void *live, int w, int h, int n, uint8_t **p) { return setPages(live, 1, w, h, n, p); }
int vsrtx_live_set_item_atlas(void *live, int w, int h, int n, uint8_t **p) { return setPages(live, 2, w, h, n, p); }
int vsrtx_live_set_decal_atlas(void *live, int w, int h, int n, uint8_t **p) { return setPages(live, 3, w, h, n, p); }
int vsrtx_live_set_far_atlas(void *live, int w, int h, int n, uint8_t **p) { return setPages(live, 4, w, h, n, p); }

int vsrtx_live_set_aux_atlas_materials(void *live, int slot, int w, int h, int n, Materials *m)
{
    return slot >= 0 && slot < SLOTS && setMaterials(live, slot + 1, w, h, n, m);
}

int vsrtx_live_update_atlas_region(void *live, int page, int x, int y, int w, int h, uint8_t *px)
{
    return region(live, page, x, y, w, h, px, 0);
}

int vsrtx_live_update_far_normal_region(void *live, int page, int x, int y, int w, int h, uint8_t *px)
{
    return region(live, page, x, y, w, h, px, 1);
}

int vsrtx_live_block_atlas_pages(void *live, int *n) { *n = ((Live *)live)->sets[0].n; return 1; }

int vsrtx_live_aux_atlas_pages(void *live, int slot, int *first, int *n)
{
    Live *l = live;
    if (slot < 0 || slot >= SLOTS || !l->sets[slot + 1].n) return 0;
    LOCK;
    *first = firstPage(l, slot + 1); *n = l->sets[slot + 1].n;
    UNLOCK;
    return 1;
}

int vsrtx_live_decal_atlas_page(void *live, int *page) { int n; return vsrtx_live_aux_atlas_pages(live, 2, page, &n); }
int vsrtx_live_far_atlas_page(void *live, int *first) { int n; return vsrtx_live_aux_atlas_pages(live, 3, first, &n); }

/* The pages as one array the game's GL can share: as wide as the block pages, one layer a page. */
int vsrtx_live_get_atlas_target(void *live, AtlasTarget *t)
{
    Live *l = live;
    LOCK;
    memset(t, 0, sizeof *t);
    t->layers = firstPage(l, SLOTS + 1);
    for (int i = 0; i <= SLOTS && !t->w; i++) { t->w = l->sets[i].w; t->h = l->sets[i].h; }
    t->firstAux = l->sets[0].n;
    t->size = (uint64_t)t->w * t->h * 4 * t->layers;
    if (t->layers && l->atlasMadeGen != l->atlasGen) { l->atlasFd = shared(t->size); l->atlasMadeGen = l->atlasGen; }
    t->gen = t->layers ? l->atlasGen : 0; t->handle = l->atlasFd;
    UNLOCK;
    return t->layers > 0;
}

int vsrtx_live_acknowledge_atlas(void *live, uint32_t gen)
{
    ((Live *)live)->atlasAcked = gen;
    return gen == ((Live *)live)->atlasGen;
}

/* ---- sky, weather and lists: kept as sent ---- */
int vsrtx_live_set_tint(void *live, void *maps, int n, float seasonRel, float temperature, float seaLevel, float texSize)
{
    Live *l = live;
    LOCK;
    keep(&l->tints, maps, n > 0 ? (size_t)n * 16 : 0, n);
    l->sea[0] = seasonRel; l->sea[1] = temperature; l->sea[2] = seaLevel; l->sea[3] = texSize; l->seaSet = 1;
    UNLOCK;
    return 1;
}

static int twoImages(Kept *a, Kept *b, int aw, int ah, uint8_t *ap, int bw, int bh, uint8_t *bp)
{
    LOCK;
    keep(a, ap, aw > 0 && ah > 0 ? (size_t)aw * ah * 4 : 0, aw);
    keep(b, bp, bw > 0 && bh > 0 ? (size_t)bw * bh * 4 : 0, bw);
    UNLOCK;
    return (a->data || !ap) && (b->data || !bp);
}

int vsrtx_live_set_sky_textures(void *live, int sw, int sh, uint8_t *sun, int mw, int mh, uint8_t *moon)
{
    return twoImages(&((Live *)live)->sun, &((Live *)live)->moon, sw, sh, sun, mw, mh, moon);
}

int vsrtx_live_set_vanilla_sky(void *live, int sw, int sh, uint8_t *sky, int gw, int gh, uint8_t *glow)
{
    return twoImages(&((Live *)live)->sky, &((Live *)live)->glow, sw, sh, sky, gw, gh, glow);
}

int vsrtx_live_set_night_sky(void *live, int size, uint8_t **faces)
{
    Live *l = live;
    if (size <= 0 || !faces) return 0;
    size_t face = (size_t)size * size * 4;
    LOCK;
    keep(&l->night, NULL, 0, 0);
    l->night.data = take(face * 6, S_SCENE);
    for (int i = 0; l->night.data && i < 6; i++) if (faces[i]) memcpy((uint8_t *)l->night.data + face * i, faces[i], face);
    l->night.size = l->night.data ? face * 6 : 0; l->night.count = size;
    UNLOCK;
    return l->night.data != NULL;
}

int vsrtx_live_set_cloud_tiles(void *live, int across, int perTile, float *tiles)
{
    Live *l = live;
    LOCK;
    keep(&l->tiles, tiles, across > 0 && perTile > 0 ? (size_t)across * across * perTile * 4 : 0, across);
    l->tilesAcross = across; l->floatsPerTile = perTile;
    UNLOCK;
    return 1;
}

int vsrtx_live_set_clouds(void *live, int across, float *tiles) { return vsrtx_live_set_cloud_tiles(live, across, 1, tiles); }

/* Keeps the slot's cubes; with motion, steps their positions by it and writes them back. */
int vsrtx_live_set_particles(void *live, int slot, int cubes, int n, double *camera, float *posScale, uint8_t *bytes,
    int *flags, float *moved, float advance)
{
    Live *l = live;
    if (slot < 0 || slot >= 8) return 0;
    for (int i = 0; moved && posScale && i < n; i++)
        for (int k = 0; k < 3; k++) posScale[i * 4 + k] += moved[i * 3 + k] * advance;
    LOCK;
    keep(&l->particles[slot], posScale, posScale && n > 0 ? (size_t)n * 16 : 0, n > 0 ? n : 0);
    UNLOCK;
    return 1;
}

int vsrtx_live_set_lightning(void *live, int bolts, int *counts, double *points, float *shown)
{
    ((Live *)live)->bolts = bolts > 0 ? bolts : 0;
    return 1;
}

int vsrtx_live_set_lines(void *live, int slot, void *lines, int n)
{
    if (slot < 0 || slot >= 4) return 0;
    LOCK;
    keep(&((Live *)live)->lines[slot], lines, lines && n > 0 ? (size_t)n * 44 : 0, n > 0 ? n : 0);
    UNLOCK;
    return 1;
}

int vsrtx_live_set_block_damage(void *live, void *list, int n)
{
    LOCK;
    keep(&((Live *)live)->damage, list, list && n > 0 ? (size_t)n * 20 : 0, n > 0 ? n : 0);
    UNLOCK;
    return 1;
}

int vsrtx_live_set_rifts(void *live, void *rifts, int n, float counter, float close)
{
    Live *l = live;
    LOCK;
    keep(&l->rifts, rifts, rifts && n > 0 ? (size_t)n * 32 : 0, n > 0 ? n : 0);
    l->riftCounter = counter; l->riftClose = close;
    UNLOCK;
    return 1;
}

int vsrtx_live_set_aurora(void *live, void *aurora)
{
    LOCK;
    keep(&((Live *)live)->aurora, aurora, aurora ? 24 : 0, aurora != NULL);
    UNLOCK;
    return 1;
}

int vsrtx_live_set_quality(void *live, void *quality)
{
    uint32_t size = quality ? *(uint32_t *)quality : 0;
    if (size < sizeof(QualityHead) || size > sizeof ((Live *)0)->quality) return 0;
    LOCK;
    memcpy(((Live *)live)->quality, quality, size);
    UNLOCK;
    return 1;
}

int vsrtx_live_set_gl_memory(void *live, GlMemory *m)
{
    if (!m || m->size < sizeof *m) return 0;
    ((Live *)live)->gl = *m;
    return 1;
}

/* ---- frames ---- */
static void dumpClouds(Live *l)
{
    int across = l->tilesAcross > 0 ? l->tilesAcross : 1, files = 0;
    char path[600];
    uint8_t white[4] = { 255, 255, 255, 255 };
    if (mkdirs(l->dumpTo)) {
        snprintf(path, sizeof path, "%s/coverage.png", l->dumpTo); files += png(path, across, across, white);
        snprintf(path, sizeof path, "%s/tiles.f32", l->dumpTo);
        FILE *f = fopen(path, "wb");
        if (f) { if (l->tiles.data) fwrite(l->tiles.data, 1, l->tiles.size, f); files += fclose(f) == 0; }
        snprintf(path, sizeof path, "%s/files.json", l->dumpTo);
        if ((f = fopen(path, "w"))) {
            fprintf(f, "{\n  \"coverage.png\": \"cloud cover, %dx%d, one colour: the renderer here is a stand-in\",\n"
                "  \"tiles.f32\": \"the game's cloud tiles as sent, %d across, %d floats a tile\"\n}\n",
                across, across, l->tilesAcross, l->floatsPerTile);
            files += fclose(f) == 0;
        }
    }
    snprintf(l->cloudMessage, sizeof l->cloudMessage, "Cloud dump: %d of 3 files written to %s.", files, l->dumpTo);
    l->cloudMessages++; l->dumpTo[0] = 0;
}

static void finishPhoto(Live *l)
{
    PhotoStatus *p = &l->photo;
    char path[sizeof l->photoBase + 8];
    uint8_t grey[4] = { 188, 188, 188, 255 }, rgbe[4] = { 128, 128, 128, 128 };
    p->width = l->frame.width > 0 ? l->frame.width : 64;
    p->height = l->frame.height > 0 ? l->frame.height : 64;
    snprintf(path, sizeof path, "%s.hdr", l->photoBase);
    int ok = hdr(path, p->width, p->height, rgbe);
    if (ok) snprintf(path, sizeof path, "%s.png", l->photoBase);
    ok = ok && png(path, p->width, p->height, grey);
    p->state = ok ? 2 : 4;
    snprintf(p->message, sizeof p->message, "%s%s", ok ? "" : "could not write ", path);
}

int vsrtx_live_set_frame(void *live, Frame *frame)
{
    Live *l = live;
    if (!frame) return 0;
    LOCK;
    int64_t now = nowNs();
    float interval = l->lastFrame ? (now - l->lastFrame) / 1e6f : 0;
    l->frame = *frame; l->frames++; l->lastFrame = now;
    if (interval > 0) l->fps = l->fps ? l->fps * 0.9f + 100.f / interval : 1000.f / interval;
    l->samples[l->frames % 64] = (FrameSample){ l->frames, now, interval, 0, 0, 1, 0 };
    l->gui.reading = l->gui.image;
    if (l->photo.state == 1 && ++l->photo.frames >= l->photo.target) finishPhoto(l);
    if (l->dumpTo[0]) dumpClouds(l);
    if (l->reloadAsked) {
        snprintf(l->cloudMessage, sizeof l->cloudMessage, "Cloud shaders read again: none changed (the renderer here is a stand-in with no shaders).");
        l->cloudMessages++; l->reloadAsked = 0;
    }
    UNLOCK;
    return 1;
}

int vsrtx_live_frame_samples(void *live, uint64_t after, FrameSample *out, uint32_t cap)
{
    Live *l = live;
    uint32_t n = 0;
    LOCK;
    uint64_t from = l->frames > 63 ? l->frames - 63 : 1;
    for (uint64_t f = from > after + 1 ? from : after + 1; f <= l->frames && n < cap; f++) out[n++] = l->samples[f % 64];
    UNLOCK;
    return (int)n;
}

/* Four images as large as the window; a new generation when its size changes. */
int vsrtx_live_get_frame_target(void *live, FrameTarget *t)
{
    Live *l = live;
    LOCK;
    int w = l->frame.width, h = l->frame.height;
    if (w > 0 && h > 0 && (w != l->targetW || h != l->targetH)) {
        l->targetGen++; l->targetW = w; l->targetH = h; l->takenAt = l->frames; l->lastImage = -1;
        for (int i = 0; i < 4; i++) l->targetFd[i] = shared((uint64_t)w * h * 4);
    }
    memset(t, 0, sizeof *t);
    t->gen = l->targetGen; t->w = l->targetW; t->h = l->targetH;
    for (int i = 0; i < 4; i++) { t->handle[i] = l->targetFd[i]; t->size[i] = (uint64_t)t->w * t->h * 4; }
    UNLOCK;
    return t->gen != 0;
}

/* The image of the newest frame not yet taken, avoiding the ones the game still reads; else -1. */
int vsrtx_live_take_frame(void *live, uint32_t gen, uint32_t busy)
{
    Live *l = live;
    int index = -1;
    LOCK;
    if (gen == l->targetGen && l->frames > l->takenAt) {
        for (int i = 1; i <= 4 && index < 0; i++)
            if (!(busy >> (l->lastImage + i) % 4 & 1)) index = (l->lastImage + i) % 4;
        if (index >= 0) { l->lastImage = index; l->takenAt = l->frames; }
    }
    UNLOCK;
    return index;
}

static int guiTarget(Gui *g, int w, int h, GuiTarget *t)
{
    if (w <= 0 || h <= 0) return 0;
    LOCK;
    if (w != g->w || h != g->h) {
        g->gen++; g->w = w; g->h = h; g->image = g->reading = -1;
        for (int i = 0; i < 3; i++) g->fd[i] = shared((uint64_t)w * h * 4);
    }
    memset(t, 0, sizeof *t);
    t->gen = g->gen; t->w = w; t->h = h;
    for (int i = 0; i < 3; i++) { t->handle[i] = g->fd[i]; t->size[i] = (uint64_t)w * h * 4; }
    UNLOCK;
    return 1;
}

static int guiImage(Gui *g, uint32_t gen, int index)
{
    if (gen != g->gen || index < -1 || index > 2) return 0;
    g->image = index;
    return 1;
}

int vsrtx_live_get_gui_target(void *live, int w, int h, GuiTarget *t) { return guiTarget(&((Live *)live)->gui, w, h, t); }
int vsrtx_live_set_gui_image(void *live, uint32_t gen, int index) { return guiImage(&((Live *)live)->gui, gen, index); }
int vsrtx_live_get_gui_reading(void *live) { return ((Live *)live)->gui.reading; }

uint32_t vsrtx_live_get_gui_busy(void *live)
{
    int r = ((Live *)live)->gui.reading;
    return r >= 0 ? 1u << r : 0;
}

int vsrtx_live_get_capabilities(void *live, Capabilities *c)
{
    const char *why = "there is no GPU here: the renderer is a stand-in";
    memset(c, 0, sizeof *c);
    snprintf(c->rrWhy, sizeof c->rrWhy, "%s", why);
    snprintf(c->srWhy, sizeof c->srWhy, "%s", why);
    snprintf(c->hdrWhy, sizeof c->hdrWhy, "%s", why);
    return 1;
}

int vsrtx_live_get_stats(void *live, Stats *s)
{
    Live *l = live;
    LOCK;
    memset(s, 0, sizeof *s);
    for (int i = 0; i < l->nChunks; i++) {
        Chunk *c = &l->chunks[i];
        if (!c->committed) { s->pending++; continue; }
        s->chunks++; s->vertices += c->vertices; s->indices += c->indices;
        s->swayingVertices += c->swaying; s->swayingChunks += c->swaying != 0;
    }
    s->dropped = l->dropped; s->samples = ((QualityHead *)l->quality)->pathsPerPixel; s->fps = l->fps;
    s->dlss = l->frame.dlss; s->ready = !vsrtx_live_pipeline_progress(l, NULL, NULL, NULL);
    UNLOCK;
    return 1;
}

int vsrtx_live_room(void *live, Room *r)
{
    Live *l = live;
    Stats s;
    vsrtx_live_get_stats(l, &s);
    memset(r, 0, sizeof *r);
    r->chunkVertices = s.vertices; r->roomVertices = l->desc.maxVertices; r->waiting = s.pending;
    r->full = l->desc.maxVertices && s.vertices >= l->desc.maxVertices; r->sampledMs = elapsedMs(l) + 1;
    return 1;
}

/* ---- the sea: a plain swell on the sea level, over the water tops there; no ocean simulation ---- */
/* Whether a liquid face (a quad of four vertices) of a committed chunk tops the column of x, z at the sea level. */
static int seaTop(Live *l, double x, double z)
{
    for (int i = 0; i < l->nChunks; i++) {
        Chunk *c = &l->chunks[i];
        if (!c->committed || c->dim != 0 || !c->water) continue;
        for (uint32_t v = 0; v + 3 < c->waterVertices; v += 4) {
            float *q = c->water + (size_t)v * 3;
            double cx = c->ox + (q[0] + q[3] + q[6] + q[9]) / 4, cz = c->oz + (q[2] + q[5] + q[8] + q[11]) / 4;
            if (fabs(c->oy + q[1] - l->sea[2]) < 0.01 && floor(cx) == floor(x) && floor(cz) == floor(z)) return 1;
        }
    }
    return 0;
}

/* The sea's height along x: the sea level with one swell running along +x, a quarter block high per unit of the wave wind (the
   override when one is set, else the weather's wind), 16 blocks long and as fast as deep water carries such a wave. */
static double seaSurface(Live *l, double x)
{
    QualityHead *q = (QualityHead *)l->quality;
    float wind = q->size >= sizeof *q && q->oceanWind >= 0 ? q->oceanWind : l->frame.windSpeed;
    double k = 2 * M_PI / 16;
    return l->sea[2] + 0.25 * wind * sin(k * x - sqrt(9.81 * k) * elapsedMs(l) / 1000.0);
}

int vsrtx_live_ocean_surface(void *live, double x, double z, double *y)
{
    Live *l = live;
    LOCK;
    int sea = l->seaSet && seaTop(l, x, z);
    if (sea) *y = seaSurface(l, x);
    UNLOCK;
    return sea;
}

/* The sea under the camera: over a water top at the sea level, an open sea (oceanity 1, no shore calm, the waves rising
   in full) and its surface; elsewhere, once the sea level is known, "no sea" (the surface at sea level, no water top). */
int vsrtx_live_ocean_probe(void *live, float *values, int count)
{
    Live *l = live;
    if (!l->seaSet || count < 6) return 0;
    LOCK;
    int sea = seaTop(l, l->frame.x, l->frame.z);
    float reading[6] = { sea, sea ? seaSurface(l, l->frame.x) : l->sea[2], sea ? 1 : -1, sea, 0, sea };
    UNLOCK;
    memcpy(values, reading, sizeof reading);
    return 6;
}
/* No meter, depth probe, boats or GPU timers here: nothing to read. */
int vsrtx_live_exposure(void *live, float *values, int count) { return 0; }
int vsrtx_live_probe(void *live, float *u, float *v, float *depth) { return 0; }
int vsrtx_live_sea_spray(void *live, void *out, int cap) { return 0; }

int vsrtx_live_gpu_breakdown(void *live, GpuSlice *slices, uint32_t cap, int *traceSplit)
{
    if (traceSplit) *traceSplit = 0;
    return 0;
}

/* ---- memory ---- */
static uint64_t held(int site) { return siteBytes[site]; }

int vsrtx_process_video_memory(uint64_t *used, uint64_t *budget)
{
    LOCK;
    *used = held(S_CHUNKS) + held(S_ENTITIES) + held(S_ATLAS);
    UNLOCK;
    *budget = 0;
    return 1;
}

int vsrtx_live_memory_shares(void *live, Shares *s)
{
    Live *l = live;
    if (!s || s->size < sizeof *s) return 0;
    LOCK;
    memset(s, 0, sizeof *s);
    s->size = sizeof *s;
    s->geometry = held(S_CHUNKS) + held(S_ENTITIES); s->atlases = held(S_ATLAS); s->oursOther = held(S_SCENE);
    s->view = (uint64_t)l->targetW * l->targetH * 4 * 4 + (uint64_t)l->gui.w * l->gui.h * 4 * 3;
    GlMemory *g = &l->gl;
    s->glFramebuffers = g->framebuffers + g->shadowMaps; s->glAtlases = g->atlases; s->glTextures = g->textures;
    s->glBuffers = g->buffers; s->glOther = g->renderbuffers + g->window;
    s->openGl = s->glFramebuffers + s->glAtlases + s->glTextures + s->glBuffers + s->glOther;
    s->process = s->geometry + s->atlases + s->oursOther + s->view + s->openGl;
    s->flags = 4 | (g->size ? 8 : 0);
    UNLOCK;
    return 1;
}

int vsrtx_ram_read(Ram *r)
{
    if (!r || r->size < sizeof *r) return 0;
    memset(r, 0, sizeof *r);
    r->size = sizeof *r; r->flags = 1;
    LOCK;
    for (int i = 0; i < S_SITES; i++) { r->nativeBytes += siteBytes[i]; r->allocations += siteBlocks[i]; }
    r->nativeLarge = largeBytes;
    UNLOCK;
    return 1;
}

/* The kernel's accounting of the process: resident set and private data. */
int vsrtx_ram_read_process(Ram *r)
{
    int64_t start = nowNs();
    if (!r || r->size < sizeof *r) return 0;
    FILE *f = fopen("/proc/self/status", "r");
    if (!f) return 0;
    memset(r, 0, sizeof *r);
    r->size = sizeof *r; r->flags = 4;
    char line[256];
    unsigned long long kb;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "VmRSS: %llu", &kb) == 1) r->workingSet = kb * 1024;
        else if (sscanf(line, "RssAnon: %llu", &kb) == 1) r->privateWorkingSet = kb * 1024;
        else if (sscanf(line, "VmData: %llu", &kb) == 1) r->commit = kb * 1024;
    }
    fclose(f);
    r->readMicroseconds = (uint64_t)(nowNs() - start) / 1000;
    return 1;
}

/* "thread" and "site" lines of the core's own heap, the largest sites first. */
int vsrtx_ram_describe(char *buffer, int cap, int sites)
{
    char text[1024];
    int at = 0, order[S_SITES];
    uint64_t total = 0, blocks = 0;
    LOCK;
    for (int i = 0; i < S_SITES; i++) { order[i] = i; total += siteBytes[i]; blocks += siteBlocks[i]; }
    for (int i = 1; i < S_SITES; i++)
        for (int j = i; j > 0 && siteBytes[order[j]] > siteBytes[order[j - 1]]; j--) { int t = order[j]; order[j] = order[j - 1]; order[j - 1] = t; }
    at += snprintf(text, sizeof text, "thread\tcaller\t%llu\t%llu blocks\n", (unsigned long long)total, (unsigned long long)blocks);
    for (int i = 0; i < S_SITES && i < sites && siteBytes[order[i]]; i++)
        at += snprintf(text + at, sizeof text - at, "site\t%llu\t%s\t%llu blocks\n", (unsigned long long)siteBytes[order[i]],
            siteNames[order[i]], (unsigned long long)siteBlocks[order[i]]);
    UNLOCK;
    if (buffer && cap > 0) snprintf(buffer, cap, "%s", text);
    return at + 1;
}

/* ---- frame generation: none without a GPU; the mode and hold are kept ---- */
static const char *noGpu = "there is no GPU here: the renderer is a stand-in";
void vsrtx_live_framegen_frame_start(void *live) { }
void vsrtx_live_framegen_set(void *live, int mode) { ((Live *)live)->fgMode = mode; }
void vsrtx_live_framegen_hold(void *live, int hold) { ((Live *)live)->fgHold = hold; }
int vsrtx_live_framegen_get(void *live, FgStatus *s) { *s = (FgStatus){ 0, 0, noGpu }; return 1; }
int vsrtx_live_framegen_get_dlss(void *live, DlssStatus *s) { *s = (DlssStatus){ 0, 0, 0, noGpu }; return 1; }

/* ---- photo mode: a capture counts frames, then writes its files at the window's size then ---- */
int vsrtx_live_photo_take(void *live, Capture *c)
{
    Live *l = live;
    if (!c || !c->basePath || l->photo.state == 1) return 0;
    LOCK;
    PhotoStatus *p = &l->photo;
    snprintf(l->photoBase, sizeof l->photoBase, "%s", c->basePath);
    p->serial++; p->state = 1; p->frames = 0; p->message[0] = 0;
    p->target = c->settleFrames + (c->pathsPerPixel ? c->pathsPerPixel : 1);
    UNLOCK;
    return 1;
}

void vsrtx_live_photo_cancel(void *live)
{
    Live *l = live;
    LOCK;
    if (l->photo.state == 1) { l->photo.state = 3; snprintf(l->photo.message, sizeof l->photo.message, "cancelled"); }
    UNLOCK;
}

int vsrtx_live_photo_status(void *live, PhotoStatus *s) { LOCK; *s = ((Live *)live)->photo; UNLOCK; return 1; }
void vsrtx_live_photo_set_view(void *live, View *v) { if (v) ((Live *)live)->view = *v; }

/* ---- cloud debugging: asked now, done at the next frame, then said as a message ---- */
int vsrtx_live_clouds_reload_shaders(void *live) { ((Live *)live)->reloadAsked = 1; return 1; }

int vsrtx_live_clouds_dump(void *live, const char *folder)
{
    if (!folder || !*folder) return 0;
    LOCK;
    snprintf(((Live *)live)->dumpTo, sizeof ((Live *)live)->dumpTo, "%s", folder);
    UNLOCK;
    return 1;
}

/* The debug command's overrides, kept as sent (the whole set each time). */
int vsrtx_live_clouds_debug(void *live, int kind, float high, float mid, float cover, const float *switches, int count)
{
    Live *l = live;
    if (count < 0 || count > 32) return 0;
    LOCK;
    l->cloudKind = kind; l->cloudHigh = high; l->cloudMid = mid; l->cloudCover = cover; l->cloudSwitches = count;
    if (count) memcpy(l->cloudSwitch, switches, count * sizeof *switches);
    UNLOCK;
    return 1;
}

int vsrtx_live_clouds_message(void *live, char *buffer, int cap)
{
    Live *l = live;
    LOCK;
    if (buffer && cap > 0) snprintf(buffer, cap, "%s", l->cloudMessage);
    int n = l->cloudMessages;
    UNLOCK;
    return n;
}

/* ---- process-wide: the raw mouse (no device here) and the stall watch ---- */
static float smoothing;
static double heldX, heldY;
static int holding;
static uint32_t watchedThread;
static float stallMs;
static int64_t lastMark;

int vsrtx_mouse_start(void) { return 0; }
void vsrtx_mouse_stop(void) { }
void vsrtx_mouse_set_smoothing(float seconds) { smoothing = seconds; }
void vsrtx_mouse_hold_look(int held, double x, double y) { holding = held; heldX = x; heldY = y; }

int vsrtx_mouse_read(MouseTotals *t)
{
    memset(t, 0, sizeof *t);
    if (holding) { t->x = heldX; t->y = heldY; }
    t->qpc = nowNs();
    return 0;
}

int vsrtx_stall_watch_start(uint32_t thread, float ms) { watchedThread = thread; stallMs = ms; lastMark = nowNs(); return 1; }
void vsrtx_stall_watch_mark(int between) { lastMark = nowNs(); }
void vsrtx_stall_watch_stop(void) { watchedThread = 0; }

/* ---- the HDR main-menu overlay: a second handle with its own GUI images ---- */
void *vsrtx_menu_create(MenuDesc *desc)
{
    if (!desc || desc->abi != ABI) {
        if (desc && desc->log) desc->log(2, "ABI version mismatch", desc->user);
        return NULL;
    }
    Menu *m = calloc(1, sizeof *m);
    if (!m) return NULL;
    m->desc = *desc; m->desc.picture = NULL; /* the caller's string outlives no call */
    m->status.state = 1; m->gui.image = m->gui.reading = -1;
    return m;
}

void vsrtx_menu_destroy(void *menu) { free(menu); }
int vsrtx_menu_get_status(void *menu, MenuStatus *s) { LOCK; *s = ((Menu *)menu)->status; UNLOCK; return 1; }

int vsrtx_menu_set_frame(void *menu, MenuFrame *f)
{
    Menu *m = menu;
    if (!f) return 0;
    LOCK;
    m->frame = *f; m->gui.reading = m->gui.image;
    UNLOCK;
    return 1;
}

void vsrtx_menu_raise(void *menu) { ((Menu *)menu)->raised++; }
int vsrtx_menu_get_gui_target(void *menu, int w, int h, GuiTarget *t) { return guiTarget(&((Menu *)menu)->gui, w, h, t); }
int vsrtx_menu_set_gui_image(void *menu, uint32_t gen, int index) { return guiImage(&((Menu *)menu)->gui, gen, index); }

uint32_t vsrtx_menu_get_gui_busy(void *menu)
{
    int r = ((Menu *)menu)->gui.reading;
    return r >= 0 ? 1u << r : 0;
}
