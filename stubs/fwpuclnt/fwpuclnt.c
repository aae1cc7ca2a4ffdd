/*
 * Stand-in for Windows' fwpuclnt.dll (the WFP user-mode API), which can't be had on Linux.
 * Built as libfwpuclnt.so, which Mono loads for [DllImport("fwpuclnt.dll")]. It exports the
 * Fwpm functions the service calls and keeps, in this process, the providers, sublayers and
 * filters it is given (key, layer, action, conditions); it answers lookups and deletes from them
 * and rolls a transaction back on abort. It filters no traffic.
 *
 *   gcc -shared -fPIC -o libfwpuclnt.so fwpuclnt.c -lpthread
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS 0x80320009u
#define E_INVALIDARG 0x80070057u
#define MAX_OBJECTS 4096

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { void *name, *description; } DISPLAY_DATA;
typedef struct { uint32_t size; uint8_t *data; } BYTE_BLOB;
/* FWP_VALUE0 / FWP_CONDITION_VALUE0: small types inline, the others behind a pointer. */
typedef struct { uint32_t type; union { uint64_t raw; uint8_t *ptr; } v; } VALUE;
typedef struct { GUID field; uint32_t match; VALUE value; } CONDITION;
typedef struct { uint32_t type; GUID filterType; } ACTION;
typedef struct {
    GUID key; DISPLAY_DATA display; uint32_t flags; GUID *providerKey; BYTE_BLOB providerData;
    GUID layer; GUID subLayer; VALUE weight; uint32_t numConditions; CONDITION *conditions;
    ACTION action; union { uint64_t rawContext; GUID providerContextKey; } context;
    GUID *reserved; uint64_t id; VALUE effectiveWeight;
} FILTER;
typedef struct { GUID key; DISPLAY_DATA display; uint32_t flags; BYTE_BLOB data; void *serviceName; } PROVIDER;
typedef struct { GUID key; DISPLAY_DATA display; uint32_t flags; GUID *providerKey; BYTE_BLOB data; uint16_t weight; } SUBLAYER;

_Static_assert(sizeof(FILTER) == 200, "FWPM_FILTER0 layout");
_Static_assert(sizeof(CONDITION) == 40, "FWPM_FILTER_CONDITION0 layout");

typedef struct {
    FILTER *filters[MAX_OBJECTS]; int nFilters;
    GUID providers[64]; int nProviders;
    GUID subLayers[64]; int nSubLayers;
    uint64_t nextId;
} STORE;

static STORE store, before; /* before: the store as it was when the open transaction began */
static int inTransaction;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static int engine;

static int same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

/* The bytes a condition value points to, 0 for one held inline, -1 for a type not kept. */
static int payload(uint32_t type) {
    switch (type) {
    case 1: case 2: case 3: return 0;      /* UINT8, UINT16, UINT32 */
    case 4: return 8;                       /* UINT64 */
    case 11: return 16;                     /* BYTE_ARRAY16 */
    case 0x100: return 8;                   /* V4_ADDR_MASK */
    case 0x101: return 24;                  /* V6_ADDR_MASK, 17 bytes, padded */
    default: return -1;
    }
}

/* One block holding the filter, its conditions and their values; NULL for a value not kept. */
static FILTER *clone(const FILTER *src) {
    size_t size = sizeof(FILTER) + src->numConditions * sizeof(CONDITION);
    for (uint32_t i = 0; i < src->numConditions; i++) {
        int n = payload(src->conditions[i].value.type);
        if (n < 0) return NULL;
        size += n;
    }
    FILTER *f = calloc(1, size);
    f->key = src->key; f->flags = src->flags; f->layer = src->layer; f->subLayer = src->subLayer;
    f->weight = src->weight; f->action = src->action; f->id = src->id;
    f->numConditions = src->numConditions;
    f->conditions = (CONDITION *)(f + 1);
    uint8_t *data = (uint8_t *)(f->conditions + f->numConditions);
    for (uint32_t i = 0; i < src->numConditions; i++) {
        f->conditions[i] = src->conditions[i];
        int n = payload(src->conditions[i].value.type);
        if (n > 0) {
            memcpy(data, src->conditions[i].value.v.ptr, src->conditions[i].value.type == 0x101 ? 17 : n);
            f->conditions[i].value.v.ptr = data;
            data += n;
        }
    }
    return f;
}

static int find(const GUID *key) {
    for (int i = 0; i < store.nFilters; i++)
        if (same(&store.filters[i]->key, key)) return i;
    return -1;
}

