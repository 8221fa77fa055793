// Fragment shader of StandardEffect: ambient, directional, point and spot lights (set 1) on the material (set 3)
// selected by the material index push constant (negative for a back-face material).
// TEXTURED adds the diffuse texture (set 3, binding 1); SHADOW adds the shadow depth map (the binding after it).
#include "standard_scene.glsl"

struct Light // Scene.LightData, 80 bytes
{
    vec3  position;    // 0
    float spotPhi;     // 12 (cosine of the outer cone half angle; 0 for other lights)
    vec3  direction;   // 16
    float spotTheta;   // 28 (cosine of the inner cone half angle)
    vec3  color;       // 32
    float spotFallOff; // 44
    vec3  specularColor; // 48
    float padding;     // 60
    vec3  attenuation; // 64
    float range;       // 76
};

layout(std430, set = 1, binding = 0) readonly buffer AllLights
{
    Light lights[];
};

struct Material // StandardEffect.MaterialBlockData, 64 bytes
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

#ifdef TEXTURED
layout(constant_id = 0) const int IsTextured = 1;
layout(set = 3, binding = 1) uniform sampler2D diffuseTexture;
#define SHADOW_BINDING 2
#else
#define SHADOW_BINDING 1
#endif

#ifdef SHADOW
layout(set = 3, binding = SHADOW_BINDING) uniform sampler2D shadowDepthTexture;
layout(location = 4) in vec4 inShadowPosition;
#endif

layout(push_constant) uniform FragmentPushConstants
{
    layout(offset = 4) int materialIndex;
} pushConstants;

layout(location = 0) in vec3 inWorldPosition;
layout(location = 1) in vec3 inWorldNormal;
layout(location = 2) in vec2 inTextureCoordinate;
#ifdef INSTANCED
layout(location = 3) in vec4 inInstanceColor;
#endif
#ifdef VERTEX_COLOR
layout(location = 3) in vec4 inVertexColor;
#endif

layout(location = 0) out vec4 outColor;

void addLight(Light light, vec3 toLight, float factor, vec3 normal, vec3 toCamera, Material material, inout vec3 diffuse, inout vec3 specular)
{
    float diffuseFactor = max(dot(normal, toLight), 0.0) * factor;
    diffuse += light.color * diffuseFactor;

    if (material.specularPower > 0.0 && diffuseFactor > 0.0)
    {
        vec3 halfVector = normalize(toLight + toCamera);
        specular += light.specularColor * pow(max(dot(normal, halfVector), 0.0), material.specularPower) * factor;
    }
}

float attenuate(Light light, float distanceToLight)
{
    if (light.range > 0.0 && distanceToLight > light.range)
        return 0.0;

    float attenuation = light.attenuation.x + light.attenuation.y * distanceToLight + light.attenuation.z * distanceToLight * distanceToLight;
    return attenuation > 0.0 ? 1.0 / attenuation : 1.0;
}

#ifdef SHADOW
float shadowFactor()
{
    vec3 shadowPosition = inShadowPosition.xyz / inShadowPosition.w;
    vec2 uv = shadowPosition.xy * 0.5 + 0.5;

    if (uv.x < 0.0 || uv.x > 1.0 || uv.y < 0.0 || uv.y > 1.0 || shadowPosition.z > 1.0)
        return 1.0;

    float shadowDepth = texture(shadowDepthTexture, uv).r;
    return (shadowPosition.z - scene.shadowConstantBias) > shadowDepth ? 0.0 : 1.0;
}
#endif

void main()
{
    int materialIndex = pushConstants.materialIndex;
    bool isBackFaceMaterial = materialIndex < 0;
    Material material = materials[abs(materialIndex)];

    vec4 diffuseColor = material.diffuseColor;

#ifdef INSTANCED
    if (material.isSingleInstanceColor == 0)
        diffuseColor = inInstanceColor;
#endif

#ifdef VERTEX_COLOR
    diffuseColor = inVertexColor;
#endif

#ifdef TEXTURED
    if (IsTextured != 0)
    {
        vec4 textureColor = texture(diffuseTexture, inTextureCoordinate);
        if (textureColor.a < material.alphaClipThreshold)
            discard;

        diffuseColor = textureColor * diffuseColor;
    }
#endif

    if (material.isSolidColor != 0)
    {
        outColor = diffuseColor;
        return;
    }

    vec3 normal = normalize(inWorldNormal);
    if (isBackFaceMaterial || (material.isTwoSided != 0 && !gl_FrontFacing))
        normal = -normal;

    vec3 toCamera = normalize(scene.cameraPosition - inWorldPosition);

    vec3 diffuse = scene.ambientColor;
    vec3 specular = vec3(0.0);

    for (int i = scene.directionalLightsStart; i < scene.directionalLightsStart + scene.directionalLightsCount; i++)
    {
        float factor = 1.0;
#ifdef SHADOW
        if (i == scene.shadowLightIndex)
            factor = shadowFactor();
#endif
        addLight(lights[i], -lights[i].direction, factor, normal, toCamera, material, diffuse, specular);
    }

    for (int i = scene.pointLightsStart; i < scene.pointLightsStart + scene.pointLightsCount; i++)
    {
        vec3 toLight = lights[i].position - inWorldPosition;
        float distanceToLight = length(toLight);
        addLight(lights[i], toLight / max(distanceToLight, 1e-6), attenuate(lights[i], distanceToLight), normal, toCamera, material, diffuse, specular);
    }

    for (int i = scene.spotLightsStart; i < scene.spotLightsStart + scene.spotLightsCount; i++)
    {
        vec3 toLight = lights[i].position - inWorldPosition;
        float distanceToLight = length(toLight);
        toLight /= max(distanceToLight, 1e-6);

        float cosAngle = dot(-toLight, lights[i].direction);
        float spot = clamp((cosAngle - lights[i].spotPhi) / max(lights[i].spotTheta - lights[i].spotPhi, 1e-6), 0.0, 1.0);
        float factor = pow(spot, lights[i].spotFallOff) * attenuate(lights[i], distanceToLight);
#ifdef SHADOW
        if (i == scene.shadowLightIndex)
            factor *= shadowFactor();
#endif
        addLight(lights[i], toLight, factor, normal, toCamera, material, diffuse, specular);
    }

    vec3 color = diffuseColor.rgb * diffuse + material.specularColor * specular * diffuseColor.a + material.emissiveColor;
    outColor = vec4(color, diffuseColor.a);
}
