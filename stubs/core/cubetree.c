/* Part of the stand-in for the native core engine: the cube tree as a uniform grid of cubes (build
 * from a mesh, surface triangles, files, fly pieces, inf edge cuts, defect nodes and the diff). */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "core.h"

#define MAX_CELLS 4194304LL
#define FILE_FORMAT 8
#define HEAD_BYTES 118

static int stopped(const int *stop) { return stop && *stop; }
static void report(progress_fn f, double num, double den) {
    progress_monitor_t m = {num, den};
    if (f) f(&m);
}

static int level_of(int nx, int ny, int nz) {
    int n = nx > ny ? nx : ny, l = 0;
    if (nz > n) n = nz;
    while (l < 26 && (1LL << l) < n) l++;
    return l;
}

static cube_tree *tree_alloc(int nx, int ny, int nz) {
    cube_tree *t = calloc(1, sizeof *t);
    if (!t) return NULL;
    size_t n = (size_t)nx * ny * nz;
    t->solid = calloc(n ? n : 1, 1);
    t->cells = calloc(n ? n : 1, sizeof(cube_cell));
    if (!t->solid || !t->cells) { free(t->solid); free(t->cells); free(t); return NULL; }
    t->nx = nx, t->ny = ny, t->nz = nz;
    t->level = level_of(nx, ny, nz);
    return t;
}

static int64_t cell_count(const cube_tree *t) { return (int64_t)t->nx * t->ny * t->nz; }

static int solid_at(const cube_tree *t, int i, int j, int k) {
    if (i < 0 || j < 0 || k < 0 || i >= t->nx || j >= t->ny || k >= t->nz) return 0;
    return t->solid[ct_index(t, i, j, k)];
}

static const int nb_dir[6][3] = {{-1, 0, 0}, {1, 0, 0}, {0, -1, 0}, {0, 1, 0}, {0, 0, -1}, {0, 0, 1}};

static int is_surface(const cube_tree *t, int i, int j, int k) {
    if (!solid_at(t, i, j, k)) return 0;
    for (int d = 0; d < 6; d++)
        if (!solid_at(t, i + nb_dir[d][0], j + nb_dir[d][1], k + nb_dir[d][2])) return 1;
    return 0;
}

box3d ct_cell_box(const cube_tree *t, int i, int j, int k) {
    double w = t->width;
    box3d b = {v3(t->origin.x + i * w, t->origin.y + j * w, t->origin.z + k * w),
               v3(t->origin.x + (i + 1) * w, t->origin.y + (j + 1) * w, t->origin.z + (k + 1) * w)};
    return b;
}

vec3d ct_cell_center(const cube_tree *t, int i, int j, int k) {
    double w = t->width;
    return v3(t->origin.x + (i + 0.5) * w, t->origin.y + (j + 0.5) * w, t->origin.z + (k + 0.5) * w);
}

static double cv(vec3d v, int a) { return a == 0 ? v.x : a == 1 ? v.y : v.z; }

void ct_face_corners(const cube_tree *t, int i, int j, int k, int axis, int side, vec3d q[4]) {
    static const int uv[4][2] = {{0, 0}, {1, 0}, {1, 1}, {0, 1}};
    int b = (axis + 1) % 3, c = (axis + 2) % 3;
    box3d cb = ct_cell_box(t, i, j, k);
    for (int m = 0; m < 4; m++) {
        q[m] = cb.min;
        if (side) *v_at(&q[m], axis) = *v_at(&cb.max, axis);
        if (uv[m][0]) *v_at(&q[m], b) = *v_at(&cb.max, b);
        if (uv[m][1]) *v_at(&q[m], c) = *v_at(&cb.max, c);
    }
}

/* The two outward, counter-clockwise facets of face d (axis d >> 1, max side when d & 1) of a cell. */
static void face_tris(const cube_tree *t, int i, int j, int k, int d, tri3d *out) {
    int axis = d >> 1, side = d & 1;
    vec3d c[4], q[4], n = v3(0, 0, 0);
    ct_face_corners(t, i, j, k, axis, side, c);
    for (int m = 0; m < 4; m++) q[m] = c[side ? m : (4 - m) & 3];
    *v_at(&n, axis) = side ? 1 : -1;
    tri3d a = {n, {q[0], q[1], q[2]}}, e = {n, {q[0], q[2], q[3]}};
    out[0] = a, out[1] = e;
}

/* Counts (out NULL) or writes the surface facets; cell gets each facet's cell index when given. */
static int64_t faces(const cube_tree *t, tri3d *out, int64_t *cell) {
    int64_t n = 0;
    for (int k = 0; k < t->nz; k++)
        for (int j = 0; j < t->ny; j++)
            for (int i = 0; i < t->nx; i++) {
                if (!t->solid[ct_index(t, i, j, k)]) continue;
                for (int d = 0; d < 6; d++) {
                    if (solid_at(t, i + nb_dir[d][0], j + nb_dir[d][1], k + nb_dir[d][2])) continue;
                    if (out) face_tris(t, i, j, k, d, out + n);
                    if (cell) cell[n] = cell[n + 1] = ct_index(t, i, j, k);
                    n += 2;
                }
            }
    return n;
}

