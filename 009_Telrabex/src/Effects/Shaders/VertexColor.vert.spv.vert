#version 450
#extension GL_GOOGLE_include_directive : require
#define VERTEX_COLOR
#include "StandardEffectShader/spv/standard_vertex.glsl"
