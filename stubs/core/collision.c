/* Part of the stand-in for the native core engine: collision flags between triangle trees,
 * cube trees and revolved solids (cylindroids), and the batch pair-detection driver. */
#include "core.h"
#include <string.h>

/* CollisionInterop.CollisionCollidable, CollisionPairRecord and CollisionPairAnswer. */
typedef struct { int64_t ptr; int kind; int point_count; } collidable_row;
typedef struct {
    mat4d last_mat_ab;
    double safe_distance;
    int64_t anchor_a, anchor_b;
    int collidable_a, collidable_b, memo_flag, reserved;
} pair_record;
typedef struct { mat4d mat_ab; int flag; int state; } pair_answer;

_Static_assert(sizeof(collidable_row) == 16 && sizeof(pair_record) == 168 && sizeof(pair_answer) == 136, "layout");

enum { KIND_TRI = 1, KIND_CUBE = 2, KIND_CYL = 3 };

static mesh_t *cylindroid_mesh(const double *data, int point_num) {
    mat4d placement;
    memcpy(placement.m, data, sizeof placement.m);
    return mesh_revolve(data + 16, point_num, 48, &placement);
}

/* a's shape mapped by mat_ab against b; either mesh NULL gives FLAG_UNDEFINED. Frees both. */
static int flag_of(mesh_t *a, const mat4d *mat_ab, mesh_t *b, double safe, size_t cap, int own_a, int own_b) {
    int f = a && b ? mesh_collision_flag(a, mat_ab, b, safe, cap) : FLAG_UNDEFINED;
    if (own_a) mesh_free(a);
    if (own_b) mesh_free(b);
    return f;
}

EXPORT int tri_tree__get_collision_flag_by_tri_tree_vs_tri_tree(tri_tree_t *a, tri_tree_t *b, mat4d *mat_ab,
                                                                 double safe, size_t cap) {
    if (!a || !b) return FLAG_UNDEFINED;
    return flag_of(a->mesh, mat_ab, b->mesh, safe, cap, 0, 0);
}

EXPORT int tri_tree__get_collision_flag_by_tri_tree_vs_cylindroid(tri_tree_t *tree, double *data, int point_num,
                                                                   mat4d *mat_ab, double safe) {
    if (!tree || !data || point_num < 2) return FLAG_UNDEFINED;
    return flag_of(tree->mesh, mat_ab, cylindroid_mesh(data, point_num), safe, 0, 0, 1);
}

EXPORT int get_collision_flag_by_cube_tree_and_tri_tree(cube_tree *t, tri_tree_t *b, mat4d *mat_ab, double safe,
                                                        size_t cap) {
    if (!t || !b) return FLAG_UNDEFINED;
    return flag_of(cube_tree_surface_mesh(t), mat_ab, b->mesh, safe, cap, 1, 0);
}

EXPORT int get_collision_flag_by_cube_tree_and_cylindroid(cube_tree *t, double *data, int point_num, mat4d *mat_ab,
                                                          double safe) {
    if (!t || !data || point_num < 2) return FLAG_UNDEFINED;
    return flag_of(cube_tree_surface_mesh(t), mat_ab, cylindroid_mesh(data, point_num), safe, 0, 1, 1);
}

/* Routes one pair by the kinds of its rows; A mapped into B's frame by mat_ab. */
static int pair_flag(const collidable_row *a, const collidable_row *b, const mat4d *mat_ab, double safe, size_t cap) {
    int ka = a->kind, kb = b->kind;
    if ((ka == KIND_CYL && kb == KIND_TRI) || (ka == KIND_TRI && kb == KIND_CUBE) ||
        (ka == KIND_CYL && kb == KIND_CUBE)) {
        mat4d inv;
        if (!mat_inverse(mat_ab, &inv)) return FLAG_UNDEFINED;
        return pair_flag(b, a, &inv, safe, cap);
    }
    mat4d m = *mat_ab;
    void *pa = (void *)(intptr_t)a->ptr, *pb = (void *)(intptr_t)b->ptr;
    if (ka == KIND_TRI && kb == KIND_TRI)
        return tri_tree__get_collision_flag_by_tri_tree_vs_tri_tree(pa, pb, &m, safe, cap);
    if (ka == KIND_TRI && kb == KIND_CYL)
        return tri_tree__get_collision_flag_by_tri_tree_vs_cylindroid(pa, pb, b->point_count, &m, safe);
    if (ka == KIND_CUBE && kb == KIND_TRI) return get_collision_flag_by_cube_tree_and_tri_tree(pa, pb, &m, safe, cap);
    if (ka == KIND_CUBE && kb == KIND_CYL)
        return get_collision_flag_by_cube_tree_and_cylindroid(pa, pb, b->point_count, &m, safe);
    return FLAG_OUTSIDE;
}

/* Worst first: a collision, a pair within the safe distance, an unknown answer, then outside. */
static int severity(int f) { return f == FLAG_UNDEFINED ? 2 : f == FLAG_OUTSIDE ? 3 : f; }

EXPORT int collision__detect_pairs(int64_t asmb_id, int64_t root_id, const collidable_row *rows, int count,
                                   const pair_record *pairs, int pair_count, int cap, pair_answer *answers,
                                   int *collidable_flags, int *primary) {
    (void)asmb_id, (void)root_id;
    for (int i = 0; i < count; i++) collidable_flags[i] = FLAG_IGNORED;
    *primary = FLAG_OUTSIDE;
    for (int i = 0; i < pair_count; i++) {
        const pair_record *p = &pairs[i];
        int a = p->collidable_a, b = p->collidable_b;
        answers[i].mat_ab = p->last_mat_ab;
        if (a < 0 || b < 0 || a >= count || b >= count) {
            answers[i].flag = FLAG_IGNORED, answers[i].state = 0;
            continue;
        }
        int f = pair_flag(&rows[a], &rows[b], &p->last_mat_ab, p->safe_distance, cap > 0 ? (size_t)cap : 0);
        answers[i].flag = f, answers[i].state = 1;
        if (severity(f) < severity(collidable_flags[a])) collidable_flags[a] = f;
        if (severity(f) < severity(collidable_flags[b])) collidable_flags[b] = f;
        if (severity(f) < severity(*primary)) *primary = f;
    }
    return 0;
}