mesh_t *cube_tree_surface_mesh(const cube_tree *t) {
    if (!t) return NULL;
    int64_t n = faces(t, NULL, NULL);
    tri3d *tris = malloc((size_t)(n ? n : 1) * sizeof(tri3d));
    if (!tris) return NULL;
    faces(t, tris, NULL);
    mesh_t *m = mesh_new(tris, n);
    free(tris);
    return m;
}

/* ---- building ---- */

static void grid_for(const box3d *box, double preferred, double *w_out, int n_out[3]) {
    double ext[3] = {box->max.x - box->min.x, box->max.y - box->min.y, box->max.z - box->min.z};
    double w = preferred, longest = fmax(ext[0], fmax(ext[1], ext[2]));
    if (!(w > 0) || !isfinite(w)) w = longest / 16;
    if (!(w > 0) || !isfinite(w)) w = 1;
    double n[3];
    for (;;) {
        for (int a = 0; a < 3; a++) n[a] = fmax(1, ceil(ext[a] / w - 1e-9));
        if (n[0] * n[1] * n[2] <= MAX_CELLS) break;
        w *= 1.02;
    }
    *w_out = w;
    for (int a = 0; a < 3; a++) n_out[a] = (int)n[a];
}

/* z of the crossing of the vertical line (x, y) with the facet's projection; 0 when it misses. */
static int column_cross(const tri3d *f, double x, double y, double *z) {
    const vec3d *p = f->p;
    double w0 = (p[1].x - x) * (p[2].y - y) - (p[1].y - y) * (p[2].x - x);
    double w1 = (p[2].x - x) * (p[0].y - y) - (p[2].y - y) * (p[0].x - x);
    double w2 = (p[0].x - x) * (p[1].y - y) - (p[0].y - y) * (p[1].x - x), s = w0 + w1 + w2;
    if (s == 0 || !((w0 >= 0 && w1 >= 0 && w2 >= 0) || (w0 <= 0 && w1 <= 0 && w2 <= 0))) return 0;
    *z = (w0 * p[0].z + w1 * p[1].z + w2 * p[2].z) / s;
    return 1;
}

/* Fills the solid flags layer by layer from the sorted z-crossings of each column's line. */
static void fill_solid(cube_tree *t, const mesh_t *m, int *stop, progress_fn progress) {
    int nx = t->nx, ny = t->ny;
    int64_t cols = (int64_t)nx * ny;
    double w = t->width, dx = w * 1e-6 * (M_SQRT2 - 1), dy = w * 1e-6 * (M_PI - 3);
    int64_t *off = calloc((size_t)cols + 1, sizeof *off), *cur = calloc((size_t)cols + 1, sizeof *cur);
    double *zs = NULL;
    if (!off || !cur) goto done;
    for (int pass = 0; pass < 2; pass++) {
        for (int64_t f = 0; f < m->n; f++) {
            const tri3d *tr = &m->tris[f];
            if (!tri_is_finite(tr)) continue;
            double x0 = fmin(tr->p[0].x, fmin(tr->p[1].x, tr->p[2].x)), x1 = fmax(tr->p[0].x, fmax(tr->p[1].x, tr->p[2].x));
            double y0 = fmin(tr->p[0].y, fmin(tr->p[1].y, tr->p[2].y)), y1 = fmax(tr->p[0].y, fmax(tr->p[1].y, tr->p[2].y));
            int i0 = (int)fmax(0, ceil((x0 - t->origin.x - dx) / w - 0.5));
            int i1 = (int)fmin(nx - 1, floor((x1 - t->origin.x - dx) / w - 0.5));
            int j0 = (int)fmax(0, ceil((y0 - t->origin.y - dy) / w - 0.5));
            int j1 = (int)fmin(ny - 1, floor((y1 - t->origin.y - dy) / w - 0.5));
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++) {
                    double z;
                    vec3d c = ct_cell_center(t, i, j, 0);
                    if (!column_cross(tr, c.x + dx, c.y + dy, &z)) continue;
                    int64_t col = (int64_t)j * nx + i;
                    if (pass) zs[cur[col]++] = z;
                    else off[col + 1]++;
                }
        }
        if (pass) break;
        for (int64_t c = 0; c < cols; c++) off[c + 1] += off[c];
        memcpy(cur, off, (size_t)(cols + 1) * sizeof *off);
        zs = malloc((size_t)(off[cols] ? off[cols] : 1) * sizeof *zs);
        if (!zs) goto done;
    }
    for (int64_t c = 0; c < cols; c++) {
        qsort(zs + off[c], (size_t)(off[c + 1] - off[c]), sizeof *zs, cmp_double);
        cur[c] = off[c];
    }
    for (int k = 0; k < t->nz; k++) {
        if (stopped(stop)) break;
        double zc = ct_cell_center(t, 0, 0, k).z;
        for (int64_t c = 0; c < cols; c++) {
            while (cur[c] < off[c + 1] && zs[cur[c]] < zc) cur[c]++;
            t->solid[(int64_t)k * cols + c] = (unsigned char)((cur[c] - off[c]) & 1);
        }
        report(progress, k + 1, t->nz);
    }
