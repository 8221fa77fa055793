#version 450
#extension GL_GOOGLE_include_directive : require
#define VERTEX
#define POSITION_ONLY
#include "solid_color.glsl"
