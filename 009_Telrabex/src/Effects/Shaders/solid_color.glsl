// SolidColorEffect and VertexColorEffect (solid color): the StandardEffect pipeline layout without lights;
// POSITION_ONLY / POSITION_TEXTURE select the vertex inputs, the fragment part outputs the material (or pushed) color.
#include "StandardEffectShader/spv/standard_scene.glsl"

#ifdef VERTEX
layout(std430, set = 2, binding = 0) readonly buffer WorldMatrices
{
    mat4 worldMatrices[];
};

layout(push_constant) uniform VertexPushConstants
{
    int matrixIndex;
} pushConstants;

layout(location = 0) in vec3 inPosition;
#ifdef POSITION_TEXTURE
layout(location = 1) in vec2 inTextureCoordinate;
layout(location = 2) out vec2 outTextureCoordinate;
#endif

void main()
{
#ifdef POSITION_TEXTURE
    outTextureCoordinate = inTextureCoordinate;
#endif
    gl_Position = scene.viewProjection * (worldMatrices[pushConstants.matrixIndex] * vec4(inPosition, 1.0));
}
#endif

#ifdef FRAGMENT
layout(location = 0) out vec4 outColor;

#ifdef PUSHED_COLOR
layout(push_constant) uniform FragmentPushConstants
{
    layout(offset = 16) vec4 color;
} pushConstants;

void main()
{
    outColor = pushConstants.color;
}
#else
struct Material // StandardEffect.MaterialBlockData
{
    vec4  diffuseColor;
    vec3  specularColor;
    float specularPower;
    vec3  emissiveColor;
    float alphaClipThreshold;
    int   isTwoSided;
    int   isSolidColor;
    int   isSingleInstanceColor;
    int   reservedPadding;
};

layout(std430, set = 3, binding = 0) readonly buffer Materials
{
    Material materials[];
};

layout(push_constant) uniform FragmentPushConstants
{
    layout(offset = 4) int materialIndex;
} pushConstants;

#ifdef TEXTURED
layout(constant_id = 0) const int IsTextured = 1;
layout(set = 3, binding = 1) uniform sampler2D diffuseTexture;
layout(location = 2) in vec2 inTextureCoordinate;
#endif

void main()
{
    Material material = materials[abs(pushConstants.materialIndex)];
    vec4 color = material.diffuseColor;
#ifdef TEXTURED
    if (IsTextured != 0)
    {
        vec4 textureColor = texture(diffuseTexture, inTextureCoordinate);
        if (textureColor.a < material.alphaClipThreshold)
            discard;
        color *= textureColor;
    }
#endif
#ifdef PRIMITIVE_ID
    // PrimitiveIdMaterial: its AddedColor (the diffuse color) plus the triangle index in the red, green and blue bytes
    color += vec4(float(gl_PrimitiveID & 255), float((gl_PrimitiveID >> 8) & 255), float((gl_PrimitiveID >> 16) & 255), 0.0) / 255.0;
#endif
    outColor = color;
}
#endif
#endif