done:
    free(off), free(cur), free(zs);
}

EXPORT cube_tree *cube_tree__new(mesh_t *stl, double preferred_width, int *stop_token, progress_fn progress) {
    mesh_t *m = stl ? mesh_new(stl->tris, stl->n) : mesh_new(NULL, 0);
    if (!m) return NULL;
    int n[3] = {0, 0, 0};
    double w;
    box3d box = m->box;
    if (box_is_empty(&box)) box.min = box.max = v3(0, 0, 0);
    grid_for(&box, preferred_width, &w, n);
    if (box_is_empty(&m->box)) n[0] = n[1] = n[2] = 0;
    cube_tree *t = tree_alloc(n[0], n[1], n[2]);
    if (!t) { mesh_free(m); return NULL; }
    t->mesh = m;
    t->width = w;
    t->origin = v3(box.min.x - (n[0] * w - (box.max.x - box.min.x)) / 2, box.min.y - (n[1] * w - (box.max.y - box.min.y)) / 2,
                   box.min.z - (n[2] * w - (box.max.z - box.min.z)) / 2);
    t->reference_size = fmax(n[0], fmax(n[1], n[2])) * w;
    fill_solid(t, m, stop_token, progress);
    cube_tree_register(t);
    return t;
}

EXPORT cube_tree *cube_tree__new_with_defect_infos(mesh_t *stl, double preferred_width, int *stop_token,
                                                   progress_fn progress, defect_node_fn on_defect) {
    cube_tree *t = cube_tree__new(stl, preferred_width, stop_token, progress);
    if (t && on_defect && !stopped(stop_token)) cube_tree_report_defects(t, t->mesh, on_defect);
    return t;
}

EXPORT void cube_tree__delete(cube_tree *t) {
    if (!t) return;
    cube_tree_release(t);
    mesh_free(t->mesh);
    free(t->solid), free(t->cells), free(t);
}

EXPORT double cube_tree__get_grid_width(cube_tree *t) { return t ? t->width : 0; }
EXPORT double cube_tree__reference_size(cube_tree *t) { return t ? t->reference_size : 0; }
EXPORT unsigned char cube_tree__set_reference_size_mm(cube_tree *t, double v) {
    if (!t || !isfinite(v) || !(v > 0)) return 0;
    t->reference_size = v;
    return 1;
}

EXPORT void cube_tree__ExpandToBox3d(cube_tree *t, box3d *box) {
    if (!t || !box) return;
    for (int k = 0; k < t->nz; k++)
        for (int j = 0; j < t->ny; j++)
            for (int i = 0; i < t->nx; i++)
                if (t->solid[ct_index(t, i, j, k)]) {
                    box3d b = ct_cell_box(t, i, j, k);
                    box_union(box, &b);
                }
}

/* ---- triangles out ---- */

EXPORT void *cube_tree__get_tris(cube_tree *t, double resolution, void (*cb)(tri3d *)) {
    (void)resolution;
    mesh_t *m = cube_tree_surface_mesh(t);
    if (!m) return NULL;
    for (int64_t f = 0; cb && f < m->n; f++) cb(&m->tris[f]);
    cube_tree_cache_offer(t, 0, m->tris, (size_t)m->n * sizeof(tri3d));
    mesh_free(m);
    return NULL;
}

static void rgb_tris(cube_tree *t, void (*cb)(double *, int64_t)) {
    if (!t) return;
    int64_t n = faces(t, NULL, NULL);
    tri3d *tris = malloc((size_t)(n ? n : 1) * sizeof *tris);
    int64_t *cell = malloc((size_t)(n ? n : 1) * sizeof *cell);
    double *a = malloc((size_t)(n ? n : 1) * 15 * sizeof *a);
    if (tris && cell && a) {
        faces(t, tris, cell);
        pthread_mutex_lock(&g_att_lock);
        for (int64_t f = 0; f < n; f++) {
            const cbtr_attachment *at = t->cells[cell[f]].att;
            double *r = a + f * 15, c[3] = {1, 1, 1};
            if (at) c[0] = at->rgb.x, c[1] = at->rgb.y, c[2] = at->rgb.z;
            for (int q = 0; q < 3; q++) r[q] = at && at->highlighted ? (c[q] + 1) / 2 : c[q];
        }
        pthread_mutex_unlock(&g_att_lock);
        for (int64_t f = 0; f < n; f++) memcpy(a + f * 15 + 3, &tris[f], sizeof(tri3d));
        if (cb) cb(a, n);
        cube_tree_cache_offer(t, 1, a, (size_t)n * 15 * sizeof *a);
    }
    free(tris), free(cell), free(a);
}

