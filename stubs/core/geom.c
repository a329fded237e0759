/* Part of the stand-in for the native core engine: vector and matrix math, distances, meshes
 * (stl3d, the triangle tree, the linear sweepable stl), the mesh collision flag and the licence
 * entry points, which hold no licence. */
#include "core.h"
#include <math.h>
#include <stdlib.h>
#include <string.h>

#define TOUCH_EPS 1e-9

vec3d v3(double x, double y, double z) { vec3d r = {x, y, z}; return r; }
vec3d v_add(vec3d a, vec3d b) { return v3(a.x + b.x, a.y + b.y, a.z + b.z); }
vec3d v_sub(vec3d a, vec3d b) { return v3(a.x - b.x, a.y - b.y, a.z - b.z); }
vec3d v_scale(vec3d a, double s) { return v3(a.x * s, a.y * s, a.z * s); }
double v_dot(vec3d a, vec3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
vec3d v_cross(vec3d a, vec3d b) { return v3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
double v_len(vec3d a) { return sqrt(v_dot(a, a)); }
double *v_at(vec3d *v, int a) { return a == 0 ? &v->x : a == 1 ? &v->y : &v->z; }

int cmp_double(const void *a, const void *b) {
    double x = *(const double *)a, y = *(const double *)b;
    return (x > y) - (x < y);
}

mat4d mat_identity(void) {
    mat4d r = {{0}};
    r.m[0] = r.m[5] = r.m[10] = r.m[15] = 1;
    return r;
}

vec3d mat_apply(const mat4d *m, vec3d p) {
    const double *a = m->m;
    return v3(p.x * a[0] + p.y * a[4] + p.z * a[8] + a[12], p.x * a[1] + p.y * a[5] + p.z * a[9] + a[13],
              p.x * a[2] + p.y * a[6] + p.z * a[10] + a[14]);
}

mat4d mat_mul(const mat4d *a, const mat4d *b) {
    mat4d r;
    for (int i = 0; i < 4; i++)
        for (int j = 0; j < 4; j++) {
            double s = 0;
            for (int k = 0; k < 4; k++) s += a->m[i * 4 + k] * b->m[k * 4 + j];
            r.m[i * 4 + j] = s;
        }
    return r;
}

int mat_inverse(const mat4d *m, mat4d *out) {
    double a[4][8];
    for (int i = 0; i < 4; i++)
        for (int j = 0; j < 8; j++) a[i][j] = j < 4 ? m->m[i * 4 + j] : (j - 4 == i);
    for (int c = 0; c < 4; c++) {
        int p = c;
        for (int r = c + 1; r < 4; r++) if (fabs(a[r][c]) > fabs(a[p][c])) p = r;
        if (!(fabs(a[p][c]) > 0)) return 0;
        for (int j = 0; j < 8; j++) { double t = a[c][j]; a[c][j] = a[p][j]; a[p][j] = t; }
        double inv = 1 / a[c][c];
        for (int j = 0; j < 8; j++) a[c][j] *= inv;
        for (int r = 0; r < 4; r++) {
            if (r == c || a[r][c] == 0) continue;
            double f = a[r][c];
            for (int j = 0; j < 8; j++) a[r][j] -= f * a[c][j];
        }
    }
    for (int i = 0; i < 16; i++) {
        out->m[i] = a[i / 4][4 + i % 4];
        if (!isfinite(out->m[i])) return 0;
    }
    return 1;
}

box3d box_empty(void) {
    box3d b = {{INFINITY, INFINITY, INFINITY}, {-INFINITY, -INFINITY, -INFINITY}};
    return b;
}

void box_add(box3d *b, vec3d p) {
    b->min = v3(fmin(b->min.x, p.x), fmin(b->min.y, p.y), fmin(b->min.z, p.z));
    b->max = v3(fmax(b->max.x, p.x), fmax(b->max.y, p.y), fmax(b->max.z, p.z));
}

void box_union(box3d *dst, const box3d *src) {
    if (box_is_empty(src)) return;
    box_add(dst, src->min);
    box_add(dst, src->max);
}

int box_is_empty(const box3d *b) { return !(b->min.x <= b->max.x && b->min.y <= b->max.y && b->min.z <= b->max.z); }

static double box_gap(const box3d *a, const box3d *b) {
    double gx = fmax(0, fmax(a->min.x - b->max.x, b->min.x - a->max.x));
    double gy = fmax(0, fmax(a->min.y - b->max.y, b->min.y - a->max.y));
    double gz = fmax(0, fmax(a->min.z - b->max.z, b->min.z - a->max.z));
    return sqrt(gx * gx + gy * gy + gz * gz);
}

vec3d box_corner(const box3d *b, int c) {
    return v3(c & 1 ? b->max.x : b->min.x, c & 2 ? b->max.y : b->min.y, c & 4 ? b->max.z : b->min.z);
}

static double seg_point_dist(vec3d a, vec3d b, vec3d p) {
    vec3d ab = v_sub(b, a);
    double l = v_dot(ab, ab), t = l > 0 ? v_dot(v_sub(p, a), ab) / l : 0;
    t = fmin(1, fmax(0, t));
    return v_len(v_sub(p, v_add(a, v_scale(ab, t))));
}

double point_tri_dist(vec3d p, const tri3d *t) {
    vec3d a = t->p[0], b = t->p[1], c = t->p[2], ab = v_sub(b, a), ac = v_sub(c, a), q;
    vec3d n = v_cross(ab, ac);
    if (!(v_dot(n, n) > 0))
        return fmin(seg_point_dist(a, b, p), fmin(seg_point_dist(b, c, p), seg_point_dist(c, a, p)));
    vec3d ap = v_sub(p, a), bp = v_sub(p, b), cp = v_sub(p, c);
    double d1 = v_dot(ab, ap), d2 = v_dot(ac, ap), d3 = v_dot(ab, bp), d4 = v_dot(ac, bp);
    double d5 = v_dot(ab, cp), d6 = v_dot(ac, cp);
    double vc = d1 * d4 - d3 * d2, vb = d5 * d2 - d1 * d6, va = d3 * d6 - d5 * d4;
    if (d1 <= 0 && d2 <= 0) q = a;
    else if (d3 >= 0 && d4 <= d3) q = b;
    else if (vc <= 0 && d1 >= 0 && d3 <= 0) q = v_add(a, v_scale(ab, d1 / (d1 - d3)));
    else if (d6 >= 0 && d5 <= d6) q = c;
    else if (vb <= 0 && d2 >= 0 && d6 <= 0) q = v_add(a, v_scale(ac, d2 / (d2 - d6)));
    else if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
        q = v_add(b, v_scale(v_sub(c, b), (d4 - d3) / ((d4 - d3) + (d5 - d6))));
    else {
        double s = va + vb + vc;
        q = v_add(a, v_add(v_scale(ab, vb / s), v_scale(ac, vc / s)));
    }
    return v_len(v_sub(p, q));
}

static double seg_seg_dist(vec3d p1, vec3d q1, vec3d p2, vec3d q2) {
    vec3d d1 = v_sub(q1, p1), d2 = v_sub(q2, p2), r = v_sub(p1, p2);
    double a = v_dot(d1, d1), e = v_dot(d2, d2), f = v_dot(d2, r), s = 0, t = 0;
    if (a <= 0 && e <= 0) return v_len(r);
    if (a <= 0) t = fmin(1, fmax(0, f / e));
    else {
        double c = v_dot(d1, r);
        if (e <= 0) s = fmin(1, fmax(0, -c / a));
        else {
            double b = v_dot(d1, d2), den = a * e - b * b;
            s = den > 0 ? fmin(1, fmax(0, (b * f - c * e) / den)) : 0;
            t = (b * s + f) / e;
            if (t < 0) { t = 0; s = fmin(1, fmax(0, -c / a)); }
            else if (t > 1) { t = 1; s = fmin(1, fmax(0, (b - c) / a)); }
        }
    }
    return v_len(v_sub(v_add(p1, v_scale(d1, s)), v_add(p2, v_scale(d2, t))));
}

/* The line o + s*d meets the triangle (edges included) at parameter *s; 0 when parallel or off it. */
static int line_tri(vec3d o, vec3d d, const tri3d *t, double *s) {
    vec3d e1 = v_sub(t->p[1], t->p[0]), e2 = v_sub(t->p[2], t->p[0]), pv = v_cross(d, e2);
    double det = v_dot(e1, pv);
    if (det == 0 || !isfinite(det)) return 0;
    double inv = 1 / det;
    vec3d tv = v_sub(o, t->p[0]), qv = v_cross(tv, e1);
    double u = v_dot(tv, pv) * inv, v = v_dot(d, qv) * inv;
    if (u < 0 || v < 0 || u + v > 1) return 0;
    *s = v_dot(e2, qv) * inv;
    return 1;
}

int ray_tri_cross(vec3d origin, vec3d dir, const tri3d *t, double *t_out) {
    double s;
    if (!line_tri(origin, dir, t, &s) || !(s > 0)) return 0;
    if (t_out) *t_out = s;
    return 1;
}

static int seg_tri_cross(vec3d a, vec3d b, const tri3d *t) {
    double s;
    return line_tri(a, v_sub(b, a), t, &s) && s >= 0 && s <= 1;
}

double tri_tri_dist(const tri3d *a, const tri3d *b) {
    for (int i = 0; i < 3; i++)
        if (seg_tri_cross(a->p[i], a->p[(i + 1) % 3], b) || seg_tri_cross(b->p[i], b->p[(i + 1) % 3], a)) return 0;
    double d = INFINITY;
    for (int i = 0; i < 3; i++) {
        d = fmin(d, fmin(point_tri_dist(a->p[i], b), point_tri_dist(b->p[i], a)));
        for (int j = 0; j < 3; j++)
            d = fmin(d, seg_seg_dist(a->p[i], a->p[(i + 1) % 3], b->p[j], b->p[(j + 1) % 3]));
    }
    return d <= TOUCH_EPS ? 0 : d;
}

int mesh_inside(const mesh_t *m, vec3d p) {
    if (!m || box_is_empty(&m->box) || p.x < m->box.min.x || p.y < m->box.min.y || p.z < m->box.min.z ||
        p.x > m->box.max.x || p.y > m->box.max.y || p.z > m->box.max.z) return 0;
    vec3d dir = v_scale(v3(0.5773, 0.3141, 0.7547), 1 / v_len(v3(0.5773, 0.3141, 0.7547)));
    int n = 0;
    for (int64_t i = 0; i < m->n; i++) n += ray_tri_cross(p, dir, &m->tris[i], NULL);
    return n & 1;
}

double mesh_distance(const mesh_t *m, vec3d p) {
    double d = INFINITY;
    for (int64_t i = 0; m && i < m->n; i++)
        if (tri_is_finite(&m->tris[i])) d = fmin(d, point_tri_dist(p, &m->tris[i]));
    return d;
}

int tri_is_finite(const tri3d *t) {
    for (int i = 0; i < 3; i++)
        if (!isfinite(t->p[i].x) || !isfinite(t->p[i].y) || !isfinite(t->p[i].z)) return 0;
    return 1;
}

tri3d tri_make(vec3d a, vec3d b, vec3d c) {
    vec3d n = v_cross(v_sub(b, a), v_sub(c, a));
    double l = v_len(n);
    tri3d t = {l > 0 ? v_scale(n, 1 / l) : v3(0, 0, 0), {a, b, c}};
    return t;
}

static mesh_t *mesh_alloc(int64_t n) {
    mesh_t *m = calloc(1, sizeof *m);
    if (!m) return NULL;
    m->tris = malloc((size_t)(n > 0 ? n : 1) * sizeof(tri3d));
    if (!m->tris) { free(m); return NULL; }
    m->n = n;
    m->box = box_empty();
    return m;
}

static void mesh_update_box(mesh_t *m) {
    m->box = box_empty();
    for (int64_t i = 0; i < m->n; i++)
        for (int k = 0; k < 3; k++) {
            vec3d p = m->tris[i].p[k];
            if (isfinite(p.x) && isfinite(p.y) && isfinite(p.z)) box_add(&m->box, p);
        }
}

mesh_t *mesh_new(const tri3d *tris, int64_t n) {
    if (n < 0 || (n > 0 && !tris)) n = 0;
    mesh_t *m = mesh_alloc(n);
    if (!m) return NULL;
    if (n) memcpy(m->tris, tris, (size_t)n * sizeof(tri3d));
    mesh_update_box(m);
    return m;
}

mesh_t *mesh_transformed(const mesh_t *m, const mat4d *mat) {
    mesh_t *r = mesh_alloc(m->n);
    if (!r) return NULL;
    for (int64_t i = 0; i < m->n; i++) {
        const tri3d *t = &m->tris[i];
        r->tris[i] = tri_make(mat_apply(mat, t->p[0]), mat_apply(mat, t->p[1]), mat_apply(mat, t->p[2]));
    }
    mesh_update_box(r);
    return r;
}

void mesh_free(mesh_t *m) {
    if (!m) return;
    free(m->tris);
    free(m);
}

mesh_t *mesh_revolve(const double *zr, int n_points, int segments, const mat4d *placement) {
    if (n_points < 2 || segments < 3) return mesh_new(NULL, 0);
    mesh_t *m = mesh_alloc((int64_t)(2 * (n_points - 1) + 2) * segments);
    if (!m) return NULL;
    double *cs = malloc(2 * (size_t)(segments + 1) * sizeof(double));
    if (!cs) { mesh_free(m); return NULL; }
    for (int k = 0; k <= segments; k++) {
        double a = 2 * M_PI * (k % segments) / segments;
        cs[2 * k] = cos(a), cs[2 * k + 1] = sin(a);
    }
#define RP(i, k) mat_apply(placement, v3(zr[2 * (i) + 1] * cs[2 * (k)], zr[2 * (i) + 1] * cs[2 * (k) + 1], zr[2 * (i)]))
#define AXIS(i) mat_apply(placement, v3(0, 0, zr[2 * (i)]))
    int64_t n = 0;
    tri3d t;
    for (int k = 0; k < segments; k++) {
        for (int i = 0; i + 1 < n_points; i++) {
            vec3d a = RP(i, k), b = RP(i, k + 1), c = RP(i + 1, k + 1), d = RP(i + 1, k);
            t = tri_make(a, b, c);
            if (v_dot(t.n, t.n) > 0) m->tris[n++] = t;
            t = tri_make(a, c, d);
            if (v_dot(t.n, t.n) > 0) m->tris[n++] = t;
        }
        if (zr[1] > 0) m->tris[n++] = tri_make(AXIS(0), RP(0, k + 1), RP(0, k));
        if (zr[2 * n_points - 1] > 0)
            m->tris[n++] = tri_make(AXIS(n_points - 1), RP(n_points - 1, k), RP(n_points - 1, k + 1));
    }
#undef RP
#undef AXIS
    free(cs);
    m->n = n;
    mesh_update_box(m);
    return m;
}

int mesh_collision_flag(const mesh_t *a, const mat4d *mat_ab, const mesh_t *b, double safe_distance, size_t cap) {
    mesh_t *ta = mesh_transformed(a, mat_ab);
    if (!ta) return FLAG_UNDEFINED;
    if (box_is_empty(&ta->box) || box_is_empty(&b->box) || box_gap(&ta->box, &b->box) > safe_distance) {
        mesh_free(ta);
        return FLAG_OUTSIDE;
    }
    box3d *bb = malloc((size_t)(b->n > 0 ? b->n : 1) * sizeof(box3d));
    if (!bb) { mesh_free(ta); return FLAG_UNDEFINED; }
    for (int64_t j = 0; j < b->n; j++) {
        bb[j] = box_empty();
        if (tri_is_finite(&b->tris[j]))
            for (int k = 0; k < 3; k++) box_add(&bb[j], b->tris[j].p[k]);
    }
    size_t count = 0;
    double least = INFINITY;
    int flag = -1;
    for (int64_t i = 0; i < ta->n && flag < 0; i++) {
        if (!tri_is_finite(&ta->tris[i])) continue;
        box3d ba = box_empty();
        for (int k = 0; k < 3; k++) box_add(&ba, ta->tris[i].p[k]);
        for (int64_t j = 0; j < b->n; j++) {
            if (box_is_empty(&bb[j]) || !(box_gap(&ba, &bb[j]) <= safe_distance)) continue;
            if (cap > 0 && ++count > cap) { flag = FLAG_MAY_INSIDE; break; }
            double d = tri_tri_dist(&ta->tris[i], &b->tris[j]);
            if (d == 0) { flag = FLAG_COLLISION; break; }
            least = fmin(least, d);
        }
    }
    free(bb);
    mesh_free(ta);
    if (flag >= 0) return flag;
    return least < safe_distance ? FLAG_MAY_INSIDE : FLAG_OUTSIDE;
}

/* ---- stl3d ---- */
EXPORT mesh_t *stl3d__new_by_copy_array(tri3d *data, int64_t size) { return mesh_new(data, size); }
EXPORT void stl3d__delete(mesh_t *m) { mesh_free(m); }
EXPORT int64_t stl3d__tris_size(mesh_t *m) { return m->n; }
EXPORT tri3d *stl3d__tris_data(mesh_t *m) { return m->tris; }
EXPORT void stl3d__expand_to_box3d(mesh_t *m, box3d *box) { box_union(box, &m->box); }

/* ---- triangle tree ---- */
EXPORT tri_tree_t *tri_tree__new(mesh_t *m) {
    if (!m) return NULL;
    tri_tree_t *t = calloc(1, sizeof *t);
    if (!t) return NULL;
    if (!(t->mesh = mesh_new(m->tris, m->n))) { free(t); return NULL; }
    for (int64_t i = 0; i < m->n; i++) t->non_finite += !tri_is_finite(&m->tris[i]);
    return t;
}

EXPORT void tri_tree__delete(tri_tree_t *t) {
    if (!t) return;
    mesh_free(t->mesh);
    free(t);
}

EXPORT int64_t tri_tree__non_finite_tris_n(tri_tree_t *t) { return t ? t->non_finite : 0; }

/* ---- the licence: none is held ---- */
EXPORT int Cbtr_GetRemainedStep(void) { return 0; }
EXPORT int locker__pass(int feature) { (void)feature; return 0; }

EXPORT void Cbtr_ToString(char *buf, int length) {
    static const char text[] = "No licence is present: this native core is a stand-in that holds no licence.";
    if (!buf || length <= 0) return;
    size_t n = strlen(text) < (size_t)length - 1 ? strlen(text) : (size_t)length - 1;
    memcpy(buf, text, n);
    buf[n] = 0;
}

/* ---- linear sweepable stl ---- */
EXPORT mesh_t *linear_sweepable_stl__new_by_stl3d(mesh_t *m) { return m ? mesh_new(m->tris, m->n) : NULL; }
EXPORT void linear_sweepable_stl__delete(mesh_t *m) { mesh_free(m); }
