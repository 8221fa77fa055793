/*
 * Stand-in for the native brinelor_manifold library (Manifold mesh booleans, C ABI v1), which the
 * first commit lacks. It exports exactly the functions TorviNia.Native.Manifold.NativeMethods
 * (part 023) calls and hands every boolean to CGAL's Polygon Mesh Processing corefinement (Debian's
 * libcgal-dev), on exact-construction meshes so chained booleans stay exact:
 *   - a mesh is taken in as a polygon soup whose equal points are merged, and must come out closed;
 *   - union, difference (the first operand less all later ones) and intersection fold the
 *     operands left to right; results are handed back as double positions and triangle indices;
 *   - like Manifold's own topology cleanup, a result is rounded to doubles and its edges shorter than
 *     0.5 um collapsed and its near-flat slivers flipped, so nearly coincident operand faces leave no
 *     slivers that the managed side's weld (0.25 um) and degenerate-triangle drop would open.
 *   - an operand with exactly the faces of the result so far adds nothing to a union or an
 *     intersection (A ∪ A = A ∩ A = A) and is passed over: corefining a mesh with its own copy, every
 *     face coincident with one of its own, takes CGAL minutes;
 *   - CGAL's own assertions are off (CGAL_NDEBUG), as in a release build, which makes corefinement
 *     about three times faster.
 * Progress runs from 0 to 1 over the folded steps; a cancel request is checked before and during
 * each step and makes the boolean return PM_CANCELLED. Status codes match the managed PmStatus enum.
 */
#define CGAL_NDEBUG
#include <CGAL/Exact_predicates_exact_constructions_kernel.h>
#include <CGAL/Surface_mesh.h>
#include <CGAL/Polygon_mesh_processing/corefinement.h>
#include <CGAL/Polygon_mesh_processing/repair_polygon_soup.h>
#include <CGAL/Polygon_mesh_processing/repair_degeneracies.h>
#include <CGAL/Polygon_mesh_processing/orient_polygon_soup.h>
#include <CGAL/Polygon_mesh_processing/polygon_soup_to_polygon_mesh.h>
#include <algorithm>
#include <array>
#include <atomic>
#include <cstdint>
#include <cstring>
#include <new>
#include <string>
#include <vector>

#define EXPORT extern "C" __attribute__((visibility("default")))

namespace PMP = CGAL::Polygon_mesh_processing;
typedef CGAL::Exact_predicates_exact_constructions_kernel Kernel;
typedef CGAL::Surface_mesh<Kernel::Point_3> Mesh;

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

struct pm_mesh_ingest_result { uint64_t merged_vertex_count; };

struct pm_context
{
    std::atomic<int> cancel_requested{0};
    std::atomic<double> progress{0.0};
    std::string error;
};

struct pm_mesh { Mesh mesh; };

struct cancelled {};

// Reports progress within one folded step and stops the corefinement when a cancel is asked for.
struct Visitor : PMP::Corefinement::Default_visitor<Mesh>
{
    pm_context *context;
    double step, steps;
    void check() const { if (context->cancel_requested) throw cancelled(); }
    void progress_filtering_intersections(double d) const { context->progress = (step + d) / steps; check(); }
    void triangulating_faces_step() const { check(); }
    void intersection_of_coplanar_faces_step() const { check(); }
    void edge_face_intersections_step() const { check(); }
};

// The mesh's triangles as point triples, each turned to start at its least point (keeping its
// orientation), sorted: two meshes with the same list bound the same solid.
static std::vector<std::array<Kernel::Point_3, 3>> sorted_faces(const Mesh &mesh)
{
    std::vector<std::array<Kernel::Point_3, 3>> faces;
    faces.reserve(mesh.number_of_faces());
    for (Mesh::Face_index f : mesh.faces())
    {
        std::array<Kernel::Point_3, 3> t;
        int k = 0;
        for (Mesh::Vertex_index v : CGAL::vertices_around_face(mesh.halfedge(f), mesh))
            if (k < 3) t[k++] = mesh.point(v);
        std::rotate(t.begin(), std::min_element(t.begin(), t.end()), t.end());
        faces.push_back(t);
    }
    std::sort(faces.begin(), faces.end());
    return faces;
}

static bool same_faces(const Mesh &a, const Mesh &b)
{
    return a.number_of_faces() == b.number_of_faces() && a.number_of_vertices() == b.number_of_vertices()
        && sorted_faces(a) == sorted_faces(b);
}

