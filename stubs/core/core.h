/* Stand-in for the native core engine (core.dll and hi-key.dll) that the managed code calls by
 * P/Invoke. It is not the maker's engine: it does plain, real work with the exported functions
 * (a uniform grid of cubes instead of an octree, brute-force distances instead of a search
 * tree) and holds no licence, so every licence check refuses. Built by src/CubeTreeDemo.csproj. */
#ifndef CORE_STANDIN_H
#define CORE_STANDIN_H

#include <pthread.h>
#include <stddef.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

/* ---- Geometry, laid out as the managed structs of SyraVo ---- */
typedef struct { double x, y, z; } vec3d;              /* vec3d_t, 24 bytes */
typedef struct { float x, y, z; } vec3f;               /* vec3f_t, 12 bytes */
typedef struct { double m[16]; } mat4d;                /* mat4d_t: row-major, p' = [x y z 1] * M */
typedef struct { vec3d min, max; } box3d;              /* box3d_t, 48 bytes */
typedef struct { vec3d n, p[3]; } tri3d;               /* tri3d_t: normal, then three vertices */

/* A triangle mesh with its box: the stl3d handle and the mesh held by every other shape. */
typedef struct { tri3d *tris; int64_t n; box3d box; } mesh_t;

/* NativeProgresses.progress_monitor_t and its callback. */
typedef struct { double numerator, denominator; } progress_monitor_t;
typedef void (*progress_fn)(progress_monitor_t *);

/* Collision flags (Hi.Collision.CollisionFlag). */
enum { FLAG_COLLISION = 0, FLAG_MAY_INSIDE = 1, FLAG_OUTSIDE = 2, FLAG_UNDEFINED = 3, FLAG_IGNORED = 4 };

/* ---- geom.c: math ---- */
vec3d v3(double x, double y, double z);
vec3d v_add(vec3d a, vec3d b);
vec3d v_sub(vec3d a, vec3d b);
vec3d v_scale(vec3d a, double s);
double v_dot(vec3d a, vec3d b);
vec3d v_cross(vec3d a, vec3d b);
double v_len(vec3d a);
double *v_at(vec3d *v, int a);                          /* component a: 0 x, 1 y, 2 z */
int cmp_double(const void *a, const void *b);           /* ascending, for qsort */
mat4d mat_identity(void);
vec3d mat_apply(const mat4d *m, vec3d p);              /* point: [x y z 1] * M */
mat4d mat_mul(const mat4d *a, const mat4d *b);         /* a applied first, then b */
int mat_inverse(const mat4d *m, mat4d *out);           /* 0 when singular */
box3d box_empty(void);                                  /* min +inf, max -inf */
void box_add(box3d *b, vec3d p);
void box_union(box3d *dst, const box3d *src);           /* no-op for an empty src */
int box_is_empty(const box3d *b);
vec3d box_corner(const box3d *b, int c);                /* corner bit 0 max x, bit 1 max y, bit 2 max z */
double point_tri_dist(vec3d p, const tri3d *t);
double tri_tri_dist(const tri3d *a, const tri3d *b);   /* 0 when they cross or touch */
int ray_tri_cross(vec3d origin, vec3d dir, const tri3d *t, double *t_out); /* 1 when the ray (t > 0) crosses */
int mesh_inside(const mesh_t *m, vec3d p);              /* parity of crossings of a fixed skew ray */
double mesh_distance(const mesh_t *m, vec3d p);         /* least distance to a facet */
int tri_is_finite(const tri3d *t);
tri3d tri_make(vec3d a, vec3d b, vec3d c);              /* normal from the vertices */

/* ---- geom.c: meshes ---- */
mesh_t *mesh_new(const tri3d *tris, int64_t n);         /* copies; box over finite vertices */
mesh_t *mesh_transformed(const mesh_t *m, const mat4d *mat);
void mesh_free(mesh_t *m);
/* Revolves a (z, r) profile about z (closed at the axis and at both ends) and places it. */
mesh_t *mesh_revolve(const double *zr_pairs, int n_points, int segments, const mat4d *placement);
/* Collision flag of mesh A, mapped into B's frame by mat_ab, against mesh B. cap bounds the
 * candidate triangle pairs (boxes within safe_distance) examined; past it the answer is
 * FLAG_MAY_INSIDE. cap 0 means no bound. */
int mesh_collision_flag(const mesh_t *a, const mat4d *mat_ab, const mesh_t *b, double safe_distance, size_t cap);

/* ---- geom.c: triangle tree ---- */
typedef struct { mesh_t *mesh; int64_t non_finite; } tri_tree_t;

/* ---- cubetree.c: the cube tree ---- */
typedef struct cbtr_attachment cbtr_attachment;

/* One grid cell's attachment slot; a pointer to it is the "node" handle given to callbacks. */
typedef struct cube_cell { cbtr_attachment *att; size_t att_index; } cube_cell;

