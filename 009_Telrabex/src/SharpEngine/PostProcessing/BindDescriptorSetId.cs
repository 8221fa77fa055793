namespace Telrabex.SharpEngine.PostProcessing;

/// <summary>
/// Indexes of the descriptor sets that a post process binds (the order of its pipeline layout: scene set, then input texture set).
/// </summary>
internal enum BindDescriptorSetId
{
    CameraAndLights = 0,
    InputTexture = 1
}
