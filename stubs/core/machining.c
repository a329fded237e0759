/* Part of the stand-in for the native core engine: swept tables and cached tris (a mesh at poses
 * sampled along a move), the stick convex of a milling tool, the geometry step and the pipeline
 * submit. */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include "core.h"

struct sweptable { mesh_t *mesh; int replicas, deleted; };

static pthread_mutex_t g_sweep_lock = PTHREAD_MUTEX_INITIALIZER;

/* ---- cached tris ---- */

/* The rigid pose a fraction s of the way from pre to cur: the translation moves linearly, and the rotation
   turns about the axis of the relative rotation from pre to cur by s of its angle. */
static mat4d pose_between(const mat4d *pre, const mat4d *cur, double s) {
    mat4d ip, r, p = *cur;
    if (s >= 1 || !mat_inverse(pre, &ip)) return p;
    r = mat_mul(&ip, cur);
    const double *m = r.m;
    vec3d a = v3(m[6] - m[9], m[8] - m[2], m[1] - m[4]); /* 2 sin(angle) axis */
    double c = (m[0] + m[5] + m[10] - 1) / 2, angle = atan2(v_len(a) / 2, c);
    if (c < 0) { /* towards a half turn the axis comes from the symmetric part, signed as the skew part says */
        int i = m[0] >= m[5] && m[0] >= m[10] ? 0 : m[5] >= m[10] ? 1 : 2;
        vec3d u = v3(m[4 * i] + m[i], m[4 * i + 1] + m[4 + i], m[4 * i + 2] + m[8 + i]);
        *v_at(&u, i) -= 2 * c;
        a = v_dot(u, a) < 0 ? v_scale(u, -1) : u;
    }
    double l = v_len(a), t = angle * s, co = cos(t), si = sin(t);
    if (l > 0) a = v_scale(a, 1 / l);
    mat4d q = mat_identity(); /* about a by t, transposed for row vectors */
    double x = a.x, y = a.y, z = a.z, k = 1 - co;
    q.m[0] = k * x * x + co, q.m[1] = k * x * y + si * z, q.m[2] = k * x * z - si * y;
    q.m[4] = k * x * y - si * z, q.m[5] = k * y * y + co, q.m[6] = k * y * z + si * x;
    q.m[8] = k * x * z + si * y, q.m[9] = k * y * z - si * x, q.m[10] = k * z * z + co;
    p = mat_mul(pre, &q);
    for (int e = 12; e < 15; e++) p.m[e] = pre->m[e] + (cur->m[e] - pre->m[e]) * s;
    return p;
}

/* n rigid poses from pre to cur (n 1: cur only). */
static cached_tris *cached_new(const mesh_t *m, const mat4d *pre, const mat4d *cur) {
    if (!m || !cur) return NULL;
    cached_tris *c = calloc(1, sizeof *c);
    if (!c) return NULL;
    const box3d *mb = &m->box;
    int n = 1;
    if (pre && !box_is_empty(mb)) {
        double d = 0, q = fmin(fmin(mb->max.x - mb->min.x, mb->max.y - mb->min.y), mb->max.z - mb->min.z) / 4;
        for (int k = 0; k < 8; k++) {
            vec3d p = box_corner(mb, k);
            d = fmax(d, v_len(v_sub(mat_apply(cur, p), mat_apply(pre, p))));
        }
        n = q > 0 ? (int)fmin(ceil(d / q) + 1, 256) : 256;
        if (n < 2) n = 2;
    }
    c->mesh = mesh_new(m->tris, m->n);
    c->poses = malloc(n * sizeof(mat4d));
    c->inverses = malloc(n * sizeof(mat4d));
    c->box = box_empty();
    if (!c->mesh || !c->poses || !c->inverses) { mesh_free(c->mesh); free(c->poses); free(c->inverses); free(c); return NULL; }
    for (int i = 0; i < n; i++) {
        double s = n > 1 ? (double)i / (n - 1) : 1;
        mat4d p = n > 1 ? pose_between(pre, cur, s) : *cur;
        if (!mat_inverse(&p, &c->inverses[c->n_poses])) continue;
        c->poses[c->n_poses++] = p;
        for (int k = 0; k < 8 && !box_is_empty(mb); k++)
            box_add(&c->box, mat_apply(&p, box_corner(mb, k)));
    }
    return c;
}

