/* Part of the stand-in for the native core engine: attachments (colours on cells), the registry
 * of live cube trees with their two byte-counted caches, and the reader/writer gate of a tree. */
#include "core.h"
#include <stdatomic.h>
#include <stdlib.h>
#include <string.h>

EXPORT void cube_tree__delete(cube_tree *t);

pthread_mutex_t g_att_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t g_reg_lock = PTHREAD_MUTEX_INITIALIZER;
static cube_tree *g_live;                       /* linked through next_live */
static uint64_t g_tris_cap, g_disp_cap;         /* guarded by g_reg_lock */

static size_t cell_count(const cube_tree *t) { return t->cells ? (size_t)t->nx * t->ny * t->nz : 0; }

/* ---- registry and caches (g_reg_lock held by the *_locked helpers) ---- */
static void drop_caches_locked(cube_tree *t, int kinds) {   /* bit 0 tris, bit 1 drawing */
    if (kinds & 1) { free(t->tris_cache); t->tris_cache = NULL; t->tris_cache_bytes = 0; }
    if (kinds & 2) { free(t->disp_cache); t->disp_cache = NULL; t->disp_cache_bytes = 0; }
}

static cube_tree *tree_of_locked(const cube_cell *c) {
    uintptr_t p = (uintptr_t)c;
    for (cube_tree *t = g_live; t; t = t->next_live)
        if (p >= (uintptr_t)t->cells && p < (uintptr_t)(t->cells + cell_count(t))) return t;
    return NULL;
}

/* Drops the given caches of every live tree holding a cell of a. Caller holds g_att_lock. */
static void drop_att_trees(const cbtr_attachment *a, int kinds) {
    pthread_mutex_lock(&g_reg_lock);
    cube_tree *last = NULL;
    for (size_t i = 0; i < a->n; i++) {
        uintptr_t p = (uintptr_t)a->nodes[i];
        if (last && p >= (uintptr_t)last->cells && p < (uintptr_t)(last->cells + cell_count(last))) continue;
        if ((last = tree_of_locked(a->nodes[i]))) drop_caches_locked(last, kinds);
    }
    pthread_mutex_unlock(&g_reg_lock);
}

static void clear_cells(cube_tree *t) {
    pthread_mutex_lock(&g_att_lock);
    for (size_t i = 0, n = cell_count(t); i < n; i++)
        if (t->cells[i].att) cell_set_attachment_locked(&t->cells[i], NULL);
    pthread_mutex_unlock(&g_att_lock);
}

void cube_tree_register(cube_tree *t) {
    pthread_mutex_lock(&g_reg_lock);
    t->next_live = g_live;
    g_live = t;
    pthread_mutex_unlock(&g_reg_lock);
}

void cube_tree_release(cube_tree *t) {
    if (!t) return;
    clear_cells(t);
    pthread_mutex_lock(&g_reg_lock);
    drop_caches_locked(t, 3);
    for (cube_tree **pp = &g_live; *pp; pp = &(*pp)->next_live)
        if (*pp == t) { *pp = t->next_live; break; }
    t->next_live = NULL;
    pthread_mutex_unlock(&g_reg_lock);
}

void cube_tree_touch(cube_tree *t) {
    if (!t) return;
    pthread_mutex_lock(&g_reg_lock);
    drop_caches_locked(t, 3);
    pthread_mutex_unlock(&g_reg_lock);
}

void cube_tree_cache_offer(cube_tree *t, int kind, const void *data, size_t bytes) {
    if (!t) return;
    pthread_mutex_lock(&g_reg_lock);
    uint64_t others = 0;
    for (cube_tree *o = g_live; o; o = o->next_live)
        if (o != t) others += kind ? o->disp_cache_bytes : o->tris_cache_bytes;
    void *copy = data && bytes && others + bytes <= (kind ? g_disp_cap : g_tris_cap) ? malloc(bytes) : NULL;
    if (copy) memcpy(copy, data, bytes);
    drop_caches_locked(t, kind ? 2 : 1);
    if (kind) { t->disp_cache = copy; t->disp_cache_bytes = copy ? bytes : 0; }
    else { t->tris_cache = copy; t->tris_cache_bytes = copy ? bytes : 0; }
    pthread_mutex_unlock(&g_reg_lock);
}

static void drop_all(int kinds) {
    pthread_mutex_lock(&g_reg_lock);
    for (cube_tree *t = g_live; t; t = t->next_live) drop_caches_locked(t, kinds);
    pthread_mutex_unlock(&g_reg_lock);
}

