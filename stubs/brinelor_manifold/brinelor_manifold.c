/*
 * Stand-in for the native brinelor_manifold library (Manifold mesh booleans, C ABI v1), which the
 * first commit lacks. It exports exactly the functions TorviNia.Native.Manifold.NativeMethods
 * (part 023) calls, and does no real boolean:
 *   - union: the operands' triangles put together in one mesh (disjoint operands give the exact
 *     union; overlapping ones give overlapping shells, which slicers print as their union);
 *   - difference: the first operand unchanged when no later operand's bounding box overlaps it,
 *     else it fails with PM_UNSUPPORTED and says so in the context's error text;
 *   - intersection: an empty mesh when some two operands' bounding boxes do not overlap, else it
 *     fails with PM_UNSUPPORTED likewise.
 * Meshes are taken as given (the ingest policy is accepted and nothing is merged). Progress is
 * 0 until an operation ends, then 1; a cancel request makes the next boolean return PM_CANCELLED.
 * Status codes match the managed PmStatus enum.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#if defined(_WIN32)
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

enum
{
    PM_SUCCESS = 0,
    PM_INVALID_ARGUMENT = 1,
    PM_ALLOCATION_FAILED = 2,
    PM_RESOURCE_LIMIT_EXCEEDED = 3,
    PM_CANCELLED = 4,
    PM_NUMERICAL_FAILURE = 5,
    PM_OPERATOR_ABORTED = 6,
    PM_UNSUPPORTED = 7
};

enum { PM_UNION = 0, PM_DIFFERENCE = 1, PM_INTERSECTION = 2 };

typedef struct
{
    uint64_t merged_vertex_count;
} pm_mesh_ingest_result;

typedef struct
{
    volatile int cancel_requested;
    double progress;
    char error[256];
} pm_context;

typedef struct
{
    double *xyz;
    uint64_t vertex_count;
    uint32_t *indices;
    uint64_t triangle_count;
} pm_mesh;

static int set_error(pm_context *context, int status, const char *text)
{
    if (context != NULL)
    {
        strncpy(context->error, text, sizeof(context->error) - 1);
        context->error[sizeof(context->error) - 1] = '\0';
    }
    return status;
}

EXPORT uint32_t pm_abi_version(void) { return 1u; }

EXPORT int pm_context_create(void **context)
{
    if (context == NULL) return PM_INVALID_ARGUMENT;
    *context = calloc(1, sizeof(pm_context));
    return *context == NULL ? PM_ALLOCATION_FAILED : PM_SUCCESS;
}

EXPORT void pm_context_request_cancel(void *context)
{
    if (context != NULL) ((pm_context *)context)->cancel_requested = 1;
}

EXPORT double pm_context_progress(void *context)
{
    return context == NULL ? 0.0 : ((pm_context *)context)->progress;
}

EXPORT void pm_context_release(void *context) { free(context); }

EXPORT int pm_context_copy_error(void *context, uint8_t *destination, uint64_t capacity, uint64_t *required_length)
{
    const char *text = context == NULL ? "" : ((pm_context *)context)->error;
    uint64_t length = (uint64_t)strlen(text) + 1;
    if (required_length != NULL) *required_length = length;
    if (destination != NULL && capacity > 0)
    {
        uint64_t count = length < capacity ? length : capacity;
        memcpy(destination, text, (size_t)count);
        destination[count - 1] = '\0';
    }
    return PM_SUCCESS;
}

static pm_mesh *mesh_alloc(uint64_t vertex_count, uint64_t triangle_count)
{
    pm_mesh *mesh = calloc(1, sizeof(pm_mesh));
    if (mesh == NULL) return NULL;
    mesh->vertex_count = vertex_count;
    mesh->triangle_count = triangle_count;
    mesh->xyz = malloc((size_t)(vertex_count * 3 + 1) * sizeof(double));
    mesh->indices = malloc((size_t)(triangle_count * 3 + 1) * sizeof(uint32_t));
    if (mesh->xyz == NULL || mesh->indices == NULL)
    {
        free(mesh->xyz);
        free(mesh->indices);
        free(mesh);
        return NULL;
    }
    return mesh;
}

EXPORT void pm_mesh_release(void *mesh)
{
    pm_mesh *m = mesh;
    if (m == NULL) return;
    free(m->xyz);
    free(m->indices);
    free(m);
}

EXPORT int pm_mesh_create_f64(void *context, const double *xyz, uint64_t vertex_count, const uint32_t *triangle_indices,
                              uint64_t triangle_count, int ingest_policy, pm_mesh_ingest_result *ingest_result, void **mesh)
{
    (void)ingest_policy;
    if (mesh == NULL || (vertex_count > 0 && xyz == NULL) || (triangle_count > 0 && triangle_indices == NULL))
        return set_error(context, PM_INVALID_ARGUMENT, "mesh arguments missing");
    for (uint64_t i = 0; i < triangle_count * 3; i++)
        if (triangle_indices[i] >= vertex_count)
            return set_error(context, PM_INVALID_ARGUMENT, "triangle index out of range");
    pm_mesh *m = mesh_alloc(vertex_count, triangle_count);
    if (m == NULL) return set_error(context, PM_ALLOCATION_FAILED, "out of memory");
    memcpy(m->xyz, xyz, (size_t)(vertex_count * 3) * sizeof(double));
    memcpy(m->indices, triangle_indices, (size_t)(triangle_count * 3) * sizeof(uint32_t));
    if (ingest_result != NULL) ingest_result->merged_vertex_count = 0;
    *mesh = m;
    return PM_SUCCESS;
}

static void bounds(const pm_mesh *m, double lo[3], double hi[3])
{
    for (int a = 0; a < 3; a++) { lo[a] = 1e300; hi[a] = -1e300; }
    for (uint64_t i = 0; i < m->vertex_count; i++)
        for (int a = 0; a < 3; a++)
        {
            double v = m->xyz[i * 3 + a];
            if (v < lo[a]) lo[a] = v;
            if (v > hi[a]) hi[a] = v;
        }
}

static int overlaps(const pm_mesh *a, const pm_mesh *b)
{
    double alo[3], ahi[3], blo[3], bhi[3];
    bounds(a, alo, ahi);
    bounds(b, blo, bhi);
    for (int k = 0; k < 3; k++)
        if (ahi[k] <= blo[k] || bhi[k] <= alo[k]) return 0;
    return 1;
}

static pm_mesh *concatenate(pm_mesh *const *meshes, uint64_t count)
{
    uint64_t vertices = 0, triangles = 0;
    for (uint64_t i = 0; i < count; i++) { vertices += meshes[i]->vertex_count; triangles += meshes[i]->triangle_count; }
    pm_mesh *out = mesh_alloc(vertices, triangles);
    if (out == NULL) return NULL;
    uint64_t v = 0, t = 0;
    for (uint64_t i = 0; i < count; i++)
    {
        const pm_mesh *m = meshes[i];
        memcpy(out->xyz + v * 3, m->xyz, (size_t)(m->vertex_count * 3) * sizeof(double));
        for (uint64_t k = 0; k < m->triangle_count * 3; k++) out->indices[t * 3 + k] = (uint32_t)(m->indices[k] + v);
        v += m->vertex_count;
        t += m->triangle_count;
    }
    return out;
}

EXPORT int pm_boolean_many(void *context, int operation, void **operands, uint64_t operand_count, void **result)
{
    pm_context *c = context;
    pm_mesh *const *meshes = (pm_mesh *const *)operands;
    if (c == NULL || result == NULL || operands == NULL || operand_count == 0)
        return set_error(c, PM_INVALID_ARGUMENT, "boolean arguments missing");
    for (uint64_t i = 0; i < operand_count; i++)
        if (meshes[i] == NULL) return set_error(c, PM_INVALID_ARGUMENT, "operand missing");
    if (c->cancel_requested) return set_error(c, PM_CANCELLED, "cancelled");
    pm_mesh *out = NULL;
    switch (operation)
    {
    case PM_UNION:
        out = concatenate(meshes, operand_count);
        break;
    case PM_DIFFERENCE:
        for (uint64_t i = 1; i < operand_count; i++)
            if (overlaps(meshes[0], meshes[i]))
                return set_error(c, PM_UNSUPPORTED, "stand-in library: difference with an overlapping cutter is not supported");
        out = concatenate(meshes, 1);
        break;
    case PM_INTERSECTION:
        for (uint64_t i = 0; i < operand_count && out == NULL; i++)
            for (uint64_t k = i + 1; k < operand_count && out == NULL; k++)
                if (!overlaps(meshes[i], meshes[k])) out = mesh_alloc(0, 0);
        if (out == NULL)
            return set_error(c, PM_UNSUPPORTED, "stand-in library: intersection of overlapping operands is not supported");
        break;
    default:
        return set_error(c, PM_INVALID_ARGUMENT, "unknown boolean operation");
    }
    if (out == NULL) return set_error(c, PM_ALLOCATION_FAILED, "out of memory");
    c->progress = 1.0;
    *result = out;
    return PM_SUCCESS;
}

EXPORT int pm_mesh_get_counts(void *mesh, uint64_t *vertex_count, uint64_t *triangle_count)
{
    const pm_mesh *m = mesh;
    if (m == NULL || vertex_count == NULL || triangle_count == NULL) return PM_INVALID_ARGUMENT;
    *vertex_count = m->vertex_count;
    *triangle_count = m->triangle_count;
    return PM_SUCCESS;
}

EXPORT int pm_mesh_copy_f64(void *mesh, double *xyz, uint64_t xyz_capacity, uint32_t *triangle_indices, uint64_t index_capacity)
{
    const pm_mesh *m = mesh;
    if (m == NULL || xyz_capacity < m->vertex_count * 3 || index_capacity < m->triangle_count * 3) return PM_INVALID_ARGUMENT;
    if (m->vertex_count > 0) memcpy(xyz, m->xyz, (size_t)(m->vertex_count * 3) * sizeof(double));
    if (m->triangle_count > 0) memcpy(triangle_indices, m->indices, (size_t)(m->triangle_count * 3) * sizeof(uint32_t));
    return PM_SUCCESS;
}