int cached_tris_inside(const cached_tris *c, vec3d p) {
    if (!c) return 0;
    const box3d *b = &c->box;
    if (p.x < b->min.x || p.y < b->min.y || p.z < b->min.z || p.x > b->max.x || p.y > b->max.y || p.z > b->max.z) return 0;
    for (int i = 0; i < c->n_poses; i++)
        if (mesh_inside(c->mesh, mat_apply(&c->inverses[i], p))) return 1;
    return 0;
}

EXPORT cached_tris *new_stationary_cached_tris(mesh_t *topo, mat4d *mat, double tol) {
    (void)tol;
    return cached_new(topo, NULL, mat);
}

EXPORT cached_tris *new_linear_sweeping_cached_tris(mesh_t *topo_wfr, mat4d *pre, mat4d *cur, double tol) {
    (void)tol;
    return pre ? cached_new(topo_wfr, pre, cur) : NULL;
}

EXPORT cached_tris *new_sweeping_cached_tris(mesh_t *topo, mesh_t *first_frame, mat4d *pre, mat4d *cur, double tol,
                                             int allow_linear_fastpath) {
    (void)first_frame, (void)tol, (void)allow_linear_fastpath;
    return pre ? cached_new(topo, pre, cur) : NULL;
}

EXPORT cached_tris *new_nonlinear_sweeping_cached_tris(mesh_t *topo, mat4d *pre, mat4d *cur, double tol) {
    (void)tol;
    return pre ? cached_new(topo, pre, cur) : NULL;
}

EXPORT void cached_tris_ExpandToBox3d(cached_tris *c, box3d *dst) {
    if (c && dst) box_union(dst, &c->box);
}

static void sweptable_free(sweptable *s) { mesh_free(s->mesh), free(s); }

EXPORT void delete_cached_tris(cached_tris *c) {
    if (!c) return;
    sweptable *s = c->owner;
    if (s) {
        pthread_mutex_lock(&g_sweep_lock);
        int last = --s->replicas == 0 && s->deleted;
        pthread_mutex_unlock(&g_sweep_lock);
        if (last) sweptable_free(s);
    }
    mesh_free(c->mesh), free(c->poses), free(c->inverses), free(c);
}

/* ---- swept tables ---- */

EXPORT sweptable *sweptable__new(tri3d *mesh, int count) {
    sweptable *s = calloc(1, sizeof *s);
    if (s && !(s->mesh = mesh_new(mesh, count))) free(s), s = NULL;
    return s;
}

static cached_tris *sweep(sweptable *s, mat4d *pre, mat4d *cur) {
    if (!s) return NULL;
    cached_tris *c = cached_new(s->mesh, pre, cur);
    if (!c) return NULL;
    c->owner = s;
    pthread_mutex_lock(&g_sweep_lock);
    s->replicas++;
    pthread_mutex_unlock(&g_sweep_lock);
    return c;
}

EXPORT cached_tris *sweptable__sweep(sweptable *s, mat4d *pre, mat4d *cur, double fraction_tolerance) {
    (void)fraction_tolerance;
    return pre ? sweep(s, pre, cur) : NULL;
}

EXPORT cached_tris *sweptable__sweep_stationary(sweptable *s, mat4d *cur, double fraction_tolerance) {
    (void)fraction_tolerance;
    return sweep(s, NULL, cur);
}

EXPORT void sweptable__delete(sweptable *s) {
    if (!s) return;
    pthread_mutex_lock(&g_sweep_lock);
    int now = s->replicas == 0;
    s->deleted = 1;
    pthread_mutex_unlock(&g_sweep_lock);
    if (now) sweptable_free(s);
}

EXPORT int sweptable__replica_count(sweptable *s) {
    if (!s) return 0;
    pthread_mutex_lock(&g_sweep_lock);
    int n = s->replicas;
    pthread_mutex_unlock(&g_sweep_lock);
    return n;
}