static int fail(pm_context *context, int status, const char *text)
{
    if (context != nullptr) context->error = text;
    return status;
}

EXPORT uint32_t pm_abi_version(void) { return 1u; }

EXPORT int pm_context_create(void **context)
{
    if (context == nullptr) return PM_INVALID_ARGUMENT;
    *context = new (std::nothrow) pm_context();
    return *context == nullptr ? PM_ALLOCATION_FAILED : PM_SUCCESS;
}

EXPORT void pm_context_request_cancel(void *context)
{
    if (context != nullptr) static_cast<pm_context *>(context)->cancel_requested = 1;
}

EXPORT double pm_context_progress(void *context)
{
    return context == nullptr ? 0.0 : static_cast<pm_context *>(context)->progress.load();
}

EXPORT void pm_context_release(void *context) { delete static_cast<pm_context *>(context); }

EXPORT int pm_context_copy_error(void *context, uint8_t *destination, uint64_t capacity, uint64_t *required_length)
{
    const char *text = context == nullptr ? "" : static_cast<pm_context *>(context)->error.c_str();
    uint64_t length = std::strlen(text) + 1;
    if (required_length != nullptr) *required_length = length;
    if (destination != nullptr && capacity > 0)
    {
        uint64_t count = length < capacity ? length : capacity;
        std::memcpy(destination, text, count);
        destination[count - 1] = '\0';
    }
    return PM_SUCCESS;
}

EXPORT void pm_mesh_release(void *mesh) { delete static_cast<pm_mesh *>(mesh); }

EXPORT int pm_mesh_create_f64(void *context, const double *xyz, uint64_t vertex_count, const uint32_t *triangle_indices,
                              uint64_t triangle_count, int ingest_policy, pm_mesh_ingest_result *ingest_result, void **mesh)
{
    pm_context *c = static_cast<pm_context *>(context);
    (void)ingest_policy; // the one policy (TryManifoldMerge): equal points are merged
    if (mesh == nullptr || (vertex_count > 0 && xyz == nullptr) || (triangle_count > 0 && triangle_indices == nullptr))
        return fail(c, PM_INVALID_ARGUMENT, "mesh arguments missing");
    try
    {
        std::vector<Kernel::Point_3> points;
        points.reserve(vertex_count);
        for (uint64_t i = 0; i < vertex_count; i++) points.emplace_back(xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2]);
        std::vector<std::vector<std::size_t>> triangles(triangle_count);
        for (uint64_t t = 0; t < triangle_count; t++)
            for (int k = 0; k < 3; k++)
            {
                if (triangle_indices[t * 3 + k] >= vertex_count) return fail(c, PM_INVALID_ARGUMENT, "triangle index out of range");
                triangles[t].push_back(triangle_indices[t * 3 + k]);
            }
        PMP::repair_polygon_soup(points, triangles);
        PMP::orient_polygon_soup(points, triangles);
        pm_mesh *m = new pm_mesh();
        PMP::polygon_soup_to_polygon_mesh(points, triangles, m->mesh);
        if (!CGAL::is_closed(m->mesh))
        {
            delete m;
            return fail(c, PM_INVALID_ARGUMENT, "mesh is not closed");
        }
        if (ingest_result != nullptr)
            ingest_result->merged_vertex_count = vertex_count - std::min<uint64_t>(vertex_count, m->mesh.number_of_vertices());
        *mesh = m;
        return PM_SUCCESS;
    }
    catch (const std::bad_alloc &) { return fail(c, PM_ALLOCATION_FAILED, "out of memory"); }
    catch (const std::exception &e) { return fail(c, PM_NUMERICAL_FAILURE, e.what()); }
}

