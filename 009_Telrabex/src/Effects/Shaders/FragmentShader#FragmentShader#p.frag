#version 450
#extension GL_GOOGLE_include_directive : require
#define FRAGMENT
#define PRIMITIVE_ID
#include "solid_color.glsl"