EXPORT void cbtr__set_tris_cache_cap_bytes(uint64_t cap) {
    pthread_mutex_lock(&g_reg_lock); g_tris_cap = cap; pthread_mutex_unlock(&g_reg_lock);
}
EXPORT uint64_t cbtr__get_tris_cache_bytes(void) {
    uint64_t s = 0;
    pthread_mutex_lock(&g_reg_lock);
    for (cube_tree *t = g_live; t; t = t->next_live) s += t->tris_cache_bytes;
    pthread_mutex_unlock(&g_reg_lock);
    return s;
}
EXPORT void cbtr__clear_cube_tris_cache_buf(void) { drop_all(1); }
EXPORT void cbtr__set_rendering_cap(uint64_t cap) {
    pthread_mutex_lock(&g_reg_lock); g_disp_cap = cap; pthread_mutex_unlock(&g_reg_lock);
}
EXPORT uint64_t cbtr__get_rendering_cap(void) {
    pthread_mutex_lock(&g_reg_lock);
    uint64_t c = g_disp_cap;
    pthread_mutex_unlock(&g_reg_lock);
    return c;
}
EXPORT void cube_tree__free_disp_cache(cube_tree *t) {
    if (!t) return;
    pthread_mutex_lock(&g_reg_lock); drop_caches_locked(t, 2); pthread_mutex_unlock(&g_reg_lock);
}
EXPORT void cbtr__clear_drawing_cache_buf(void) { drop_all(2); }

/* ---- attachments ---- */
void cell_set_attachment_locked(cube_cell *c, cbtr_attachment *a) {
    cbtr_attachment *old = c->att;
    if (old == a) return;
    if (old) {
        cube_cell *moved = old->nodes[--old->n];
        old->nodes[c->att_index] = moved;
        moved->att_index = c->att_index;
    }
    c->att = a;
    if (!a) return;
    if (a->n == a->cap) {
        a->cap = a->cap ? a->cap * 2 : 1;
        a->nodes = realloc(a->nodes, a->cap * sizeof *a->nodes);
    }
    c->att_index = a->n;
    a->nodes[a->n++] = c;
}

static void detach_all_locked(cbtr_attachment *a) {
    while (a->n) cell_set_attachment_locked(a->nodes[a->n - 1], NULL);
}

EXPORT cbtr_attachment *cbtr_attachment__new_with_cap(void *mark, double priority, vec3f *rgb, size_t buckets) {
    cbtr_attachment *a = calloc(1, sizeof *a);
    a->mark = mark;
    a->priority = priority;
    a->rgb = rgb ? *rgb : (vec3f){1, 1, 1};
    a->cap = buckets;
    a->nodes = malloc(buckets * sizeof *a->nodes);
    return a;
}
EXPORT cbtr_attachment *cbtr_attachment__new(void *mark, double priority, vec3f *rgb) {
    return cbtr_attachment__new_with_cap(mark, priority, rgb, 8);
}

EXPORT void cbtr_attachment__detach_from_nodes(cbtr_attachment *a) {
    if (!a) return;
    pthread_mutex_lock(&g_att_lock);
    drop_att_trees(a, 3);
    detach_all_locked(a);
    pthread_mutex_unlock(&g_att_lock);
}

EXPORT void cbtr_attachment__delete(cbtr_attachment *a) {
    if (!a) return;
    cbtr_attachment__detach_from_nodes(a);
    free(a->nodes);
    free(a);
}

EXPORT int64_t cbtr_attachment__is_attached(cbtr_attachment *a) {
    if (!a) return 0;
    pthread_mutex_lock(&g_att_lock);
    int64_t n = (int64_t)a->n;
    pthread_mutex_unlock(&g_att_lock);
    return n;
}

EXPORT void cbtr_attachment__highlight(cbtr_attachment *a, int on) {
    if (!a) return;
    pthread_mutex_lock(&g_att_lock); a->highlighted = on; pthread_mutex_unlock(&g_att_lock);
}

EXPORT double cbtr_attachment__get_attachment_priority(cbtr_attachment *a) {
    if (!a) return 0;
    pthread_mutex_lock(&g_att_lock);
    double p = a->priority;
    pthread_mutex_unlock(&g_att_lock);
    return p;
}

