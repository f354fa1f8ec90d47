/* Stand-in for the product's CWFastOBJ native library (its binary is not in the first commit): reads an OBJ file into the NativeMeshData that CWFastOBJNativeWindows declares. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct
{
    float *positions;
    float *uvs;
    float *normals;
    int *indices;
    int vertexCount;
    int indexCount;
    int hasUvs;
    int hasNormals;
    int sourceFaces;
    int generatedTriangles;
    long long byteCount;
    double readMilliseconds;
    double parseMilliseconds;
} NativeMeshData;

typedef struct
{
    float *data;
    int count;
    int capacity;
} FloatList;

typedef struct
{
    int v, t, n;
} Corner;

typedef struct
{
    Corner *keys;
    int *values;
    int capacity;
} CornerMap;

static _Thread_local char lastError[512];

static void set_error(const char *a, const char *b)
{
    snprintf(lastError, sizeof lastError, "%s%s", a, b ? b : "");
}

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1.0e6;
}

static int grow(void **p, int *capacity, int needed, size_t size)
{
    if (needed <= *capacity) return 1;
    int c = *capacity ? *capacity : 256;
    while (c < needed) c *= 2;
    void *q = realloc(*p, (size_t)c * size);
    if (!q) return 0;
    *p = q;
    *capacity = c;
    return 1;
}

static int push_floats(FloatList *list, const float *f, int n)
{
    if (!grow((void **)&list->data, &list->capacity, list->count + n, sizeof(float))) return 0;
    memcpy(list->data + list->count, f, n * sizeof(float));
    list->count += n;
    return 1;
}

/* UTF-16 path from the managed side to UTF-8 for fopen. */
static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 63); *o++ = 0x80 | ((c >> 6) & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return out;
}

static const char *skip_space(const char *p, const char *end)
{
    while (p < end && (*p == ' ' || *p == '\t' || *p == '\r')) p++;
    return p;
}

/* Locale-free decimal reader: [sign] digits [. digits] [e [sign] digits]. */
static const char *read_float(const char *p, const char *end, float *out)
{
    double sign = 1.0, value = 0.0;
    int exponent = 0, any = 0;
    if (p < end && (*p == '-' || *p == '+')) { if (*p == '-') sign = -1.0; p++; }
    while (p < end && *p >= '0' && *p <= '9') { value = value * 10.0 + (*p++ - '0'); any = 1; }
    if (p < end && *p == '.')
    {
        p++;
        while (p < end && *p >= '0' && *p <= '9') { value = value * 10.0 + (*p++ - '0'); exponent--; any = 1; }
    }
    if (!any) return NULL;
    if (p < end && (*p == 'e' || *p == 'E'))
    {
        int es = 1, e = 0;
        const char *q = p + 1;
        if (q < end && (*q == '-' || *q == '+')) { if (*q == '-') es = -1; q++; }
        if (q < end && *q >= '0' && *q <= '9')
        {
            while (q < end && *q >= '0' && *q <= '9') { if (e < 10000) e = e * 10 + (*q - '0'); q++; }
            exponent += es * e;
            p = q;
        }
    }
    double scale = 1.0, base = 10.0;
    int n = exponent < 0 ? -exponent : exponent;
    while (n) { if (n & 1) scale *= base; base *= base; n >>= 1; }
    *out = (float)(exponent < 0 ? sign * value / scale : sign * value * scale);
    return p;
}

static const char *read_int(const char *p, const char *end, int *out)
{
    int sign = 1;
    long long v = 0;
    if (p < end && (*p == '-' || *p == '+')) { if (*p == '-') sign = -1; p++; }
    if (p >= end || *p < '0' || *p > '9') return NULL;
    while (p < end && *p >= '0' && *p <= '9') { if (v < 0x7fffffff) v = v * 10 + (*p - '0'); p++; }
    *out = (int)(sign * v);
    return p;
}

/* OBJ indices are 1-based; negative ones count back from the last element read so far. 0 means absent. */
static int resolve(int index, int count)
{
    if (index > 0) return index <= count ? index : -1;
    if (index < 0) return count + index + 1 >= 1 ? count + index + 1 : -1;
    return 0;
}

static unsigned hash_corner(Corner c)
{
    unsigned h = (unsigned)c.v * 73856093u ^ (unsigned)c.t * 19349663u ^ (unsigned)c.n * 83492791u;
    return h ^ (h >> 15);
}

typedef struct
{
    const char *path;
    FloatList v, vt, vn;
    FloatList outPos, outUv, outNor;
    int *indices;
    int indexCount, indexCapacity;
    CornerMap map;
    int vertexCount;
    int anyUv, anyNormal;
    int faces, triangles;
    Corner *poly;
    int polyCapacity;
} Parser;