EXPORT void cube_tree__get_rgb_tris(cube_tree *t, double resolution, void (*cb)(double *, int64_t)) {
    (void)resolution;
    rgb_tris(t, cb);
}

EXPORT void cube_tree__get_export_rgb_tris(cube_tree *t, double resolution, int balance_level_delta,
                                           void (*cb)(double *, int64_t), int64_t *stats) {
    (void)resolution, (void)balance_level_delta;
    if (stats) {
        memset(stats, 0, 8 * sizeof *stats);
        for (int k = 0; t && k < t->nz; k++)
            for (int j = 0; j < t->ny; j++)
                for (int i = 0; i < t->nx; i++) stats[0] += is_surface(t, i, j, k);
    }
    rgb_tris(t, cb);
}

/* ---- files ---- */

static uint64_t fnv1a(const unsigned char *p, size_t n) {
    uint64_t h = 14695981039346656037ULL;
    for (size_t i = 0; i < n; i++) h = (h ^ p[i]) * 1099511628211ULL;
    return h;
}

EXPORT unsigned char cube_tree__write_to_checked(cube_tree *t, const char *path) {
    if (!t || !path) return 0;
    int64_t n = cell_count(t), s = 0;
    for (int64_t c = 0; c < n; c++) s += t->solid[c] != 0;
    size_t bytes = HEAD_BYTES + (size_t)n + 8 * (size_t)s + 8;
    unsigned char *b = calloc(bytes, 1), *p;
    if (!b) return 0;
    int32_t head_i[2] = {t->level, FILE_FORMAT}, dims[3] = {t->nx, t->ny, t->nz};
    int16_t key_bytes = 8;
    memcpy(b, head_i, 8);
    memcpy(b + 8, &t->origin, 24);
    memcpy(b + 32, &t->width, 8);
    memcpy(b + 40, dims, 12);
    memcpy(b + 56, &t->reference_size, 8);
    memcpy(b + 64, &s, 8);
    memcpy(b + 116, &key_bytes, 2);
    p = b + HEAD_BYTES;
    for (int64_t c = 0; c < n; c++) *p++ = t->solid[c] != 0;
    pthread_mutex_lock(&g_att_lock);
    for (int64_t c = 0; c < n; c++) {
        if (!t->solid[c]) continue;
        int64_t key = (int64_t)(intptr_t)t->cells[c].att;
        memcpy(p, &key, 8), p += 8;
    }
    pthread_mutex_unlock(&g_att_lock);
    uint64_t h = fnv1a(b, (size_t)(p - b));
    memcpy(p, &h, 8);
    FILE *f = fopen(path, "wb");
    int ok = f && fwrite(b, 1, bytes, f) == bytes;
    if (f && fclose(f) != 0) ok = 0;
    free(b);
    return (unsigned char)ok;
}

typedef struct { void *key; cbtr_attachment *att; } key_pair;
static int cmp_key(const void *a, const void *b) {
    uintptr_t x = (uintptr_t)((const key_pair *)a)->key, y = (uintptr_t)((const key_pair *)b)->key;
    return (x > y) - (x < y);
}

static cube_tree *empty_tree(int status) {
    cube_tree *t = tree_alloc(0, 0, 0);
    if (!t) return NULL;
    t->read_status = status;
    cube_tree_register(t);
    return t;
}

