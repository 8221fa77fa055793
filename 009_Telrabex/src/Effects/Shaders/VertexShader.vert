#version 450
#extension GL_GOOGLE_include_directive : require
#include "StandardEffectShader/spv/standard_vertex.glsl"