struct cbtr_attachment {
    void *mark;
    double priority;
    vec3f rgb;
    int highlighted;
    cube_cell **nodes;        /* the cells that hold it (its node map) */
    size_t n, cap;            /* cap is the node map's bucket count */
};

/* Guards every attachment and every cell's attachment slot. Never held across a callback. */
extern pthread_mutex_t g_att_lock;
/* Sets a cell's attachment (NULL clears), keeping both node maps right. Caller holds g_att_lock. */
void cell_set_attachment_locked(cube_cell *c, cbtr_attachment *a);

typedef struct cube_tree {
    vec3d origin;             /* min corner of cell (0,0,0) */
    double width;             /* cell width (the grid width) */
    int nx, ny, nz;
    int level;                /* depth of the equivalent octree, 0..26 */
    unsigned char *solid;     /* nx*ny*nz, 1 = solid */
    cube_cell *cells;         /* nx*ny*nz */
    double reference_size;
    int read_status;          /* 0 ok, 1 invalid head, 2 data short or checksum wrong */
    mesh_t *mesh;             /* copy of the mesh it was built from, or NULL */
    void *tris_cache;         /* its kept surface triangles (tris cache), or NULL */
    size_t tris_cache_bytes;
    void *disp_cache;         /* its kept coloured triangles (drawing cache), or NULL */
    size_t disp_cache_bytes;
    struct cube_tree *next_live; /* the live-tree registry of attach.c */
} cube_tree;

static inline int64_t ct_index(const cube_tree *t, int i, int j, int k) {
    return ((int64_t)k * t->ny + j) * t->nx + i;
}
box3d ct_cell_box(const cube_tree *t, int i, int j, int k);
vec3d ct_cell_center(const cube_tree *t, int i, int j, int k);
/* The corners of the cell's face across axis (side 1: the max side), in the order (0,0) (1,0) (1,1) (0,1)
   of the next two axes; each from the grid index, so that neighbouring faces share bit-equal corners. */
void ct_face_corners(const cube_tree *t, int i, int j, int k, int axis, int side, vec3d q[4]);
/* The faces between solid and empty cells (two outward facets each); NULL-safe, caller frees. */
mesh_t *cube_tree_surface_mesh(const cube_tree *t);
/* Grows the grid (same width, cells stay aligned) to cover box; keeps attachments. */
void cube_tree_grow_to(cube_tree *t, const box3d *box);

/* ---- attach.c: the live-tree registry, the caches, attachments, the gate ---- */
void cube_tree_register(cube_tree *t);  /* cube_tree.c calls it when a tree is made */
/* cube_tree__delete calls it first: detaches every cell, drops the caches, unregisters. */
void cube_tree_release(cube_tree *t);
/* Cells changed: drops the tree's caches. */
void cube_tree_touch(cube_tree *t);
/* Offers a freshly made buffer to the tris cache (kind 0) or the drawing cache (kind 1) of the
 * tree, which keeps a counted copy in place of its old one when the cap of that cache allows. */
void cube_tree_cache_offer(cube_tree *t, int kind, const void *data, size_t bytes);

/* CubeTree.DefectTriWireInfoInterop (136 bytes) and the defect-node callback. */
typedef struct {
    int relation_mask;        /* 128 outside, 256 parallel, 512 unparallel */
    double pos0, pos1;        /* where the edge enters and leaves the cell, as fractions of it */
    int cached_pos_corner_state_mask; /* bit c set when cell corner c (WireCube layout) is inside */
} tri_wire_relation;
typedef struct { tri3d tri; int edge_index; tri_wire_relation relation; } defect_tri_wire_info;
typedef void (*defect_node_fn)(box3d *box, int level, defect_tri_wire_info *infos, int64_t count);
/* Calls cb once per grid cell (of t's grid, extended as needed) holding an open or non-manifold
 * edge of m, that is an edge not shared by exactly two facets. Returns the number of calls. */
int64_t cube_tree_report_defects(const cube_tree *t, const mesh_t *m, defect_node_fn cb);

/* The gate (cube_tree_gate__*): 1 when its tree has been deleted, 0 while it lives or for NULL. */
typedef struct cube_tree_gate cube_tree_gate;
int cube_tree_gate_tree_deleted(const cube_tree_gate *g);

/* ---- machining.c: shapes that subtract and add take ---- */
typedef struct sweptable sweptable;
typedef struct cached_tris {
    mesh_t *mesh;             /* the operand mesh, unplaced */
    mat4d *poses, *inverses;  /* the sampled poses and their inverses */
    int n_poses;
    box3d box;                /* box of the mesh at all poses */
    sweptable *owner;         /* the table it was swept from, or NULL */
} cached_tris;
int cached_tris_inside(const cached_tris *c, vec3d p);   /* inside at any pose */

typedef struct stick_convex {
    double *zr;               /* (z, r) profile of the revolved tool, z from 0 to the flute top */
    int n;
    double flute_height;
    double max_radius;
} stick_convex;
/* p in the tool's own frame. */
int stick_convex_inside(const stick_convex *s, vec3d p);

#endif