EXPORT void cbtr_attachment__set_attachment_priority(cbtr_attachment *a, double priority) {
    if (!a) return;
    pthread_mutex_lock(&g_att_lock); a->priority = priority; pthread_mutex_unlock(&g_att_lock);
}

EXPORT vec3f *cbtr_attachment__ref_rgb(cbtr_attachment *a) {
    static vec3f white = {1, 1, 1};
    return a ? &a->rgb : &white;
}

EXPORT void cbtr_attachment__set_rgb(cbtr_attachment *a, float r, float g, float b) {
    if (!a) return;
    pthread_mutex_lock(&g_att_lock); a->rgb = (vec3f){r, g, b}; pthread_mutex_unlock(&g_att_lock);
}

EXPORT int cbtr_attachment__is_color_table_covered(cbtr_attachment *a) {
    if (!a) return 0;
    pthread_mutex_lock(&g_att_lock);
    vec3f c = a->rgb;
    pthread_mutex_unlock(&g_att_lock);
    return c.x >= 0 && c.x <= 1 && c.y >= 0 && c.y <= 1 && c.z >= 0 && c.z <= 1;
}

EXPORT void cbtr_attachment__clean_attached_nodes_drawing_cache(cbtr_attachment *a) {
    if (!a) return;
    pthread_mutex_lock(&g_att_lock);
    drop_att_trees(a, 2);
    pthread_mutex_unlock(&g_att_lock);
}

EXPORT void cbtr_attachment__shrink_to_fit_node_map(cbtr_attachment *a) {
    if (!a) return;
    pthread_mutex_lock(&g_att_lock);
    a->cap = a->n ? a->n : 1;
    a->nodes = realloc(a->nodes, a->cap * sizeof *a->nodes);
    pthread_mutex_unlock(&g_att_lock);
}

EXPORT size_t cbtr_attachment__node_map_bucket_count(cbtr_attachment *a) {
    if (!a) return 0;
    pthread_mutex_lock(&g_att_lock);
    size_t c = a->cap;
    pthread_mutex_unlock(&g_att_lock);
    return c;
}

EXPORT size_t cbtr_attachment__node_map_size(cbtr_attachment *a) {
    return (size_t)cbtr_attachment__is_attached(a);
}

/* ---- attachments on a tree's cells ---- */
/* mode 0: every cell gets a where solid (else none); 1: solid cells with none get a. */
static void tree_set_cells(cube_tree *t, cbtr_attachment *a, int mode) {
    if (!t) return;
    pthread_mutex_lock(&g_att_lock);
    for (size_t i = 0, n = cell_count(t); i < n; i++) {
        cube_cell *c = &t->cells[i];
        int solid = t->solid && t->solid[i];
        if (mode == 0) cell_set_attachment_locked(c, solid ? a : NULL);
        else if (solid && !c->att) cell_set_attachment_locked(c, a);
    }
    pthread_mutex_unlock(&g_att_lock);
    cube_tree_touch(t);
}

EXPORT void cube_tree__reset_attachment(cube_tree *t, cbtr_attachment *a) { tree_set_cells(t, a, 0); }
EXPORT void cube_tree__set_attachment_if_null(cube_tree *t, cbtr_attachment *a) { tree_set_cells(t, a, 1); }

EXPORT void cube_node__set_attachment(cube_cell *node, cbtr_attachment *a) {
    if (!node) return;
    pthread_mutex_lock(&g_att_lock);
    cell_set_attachment_locked(node, a);
    pthread_mutex_lock(&g_reg_lock);
    cube_tree *t = tree_of_locked(node);
    if (t) drop_caches_locked(t, 3);
    pthread_mutex_unlock(&g_reg_lock);
    pthread_mutex_unlock(&g_att_lock);
}

EXPORT void cube_tree__reset_attachments_by_attachment_priority(cube_tree *t) { (void)t; }

/* ---- the gate ---- */
struct cube_tree_gate {
    pthread_mutex_t m;
    pthread_cond_t cv;
    cube_tree *tree;
    int owners, readers, writer_active, writers_waiting, deleted;
};
static atomic_int g_gate_live;

int cube_tree_gate_tree_deleted(const cube_tree_gate *cg) {
    if (!cg) return 0;
    cube_tree_gate *g = (cube_tree_gate *)cg;
    pthread_mutex_lock(&g->m);
    int d = g->deleted;
    pthread_mutex_unlock(&g->m);
    return d;
}