EXPORT int pm_boolean_many(void *context, int operation, void **operands, uint64_t operand_count, void **result)
{
    pm_context *c = static_cast<pm_context *>(context);
    if (c == nullptr || result == nullptr || operands == nullptr || operand_count == 0)
        return fail(c, PM_INVALID_ARGUMENT, "boolean arguments missing");
    if (operation < PM_UNION || operation > PM_INTERSECTION) return fail(c, PM_INVALID_ARGUMENT, "unknown boolean operation");
    for (uint64_t i = 0; i < operand_count; i++)
        if (operands[i] == nullptr) return fail(c, PM_INVALID_ARGUMENT, "operand missing");
    try
    {
        // Corefinement refines both of its inputs, so it works on copies and the operands stay as given.
        Mesh current = static_cast<pm_mesh *>(operands[0])->mesh;
        Visitor visitor;
        visitor.context = c;
        visitor.steps = (double)(operand_count > 1 ? operand_count - 1 : 1);
        for (uint64_t i = 1; i < operand_count; i++)
        {
            visitor.step = (double)(i - 1);
            c->progress = visitor.step / visitor.steps;
            visitor.check();
            Mesh operand = static_cast<pm_mesh *>(operands[i])->mesh, out;
            if (operation != PM_DIFFERENCE && same_faces(current, operand)) continue;
            auto np = CGAL::parameters::visitor(visitor);
            bool done = operation == PM_UNION ? PMP::corefine_and_compute_union(current, operand, out, np)
                : operation == PM_DIFFERENCE ? PMP::corefine_and_compute_difference(current, operand, out, np)
                : PMP::corefine_and_compute_intersection(current, operand, out, np);
            if (!done) return fail(c, PM_NUMERICAL_FAILURE, "the boolean result would not be a closed manifold mesh");
            current = std::move(out);
        }
        visitor.check();
        pm_mesh *m = new pm_mesh();
        m->mesh = std::move(current);
        for (Mesh::Vertex_index v : m->mesh.vertices())
        {
            const Kernel::Point_3 &p = m->mesh.point(v);
            m->mesh.point(v) = Kernel::Point_3(CGAL::to_double(p.x()), CGAL::to_double(p.y()), CGAL::to_double(p.z()));
        }
        // A pass does not queue again a face that one of its own flips turns into a cap on the
        // flipped edge, so such a sliver can outlast it; while a pass reports faces left, the
        // cleanup runs again, at most three passes.
        for (int pass = 0; pass < 3; pass++)
            if (PMP::experimental::remove_almost_degenerate_faces(m->mesh, std::cos(CGAL_PI * 179.9 / 180), 1.0, 0.0005,
                                                                  CGAL::parameters::flip_triangle_height_threshold(0.00025)))
                break;
        m->mesh.collect_garbage();
        c->progress = 1.0;
        *result = m;
        return PM_SUCCESS;
    }
    catch (const cancelled &) { return fail(c, PM_CANCELLED, "cancelled"); }
    catch (const std::bad_alloc &) { return fail(c, PM_ALLOCATION_FAILED, "out of memory"); }
    catch (const std::exception &e) { return fail(c, PM_NUMERICAL_FAILURE, e.what()); }
}

EXPORT int pm_mesh_get_counts(void *mesh, uint64_t *vertex_count, uint64_t *triangle_count)
{
    const pm_mesh *m = static_cast<pm_mesh *>(mesh);
    if (m == nullptr || vertex_count == nullptr || triangle_count == nullptr) return PM_INVALID_ARGUMENT;
    *vertex_count = m->mesh.number_of_vertices();
    *triangle_count = m->mesh.number_of_faces();
    return PM_SUCCESS;
}

EXPORT int pm_mesh_copy_f64(void *mesh, double *xyz, uint64_t xyz_capacity, uint32_t *triangle_indices, uint64_t index_capacity)
{
    const pm_mesh *m = static_cast<pm_mesh *>(mesh);
    if (m == nullptr || xyz_capacity < m->mesh.number_of_vertices() * 3 || index_capacity < m->mesh.number_of_faces() * 3)
        return PM_INVALID_ARGUMENT;
    try
    {
        // Meshes are garbage-free here (taken in fresh or collected after a boolean), so indices run 0..n-1.
        for (Mesh::Vertex_index v : m->mesh.vertices())
            for (int a = 0; a < 3; a++) xyz[(std::size_t)v * 3 + a] = CGAL::to_double(m->mesh.point(v)[a]);
        uint64_t k = 0;
        for (Mesh::Face_index f : m->mesh.faces())
            for (Mesh::Vertex_index v : CGAL::vertices_around_face(m->mesh.halfedge(f), m->mesh))
                if (k < index_capacity) triangle_indices[k++] = (uint32_t)(std::size_t)v;
        return PM_SUCCESS;
    }
    catch (const std::exception &) { return PM_NUMERICAL_FAILURE; }
}
