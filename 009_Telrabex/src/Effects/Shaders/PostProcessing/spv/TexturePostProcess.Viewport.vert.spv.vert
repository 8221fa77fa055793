#version 450
// Viewport post process: the viewport quad (PositionTexture, normalized device coordinates with Y up) is drawn with a flipped viewport.
layout(location = 0) in vec3 inPosition;
layout(location = 1) in vec2 inTextureCoordinate;
layout(location = 0) out vec2 outTextureCoordinate;

void main()
{
    outTextureCoordinate = inTextureCoordinate;
    gl_Position = vec4(inPosition.xy, 0.0, 1.0);
}