EXPORT cube_tree_gate *cube_tree_gate__new(cube_tree *t) {
    cube_tree_gate *g = calloc(1, sizeof *g);
    pthread_mutex_init(&g->m, NULL);
    pthread_cond_init(&g->cv, NULL);
    g->tree = t;
    g->owners = 1;
    g->deleted = !t;
    atomic_fetch_add(&g_gate_live, 1);
    return g;
}

EXPORT void cube_tree_gate__release_owner(cube_tree_gate *g) {
    if (!g) return;
    pthread_mutex_lock(&g->m);
    int last = --g->owners == 0;
    pthread_mutex_unlock(&g->m);
    if (!last) return;
    if (!g->deleted) cube_tree__delete(g->tree);
    pthread_cond_destroy(&g->cv);
    pthread_mutex_destroy(&g->m);
    free(g);
    atomic_fetch_sub(&g_gate_live, 1);
}

EXPORT cube_tree *cube_tree_gate__enter_read(cube_tree_gate *g) {
    if (!g) return NULL;
    pthread_mutex_lock(&g->m);
    /* Waiting writers go first, so a stream of readers cannot starve delete_tree. */
    while (g->writer_active || g->writers_waiting) pthread_cond_wait(&g->cv, &g->m);
    cube_tree *t = g->deleted ? NULL : g->tree;
    if (t) g->readers++;
    pthread_mutex_unlock(&g->m);
    return t;
}

EXPORT void cube_tree_gate__exit_read(cube_tree_gate *g) {
    if (!g) return;
    pthread_mutex_lock(&g->m);
    if (g->readers > 0 && --g->readers == 0) pthread_cond_broadcast(&g->cv);
    pthread_mutex_unlock(&g->m);
}

/* Takes the write side; 0 (not taken) for NULL or when the tree is already deleted. */
static int write_begin(cube_tree_gate *g) {
    if (!g) return 0;
    pthread_mutex_lock(&g->m);
    g->writers_waiting++;
    while (g->writer_active || g->readers) pthread_cond_wait(&g->cv, &g->m);
    g->writers_waiting--;
    int ok = !g->deleted;
    g->writer_active = ok;
    if (!ok) pthread_cond_broadcast(&g->cv);
    pthread_mutex_unlock(&g->m);
    return ok;
}

static void write_end(cube_tree_gate *g, int deleted) {
    pthread_mutex_lock(&g->m);
    g->writer_active = 0;
    if (deleted) g->deleted = 1;
    pthread_cond_broadcast(&g->cv);
    pthread_mutex_unlock(&g->m);
}

EXPORT void cube_tree_gate__delete_tree(cube_tree_gate *g) {
    if (!write_begin(g)) return;
    cube_tree__delete(g->tree);
    write_end(g, 1);
}

EXPORT void cube_tree_gate__detach_under_write(cube_tree_gate *g, void **keys, size_t count) {
    if (!keys || !write_begin(g)) return;
    cube_tree *t = g->tree;
    uintptr_t lo = (uintptr_t)t->cells, hi = (uintptr_t)(t->cells + cell_count(t));
    pthread_mutex_lock(&g_att_lock);
    for (size_t k = 0; k < count; k++) {
        cbtr_attachment *a = keys[k];
        for (size_t i = a ? a->n : 0; i > 0; i--) {
            uintptr_t p = (uintptr_t)a->nodes[i - 1];
            if (p >= lo && p < hi) cell_set_attachment_locked(a->nodes[i - 1], NULL);
        }
    }
    pthread_mutex_unlock(&g_att_lock);
    cube_tree_touch(t);
    write_end(g, 0);
}

EXPORT void cube_tree_gate__detach_all_under_write(cube_tree_gate *g) {
    if (!write_begin(g)) return;
    clear_cells(g->tree);
    cube_tree_touch(g->tree);
    write_end(g, 0);
}

EXPORT int cube_tree_gate__live_count(void) { return atomic_load(&g_gate_live); }

EXPORT int cube_tree_gate__owner_count(cube_tree_gate *g) {
    if (!g) return 0;
    pthread_mutex_lock(&g->m);
    int n = g->owners;
    pthread_mutex_unlock(&g->m);
    return n;
}

EXPORT int cube_tree_gate__writers_waiting(cube_tree_gate *g) {
    if (!g) return 0;
    pthread_mutex_lock(&g->m);
    int n = g->writers_waiting;
    pthread_mutex_unlock(&g->m);
    return n;
}
