/*
 * Stand-in for the native brinelor_display_mesh library (mesh simplifying), which the first
 * commit lacks. It exports the one function Brinelor.Desktop.Workspace calls and does no
 * simplifying: it writes the mesh it is given unchanged as the display mesh and reports a
 * measured error of 0.
 *
 * Output file: uint32 magic 0x34444F4C, int32 vertex count, int32 index count, then the
 * vertices as raw 64-byte records and the indices as int32, all little-endian as in memory.
 * Return codes: 0 written, 1 invalid input or output that could not be written.
 */
#include <stdint.h>
#include <stdio.h>

#define VERTEX_BYTES 64

#if defined(_WIN32)
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

EXPORT int pp_display_simplify(
    const void *vertices,
    uint32_t vertex_count,
    const int32_t *indices,
    uint32_t index_count,
    uint32_t target_triangles,
    float maximum_error,
    const char *output_path,
    float *measured_error)
{
    (void)target_triangles;
    (void)maximum_error;
    if (vertices == NULL || indices == NULL || output_path == NULL || measured_error == NULL
        || vertex_count < 3 || index_count < 3 || index_count % 3 != 0
        || vertex_count > INT32_MAX || index_count > INT32_MAX)
    {
        return 1;
    }
    for (uint32_t i = 0; i < index_count; i++)
    {
        if (indices[i] < 0 || (uint32_t)indices[i] >= vertex_count)
        {
            return 1;
        }
    }
    FILE *file = fopen(output_path, "wb");
    if (file == NULL)
    {
        return 1;
    }
    uint32_t magic = 0x34444F4Cu;
    int32_t counts[2] = { (int32_t)vertex_count, (int32_t)index_count };
    int ok = fwrite(&magic, sizeof magic, 1, file) == 1
        && fwrite(counts, sizeof counts, 1, file) == 1
        && fwrite(vertices, VERTEX_BYTES, vertex_count, file) == vertex_count
        && fwrite(indices, sizeof(int32_t), index_count, file) == index_count;
    if (fclose(file) != 0 || !ok)
    {
        remove(output_path);
        return 1;
    }
    *measured_error = 0.0f;
    return 0;
}
