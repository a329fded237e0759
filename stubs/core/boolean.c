/* Part of the stand-in for the native core engine: subtract and add on the cube tree grid (by a
 * mesh, a cached tris or a placed stick convex) and the results they return. */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include "core.h"

/* One result type for substraction__* and addition__*. pts: 4 corner points a contour. */
typedef struct { int touched, n, cap; double *pts; double area; box3d box; } bool_result;

typedef struct { int kind; const void *op; mat4d inv; box3d box; } operand; /* kind 0 mesh, 1 cached, 2 stick */

static int op_inside(const operand *o, vec3d p) {
    const box3d *b = &o->box;
    if (p.x < b->min.x || p.y < b->min.y || p.z < b->min.z || p.x > b->max.x || p.y > b->max.y || p.z > b->max.z)
        return 0;
    if (o->kind == 0) return mesh_inside(o->op, p);
    if (o->kind == 1) return cached_tris_inside(o->op, p);
    return stick_convex_inside(o->op, mat_apply(&o->inv, p));
}

static int clampi(double v, int lo, int hi) { return (int)fmin(fmax(v, lo), hi); }

static void add_face(bool_result *r, const cube_tree *t, int i, int j, int k, int axis, int side) {
    if (r->n == r->cap) {
        int cap = r->cap ? r->cap * 2 : 64;
        double *p = realloc(r->pts, (size_t)cap * 12 * sizeof(double));
        if (!p) return;
        r->pts = p, r->cap = cap;
    }
    vec3d c[4];
    ct_face_corners(t, i, j, k, axis, side > 0, c);
    double *q = r->pts + (size_t)r->n * 12;
    for (int m = 0; m < 4; m++, q += 3) q[0] = c[m].x, q[1] = c[m].y, q[2] = c[m].z;
    r->n++;
    r->area += t->width * t->width;
}

/* Clears (add 0) the solid cells or fills (add 1) the empty cells inside the operand. */
static bool_result *run(cube_tree *t, const operand *o, int add, int contours, int aggressive) {
    bool_result *r = calloc(1, sizeof *r);
    if (!r) return NULL;
    r->box = box_empty();
    if (!t || !o || box_is_empty(&o->box)) return r;
    if (add) cube_tree_grow_to(t, &o->box);
    int nx = t->nx, ny = t->ny, nz = t->nz;
    double w = t->width;
    if (nx <= 0 || ny <= 0 || nz <= 0 || !(w > 0)) return r;
    int i0 = clampi(floor((o->box.min.x - t->origin.x) / w), 0, nx), i1 = clampi(floor((o->box.max.x - t->origin.x) / w), -1, nx - 1);
    int j0 = clampi(floor((o->box.min.y - t->origin.y) / w), 0, ny), j1 = clampi(floor((o->box.max.y - t->origin.y) / w), -1, ny - 1);
    int k0 = clampi(floor((o->box.min.z - t->origin.z) / w), 0, nz), k1 = clampi(floor((o->box.max.z - t->origin.z) / w), -1, nz - 1);
    if (i0 > i1 || j0 > j1 || k0 > k1) return r;
    int64_t lx = i1 - i0 + 2, ly = j1 - j0 + 2, lz = k1 - k0 + 2;
    unsigned char *changed = calloc((size_t)nx * ny * nz, 1);
    signed char *corner = aggressive ? malloc((size_t)(lx * ly * lz)) : NULL;
    if (!changed || (aggressive && !corner)) { free(changed); free(corner); return r; }
    if (corner) memset(corner, -1, (size_t)(lx * ly * lz));
    int64_t count = 0;
    for (int k = k0; k <= k1; k++)
        for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++) {
                int64_t idx = ct_index(t, i, j, k);
                if ((t->solid[idx] != 0) == add) continue;
                int in = op_inside(o, ct_cell_center(t, i, j, k));
                for (int c = 0; !in && aggressive && c < 8; c++) {
                    int di = c & 1, dj = (c >> 1) & 1, dk = c >> 2;
                    signed char *s = &corner[((int64_t)(k - k0 + dk) * ly + (j - j0 + dj)) * lx + (i - i0 + di)];
                    if (*s < 0)
                        *s = (signed char)op_inside(o, v3(t->origin.x + (i + di) * w, t->origin.y + (j + dj) * w,
                                                          t->origin.z + (k + dk) * w));
                    in = *s;
                }
                if (in) changed[idx] = 1, count++;
            }
    free(corner);
    if (count) {
        if (!add) pthread_mutex_lock(&g_att_lock);
        for (int k = k0; k <= k1; k++)
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++) {
                    int64_t idx = ct_index(t, i, j, k);
                    if (!changed[idx]) continue;
                    t->solid[idx] = (unsigned char)add;
                    if (!add && t->cells[idx].att) cell_set_attachment_locked(&t->cells[idx], NULL);
                    box3d cb = ct_cell_box(t, i, j, k);
                    box_union(&r->box, &cb);
                }
        if (!add) pthread_mutex_unlock(&g_att_lock);
        r->touched = 1;
        cube_tree_touch(t);
    }
    for (int k = k0; contours && count && k <= k1; k++)
        for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++) {
                if (!changed[ct_index(t, i, j, k)]) continue;
                for (int f = 0; f < 6; f++) {
                    int axis = f >> 1, side = (f & 1) ? 1 : -1;
                    int ni = i + (axis == 0) * side, nj = j + (axis == 1) * side, nk = k + (axis == 2) * side;
                    if (ni < 0 || nj < 0 || nk < 0 || ni >= nx || nj >= ny || nk >= nz) continue;
                    int64_t nb = ct_index(t, ni, nj, nk);
                    if (t->solid[nb] && !changed[nb]) add_face(r, t, i, j, k, axis, side);
                }
            }
    free(changed);
    return r;
}

