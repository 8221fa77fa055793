// Set 0: the scene data that SceneView uploads (Scene.ObjectConstants, 304 bytes, std140).
layout(set = 0, binding = 0) uniform SceneData
{
    mat4  viewProjection;         // 0
    vec3  cameraPosition;         // 64
    vec2  viewSize;               // 80
    float dpiScale;               // 88
    float supersamplingFactor;    // 92
    vec3  ambientColor;           // 96
    int   directionalLightsStart; // 108
    int   directionalLightsCount; // 112
    int   pointLightsStart;       // 116
    int   pointLightsCount;       // 120
    int   spotLightsStart;        // 124
    int   spotLightsCount;        // 128
    float nearPlaneDistance;      // 132
    float farPlaneDistance;       // 136
    int   shadowLightIndex;       // 140
    int   shadowSamplesCount;     // 144
    float shadowNormalBias;       // 148
    float shadowConstantBias;     // 152
    float shadowBlockerSearchRadius; // 156
    float shadowLightSize;        // 160
    float shadowBlurRadius;       // 164
    float shadowLightZNear;       // 168
    float shadowLightZFar;        // 172
    mat4  lightViewProjection;    // 176
    mat4  lightViewProjectionInverse; // 240
} scene;
