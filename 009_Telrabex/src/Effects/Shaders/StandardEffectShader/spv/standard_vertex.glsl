// Vertex shader of StandardEffect: PositionNormalTexture vertices, world matrix from the scene's world matrices (set 2)
// selected by the matrix index push constant; VERTEX_COLOR passes the per-vertex color (location 3); instanced variant takes the world matrix from the instance buffer.
#include "standard_scene.glsl"

layout(std430, set = 2, binding = 0) readonly buffer WorldMatrices
{
    mat4 worldMatrices[];
};

layout(push_constant) uniform VertexPushConstants
{
    int matrixIndex;
} pushConstants;

layout(location = 0) in vec3 inPosition;
layout(location = 1) in vec3 inNormal;
layout(location = 2) in vec2 inTextureCoordinate;
#ifdef INSTANCED
layout(location = 3) in vec4 inWorldRow0;
layout(location = 4) in vec4 inWorldRow1;
layout(location = 5) in vec4 inWorldRow2;
layout(location = 6) in vec4 inWorldRow3;
layout(location = 7) in vec4 inInstanceColor;
layout(location = 3) out vec4 outInstanceColor;
#endif
#ifdef VERTEX_COLOR
layout(location = 3) in vec4 inVertexColor;
layout(location = 3) out vec4 outVertexColor;
#endif

layout(location = 0) out vec3 outWorldPosition;
layout(location = 1) out vec3 outWorldNormal;
layout(location = 2) out vec2 outTextureCoordinate;
#ifdef SHADOW
layout(location = 4) out vec4 outShadowPosition;
#endif

void main()
{
    mat4 world = worldMatrices[pushConstants.matrixIndex];
#ifdef INSTANCED
    // Matrix4x4 rows as written by the instance buffer (row vectors), the same order as the world matrices buffer.
    world = world * mat4(inWorldRow0, inWorldRow1, inWorldRow2, inWorldRow3);
    outInstanceColor = inInstanceColor;
#endif
#ifdef VERTEX_COLOR
    outVertexColor = inVertexColor;
#endif
    vec4 worldPosition = world * vec4(inPosition, 1.0);

    outWorldPosition = worldPosition.xyz;
    outWorldNormal = mat3(world) * inNormal;
    outTextureCoordinate = inTextureCoordinate;
#ifdef SHADOW
    outShadowPosition = scene.lightViewProjection * vec4(worldPosition.xyz + normalize(outWorldNormal) * scene.shadowNormalBias, 1.0);
#endif

    gl_Position = scene.viewProjection * worldPosition;
}
