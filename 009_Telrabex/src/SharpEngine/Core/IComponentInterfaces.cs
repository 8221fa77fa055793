namespace Telrabex.SharpEngine.Core;

/// <summary>The base of all engine components.</summary>
public interface IComponentBase
{
    long Id { get; }
    string? Name { get; }
    bool IsDisposed { get; }
}

/// <summary>A component that belongs to a Scene.</summary>
public interface ISceneComponent : IComponentBase
{
}

/// <summary>A component that belongs to a SceneView.</summary>
public interface ISceneViewComponent : IComponentBase
{
}

/// <summary>A component that uses a GPU device.</summary>
public interface IGpuDeviceComponent : IComponentBase
{
}

/// <summary>A scene component that is initialized when the Scene has a GPU device.</summary>
public interface IInitializedSceneComponent : IComponentBase
{
}