/* ---- stick convex ---- */

typedef struct { double d, rc, rr, rz, alpha, beta, flute; } apt;

/* The radius at height z of the revolved tool profile. */
static double apt_radius(const apt *a, double mz, double mr, double nz, double nr, double snapped, double z) {
    if (z == 0) return a->alpha == 0 ? mr : 0;
    if (z <= mz) return tan(a->alpha) == 0 ? 0 : z / tan(a->alpha);
    if (z <= nz) return sqrt(a->rc * a->rc - (snapped - z) * (snapped - z)) + a->rr;
    if (z <= a->flute * (1 + 1e-9)) return nr + (z - nz) * tan(a->beta);
    return 0;
}

EXPORT stick_convex *stick_convex__new(apt *a) {
    if (!a) return NULL;
    double snapped = a->rr * tan(a->alpha) + a->rc / cos(a->alpha), mz, mr, nz, nr;
    if (a->rc == 0) {
        mr = nr = a->rr;
        mz = nz = a->rr * tan(a->alpha);
    } else {
        mz = snapped - a->rc * cos(a->alpha);
        mr = a->rr + a->rc * sin(a->alpha);
        nz = snapped - a->rc * sin(a->beta);
        nr = a->rr + a->rc * cos(a->beta);
    }
    stick_convex *s = calloc(1, sizeof *s);
    double z[67];
    int n = 0;
    for (int i = 0; i <= 64; i++) z[n++] = a->flute * i / 64;
    if (mz > 0 && mz < a->flute) z[n++] = mz;
    if (nz > 0 && nz < a->flute) z[n++] = nz;
    qsort(z, n, sizeof z[0], cmp_double);
    if (!s || !(s->zr = malloc(2 * n * sizeof(double)))) { free(s); return NULL; }
    for (int i = 0; i < n; i++) {
        if (s->n && z[i] == s->zr[2 * (s->n - 1)]) continue;
        double r = apt_radius(a, mz, mr, nz, nr, snapped, z[i]);
        s->zr[2 * s->n] = z[i], s->zr[2 * s->n + 1] = r;
        s->n++;
        s->max_radius = fmax(s->max_radius, r);
    }
    s->flute_height = a->flute;
    return s;
}

int stick_convex_inside(const stick_convex *s, vec3d p) {
    if (!s || !(p.z >= 0 && p.z <= s->flute_height)) return 0;
    double rho = sqrt(p.x * p.x + p.y * p.y);
    if (rho > s->max_radius) return 0;
    for (int i = 0; i + 1 < s->n; i++) {
        double z0 = s->zr[2 * i], z1 = s->zr[2 * i + 2], r0 = s->zr[2 * i + 1], r1 = s->zr[2 * i + 3];
        if (p.z >= z0 && p.z <= z1) return rho <= r0 + (r1 - r0) * (p.z - z0) / (z1 - z0);
    }
    return s->n == 1 && rho <= s->zr[1];
}

EXPORT void stick_convex__delete(stick_convex *p) {
    if (p) free(p->zr), free(p);
}

EXPORT void stick_convex__delete_by_core(stick_convex *p) { stick_convex__delete(p); }

EXPORT stick_convex *stick_convex__new_by_token(const char *token, const char *mid_b64u, const char *apt_key, int *err_code) {
    (void)token, (void)mid_b64u, (void)apt_key;
    if (err_code) *err_code = -1;
    return NULL;
}

/* ---- geometry step and pipeline ---- */

EXPORT int machining_geom_step__run(const void *request, double *z_keys, double *z_dzs, int nz, double *zr_z, int nzr, void *answer) {
    (void)request, (void)z_keys, (void)z_dzs, (void)nz, (void)zr_z, (void)nzr;
    if (answer) memset(answer, 0, 136);
    return 1;
}

EXPORT int machining_pipeline__submit(void *collection, void *cache_pool, cube_tree_gate *caller) {
    (void)collection, (void)cache_pool;
    return cube_tree_gate_tree_deleted(caller) ? 2 : 0;
}