/* Reads a format 8 file; with stats given, rebinds each stored key (see cube_tree__new_by_file_rebound). */
static cube_tree *read_tree(const char *path, key_pair *pairs, size_t count, cbtr_attachment *unknown, int64_t *stats) {
    if (stats) memset(stats, 0, 4 * sizeof *stats);
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return empty_tree(1);
    unsigned char *b = NULL;
    long size = fseek(f, 0, SEEK_END) == 0 ? ftell(f) : -1;
    if (size >= 0 && fseek(f, 0, SEEK_SET) == 0 && (b = malloc((size_t)size + 1)) && fread(b, 1, (size_t)size, f) != (size_t)size)
        size = -1;
    fclose(f);
    int32_t head_i[2], dims[3];
    int16_t key_bytes;
    double ow[4], ref;
    int64_t solid_n, n = 0;
    int status = 1;
    if (b && size >= HEAD_BYTES) {
        memcpy(head_i, b, 8), memcpy(ow, b + 8, 32), memcpy(dims, b + 40, 12), memcpy(&ref, b + 56, 8);
        memcpy(&solid_n, b + 64, 8), memcpy(&key_bytes, b + 116, 2);
        int ok = head_i[0] >= 0 && head_i[0] <= 26 && head_i[1] == FILE_FORMAT && key_bytes == 8 && dims[0] >= 0 &&
                 dims[1] >= 0 && dims[2] >= 0 && isfinite(ref);
        for (int q = 0; q < 4; q++) ok = ok && isfinite(ow[q]);
        if (ok) status = 2;
        if (ok && (double)dims[0] * dims[1] * dims[2] <= size && solid_n >= 0 && solid_n <= size) {
            n = (int64_t)dims[0] * dims[1] * dims[2];
            if ((int64_t)size == HEAD_BYTES + n + 8 * solid_n + 8) status = 0;
        }
    }
    if (status == 0) {
        uint64_t h;
        memcpy(&h, b + size - 8, 8);
        int64_t s = 0;
        for (int64_t c = 0; c < n; c++) s += b[HEAD_BYTES + c] != 0;
        if (h != fnv1a(b, (size_t)size - 8) || s != solid_n) status = 2;
    }
    cube_tree *t = status ? NULL : tree_alloc(dims[0], dims[1], dims[2]);
    if (!t) { free(b); return empty_tree(status ? status : 2); }
    t->level = head_i[0];
    t->origin = v3(ow[0], ow[1], ow[2]);
    t->width = ow[3];
    t->reference_size = ref;
    const unsigned char *keys = b + HEAD_BYTES + n;
    if (count) qsort(pairs, count, sizeof *pairs, cmp_key);
    pthread_mutex_lock(&g_att_lock);
    for (int64_t c = 0; c < n; c++) {
        if (!(t->solid[c] = b[HEAD_BYTES + c] != 0) || !stats) continue;
        int64_t key;
        memcpy(&key, keys, 8), keys += 8;
        stats[0]++;
        if (!key) { stats[3]++; continue; }
        key_pair probe = {(void *)(intptr_t)key, NULL}, *hit = count ? bsearch(&probe, pairs, count, sizeof *pairs, cmp_key) : NULL;
        stats[hit ? 1 : 2]++;
        cbtr_attachment *a = hit ? hit->att : unknown;
        if (a) cell_set_attachment_locked(&t->cells[c], a);
    }
    pthread_mutex_unlock(&g_att_lock);
    free(b);
    cube_tree_register(t);
    return t;
}

EXPORT cube_tree *cube_tree__new_by_file(const char *path) { return read_tree(path, NULL, 0, NULL, NULL); }

EXPORT cube_tree *cube_tree__new_by_file_rebound(const char *path, void **keys, cbtr_attachment **atts, size_t count,
                                                 cbtr_attachment *unknown, int64_t *stats) {
    int64_t dummy[4];
    key_pair *pairs = malloc((count ? count : 1) * sizeof *pairs);
    if (!pairs) count = 0;
    for (size_t q = 0; q < count; q++) pairs[q].key = keys[q], pairs[q].att = atts[q];
    cube_tree *t = read_tree(path, pairs, count, unknown, stats ? stats : dummy);
    free(pairs);
    return t;
}

EXPORT int cube_tree__read_status(cube_tree *t) { return t ? t->read_status : 1; }

/* ---- fly pieces, growing ---- */

EXPORT void cube_tree__remove_fly_piece(cube_tree *t) {
    if (!t) return;
    int64_t n = cell_count(t), best = 0, best_size = 0, comps = 0, plane = (int64_t)t->nx * t->ny;
    int32_t *comp = calloc((size_t)(n ? n : 1), sizeof *comp);
    int64_t *queue = malloc((size_t)(n ? n : 1) * sizeof *queue);
    if (!comp || !queue) { free(comp), free(queue); return; }
    for (int64_t s = 0; s < n; s++) {
        if (!t->solid[s] || comp[s]) continue;
        int64_t head = 0, tail = 0;
        comp[s] = (int32_t)++comps, queue[tail++] = s;
        while (head < tail) {
            int64_t c = queue[head++];
            int ijk[3] = {(int)(c % t->nx), (int)(c / t->nx % t->ny), (int)(c / plane)};
            for (int d = 0; d < 6; d++) {
                int i = ijk[0] + nb_dir[d][0], j = ijk[1] + nb_dir[d][1], k = ijk[2] + nb_dir[d][2];
                if (!solid_at(t, i, j, k)) continue;
                int64_t q = ct_index(t, i, j, k);
                if (!comp[q]) comp[q] = (int32_t)comps, queue[tail++] = q;
            }
        }
        if (tail > best_size) best_size = tail, best = comps;
    }
    int changed = 0;
    pthread_mutex_lock(&g_att_lock);
    for (int64_t c = 0; c < n; c++) {
        if (!t->solid[c] || comp[c] == best) continue;
        t->solid[c] = 0, changed = 1;
        if (t->cells[c].att) cell_set_attachment_locked(&t->cells[c], NULL);
    }
    pthread_mutex_unlock(&g_att_lock);
    free(comp), free(queue);
    if (changed) cube_tree_touch(t);
}

