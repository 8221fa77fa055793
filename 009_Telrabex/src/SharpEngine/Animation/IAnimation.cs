using System.Text;

namespace Telrabex.SharpEngine.Animation;

/// <summary>
/// Defines an animation.
/// </summary>
public interface IAnimation
{
    /// <summary>
    /// Gets the name of the animation.
    /// </summary>
    string? Name { get; }

    /// <summary>
    /// Gets a value indicating whether the animation is running.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Gets the time of the current loop iteration.
    /// </summary>
    float Time { get; }

    /// <summary>
    /// Gets the total time of the animation.
    /// </summary>
    float TotalTime { get; }

    /// <summary>
    /// Gets the progress of the current loop iteration.
    /// </summary>
    float Progress { get; }

    /// <summary>
    /// Gets the total progress of the animation.
    /// </summary>
    float TotalProgress { get; }

    /// <summary>
    /// Gets the current loop iteration.
    /// </summary>
    int LoopIteration { get; }

    /// <summary>
    /// Gets the duration of one loop iteration.
    /// </summary>
    float Duration { get; }

    /// <summary>
    /// Gets the total duration of the animation.
    /// </summary>
    float TotalDuration { get; }

    /// <summary>
    /// Gets or sets a value indicating whether the animation is looped.
    /// </summary>
    bool Loop { get; set; }

    /// <summary>
    /// Gets or sets the number of loops.
    /// </summary>
    int LoopCount { get; set; }

    /// <summary>
    /// Gets or sets the direction of the animation.
    /// </summary>
    AnimationDirections Direction { get; set; }

    /// <summary>
    /// Gets or sets the easing function.
    /// </summary>
    Func<float, float>? EasingFunction { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the animation is automatically updated.
    /// </summary>
    bool IsAutomaticallyUpdating { get; set; }

    event EventHandler? Updated;
    event EventHandler? Completed;
    event EventHandler? LoopIterationChanged;

    void Initialize();
    /// <summary>
    /// The two Update overloads differ in who supplies the elapsed time. The second overload takes
    /// it in milliseconds.
    /// </summary>
    void Update();
    void Update(float timeDifferenceMs);
    void Start();
    void Stop();
    void Seek(float time);
    void Rewind();

    void SetDuration(float duration);
    void SetDelay(float delay);
    void SetEndDelay(float endDelay);

    /// <summary>
    /// Per-element timing: elementIndex and elementsCount let one animation give each of several
    /// targets its own value, for example element 2 of 5.
    /// </summary>
    float GetDuration(object element, int elementIndex, int elementsCount);
    float GetDelay(object element, int elementIndex, int elementsCount);
    float GetEndDelay(object element, int elementIndex, int elementsCount);

    void SetEasingFunctionToAllKeyframes(Func<float, float>? easingFunction);

    string GetInfoText(bool showKeyframes = true, bool showTargets = true);
    void DumpInfo();

    /// <summary>
    /// This method takes an int because the property enums share numbers. For example, 30 is
    /// Quaternion for transformations, Color for lights and DiffuseColor for materials, so the
    /// returned name depends on the target kind.
    /// </summary>
    string GetAnimatedPropertyName(int animatedProperty);
}

/// <summary>
/// Defines an animation track that animates one property of a target.
/// </summary>
public interface IAnimationTrack
{
    /// <summary>
    /// Gets the animated property.
    /// </summary>
    int AnimatedProperty { get; }

    /// <summary>
    /// Gets the name of the animated property.
    /// </summary>
    string AnimatedPropertyName { get; }

    /// <summary>
    /// Gets the animated target.
    /// </summary>
    object? Target { get; }

    /// <summary>
    /// Gets the duration of the track.
    /// </summary>
    float Duration { get; }

    void UpdateAnimatedProperty(float time);
    void ApplyTemporalScalingAndDelays(float scaleFactor, float startDelay, float endDelay);
    void AddKeyframeInfoText(StringBuilder sb);
}