static int map_rehash(CornerMap *m, int capacity)
{
    Corner *keys = malloc((size_t)capacity * sizeof(Corner));
    int *values = malloc((size_t)capacity * sizeof(int));
    if (!keys || !values) { free(keys); free(values); return 0; }
    for (int i = 0; i < capacity; i++) values[i] = -1;
    for (int i = 0; i < m->capacity; i++)
    {
        if (m->values[i] < 0) continue;
        unsigned s = hash_corner(m->keys[i]) & (capacity - 1);
        while (values[s] >= 0) s = (s + 1) & (capacity - 1);
        keys[s] = m->keys[i];
        values[s] = m->values[i];
    }
    free(m->keys);
    free(m->values);
    m->keys = keys;
    m->values = values;
    m->capacity = capacity;
    return 1;
}

/* One output vertex per distinct position/uv/normal triple, as a mesh with one index buffer needs. */
static int vertex_for(Parser *ps, Corner c)
{
    CornerMap *m = &ps->map;
    if ((ps->vertexCount + 1) * 2 > m->capacity && !map_rehash(m, m->capacity ? m->capacity * 2 : 1024)) return -1;
    unsigned s = hash_corner(c) & (m->capacity - 1);
    while (m->values[s] >= 0)
    {
        Corner k = m->keys[s];
        if (k.v == c.v && k.t == c.t && k.n == c.n) return m->values[s];
        s = (s + 1) & (m->capacity - 1);
    }
    float zero[3] = { 0, 0, 0 };
    if (!push_floats(&ps->outPos, ps->v.data + (size_t)(c.v - 1) * 3, 3)) return -1;
    if (!push_floats(&ps->outUv, c.t ? ps->vt.data + (size_t)(c.t - 1) * 2 : zero, 2)) return -1;
    if (!push_floats(&ps->outNor, c.n ? ps->vn.data + (size_t)(c.n - 1) * 3 : zero, 3)) return -1;
    m->keys[s] = c;
    m->values[s] = ps->vertexCount;
    return ps->vertexCount++;
}

static int push_index(Parser *ps, int i)
{
    if (!grow((void **)&ps->indices, &ps->indexCapacity, ps->indexCount + 1, sizeof(int))) return 0;
    ps->indices[ps->indexCount++] = i;
    return 1;
}

/* A face line: corners as v, v/vt, v//vn or v/vt/vn; polygons become a triangle fan from the first corner. */
static int parse_face(Parser *ps, const char *p, const char *end, int line)
{
    int n = 0;
    char where[64];
    snprintf(where, sizeof where, " (line %d)", line);
    for (;;)
    {
        p = skip_space(p, end);
        if (p >= end || *p == '#') break;
        int vi, ti = 0, ni = 0;
        p = read_int(p, end, &vi);
        if (!p) { set_error("Bad face index", where); return 0; }
        if (p < end && *p == '/')
        {
            p++;
            if (p < end && *p != '/') { p = read_int(p, end, &ti); if (!p) { set_error("Bad face uv index", where); return 0; } }
            if (p < end && *p == '/') { p++; p = read_int(p, end, &ni); if (!p) { set_error("Bad face normal index", where); return 0; } }
        }
        Corner c = { resolve(vi, ps->v.count / 3), resolve(ti, ps->vt.count / 2), resolve(ni, ps->vn.count / 3) };
        if (c.v <= 0 || c.t < 0 || c.n < 0) { set_error("Face index out of range", where); return 0; }
        if (!grow((void **)&ps->poly, &ps->polyCapacity, n + 1, sizeof(Corner))) { set_error("Out of memory", NULL); return 0; }
        ps->poly[n++] = c;
    }
    if (n < 3) return 1;
    ps->faces++;
    int first = -1, prev = -1;
    for (int i = 0; i < n; i++)
    {
        if (ps->poly[i].t) ps->anyUv = 1;
        if (ps->poly[i].n) ps->anyNormal = 1;
        int v = vertex_for(ps, ps->poly[i]);
        if (v < 0) { set_error("Out of memory", NULL); return 0; }
        if (i == 0) first = v;
        else if (i >= 2)
        {
            if (!push_index(ps, first) || !push_index(ps, prev) || !push_index(ps, v)) { set_error("Out of memory", NULL); return 0; }
            ps->triangles++;
        }
        prev = v;
    }
    return 1;
}