void cube_tree_grow_to(cube_tree *t, const box3d *box) {
    if (!t || !box || box_is_empty(box)) return;
    if (!(t->width > 0)) {
        int n[3];
        grid_for(box, 0, &t->width, n);
    }
    double w = t->width;
    int empty = cell_count(t) == 0, lo[3], hi[3], old[3] = {t->nx, t->ny, t->nz};
    double bmin[3] = {box->min.x - t->origin.x, box->min.y - t->origin.y, box->min.z - t->origin.z};
    double bmax[3] = {box->max.x - t->origin.x, box->max.y - t->origin.y, box->max.z - t->origin.z};
    for (int a = 0; a < 3; a++) {
        lo[a] = (int)floor(bmin[a] / w), hi[a] = (int)fmax(lo[a] + 1, ceil(bmax[a] / w));
        if (!empty) lo[a] = lo[a] < 0 ? lo[a] : 0, hi[a] = hi[a] > old[a] ? hi[a] : old[a];
    }
    if (!empty && lo[0] == 0 && lo[1] == 0 && lo[2] == 0 && hi[0] == old[0] && hi[1] == old[1] && hi[2] == old[2]) return;
    int nx = hi[0] - lo[0], ny = hi[1] - lo[1], nz = hi[2] - lo[2];
    size_t n = (size_t)nx * ny * nz;
    unsigned char *solid = calloc(n, 1);
    cube_cell *cells = calloc(n, sizeof *cells);
    if (!solid || !cells) { free(solid), free(cells); return; }
    pthread_mutex_lock(&g_att_lock);
    for (int k = 0; k < t->nz; k++)
        for (int j = 0; j < t->ny; j++)
            for (int i = 0; i < t->nx; i++) {
                int64_t from = ct_index(t, i, j, k), to = ((int64_t)(k - lo[2]) * ny + (j - lo[1])) * nx + (i - lo[0]);
                solid[to] = t->solid[from];
                cells[to] = t->cells[from];
                if (cells[to].att) cells[to].att->nodes[cells[to].att_index] = &cells[to];
            }
    free(t->solid), free(t->cells);
    t->solid = solid, t->cells = cells;
    t->origin = v3(t->origin.x + lo[0] * w, t->origin.y + lo[1] * w, t->origin.z + lo[2] * w);
    t->nx = nx, t->ny = ny, t->nz = nz;
    t->level = level_of(nx, ny, nz);
    pthread_mutex_unlock(&g_att_lock);
    cube_tree_touch(t);
}

/* ---- inf edge cuts ---- */

static int edge_corner(int e, int tail) {
    int dir = e >> 2;
    return (tail ? 1 << dir : 0) | (e & 1 ? 1 << (dir + 1) % 3 : 0) | (e & 2 ? 1 << (dir + 2) % 3 : 0);
}

/* 1 when a facet crosses or touches the segment. */
static int seg_crosses_mesh(const mesh_t *m, vec3d a, vec3d b) {
    tri3d seg = {v3(0, 0, 0), {a, b, b}};
    for (int64_t f = 0; f < m->n; f++) {
        const tri3d *tr = &m->tris[f];
        int out = 0;
        for (int ax = 0; ax < 3 && !out; ax++) {
            double lo = fmin(cv(a, ax), cv(b, ax)), hi = fmax(cv(a, ax), cv(b, ax));
            double t0 = cv(tr->p[0], ax), t1 = cv(tr->p[1], ax), t2 = cv(tr->p[2], ax);
            out = fmax(t0, fmax(t1, t2)) < lo || fmin(t0, fmin(t1, t2)) > hi;
        }
        if (!out && tri_tri_dist(&seg, tr) == 0) return 1;
    }
    return 0;
}

/* Calls cb (when given) per surface cell with inf edge cuts; stops at the first when first_only. */
static int64_t inf_cuts(const cube_tree *t, void (*cb)(box3d *, int *, int64_t), int first_only) {
    if (!t || !t->mesh || !cell_count(t)) return 0;
    int64_t cx = t->nx + 1, cy = t->ny + 1, found = 0;
    signed char *in = malloc((size_t)(cx * cy * (t->nz + 1)));
    if (!in) return 0;
    memset(in, -1, (size_t)(cx * cy * (t->nz + 1)));
    for (int k = 0; k < t->nz; k++)
        for (int j = 0; j < t->ny; j++)
            for (int i = 0; i < t->nx; i++) {
                if (!is_surface(t, i, j, k)) continue;
                box3d box = ct_cell_box(t, i, j, k);
                int edges[12], ne = 0, side[8];
                for (int c = 0; c < 8; c++) {
                    signed char *s = &in[((int64_t)(k + (c >> 2 & 1)) * cy + j + (c >> 1 & 1)) * cx + i + (c & 1)];
                    if (*s < 0) *s = (signed char)mesh_inside(t->mesh, box_corner(&box, c));
                    side[c] = *s;
                }
                for (int e = 0; e < 12; e++) {
                    int h = edge_corner(e, 0), l = edge_corner(e, 1);
                    if (side[h] != side[l] && !seg_crosses_mesh(t->mesh, box_corner(&box, h), box_corner(&box, l))) edges[ne++] = e;
                }
                if (!ne) continue;
                found++;
                if (cb) cb(&box, edges, ne);
                if (first_only) goto done;
            }
done:
    free(in);
    return found;
}

