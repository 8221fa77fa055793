/*
 * Builds keyframe animations of translation, scale and rotation for one or more scene nodes,
 * holding per-property lists of float keyframe definitions until the animation initializes. The
 * public Set, Add...Keyframe and SetInitial... calls all pass through the private AddKeyframe or
 * SetInitialValue, which first call CheckAnimatedProperty so that one animation refuses to mix
 * Euler angles with quaternion components. When OnInitialize runs, each target node gets a
 * StandardTransform or StandardQuaternionTransform that is found, converted or newly attached.
 * Each target then gets one FloatKeyframesTrack per animated property, whose setter writes into
 * that transform through the lookup tables of setter and getter delegates. In quaternion mode the
 * four component tracks can then be merged into a single QuaternionKeyframesTrack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Animation;

/// <summary>
/// Configuration must happen before the animation runs: the keyframe, initial value and easing
/// entry points all call CheckIsRunning first. Keyframe definitions are shared by all targets, so
/// per-target differences come only from value functions that receive the node, its index and the
/// target count.
/// </summary>
public class TransformationAnimation : SceneNodeTargetsAnimation
{
    /// <summary>
    /// When false, a transform attached by SetNodeTransformation is combined with the node's
    /// existing transform in a new TransformGroup; when true the new transform replaces the
    /// existing one.
    /// </summary>
    private bool _replaceExitingTransform;
    /// <summary>
    /// Keyframe definitions per animated property, in the order they were added. AddKeyframe fills
    /// it and both initialize paths read it once for every target, so one list serves all targets.
    /// </summary>
    private Dictionary<TransformationAnimatedProperties, List<KeyframeInfo<float>>> _animatedProperties;
    /// <summary>
    /// Null until CheckAnimatedProperty first sees a rotation property, which then fixes it to
    /// false for Euler axes or true for quaternion components. The public getter reports null as
    /// false, so animations without rotation take the Euler path.
    /// </summary>
    private bool? _useQuaternionsRotation;

    /// <summary>
    /// Read only by GetStandardTransform and GetStandardQuaternionTransform. When true, a lone
    /// translate, scale or axis-angle transform (and, in quaternion mode, a StandardTransform) is
    /// replaced by an equivalent standard transform instead of having a new one attached beside it.
    /// Defaults to true.
    /// </summary>
    public bool ConvertOtherTransformationsToStandardTransform { get { return _convertOtherTransformationsToStandardTransform; } set { _convertOtherTransformationsToStandardTransform = value; } }

    public bool ReplaceExitingTransform { get { return _replaceExitingTransform; } set { _replaceExitingTransform = value; } }

    /// <summary>
    /// When set, this pivot is written to every target's standard transform. When null,
    /// RenderedNode targets get their center position and other nodes keep the transform's own
    /// pivot.
    /// </summary>
    public Vector3? PivotPoint { get; set; }
    /// <summary>
    /// Writing this property overrides the mode that CheckAnimatedProperty inferred. It also
    /// decides which kind of rotation property later calls must match, because both share the same
    /// field.
    /// </summary>
    public bool UseQuaternionsRotation { get { return _useQuaternionsRotation ?? false; }
                                  set { _useQuaternionsRotation = value; } }

    private bool _convertOtherTransformationsToStandardTransform = true;

    /// <summary>
    /// Setters for the Euler path: each track writes its animated value into the target's
    /// StandardTransform through the entry for its property. Scale writes one value to all three
    /// axes. Quaternion components have no entry here.
    /// </summary>
    private readonly Dictionary<TransformationAnimatedProperties, Action<StandardTransform, float>> _transformPropertyActions = new()
                                                                                            {
                                                                                                { TransformationAnimatedProperties.TranslateX, (it, v) => it.TranslateX = v },
                                                                                                { TransformationAnimatedProperties.TranslateY, (it, v) => it.TranslateY = v },
                                                                                                { TransformationAnimatedProperties.TranslateZ, (it, v) => it.TranslateZ = v },

                                                                                                { TransformationAnimatedProperties.Scale, (it, v) => { it.ScaleX = v; it.ScaleY = v; it.ScaleZ = v; } },
                                                                                                { TransformationAnimatedProperties.ScaleX, (it, v) => it.ScaleX = v },
                                                                                                { TransformationAnimatedProperties.ScaleY, (it, v) => it.ScaleY = v },
                                                                                                { TransformationAnimatedProperties.ScaleZ, (it, v) => it.ScaleZ = v },

                                                                                                { TransformationAnimatedProperties.RotateX, (it, v) => it.RotateX = v },
                                                                                                { TransformationAnimatedProperties.RotateY, (it, v) => it.RotateY = v },
                                                                                                { TransformationAnimatedProperties.RotateZ, (it, v) => it.RotateZ = v },
                                                                                            };
      

    /// <summary>
    /// Setters for the quaternion path. They match the Euler table except that RotateX/Y/Z are
    /// replaced by the four quaternion components.
    /// </summary>
    private readonly Dictionary<TransformationAnimatedProperties, Action<StandardQuaternionTransform, float>> _quaternionTransformPropertyActions = new()
                                                                                                {
                                                                                                    { TransformationAnimatedProperties.TranslateX, (it, v) => it.TranslateX = v },
                                                                                                    { TransformationAnimatedProperties.TranslateY, (it, v) => it.TranslateY = v },
                                                                                                    { TransformationAnimatedProperties.TranslateZ, (it, v) => it.TranslateZ = v },

                                                                                                    { TransformationAnimatedProperties.Scale, (it, v) => { it.ScaleX = v; it.ScaleY = v; it.ScaleZ = v; } },
                                                                                                    { TransformationAnimatedProperties.ScaleX, (it, v) => it.ScaleX = v },
                                                                                                    { TransformationAnimatedProperties.ScaleY, (it, v) => it.ScaleY = v },
                                                                                                    { TransformationAnimatedProperties.ScaleZ, (it, v) => it.ScaleZ = v },

                                                                                                    { TransformationAnimatedProperties.QuaternionX, (it, v) => it.QuaternionX = v },
                                                                                                    { TransformationAnimatedProperties.QuaternionY, (it, v) => it.QuaternionY = v },
                                                                                                    { TransformationAnimatedProperties.QuaternionZ, (it, v) => it.QuaternionZ = v },
                                                                                                    { TransformationAnimatedProperties.QuaternionW, (it, v) => it.QuaternionW = v },
                                                                                                };

    /// <summary>
    /// Initial value functions per property, set by SetInitialValue; a later call for the same
    /// property replaces the earlier function.
    /// </summary>
    private Dictionary<TransformationAnimatedProperties, Func<SceneNode, int, int, float>> _initialValueFuncs = new Dictionary<TransformationAnimatedProperties, Func<SceneNode, int, int, float>>();

    /// <summary>
    /// Getters that read the value an Euler track starts from when no initial value function exists
    /// for its property. Scale reads the mean of the three axes, so scales 1, 2 and 3 start a Scale
    /// track at 2.
    /// </summary>
    private readonly Dictionary<TransformationAnimatedProperties, Func<StandardTransform, float>> _transformPropertyFuncs = new()
                                                                               {
                                                                                   { TransformationAnimatedProperties.TranslateX, it => it.TranslateX },
                                                                                   { TransformationAnimatedProperties.TranslateY, it => it.TranslateY },
                                                                                   { TransformationAnimatedProperties.TranslateZ, it => it.TranslateZ },

                                                                                   { TransformationAnimatedProperties.Scale, it => (it.ScaleX + it.ScaleY + it.ScaleZ) / 3 },
                                                                                   { TransformationAnimatedProperties.ScaleX, it => it.ScaleX },
                                                                                   { TransformationAnimatedProperties.ScaleY, it => it.ScaleY },
                                                                                   { TransformationAnimatedProperties.ScaleZ, it => it.ScaleZ },

                                                                                   { TransformationAnimatedProperties.RotateX, it => it.RotateX },
                                                                                   { TransformationAnimatedProperties.RotateY, it => it.RotateY },
                                                                                   { TransformationAnimatedProperties.RotateZ, it => it.RotateZ },
                                                                               };

    /// <summary>
    /// Quaternion-path counterpart of the getters above, reading the four quaternion components
    /// instead of Euler angles.
    /// </summary>
    private Dictionary<TransformationAnimatedProperties, Func<StandardQuaternionTransform, float>> _quaternionTransformPropertyFuncs = new()
                                                                           {
                                                                               { TransformationAnimatedProperties.TranslateX, it => it.TranslateX },
                                                                               { TransformationAnimatedProperties.TranslateY, it => it.TranslateY },
                                                                               { TransformationAnimatedProperties.TranslateZ, it => it.TranslateZ },

                                                                               { TransformationAnimatedProperties.Scale, it => (it.ScaleX + it.ScaleY + it.ScaleZ) / 3 },
                                                                               { TransformationAnimatedProperties.ScaleX, it => it.ScaleX },
                                                                               { TransformationAnimatedProperties.ScaleY, it => it.ScaleY },
                                                                               { TransformationAnimatedProperties.ScaleZ, it => it.ScaleZ },

                                                                               { TransformationAnimatedProperties.QuaternionX, it => it.QuaternionX },
                                                                               { TransformationAnimatedProperties.QuaternionY, it => it.QuaternionY },
                                                                               { TransformationAnimatedProperties.QuaternionZ, it => it.QuaternionZ },
                                                                               { TransformationAnimatedProperties.QuaternionW, it => it.QuaternionW },
                                                                           };

    /// <summary>
    /// Identity value of each property: zero translation and rotation, unit scale and the identity
    /// quaternion (0, 0, 0, 1). Only the quaternion path reads these, to skip time-0 keyframes that
    /// would only restate a default.
    /// </summary>
    private Dictionary<TransformationAnimatedProperties, float> _standardValues = new Dictionary<TransformationAnimatedProperties, float>()
                                                                                  {
                                                                                      { TransformationAnimatedProperties.TranslateX, 0f },
                                                                                      { TransformationAnimatedProperties.TranslateY, 0f },
                                                                                      { TransformationAnimatedProperties.TranslateZ, 0f },

                                                                                      { TransformationAnimatedProperties.Scale, 1f },
                                                                                      { TransformationAnimatedProperties.ScaleX, 1f },
                                                                                      { TransformationAnimatedProperties.ScaleY, 1f },
                                                                                      { TransformationAnimatedProperties.ScaleZ, 1f },

                                                                                      { TransformationAnimatedProperties.RotateX, 0f },
                                                                                      { TransformationAnimatedProperties.RotateY, 0f },
                                                                                      { TransformationAnimatedProperties.RotateZ, 0f },

                                                                                      { TransformationAnimatedProperties.QuaternionX, 0f },
                                                                                      { TransformationAnimatedProperties.QuaternionY, 0f },
                                                                                      { TransformationAnimatedProperties.QuaternionZ, 0f },
                                                                                      { TransformationAnimatedProperties.QuaternionW, 1f },
                                                                                  };

    /// <summary>
    /// The constructor is internal, so instances are created from code within this assembly; scene
    /// and name go to the base class.
    /// </summary>
    internal TransformationAnimation(Scene scene, string name) : base(scene, name)
    {
        // Starts empty; a property gets its list on its first keyframe.
        _animatedProperties = new Dictionary<TransformationAnimatedProperties, List<KeyframeInfo<float>>>();
    }

    /// <summary>
    /// Sets the initial value of an animatedProperty when the animation is started. This method must be called before the animation is started.
    /// <para>
    /// If this method is not called, the current values of the SceneNode's StandardTransform's values are used.
    /// </para>
    /// </summary>
    /// <param name="animatedProperty">Animated property</param>
    /// <param name="initialValue">Initial value</param>
    public void SetInitialValue(TransformationAnimatedProperties animatedProperty, float initialValue)
    {
        // Wraps the constant in a function that ignores node, index and count, so every target
        // starts from the same value.
        SetInitialValue(animatedProperty, (_, _, _) => initialValue);
    }

    /// <summary>
    /// Sets the initial value to calculate initial value for animatedProperty when the animation is started. This method must be called before the animation is started.
    /// <para>
    /// If this method is not called, the current values of the SceneNode's StandardTransform's values are used.
    /// </para>
    /// </summary>
    /// <param name="animatedProperty">Animated property</param>
    /// <param name="initialValueFunc">Function that is used to calculate the animatedProperty's initial value. The Func has three parameters: targetNode, animatedTargetIndex and animatedTargetsCount.</param>
    public void SetInitialValue(TransformationAnimatedProperties animatedProperty, Func<SceneNode, int, int, float> initialValueFunc)
    {
        // Both checks run before the function is stored. An initial value for a rotation property
        // therefore fixes the rotation mode just as a keyframe would, and a mixed one throws here.
        CheckIsRunning();
        CheckAnimatedProperty(animatedProperty);

        // In the Euler path the stored function only supplies the start value of a property that
        // also has keyframes. The quaternion path can also turn it into a time-0 keyframe for a
        // property that has none.
        _initialValueFuncs[animatedProperty] = initialValueFunc;
    }

        
    /// <summary>
    /// Adds a keyframe toward propertyValue with optional duration, delay and easing but no
    /// explicit time; every timing argument left null is stored as NaN.
    /// </summary>
    public void Set(TransformationAnimatedProperties animatedProperty, float propertyValue, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        AddKeyframe(animatedProperty, propertyValue, null, null, duration, delay, easingFunction);
    }

    /// <summary>
    /// Value-function variant: the stored Value is NaN and the function, evaluated per target when
    /// the tracks are built, supplies the keyframe value.
    /// </summary>
    public void Set(TransformationAnimatedProperties animatedProperty, Func<SceneNode, int, int, float> valueFunc, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        AddKeyframe(animatedProperty, float.NaN, valueFunc, null, duration, delay, easingFunction);
    }

    /// <summary>
    /// Adds a keyframe at an explicit time; its duration and delay stay NaN.
    /// </summary>
    public void AddKeyframe(TransformationAnimatedProperties animatedProperty, float time, float propertyValue, Func<float, float>? easingFunction = null)
    {
        AddKeyframe(animatedProperty, propertyValue, null, time, null, null, easingFunction);
    }

    /// <summary>
    /// This helper and the ones below split a vector or quaternion into one call per component, so
    /// each component passes the checks on its own and gets its own list and track.
    /// </summary>
    public void SetInitialTranslate(Vector3 translateValue)
    {
        SetInitialValue(TransformationAnimatedProperties.TranslateX, translateValue.X);
        SetInitialValue(TransformationAnimatedProperties.TranslateY, translateValue.Y);
        SetInitialValue(TransformationAnimatedProperties.TranslateZ, translateValue.Z);
    }

    public void SetInitialScale(Vector3 scaleValue)
    {
        SetInitialValue(TransformationAnimatedProperties.ScaleX, scaleValue.X);
        SetInitialValue(TransformationAnimatedProperties.ScaleY, scaleValue.Y);
        SetInitialValue(TransformationAnimatedProperties.ScaleZ, scaleValue.Z);
    }
    public void SetInitialRotate(Vector3 rotateValue)
    {
        SetInitialValue(TransformationAnimatedProperties.RotateX, rotateValue.X);
        SetInitialValue(TransformationAnimatedProperties.RotateY, rotateValue.Y);
        SetInitialValue(TransformationAnimatedProperties.RotateZ, rotateValue.Z);
    }

    /// <summary>
    /// Sets all four quaternion components. This fixes the mode to quaternions, so a later Euler
    /// rotation call throws.
    /// </summary>
    public void SetInitialRotate(Quaternion rotateValue)
    {
        SetInitialValue(TransformationAnimatedProperties.QuaternionX, rotateValue.X);
        SetInitialValue(TransformationAnimatedProperties.QuaternionY, rotateValue.Y);
        SetInitialValue(TransformationAnimatedProperties.QuaternionZ, rotateValue.Z);
        SetInitialValue(TransformationAnimatedProperties.QuaternionW, rotateValue.W);
    }

    /// <summary>
    /// Adds one keyframe to each translate axis with identical timing and easing, so the axes move
    /// together.
    /// </summary>
    public void SetTranslate(Vector3 translateValue, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        AddKeyframe(TransformationAnimatedProperties.TranslateX, translateValue.X, null, null, duration, delay, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.TranslateY, translateValue.Y, null, null, duration, delay, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.TranslateZ, translateValue.Z, null, null, duration, delay, easingFunction);
    }

    public void SetScale(Vector3 scaleValue, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        AddKeyframe(TransformationAnimatedProperties.ScaleX, scaleValue.X, null, null, duration, delay, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.ScaleY, scaleValue.Y, null, null, duration, delay, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.ScaleZ, scaleValue.Z, null, null, duration, delay, easingFunction);
    }

    /// <summary>
    /// Euler rotation in the StandardTransform's Rotate properties. The first component call fixes
    /// the mode to Euler, so a later quaternion call throws.
    /// </summary>
    public void SetRotate(Vector3 rotateValue, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        AddKeyframe(TransformationAnimatedProperties.RotateX, rotateValue.X, null, null, duration, delay, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.RotateY, rotateValue.Y, null, null, duration, delay, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.RotateZ, rotateValue.Z, null, null, duration, delay, easingFunction);
    }

    /// <summary>
    /// Adds one keyframe per quaternion component with identical timing. This keeps the four lists
    /// parallel, which CreateQuaternionKeyframesTrack relies on when it merges them by index.
    /// </summary>
    public void SetRotate(Quaternion rotateValue, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        AddKeyframe(TransformationAnimatedProperties.QuaternionX, rotateValue.X, null, null, duration, delay, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.QuaternionY, rotateValue.Y, null, null, duration, delay, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.QuaternionZ, rotateValue.Z, null, null, duration, delay, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.QuaternionW, rotateValue.W, null, null, duration, delay, easingFunction);
    }

    /// <summary>
    /// The same explicit time goes to all three axes.
    /// </summary>
    public void AddTranslateKeyframe(float time, Vector3 translateValue, Func<float, float>? easingFunction = null)
    {
        AddKeyframe(TransformationAnimatedProperties.TranslateX, translateValue.X, null, time, null, null, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.TranslateY, translateValue.Y, null, time, null, null, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.TranslateZ, translateValue.Z, null, time, null, null, easingFunction);
    }

    public void AddScaleKeyframe(float time, Vector3 scaleValue, Func<float, float>? easingFunction = null)
    {
        AddKeyframe(TransformationAnimatedProperties.ScaleX, scaleValue.X, null, time, null, null, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.ScaleY, scaleValue.Y, null, time, null, null, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.ScaleZ, scaleValue.Z, null, time, null, null, easingFunction);
    }

    public void AddRotateKeyframe(float time, Vector3 rotateValue, Func<float, float>? easingFunction = null)
    {
        AddKeyframe(TransformationAnimatedProperties.RotateX, rotateValue.X, null, time, null, null, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.RotateY, rotateValue.Y, null, time, null, null, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.RotateZ, rotateValue.Z, null, time, null, null, easingFunction);
    }

    /// <summary>
    /// Giving all four components the same time keeps their keyframes aligned by index, so the
    /// merged quaternion track can take its times from the X component alone.
    /// </summary>
    public void AddRotateKeyframe(float time, Quaternion rotateValue, Func<float, float>? easingFunction = null)
    {
        AddKeyframe(TransformationAnimatedProperties.QuaternionX, rotateValue.X, null, time, null, null, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.QuaternionY, rotateValue.Y, null, time, null, null, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.QuaternionZ, rotateValue.Z, null, time, null, null, easingFunction);
        AddKeyframe(TransformationAnimatedProperties.QuaternionW, rotateValue.W, null, time, null, null, easingFunction);
    }

    /// <summary>
    /// Single sink for every keyframe. Time, delay and duration that are not given become NaN, and
    /// the value is NaN when valueFunc supplies it. Keyframes are appended without sorting or
    /// removing duplicates, so two calls at time 1 produce two keyframes at time 1.
    /// </summary>
    private void AddKeyframe(TransformationAnimatedProperties animatedProperty, 
                             float propertyValue, 
                             Func<SceneNode, int, int, float>? valueFunc = null, 
                             float? time = null, 
                             float? duration = null, 
                             float? delay = null, 
                             Func<float, float>? easingFunction = null)
    {
        // The checks run before the None test, so a running animation throws even for None, and a
        // rotation property is checked before anything is stored.
        CheckIsRunning();
        CheckAnimatedProperty(animatedProperty);

        // None is accepted and ignored; it creates no list.
        if (animatedProperty == TransformationAnimatedProperties.None)
            return;

        // The list is created on the property's first keyframe; this is what makes the property
        // animated at initialization.
        if (!_animatedProperties.TryGetValue(animatedProperty, out var keyFrames))
        {
            keyFrames = new List<KeyframeInfo<float>>();
            _animatedProperties.Add(animatedProperty, keyFrames);
        }
            
        // AnimatedProperty holds the enum as an int, the form that tracks use and
        // GetAnimatedPropertyName converts back.
        var keyframeInfo = new KeyframeInfo<float>()
                           {
                               AnimatedProperty = (int)animatedProperty,
                               Value = propertyValue,
                               Time = time ?? float.NaN,
                               Delay = delay ?? float.NaN,
                               Duration = duration ?? float.NaN,
                               EasingFunction = easingFunction
                           };

        // The stored ValueFunc receives the node as a general object, so this adapter casts it
        // back to SceneNode before calling the caller's function.
        if (valueFunc != null)
            keyframeInfo.ValueFunc = (sceneNodeObj, targetIndex, targetsCount) => valueFunc((SceneNode)sceneNodeObj, targetIndex, targetsCount);

        // Appended after any earlier keyframes of the same property.
        keyFrames.Add(keyframeInfo);

        settingsChanged = true; // Notify Animation that the settings have changed - this results in calling RestartAnimation for each ISceneNodeAnimation
    }


    /// <summary>
    /// Chooses the setup path by rotation mode: the quaternion path when UseQuaternionsRotation is
    /// true, otherwise the Euler path, including when no rotation property was animated at all.
    /// </summary>
    protected override void OnInitialize()
    {
        if (UseQuaternionsRotation)
        {
            InitializeWithQuaternions();
            return;
        }

        InitializeWithoutQuaternions();
    }

    /// <summary>
    /// For each target, this method obtains a StandardQuaternionTransform and sets its pivot, then
    /// turns initial values of properties without keyframes into time-0 keyframes. It builds one
    /// float track per property and scales those tracks by this target's delay, duration and end
    /// delay. It then merges the quaternion tracks when possible and appends the result to the
    /// animation's tracks.
    /// </summary>
    private void InitializeWithQuaternions()
    {
        int targetsCount = targets.Count;

        // Declared outside the target loop, so once one target has quaternion tracks the merge is
        // attempted for every later target; the merge returns early when a component is missing.
        bool hasQuaternionProperties = false;

        for (int i = 0; i < targetsCount; i++)
        {
            var targetNode = targets[i];

            StandardQuaternionTransform standardQuaternionTransform;
            // IsUsingExistingStandardTransform chooses between reusing or converting the node's
            // current transform and always attaching a fresh one.
            if (IsUsingExistingStandardTransform)
            {
                // This method also updates targetNode.Transform if it is not StandardQuaternionTransform
                standardQuaternionTransform = GetStandardQuaternionTransform(targetNode);
            }
            else
            {
                // create a new StandardQuaternionTransform and add it to target's Transformation or TransformationGroup
                standardQuaternionTransform = new StandardQuaternionTransform();

                // With ReplaceExitingTransform false, this wraps the node's existing transform and
                // the new one in a TransformGroup.
                SetNodeTransformation(targetNode, standardQuaternionTransform);
            }

            // Pivot precedence is the explicit PivotPoint first, then a rendered node's center;
            // other node types keep the transform's pivot unchanged.
            if (PivotPoint.HasValue)
                standardQuaternionTransform.PivotPoint = PivotPoint;
            else if (targetNode is RenderedNode renderedNode)
                standardQuaternionTransform.PivotPoint = renderedNode.GetCenterPosition();

            // If any of the properties have initial value - set them to the target node
            foreach (var keyValue in _initialValueFuncs)
            {
                // The keyframe added below goes into the shared _animatedProperties. From the
                // second target on, the property therefore already counts as keyframed and is
                // skipped, so the time-0 keyframe computed for the first target is used by all
                // targets.
                if (_animatedProperties.Any(it => it.Key == keyValue.Key))
                    continue; // the Set method was used for this animatedProperty (so there will be keyframes added - no need to add the initial value here)

                // The function is called with this target's node, index and the target count.
                var initialValue = keyValue.Value(targetNode, i, targetsCount);
                // Example: SetInitialValue(ScaleX, 1) adds nothing because 1 is the ScaleX
                // default. SetInitialValue(TranslateX, 5) on a property without keyframes adds one
                // keyframe at time 0 with value 5, which is then that property's only keyframe.
                if (!MathUtils.IsSame(initialValue, _standardValues[keyValue.Key])) // only add a keyframe if the initial value is not the same as default standard value
                    AddKeyframe(keyValue.Key, initialValue, null, 0f, null, null, null); // Add a keyframe with initial value at time 0
            }

            // Collects only this target's tracks, so the merge step and temporal scaling act per
            // target.
            var animationTracks = new List<IAnimationTrack>();

            foreach (var keyFrame in _animatedProperties)
            {
                var animatedProperty = keyFrame.Key;
                var keyFrameInfos = keyFrame.Value;

                // A property without a quaternion-path setter, such as RotateX, throws here at
                // initialization rather than when it was added. CheckAnimatedProperty keeps Euler
                // rotations out of quaternion mode unless UseQuaternionsRotation was set directly.
                if (!_quaternionTransformPropertyActions.TryGetValue(animatedProperty, out var setTransformPropertyAction))
                    throw new ArgumentException("Unknown animatedProperty " + animatedProperty);

                // create a new FloatKeyframesTrack with SetTargetPropertyAction that will update transform's property with animated float value
                var floatAnimationTrack = new FloatKeyframesTrack(this, targetNode, (int)animatedProperty)
                                          {
                                              SetTargetPropertyAction = animatedValue => setTransformPropertyAction(standardQuaternionTransform, animatedValue)
                                          };

                // currentValue holds the current value that will be animated from
                // try calculating current value - if Func is provided we ask the user to provider the correct standard value
                float currentValue = _initialValueFuncs.TryGetValue(animatedProperty, out var valueFunc)
                                         ? valueFunc(targetNode, i, targetsCount)
                                         : _quaternionTransformPropertyFuncs[animatedProperty](standardQuaternionTransform);

                // Copied into a local declared inside the loop body because the keyframe factory
                // lambda captures it, and the for-loop variable i is a single variable shared by
                // every iteration.
                int targetIndex = i;

                // The factory turns each KeyframeInfo into a Keyframe at the time
                // ConstructAnimationTrack passes in. It takes the value from the per-target
                // ValueFunc when there is one and from the stored Value otherwise.
                ConstructAnimationTrack(floatAnimationTrack,
                                        currentValue,
                                        keyFrameInfos, 
                                        (it, keyframeTime) => new Keyframe<float>(keyframeTime, 
                                                                                  it.ValueFunc?.Invoke(targetNode, targetIndex, targetsCount) ?? it.Value, 
                                                                                  it.EasingFunction));

                animationTracks.Add(floatAnimationTrack);  

                // Recorded so that the merge below runs only when some quaternion component was
                // animated.
                if (animatedProperty is TransformationAnimatedProperties.QuaternionX or
                    TransformationAnimatedProperties.QuaternionY or
                    TransformationAnimatedProperties.QuaternionZ or
                    TransformationAnimatedProperties.QuaternionW)
                {
                    hasQuaternionProperties = true;
                }
            }

            // Delay, duration and end delay are computed for this target from its index and the
            // target count, so targets can be staggered in time.
            TemporallyScaleAnimationTracks(animationTracks,
                                           GetDelay(targetNode, i, targetsCount),
                                           GetDuration(targetNode, i, targetsCount),
                                           GetEndDelay(targetNode, i, targetsCount));


            if (hasQuaternionProperties)
            {
                // By default We create a QuaternionKeyframesTrack for better Quaternion interpolation
                // The creation of QuaternionKeyframesTrack must be called after the TemporallyScaleAnimationTracks has been called 
                // because it uses the Keyframe.Time for creating the y, z, w rotation keyframes
                CreateQuaternionKeyframesTrack(animationTracks);
            }

            // The local list shadows the field of the same name, hence the this. prefix; only this
            // target's tracks are appended.
            this.animationTracks.AddRange(animationTracks);
        }
    }

    /// <summary>
    /// Merges the QuaternionX/Y/Z/W float tracks into one QuaternionKeyframesTrack whose keyframes
    /// join the four values at each index. If a component is missing or the keyframe counts differ,
    /// the float tracks are put back and each component keeps animating separately. Example: tracks
    /// [TranslateX, QX, QY, QZ, QW] with three keyframes each become [TranslateX, Quaternion] with
    /// three quaternion keyframes.
    /// </summary>
    private void CreateQuaternionKeyframesTrack(List<IAnimationTrack> animationTracks)
    {
        // Each stays null until a track of its component is found.
        FloatKeyframesTrack? xRotationKeyframes = null;
        FloatKeyframesTrack? yRotationKeyframes = null;
        FloatKeyframesTrack? zRotationKeyframes = null;
        FloatKeyframesTrack? wRotationKeyframes = null;

        // Note: we iterate the animationTracks from the last one to the first one
        // this is needed because we remove the animation from the list and then the index would point to the next animation track
        for (var i = animationTracks.Count - 1; i >= 0; i--)
        {
            bool animationTrackFound = false;
            var animationTrack = animationTracks[i];
            switch (animationTrack.AnimatedProperty)
            {
                case (int)TransformationAnimatedProperties.QuaternionX:
                    // The as cast yields null for a track with this property id that is not a
                    // FloatKeyframesTrack, which then fails the null check below.
                    xRotationKeyframes = animationTrack as FloatKeyframesTrack;
                    animationTrackFound = true;
                    break;
                case (int)TransformationAnimatedProperties.QuaternionY:
                    yRotationKeyframes = animationTrack as FloatKeyframesTrack;
                    animationTrackFound = true;
                    break;
                case (int)TransformationAnimatedProperties.QuaternionZ:
                    zRotationKeyframes = animationTrack as FloatKeyframesTrack;
                    animationTrackFound = true;
                    break;
                case (int)TransformationAnimatedProperties.QuaternionW:
                    wRotationKeyframes = animationTrack as FloatKeyframesTrack;
                    animationTrackFound = true;
                    break;
            }

            if (animationTrackFound)
                animationTracks.RemoveAt(i); // Remove the FloatKeyframeAnimationTracks for rotation
        }

        // Equal keyframe counts are the only alignment test here; the keyframe times themselves
        // are not compared.
        if (xRotationKeyframes == null || 
            yRotationKeyframes == null ||
            zRotationKeyframes == null ||
            wRotationKeyframes == null ||
            xRotationKeyframes.KeyframesCount != yRotationKeyframes.KeyframesCount ||
            xRotationKeyframes.KeyframesCount != zRotationKeyframes.KeyframesCount ||
            xRotationKeyframes.KeyframesCount != wRotationKeyframes.KeyframesCount)
        {
            // if the count is not the same (or if we do not have all values ) - put back the separate rotation tracks and return
            animationTracks.AddRange(new[] { xRotationKeyframes, yRotationKeyframes, zRotationKeyframes, wRotationKeyframes }.OfType<FloatKeyframesTrack>());
            // OfType drops the null entries of missing components, and the restored tracks now sit
            // at the end of the list after the remaining tracks. Example: QX with two keyframes
            // and QY with three puts all four float tracks back.
            return;
        }

        // We have all four rotation keyframe animations - we can replace them with one QuaternionKeyframesTrack

        int count = xRotationKeyframes.KeyframesCount;

        // The merged track targets the X track's node. Its setter forwards each component of the
        // interpolated quaternion to the original float setters, so the transform is written
        // exactly as the separate tracks would write it.
        var quaternionKeyframesTrack = new QuaternionKeyframesTrack(this, xRotationKeyframes.Target, TransformationAnimatedProperties.Quaternion)
                                       {
                                           SetTargetPropertyAction = quaternionValue =>
                                                                     {
                                                                         xRotationKeyframes.SetTargetPropertyAction?.Invoke(quaternionValue.X);
                                                                         yRotationKeyframes.SetTargetPropertyAction?.Invoke(quaternionValue.Y);
                                                                         zRotationKeyframes.SetTargetPropertyAction?.Invoke(quaternionValue.Z);
                                                                         wRotationKeyframes.SetTargetPropertyAction?.Invoke(quaternionValue.W);
                                                                     }
                                       };

        // Each merged keyframe takes its time from the X track and gets no easing function, so
        // easing set on the component keyframes is not used by the merged track.
        for (var kIndex = 0; kIndex < count; kIndex++)
        {
            var newKeyframe = new Keyframe<Quaternion>(
                xRotationKeyframes.Keyframes[kIndex].Time, // Assumption is that the keyframes' times are the same for all X, Y, Z, W animations
                new Quaternion(xRotationKeyframes.Keyframes[kIndex].Value, yRotationKeyframes.Keyframes[kIndex].Value, zRotationKeyframes.Keyframes[kIndex].Value, wRotationKeyframes.Keyframes[kIndex].Value),
                null);

            // Keyframes are added in index order, which preserves the order of the X track.
            quaternionKeyframesTrack.Keyframes.Add(newKeyframe);
        }

        // The merged track replaces the four removed float tracks at the end of the list.
        animationTracks.Add(quaternionKeyframesTrack);
    }

    /// <summary>
    /// Euler counterpart of InitializeWithQuaternions with the same per-target steps. Here initial
    /// values only set a track's start value and never become keyframes, so a property with an
    /// initial value but no keyframes is not animated, and there is no merge step.
    /// </summary>
    private void InitializeWithoutQuaternions()
    {
        int targetsCount = targets.Count;

        for (int i = 0; i < targetsCount; i++)
        {
            var targetNode = targets[i];

            // The transform each of this target's tracks writes to; it is captured by their setter
            // lambdas.
            StandardTransform standardTransform;
            if (IsUsingExistingStandardTransform)
            {
                // This method also updates targetNode.Transform if it is not StandardTransform
                standardTransform = GetStandardTransform(targetNode);
            }
            else
            {
                // create a new StandardTransform and add it to target's Transformation or TransformationGroup
                standardTransform = new StandardTransform();

                SetNodeTransformation(targetNode, standardTransform);
            }

            // The same pivot precedence as the quaternion path.
            if (PivotPoint.HasValue)
                standardTransform.PivotPoint = PivotPoint;
            else if (targetNode is RenderedNode renderedNode)
                standardTransform.PivotPoint = renderedNode.GetCenterPosition();


            // This target's tracks, scaled in time together and then appended.
            var animationTracks = new List<IAnimationTrack>();

            foreach (var keyFrame in _animatedProperties)
            {
                var animatedProperty = keyFrame.Key;
                var keyFrameInfos = keyFrame.Value;

                // A property without an Euler setter, such as a quaternion component, throws here
                // at initialization rather than when it was added.
                if (!_transformPropertyActions.TryGetValue(animatedProperty, out var setTransformPropertyAction))
                    throw new ArgumentException("Unknown animatedProperty " + animatedProperty);

                // create a new FloatKeyframesTrack with SetTargetPropertyAction that will update transform's property with animated float value
                var floatAnimationTrack = new FloatKeyframesTrack(this, targetNode, (int) animatedProperty)
                                          {
                                              SetTargetPropertyAction = animatedValue => setTransformPropertyAction(standardTransform, animatedValue)
                                          };

                // currentValue holds the current value that will be animated from
                // try calculating current value - if Func is provided we ask the user to provider the correct standard value
                float currentValue = _initialValueFuncs.TryGetValue(animatedProperty, out var valueFunc)
                                         ? valueFunc(targetNode, i, targetsCount)
                                         : _transformPropertyFuncs[animatedProperty](standardTransform);

                // The same per-iteration copy as in the quaternion path, for the factory lambda
                // below.
                int targetIndex = i;

                ConstructAnimationTrack(floatAnimationTrack,
                                        currentValue, 
                                        keyFrameInfos, 
                                        (it, keyframeTime) => new Keyframe<float>(keyframeTime, 
                                                                                  it.ValueFunc?.Invoke(targetNode, targetIndex, targetsCount) ?? it.Value,
                                                                                  it.EasingFunction));

                animationTracks.Add(floatAnimationTrack);
            }

            // Delay, duration and end delay are evaluated per target, as in the quaternion path.
            TemporallyScaleAnimationTracks(animationTracks,
                                           GetDelay(targetNode, i, targetsCount),
                                           GetDuration(targetNode, i, targetsCount),
                                           GetEndDelay(targetNode, i, targetsCount));

            this.animationTracks.AddRange(animationTracks);
        }
    }

    /// <summary>
    /// Finds or makes the StandardTransform to animate, checking in order: no transform (attach a
    /// new one), a StandardTransform (reuse it) and an empty TransformGroup (replace it). Next come
    /// a group ending in a StandardTransform (reuse that last item) and, with conversion enabled, a
    /// lone translate, scale or single-axis rotation (replace it with an equivalent). Otherwise a
    /// new one is attached by SetNodeTransformation. A reused transform keeps its values, which
    /// become the tracks' start values.
    /// </summary>
    protected virtual StandardTransform GetStandardTransform(SceneNode sceneNode)
    {
        var transform = sceneNode.Transform;

        // With no transform, nothing exists to combine, so the new transform is assigned directly
        // whatever ReplaceExitingTransform says.
        if (transform == null)
        {
            // sceneNode does not have any transformations - create a new StandardTransform and set it to sceneNode.Transform
            var standardTransform = new StandardTransform();
            sceneNode.Transform = standardTransform;

            return standardTransform;
        }

        // Reuse keeps the current translate, scale, rotate and pivot values.
        if (transform is StandardTransform standardTransform1)
            return standardTransform1;
            
        if (transform is TransformGroup transformGroup)
        {
            // An empty group is discarded rather than filled, regardless of
            // ReplaceExitingTransform.
            if (transformGroup.Count == 0)
            {
                // Create a new StandardTransform
                var standardTransform = new StandardTransform();
                sceneNode.Transform = standardTransform;

                return standardTransform;
            }
                
            // Only the last item is considered, matching the order SetNodeTransformation uses when
            // it builds a group; a StandardTransform earlier in the group is not reused.
            if (transformGroup.Count > 0 && transformGroup[^1] is StandardTransform transformGroupLastTransform)
            {
                return transformGroupLastTransform;
            }
        }


        // A TransformGroup whose last item is not a StandardTransform matches none of the cases
        // below and falls through to the end.
        if (ConvertOtherTransformationsToStandardTransform)
        {
            // Support for simple cases where we can convert existing Transform to StandardTransform
            if (transform is TranslateTransform translateTransform)
            {
                // Built through the constructor from the translate's X, Y and Z followed by the
                // fixed remaining arguments; the node's transform is replaced, not grouped.
                var standardTransform = new StandardTransform(translateTransform.X, translateTransform.Y, translateTransform.Z, 1, 0, 0, 0);
                sceneNode.Transform = standardTransform;

                return standardTransform;
            }


            if (transform is ScaleTransform scaleTransform)
            {
                // Only the three scale factors are copied; everything else keeps the new
                // transform's initial values.
                var standardTransform = new StandardTransform()
                                        {
                                            ScaleX = scaleTransform.ScaleX,
                                            ScaleY = scaleTransform.ScaleY,
                                            ScaleZ = scaleTransform.ScaleZ
                                        };
                sceneNode.Transform = standardTransform;

                return standardTransform;
            }

            if (transform is AxisAngleRotateTransform axisAngleRotateTransform)
            {
                StandardTransform? standardTransform = null;

                // These use exact vector equality: only an axis exactly equal to a unit axis
                // converts, with the angle copied unchanged to that axis. Any other axis, for
                // example (0, 0.7071, 0.7071), leaves standardTransform null and falls through to
                // the end.
                if (axisAngleRotateTransform.Axis == Vector3.UnitX)
                    standardTransform = new StandardTransform() { RotateX = axisAngleRotateTransform.Angle };
                else if (axisAngleRotateTransform.Axis == Vector3.UnitY)
                    standardTransform = new StandardTransform() { RotateY = axisAngleRotateTransform.Angle };
                else if (axisAngleRotateTransform.Axis == Vector3.UnitZ)
                    standardTransform = new StandardTransform() { RotateZ = axisAngleRotateTransform.Angle };

                if (standardTransform != null)
                {
                    sceneNode.Transform = standardTransform;
                    return standardTransform;
                }
            }

        }
            
        // Add a new StandardTransform item to transformGroup
        var standardTransformgroupStandardTransform = new StandardTransform();
        // Reached for everything not handled above. With ReplaceExitingTransform false, an
        // existing TransformGroup is nested inside a new group together with this transform.
        SetNodeTransformation(sceneNode, standardTransformgroupStandardTransform);

        return standardTransformgroupStandardTransform;
    }

    /// <summary>
    /// Uses the same search order as GetStandardTransform, for a StandardQuaternionTransform. There
    /// are two differences when conversion is enabled: a lone StandardTransform is converted,
    /// keeping translation, scale, pivot and rotation, and an axis-angle rotation converts for any
    /// axis, not only the unit axes.
    /// </summary>
    protected virtual StandardQuaternionTransform GetStandardQuaternionTransform(SceneNode sceneNode)
    {
        var transform = sceneNode.Transform;

        if (transform == null)
        {
            // sceneNode does not have any transformations - create a new StandardQuaternionTransform and set it to sceneNode.Transform
            var standardQuaternionTransform = new StandardQuaternionTransform();
            sceneNode.Transform = standardQuaternionTransform;

            return standardQuaternionTransform;
        }

        // Reuse keeps the existing translation, scale, quaternion and pivot, which become the
        // tracks' start values.
        if (transform is StandardQuaternionTransform standardQuaternionTransform1)
            return standardQuaternionTransform1;
            
        if (transform is TransformGroup transformGroup)
        {
            if (transformGroup.Count == 0)
            {
                // Create a new StandardQuaternionTransform
                var standardQuaternionTransform = new StandardQuaternionTransform();
                sceneNode.Transform = standardQuaternionTransform;

                return standardQuaternionTransform;
            }
                
            // Only the group's last item is checked, as in the Euler variant.
            if (transformGroup.Count > 0 && transformGroup[^1] is StandardQuaternionTransform transformGroupLastTransform)
            {
                return transformGroupLastTransform;
            }
        }


        if (ConvertOtherTransformationsToStandardTransform)
        {
            // Support for simple cases where we can convert existing Transform to StandardQuaternionTransform
            if (transform is TranslateTransform translateTransform)
            {
                // The eight constructor arguments are the translate's X, Y and Z followed by fixed
                // remaining values.
                var standardQuaternionTransform = new StandardQuaternionTransform(translateTransform.X, translateTransform.Y, translateTransform.Z, 1, 0, 0, 0, 1);
                sceneNode.Transform = standardQuaternionTransform;

                return standardQuaternionTransform;
            }


            // Only the scale factors carry over.
            if (transform is ScaleTransform scaleTransform)
            {
                var standardQuaternionTransform = new StandardQuaternionTransform()
                                        {
                                            ScaleX = scaleTransform.ScaleX,
                                            ScaleY = scaleTransform.ScaleY,
                                            ScaleZ = scaleTransform.ScaleZ
                                        };
                sceneNode.Transform = standardQuaternionTransform;

                return standardQuaternionTransform;
            }

            // Reached only for a lone StandardTransform. One that is the last item of a
            // TransformGroup is not converted; a new transform is appended instead.
            if (transform is StandardTransform standardTransform)
            {
                // Convert the Eulers Angle Rotation to Quaternion
                var standardQuaternionTransform = new StandardQuaternionTransform(standardTransform.TranslateX, standardTransform.TranslateY, standardTransform.TranslateZ, 1, 0, 0, 0, 1);

                standardQuaternionTransform.ScaleX = standardTransform.ScaleX;
                standardQuaternionTransform.ScaleY = standardTransform.ScaleY;
                standardQuaternionTransform.ScaleZ = standardTransform.ScaleZ;

                // The pivot is copied as well, so a later null PivotPoint on a non-rendered node
                // keeps the old pivot.
                standardQuaternionTransform.PivotPoint = standardTransform.PivotPoint;

                // The rotation is converted only when some angle is nonzero according to
                // MathUtils.IsZero; otherwise the rotation set by the constructor stays.
                if (!MathUtils.IsZero(standardTransform.RotateX) || !MathUtils.IsZero(standardTransform.RotateY) || !MathUtils.IsZero(standardTransform.RotateZ))
                {
                    // The angles are stored in degrees and converted to radians here, with RotateY
                    // passed as yaw, RotateX as pitch and RotateZ as roll.
                    var quaternionRotation = Quaternion.CreateFromYawPitchRoll(MathUtils.DegreesToRadians(standardTransform.RotateY),
                                                                               MathUtils.DegreesToRadians(standardTransform.RotateX),
                                                                               MathUtils.DegreesToRadians(standardTransform.RotateZ));

                    standardQuaternionTransform.SetQuaternion(quaternionRotation);
                }
                
                // The Euler transform is replaced, not grouped, so it stops acting on the node.
                sceneNode.Transform = standardQuaternionTransform;

                return standardQuaternionTransform;
            }

            if (transform is AxisAngleRotateTransform axisAngleRotateTransform)
            {
                // The stored angle is treated as degrees and the axis is passed on as stored.
                var quaternionRotation = Quaternion.CreateFromAxisAngle(axisAngleRotateTransform.Axis, MathUtils.DegreesToRadians(axisAngleRotateTransform.Angle));

                var standardQuaternionTransform = new StandardQuaternionTransform();

                standardQuaternionTransform.SetQuaternion(quaternionRotation);
                sceneNode.Transform = standardQuaternionTransform;

                return standardQuaternionTransform;
            }
        }
            
        // Add a new StandardQuaternionTransform item to transformGroup
        var standardQuaternionTransformGroupTransform = new StandardQuaternionTransform();
        SetNodeTransformation(sceneNode, standardQuaternionTransformGroupTransform);

        return standardQuaternionTransformGroupTransform;
    }

        
    /// <summary>
    /// Attaches transformToAdd either by replacing the node's transform or, when
    /// ReplaceExitingTransform is false and the node already has one, by making a new
    /// TransformGroup of [existing, new] so the new transform comes last. Example: a node with a
    /// TranslateTransform ends up with a group holding that translate followed by the new
    /// StandardTransform.
    /// </summary>
    private void SetNodeTransformation(SceneNode sceneNode, Transform transformToAdd)
    {
        // A null transform leaves the node unchanged.
        if (transformToAdd == null)
            return;

        // With a null existing transform there is nothing to combine, so the else branch assigns
        // directly.
        if (!ReplaceExitingTransform && sceneNode.Transform != null)
        {
            // Scene node has existing transform - combine them in TransformationGroup
            var transformGroup = new TransformGroup();
            transformGroup.Add(sceneNode.Transform);
            transformGroup.Add(transformToAdd);

            sceneNode.Transform = transformGroup;
        }
        else
        {
            // Assign the new transform to sceneNode's transformation
            sceneNode.Transform = transformToAdd;
        }
    }

    /// <summary>
    /// Appends a text summary: the target count, a blank line, then one line per target with its
    /// type name, its quoted name when not empty and, except for SkeletonNode, the local bounding
    /// box center, size, minimum and maximum.
    /// </summary>
    protected override void AddTargetsInfoText(StringBuilder sb)
    {
        sb.AppendLine($"    animated objects: {targets.Count}");

        sb.AppendLine();

        foreach (var sceneNode in targets)
        {
            sb.Append(sceneNode.GetType().Name);

            if (!string.IsNullOrEmpty(sceneNode.Name))
                sb.Append($" (name: \"{sceneNode.Name}\")");

            if (sceneNode is not SkeletonNode)
            {
                // The bounding box is local, so the node's own transform does not affect these
                // numbers.
                BoundingBox meshBoundingBox = sceneNode.GetLocalBoundingBox();
                var bbCenterPosition = meshBoundingBox.GetCenterPosition();

                sb.Append($", center: {bbCenterPosition.X}, {bbCenterPosition.Y}, {bbCenterPosition.Z}, " +
                          $"size: {meshBoundingBox.SizeX}, {meshBoundingBox.SizeY}, {meshBoundingBox.SizeZ}, " +
                          $"bbMinimum: {meshBoundingBox.Minimum.X}, {meshBoundingBox.Minimum.Y}, {meshBoundingBox.Minimum.Z}, " +
                          $"bbMaximum: {meshBoundingBox.Maximum.X}, {meshBoundingBox.Maximum.Y}, {meshBoundingBox.Maximum.Z}");
            }

            sb.AppendLine();
        }
    }

    /// <summary>
    /// Sets the easing function on every stored keyframe definition of every property through
    /// SetEasingFunctionToKeyframeInfos, replacing any easing given per keyframe.
    /// </summary>
    public override void SetEasingFunctionToAllKeyframes(Func<float, float> easingFunction)
    {
        CheckIsRunning();

        foreach (var keyValue in _animatedProperties)
            SetEasingFunctionToKeyframeInfos(keyValue.Value, easingFunction);

        settingsChanged = true; // Notify Animation that the settings have changed - this results in calling RestartAnimation for each ISceneNodeAnimation
    }

    /// <summary>
    /// Property-specific variant: a property with no keyframes changes nothing, yet settingsChanged
    /// is still set.
    /// </summary>
    public void SetEasingFunctionToAllKeyframes(TransformationAnimatedProperties animatedProperty, Func<float, float> easingFunction)
    {
        CheckIsRunning();

        if (_animatedProperties.TryGetValue(animatedProperty, out var keyFrameInfos))
            SetEasingFunctionToKeyframeInfos(keyFrameInfos, easingFunction);

        settingsChanged = true; // Notify Animation that the settings have changed - this results in calling RestartAnimation for each ISceneNodeAnimation
    }


    /// <summary>
    /// Casts the stored int back to the enum; an int with no matching member is printed as its
    /// number.
    /// </summary>
    public override string GetAnimatedPropertyName(int animatedProperty)
    {
        return ((TransformationAnimatedProperties) animatedProperty).ToString();
    }

    /// <summary>
    /// This method check that all animated properties belong to one transformation group so we can create a new StanardTransform or StanardQuaternionTransform with correct properties
    /// </summary>
    /// <exception cref="T:System.ArgumentException">Cannot mix rotations</exception>
    private void CheckAnimatedProperty(TransformationAnimatedProperties animatedProperty)
    {
        if (animatedProperty is TransformationAnimatedProperties.RotateX or
            TransformationAnimatedProperties.RotateY or
            TransformationAnimatedProperties.RotateZ)
        {
            // The mode is never reset here, so after a throw the first chosen mode stays in force.
            if (!_useQuaternionsRotation.HasValue)
                _useQuaternionsRotation = false;
            else if (_useQuaternionsRotation.Value) // already used Quaternion rotation
                throw new ArgumentException("Cannot mix rotations (like Quaternion rotation and Rotations around individual axis).");
        }

        else if (animatedProperty is TransformationAnimatedProperties.QuaternionX or
                 TransformationAnimatedProperties.QuaternionY or
                 TransformationAnimatedProperties.QuaternionZ or
                 TransformationAnimatedProperties.QuaternionW)
        {
            // Mirrors the Euler branch: the first quaternion component chooses quaternion mode,
            // and any component after an Euler choice throws.
            if (!_useQuaternionsRotation.HasValue)
                _useQuaternionsRotation = true;
            else if (!_useQuaternionsRotation.Value) // already used Euler rotation
                throw new ArgumentException("Cannot mix rotations (like Quaternion rotation and Rotations around individual axis).");
        }
    }
}