static int parse_numbers(FloatList *list, const char *p, const char *end, int want, int line)
{
    float f[3] = { 0, 0, 0 };
    char where[64];
    snprintf(where, sizeof where, " (line %d)", line);
    for (int i = 0; i < want; i++)
    {
        p = skip_space(p, end);
        const char *q = read_float(p, end, &f[i]);
        if (!q)
        {
            if (want == 2 && i == 1) break;
            set_error("Bad number", where);
            return 0;
        }
        p = q;
    }
    if (!push_floats(list, f, want)) { set_error("Out of memory", NULL); return 0; }
    return 1;
}

static int parse(Parser *ps, const char *text, size_t size)
{
    const char *p = text, *end = text + size;
    int line = 0;
    while (p < end)
    {
        const char *eol = memchr(p, '\n', end - p);
        if (!eol) eol = end;
        line++;
        const char *s = skip_space(p, eol);
        int ok = 1;
        if (eol - s >= 2 && s[0] == 'v' && (s[1] == ' ' || s[1] == '\t')) ok = parse_numbers(&ps->v, s + 2, eol, 3, line);
        else if (eol - s >= 3 && s[0] == 'v' && s[1] == 't' && (s[2] == ' ' || s[2] == '\t')) ok = parse_numbers(&ps->vt, s + 3, eol, 2, line);
        else if (eol - s >= 3 && s[0] == 'v' && s[1] == 'n' && (s[2] == ' ' || s[2] == '\t')) ok = parse_numbers(&ps->vn, s + 3, eol, 3, line);
        else if (eol - s >= 2 && s[0] == 'f' && (s[1] == ' ' || s[1] == '\t')) ok = parse_face(ps, s + 2, eol, line);
        if (!ok) return 0;
        p = eol < end ? eol + 1 : end;
    }
    if (ps->indexCount == 0) { set_error("No faces in ", ps->path); return 0; }
    return 1;
}

static void free_parser(Parser *ps)
{
    free(ps->v.data); free(ps->vt.data); free(ps->vn.data);
    free(ps->outPos.data); free(ps->outUv.data); free(ps->outNor.data);
    free(ps->indices); free(ps->map.keys); free(ps->map.values); free(ps->poly);
}

int CWFastOBJ_Load(const uint16_t *widePath, NativeMeshData *data)
{
    memset(data, 0, sizeof *data);
    lastError[0] = 0;
    if (!widePath) { set_error("No path given.", NULL); return 0; }
    char *path = utf16_to_utf8(widePath);
    if (!path) { set_error("Out of memory", NULL); return 0; }

    double t0 = now_ms();
    FILE *f = fopen(path, "rb");
    if (!f) { set_error("Cannot open ", path); free(path); return 0; }
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = size > 0 ? malloc((size_t)size) : NULL;
    if (size <= 0 || !text || fread(text, 1, (size_t)size, f) != (size_t)size)
    {
        set_error(size <= 0 ? "Empty file " : "Cannot read ", path);
        fclose(f); free(text); free(path);
        return 0;
    }
    fclose(f);
    double t1 = now_ms();

    Parser ps;
    memset(&ps, 0, sizeof ps);
    ps.path = path;
    int ok = parse(&ps, text, (size_t)size);
    free(text);
    if (!ok)
    {
        free_parser(&ps);
        free(path);
        return 0;
    }

    data->positions = ps.outPos.data;
    data->uvs = ps.anyUv ? ps.outUv.data : NULL;
    data->normals = ps.anyNormal ? ps.outNor.data : NULL;
    data->indices = ps.indices;
    data->vertexCount = ps.vertexCount;
    data->indexCount = ps.indexCount;
    data->hasUvs = ps.anyUv;
    data->hasNormals = ps.anyNormal;
    data->sourceFaces = ps.faces;
    data->generatedTriangles = ps.triangles;
    data->byteCount = size;
    data->readMilliseconds = t1 - t0;
    data->parseMilliseconds = now_ms() - t1;
    if (!ps.anyUv) free(ps.outUv.data);
    if (!ps.anyNormal) free(ps.outNor.data);
    free(ps.v.data); free(ps.vt.data); free(ps.vn.data);
    free(ps.map.keys); free(ps.map.values); free(ps.poly);
    free(path);
    return 1;
}

void CWFastOBJ_Free(NativeMeshData *data)
{
    if (!data) return;
    free(data->positions);
    free(data->uvs);
    free(data->normals);
    free(data->indices);
    data->positions = data->uvs = data->normals = NULL;
    data->indices = NULL;
}

const char *CWFastOBJ_GetLastError(void)
{
    return lastError;
}

const char *CWFastOBJ_Version(void)
{
    return "CWFastOBJ 1.0 (C stand-in)";
}