EXPORT unsigned char cube_tree__contains_inf_edge_cuts(cube_tree *t) { return inf_cuts(t, NULL, 1) > 0; }
EXPORT void cube_tree__get_inf_edge_cuts_info(cube_tree *t, void (*cb)(box3d *, int *, int64_t)) { inf_cuts(t, cb, 0); }

/* ---- mesh edges: defects and the diff ---- */

typedef struct { vec3d a, b; int64_t f; int e; } edge_rec;

static int cmp_vec(const vec3d *a, const vec3d *b) {
    return a->x != b->x ? (a->x > b->x) - (a->x < b->x) : a->y != b->y ? (a->y > b->y) - (a->y < b->y) : (a->z > b->z) - (a->z < b->z);
}
static int cmp_edge(const void *x, const void *y) {
    const edge_rec *a = x, *b = y;
    int c = cmp_vec(&a->a, &b->a);
    return c ? c : cmp_vec(&a->b, &b->b);
}

/* The edges of the finite facets, each keyed by its two vertices in order, sorted by key. */
static int64_t sorted_edges(const mesh_t *m, edge_rec **out) {
    edge_rec *r = malloc((size_t)(m->n ? m->n : 1) * 3 * sizeof *r);
    int64_t n = 0;
    for (int64_t f = 0; r && f < m->n; f++) {
        if (!tri_is_finite(&m->tris[f])) continue;
        for (int e = 0; e < 3; e++) {
            vec3d a = m->tris[f].p[e], b = m->tris[f].p[(e + 1) % 3];
            edge_rec x = {a, b, f, e};
            if (cmp_vec(&a, &b) > 0) x.a = b, x.b = a;
            r[n++] = x;
        }
    }
    if (r) qsort(r, (size_t)n, sizeof *r, cmp_edge);
    *out = r;
    return n;
}

static int64_t run_end(const edge_rec *r, int64_t n, int64_t s) {
    int64_t e = s + 1;
    while (e < n && !cmp_edge(&r[e], &r[s])) e++;
    return e;
}

typedef struct { int64_t i, j, k, f; int e; } cell_edge;
static int cmp_cell_edge(const void *x, const void *y) {
    const cell_edge *a = x, *b = y;
    int64_t d[5] = {a->i - b->i, a->j - b->j, a->k - b->k, a->f - b->f, a->e - b->e};
    for (int q = 0; q < 5; q++)
        if (d[q]) return d[q] > 0 ? 1 : -1;
    return 0;
}

static void clip(vec3d a, vec3d b, const box3d *box, double *t0, double *t1) {
    *t0 = 0, *t1 = 1;
    for (int ax = 0; ax < 3; ax++) {
        double p = cv(a, ax), d = cv(b, ax) - p, lo = cv(box->min, ax), hi = cv(box->max, ax);
        if (d == 0) continue;
        double u = (lo - p) / d, v = (hi - p) / d;
        *t0 = fmax(*t0, fmin(u, v)), *t1 = fmin(*t1, fmax(u, v));
    }
    if (*t1 < *t0) *t1 = *t0;
}