static int holds(const GUID *list, int n, const GUID *key) {
    for (int i = 0; i < n; i++)
        if (same(&list[i], key)) return 1;
    return 0;
}

uint32_t FwpmEngineOpen0(const void *server, uint32_t authn, void *identity, const void *session, void **handle) {
    (void)server; (void)authn; (void)identity; (void)session;
    *handle = &engine;
    return 0;
}

uint32_t FwpmEngineClose0(void *handle) { (void)handle; return 0; }

/* Frees the filters of one store that the other no longer holds. */
static void free_missing(const STORE *from, const STORE *kept) {
    for (int i = 0; i < from->nFilters; i++) {
        int held = 0;
        for (int j = 0; j < kept->nFilters && !held; j++) held = kept->filters[j] == from->filters[i];
        if (!held) free(from->filters[i]);
    }
}

uint32_t FwpmTransactionBegin0(void *handle, uint32_t flags) {
    (void)handle; (void)flags;
    pthread_mutex_lock(&mu);
    before = store;
    inTransaction = 1;
    pthread_mutex_unlock(&mu);
    return 0;
}

uint32_t FwpmTransactionCommit0(void *handle) {
    (void)handle;
    pthread_mutex_lock(&mu);
    /* Filters deleted in the transaction are freed only now that no abort can bring them back. */
    free_missing(&before, &store);
    inTransaction = 0;
    pthread_mutex_unlock(&mu);
    return 0;
}

uint32_t FwpmTransactionAbort0(void *handle) {
    (void)handle;
    pthread_mutex_lock(&mu);
    free_missing(&store, &before);
    store = before;
    inTransaction = 0;
    pthread_mutex_unlock(&mu);
    return 0;
}

/* Providers and sublayers are kept by key alone. */
static uint32_t add_key(GUID *list, int *n, const GUID *key) {
    uint32_t rc = 0;
    pthread_mutex_lock(&mu);
    if (holds(list, *n, key)) rc = FWP_E_ALREADY_EXISTS;
    else if (*n == 64) rc = E_INVALIDARG;
    else list[(*n)++] = *key;
    pthread_mutex_unlock(&mu);
    return rc;
}

uint32_t FwpmProviderAdd0(void *handle, const PROVIDER *p, const void *sd) {
    (void)handle; (void)sd;
    return add_key(store.providers, &store.nProviders, &p->key);
}

uint32_t FwpmSubLayerAdd0(void *handle, const SUBLAYER *s, const void *sd) {
    (void)handle; (void)sd;
    return add_key(store.subLayers, &store.nSubLayers, &s->key);
}

uint32_t FwpmFilterAdd0(void *handle, const FILTER *filter, const void *sd, uint64_t *id) {
    (void)handle; (void)sd;
    uint32_t rc = 0;
    pthread_mutex_lock(&mu);
    if (!holds(store.subLayers, store.nSubLayers, &filter->subLayer)) rc = FWP_E_SUBLAYER_NOT_FOUND;
    else if (find(&filter->key) >= 0) rc = FWP_E_ALREADY_EXISTS;
    else if (store.nFilters == MAX_OBJECTS) rc = E_INVALIDARG;
    else {
        FILTER *f = clone(filter);
        if (!f) rc = E_INVALIDARG;
        else {
            f->id = ++store.nextId;
            if (id) *id = f->id;
            store.filters[store.nFilters++] = f;
        }
    }
    pthread_mutex_unlock(&mu);
    return rc;
}

uint32_t FwpmFilterDeleteByKey0(void *handle, const GUID *key) {
    (void)handle;
    uint32_t rc = 0;
    pthread_mutex_lock(&mu);
    int i = find(key);
    if (i < 0) rc = FWP_E_FILTER_NOT_FOUND;
    else {
        if (!inTransaction) free(store.filters[i]);
        store.filters[i] = store.filters[--store.nFilters];
    }
    pthread_mutex_unlock(&mu);
    return rc;
}

uint32_t FwpmFilterGetByKey0(void *handle, const GUID *key, FILTER **filter) {
    (void)handle;
    uint32_t rc = 0;
    pthread_mutex_lock(&mu);
    int i = find(key);
    if (i < 0) rc = FWP_E_FILTER_NOT_FOUND;
    else *filter = clone(store.filters[i]);
    pthread_mutex_unlock(&mu);
    return rc;
}

void FwpmFreeMemory0(void **p) {
    free(*p);
    *p = NULL;
}
