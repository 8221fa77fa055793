#version 450
// Full-screen post process: the shared quad (PositionTexture, -1..1 with Y up) is drawn without a flipped viewport, so Y is flipped here.
layout(location = 0) in vec3 inPosition;
layout(location = 1) in vec2 inTextureCoordinate;
layout(location = 0) out vec2 outTextureCoordinate;

void main()
{
    outTextureCoordinate = inTextureCoordinate;
    gl_Position = vec4(inPosition.x, -inPosition.y, 0.0, 1.0);
}