static operand mesh_op(const mesh_t *m) { operand o = {0, m, {{0}}, m ? m->box : box_empty()}; return o; }
static operand cached_op(const cached_tris *c) { operand o = {1, c, {{0}}, c ? c->box : box_empty()}; return o; }

EXPORT void *cube_tree__substract_by_stl3d(cube_tree *t, mesh_t *cutter, double preferred_width, int build_contours, int aggressive) {
    (void)preferred_width;
    operand o = mesh_op(cutter);
    return run(t, cutter ? &o : NULL, 0, build_contours, aggressive);
}

EXPORT void *cube_tree__substract_by_cached_tris(cube_tree *t, cached_tris *c, double preferred_width, int build_contours, int aggressive) {
    (void)preferred_width;
    operand o = cached_op(c);
    return run(t, c ? &o : NULL, 0, build_contours, aggressive);
}

EXPORT void *cube_tree__substract_by_init_stick_convex(cube_tree *t, stick_convex *s, mat4d *mat, double preferred_width,
                                                       int build_contours, int aggressive) {
    (void)preferred_width;
    operand o = {2, s, {{0}}, box_empty()};
    if (!s || !mat || !mat_inverse(mat, &o.inv)) return run(NULL, NULL, 0, 0, 0);
    double r = s->max_radius;
    for (int c = 0; c < 8; c++)
        box_add(&o.box, mat_apply(mat, v3(c & 1 ? r : -r, c & 2 ? r : -r, c & 4 ? s->flute_height : 0)));
    return run(t, &o, 0, build_contours, aggressive);
}

EXPORT void *cube_tree__add_by_stl3d(cube_tree *t, mesh_t *adder, double preferred_width, int build_contours, int aggressive) {
    (void)preferred_width;
    operand o = mesh_op(adder);
    return run(t, adder ? &o : NULL, 1, build_contours, aggressive);
}

EXPORT void *cube_tree__add_by_cached_tris(cube_tree *t, cached_tris *c, double preferred_width, int build_contours, int aggressive) {
    (void)preferred_width;
    operand o = cached_op(c);
    return run(t, c ? &o : NULL, 1, build_contours, aggressive);
}

EXPORT void *cube_tree__add_by_stl3d_with_defect_infos(cube_tree *t, mesh_t *adder, double preferred_width, int build_contours,
                                                       int aggressive, defect_node_fn on_defect) {
    void *r = cube_tree__add_by_stl3d(t, adder, preferred_width, build_contours, aggressive);
    if (t && adder && on_defect) cube_tree_report_defects(t, adder, on_defect);
    return r;
}

static void result_dtor(bool_result *r) { if (r) free(r->pts), free(r); }
static unsigned char result_touched(const bool_result *r) { return r && r->touched; }
static int result_buf_size(const bool_result *r) { return 4 + (r ? r->n : 0) * (4 + 4 * 24); }
static double result_area(const bool_result *r) { return r ? r->area : 0; }
static void result_box(const bool_result *r, box3d *box) { if (r && box) box_union(box, &r->box); }

static void result_contours(const bool_result *r, unsigned char *out) {
    if (!out) return;
    int32_t n = r ? r->n : 0, four = 4;
    memcpy(out, &n, 4), out += 4;
    for (int c = 0; c < n; c++) {
        memcpy(out, &four, 4);
        memcpy(out + 4, r->pts + (size_t)c * 12, 12 * sizeof(double));
        out += 4 + 12 * sizeof(double);
    }
}

EXPORT void substraction__dtor(void *r) { result_dtor(r); }
EXPORT unsigned char substraction__IsTouched(void *r) { return result_touched(r); }
EXPORT int substraction__GetContactContoursBufSize(void *r) { return result_buf_size(r); }
EXPORT void substraction__GetContactContours(void *r, unsigned char *out) { result_contours(r, out); }
EXPORT double substraction__GetContactContourArea(void *r) { return result_area(r); }
EXPORT void substraction_GetExpandToBox3d(void *r, box3d *box) { result_box(r, box); }

EXPORT void addition__dtor(void *r) { result_dtor(r); }
EXPORT unsigned char addition__IsTouched(void *r) { return result_touched(r); }
EXPORT int addition__GetContactContoursBufSize(void *r) { return result_buf_size(r); }
EXPORT void addition__GetContactContours(void *r, unsigned char *out) { result_contours(r, out); }
EXPORT double addition__GetContactContourArea(void *r) { return result_area(r); }
EXPORT void addition_GetExpandToBox3d(void *r, box3d *box) { result_box(r, box); }