int64_t cube_tree_report_defects(const cube_tree *t, const mesh_t *m, defect_node_fn cb) {
    if (!t || !m || !(t->width > 0)) return 0;
    edge_rec *ed;
    int64_t ne = sorted_edges(m, &ed), nc = 0, cap = 0, calls = 0;
    cell_edge *ce = NULL;
    double w = t->width;
    for (int64_t s = 0, e; ed && s < ne; s = e) {
        e = run_end(ed, ne, s);
        if (e - s == 2) continue;
        for (int64_t r = s; r < e; r++) {
            const tri3d *tr = &m->tris[ed[r].f];
            vec3d a = tr->p[ed[r].e], d = v_sub(tr->p[(ed[r].e + 1) % 3], a);
            int64_t steps = (int64_t)fmax(1, ceil(v_len(d) / (w / 4)));
            for (int64_t q = 0; q <= steps; q++) {
                vec3d p = v_sub(v_add(a, v_scale(d, (double)q / steps)), t->origin);
                cell_edge x = {(int64_t)floor(p.x / w), (int64_t)floor(p.y / w), (int64_t)floor(p.z / w), ed[r].f, ed[r].e};
                if (nc && !cmp_cell_edge(&ce[nc - 1], &x)) continue;
                if (nc == cap) {
                    cell_edge *g = realloc(ce, (size_t)(cap = cap ? cap * 2 : 64) * sizeof *ce);
                    if (!g) goto done;
                    ce = g;
                }
                ce[nc++] = x;
            }
        }
    }
    if (nc) qsort(ce, (size_t)nc, sizeof *ce, cmp_cell_edge);
    defect_tri_wire_info *infos = malloc((size_t)(nc ? nc : 1) * sizeof *infos);
    for (int64_t s = 0, e; infos && s < nc; s = e) {
        box3d box = ct_cell_box(t, (int)ce[s].i, (int)ce[s].j, (int)ce[s].k);
        int corners = 0, n = 0;
        for (int c = 0; c < 8; c++) corners |= mesh_inside(m, box_corner(&box, c)) << c;
        for (e = s; e < nc && ce[e].i == ce[s].i && ce[e].j == ce[s].j && ce[e].k == ce[s].k; e++) {
            if (e > s && !cmp_cell_edge(&ce[e], &ce[e - 1])) continue;
            const tri3d *tr = &m->tris[ce[e].f];
            vec3d a = tr->p[ce[e].e], b = tr->p[(ce[e].e + 1) % 3], d = v_sub(b, a);
            defect_tri_wire_info *x = &infos[n++];
            memset(x, 0, sizeof *x);
            x->tri = *tr;
            x->edge_index = ce[e].e;
            x->relation.relation_mask = (d.x == 0) + (d.y == 0) + (d.z == 0) == 2 ? 256 : 512;
            clip(a, b, &box, &x->relation.pos0, &x->relation.pos1);
            x->relation.cached_pos_corner_state_mask = corners;
        }
        if (cb) cb(&box, t->level, infos, n);
        calls++;
    }
    free(infos);
done:
    free(ed), free(ce);
    return calls;
}

typedef struct { vec3d v[3]; } tri_key;
static int cmp_tri_key(const void *x, const void *y) {
    const tri_key *a = x, *b = y;
    for (int q = 0; q < 3; q++) {
        int c = cmp_vec(&a->v[q], &b->v[q]);
        if (c) return c;
    }
    return 0;
}

static void mesh_stats(const mesh_t *m, int64_t *st) {
    st[0] = m->n;
    tri_key *keys = malloc((size_t)(m->n ? m->n : 1) * sizeof *keys);
    int64_t nk = 0;
    for (int64_t f = 0; keys && f < m->n; f++) {
        const tri3d *tr = &m->tris[f];
        if (!tri_is_finite(tr)) continue;
        st[1] += v_len(v_cross(v_sub(tr->p[1], tr->p[0]), v_sub(tr->p[2], tr->p[0]))) == 0;
        tri_key k = {{tr->p[0], tr->p[1], tr->p[2]}};
        for (int a = 0; a < 2; a++)
            for (int b = 0; b < 2 - a; b++)
                if (cmp_vec(&k.v[b], &k.v[b + 1]) > 0) { vec3d x = k.v[b]; k.v[b] = k.v[b + 1], k.v[b + 1] = x; }
        keys[nk++] = k;
    }
    if (keys) qsort(keys, (size_t)nk, sizeof *keys, cmp_tri_key);
    for (int64_t q = 1; q < nk; q++) st[2] += !cmp_tri_key(&keys[q], &keys[q - 1]);
    free(keys);
    edge_rec *ed;
    int64_t ne = sorted_edges(m, &ed);
    for (int64_t s = 0, e; ed && s < ne; s = e) {
        e = run_end(ed, ne, s);
        st[3] += e - s == 1, st[4] += e - s > 2;
    }
    free(ed);
}

EXPORT int geom_compare_wires_stoppable(cube_tree *t, mesh_t *ideal, double diff_extension,
                                        void (*resp)(void *, double, void *), void *plus, progress_fn progress,
                                        int *stop_token, int64_t *stats) {
    int64_t st[13] = {0};
    if (!t || !ideal) {
        if (stats) memcpy(stats, st, sizeof st);
        return 1;
    }
    mesh_stats(ideal, st);
    for (int64_t c = 0; c < cell_count(t); c++) st[5] += t->solid[c] != 0;
    for (int k = 0; k < t->nz; k++) {
        if (stopped(stop_token)) { st[12] = 3; break; }
        for (int j = 0; j < t->ny; j++)
            for (int i = 0; i < t->nx; i++) {
                if (!is_surface(t, i, j, k)) continue;
                vec3d p = ct_cell_center(t, i, j, k);
                double d = mesh_distance(ideal, p);
                st[9] += !isfinite(d);
                if (!(d <= diff_extension)) { st[11]++; continue; }
                if (mesh_inside(ideal, p)) d = -d;
                st[10]++, st[6]++;
                if (resp) resp(&t->cells[ct_index(t, i, j, k)], d, plus);
            }
        report(progress, k + 1, t->nz);
    }
    if (stats) memcpy(stats, st, sizeof st);
    return 0;
}
