#version 450
#extension GL_GOOGLE_include_directive : require
#define VERTEX
#define POSITION_TEXTURE
#include "solid_color.glsl"
