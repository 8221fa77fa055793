using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Animation;

/// <summary>
/// Defines the camera animation that animates camera properties.
/// <para>
/// To define animation you need to add keyframes to the Animation.
/// Each keyframe defines a new target value for the specified property. When the animation is played the values will animated from one keyframed value to the next.
/// </para>
/// <para>
/// You can add keyframes by calling <see cref="AddKeyframe(CameraAnimatedProperties, float, float, Func{float, float})"/> method.
/// </para>
/// </summary>
public class CameraAnimation : Animation<ICamera>
{
    private readonly ICamera _targetCamera;
    /// <summary>
    /// Gets the camera on which the camera animation will animate the camera properties.
    /// </summary>
    public ICamera TargetCamera { get { return _targetCamera; } }

    /// <summary>
    /// When set to true, the angle (<see cref="ISphericalCamera.Heading"/>, <see cref="ISphericalCamera.Attitude"/> and <see cref="ISphericalCamera.Bank"/>) calculations are done along the shortest path.
    /// <para>
    /// Default is true.
    /// </para>
    /// </summary>
    public bool UseShortestPath
    {
        get { return _useShortestPath; }
        set { _useShortestPath = value; }
    }
    private bool _useShortestPath = true;

    // Map an AnimatedProperty to an Action<TargetType, float> (that will set the value to a property)
    // Those mappings use value type float (not Nullable<float>)
    private readonly Dictionary<CameraAnimatedProperties, Action<ICamera, float>> _mapFloatAnimatedPropertyToTargetObjectAction = new Dictionary<CameraAnimatedProperties, Action<ICamera, float>>()
    {
        { CameraAnimatedProperties.TranslateX,  (camera, floatValue) =>
            {
                if (camera is ICameraPositionCamera cameraPositionCamera)
                {
                    var newPosition = new Vector3(floatValue, cameraPositionCamera.CameraPosition.Y, cameraPositionCamera.CameraPosition.Z);
                    cameraPositionCamera.CameraPosition = newPosition;

                    // set CameraPosition (that will also set the TargetPosition if the camera is ISphericalCamera
                    cameraPositionCamera.CameraPosition = newPosition;
                }
                else if (camera is ITargetPositionCamera targetPositionCamera)
                {
                    targetPositionCamera.TargetPosition = new Vector3(floatValue, targetPositionCamera.TargetPosition.Y, targetPositionCamera.TargetPosition.Z);
                }
            }
        },
        { CameraAnimatedProperties.TranslateY,  (camera, floatValue) =>
            {
                if (camera is ICameraPositionCamera cameraPositionCamera)
                {
                    var newPosition = new Vector3(cameraPositionCamera.CameraPosition.X, floatValue, cameraPositionCamera.CameraPosition.Z);
                    cameraPositionCamera.CameraPosition = newPosition;

                    // set CameraPosition (that will also set the TargetPosition if the camera is ISphericalCamera
                    cameraPositionCamera.CameraPosition = newPosition;
                }
                else if (camera is ITargetPositionCamera targetPositionCamera)
                {
                    targetPositionCamera.TargetPosition = new Vector3(targetPositionCamera.TargetPosition.X, floatValue, targetPositionCamera.TargetPosition.Z);
                }
            }
        },
        { CameraAnimatedProperties.TranslateZ,  (camera, floatValue) =>
            {
                if (camera is ICameraPositionCamera cameraPositionCamera)
                {
                    var newPosition = new Vector3(cameraPositionCamera.CameraPosition.X, cameraPositionCamera.CameraPosition.Y, floatValue);
                    cameraPositionCamera.CameraPosition = newPosition;

                    // set CameraPosition (that will also set the TargetPosition if the camera is ISphericalCamera
                    cameraPositionCamera.CameraPosition = newPosition;
                }
                else if (camera is ITargetPositionCamera targetPositionCamera)
                {
                    targetPositionCamera.TargetPosition = new Vector3(targetPositionCamera.TargetPosition.X, targetPositionCamera.TargetPosition.Y, floatValue);
                }
            }
        },
        { CameraAnimatedProperties.Heading,     (camera, floatValue) =>
            {
                if (camera is ISphericalCamera sphericalCamera)
                    sphericalCamera.Heading = floatValue;
            } 
        },
        { CameraAnimatedProperties.Attitude,    (camera, floatValue) => 
            {
                if (camera is ISphericalCamera sphericalCamera)
                    sphericalCamera.Attitude = floatValue;
            }  },
        { CameraAnimatedProperties.Bank,        (camera, floatValue) =>
            {
                if (camera is ISphericalCamera sphericalCamera)
                    sphericalCamera.Bank = floatValue;
            } },
        { CameraAnimatedProperties.Distance,  (camera, floatValue) =>
            {
                if (camera is IDistanceCamera distanceCamera)
                {
                    distanceCamera.Distance = floatValue;
                }
                else if (camera is IFreeCamera freeCamera) // For FreeCamera we have to change CameraPosition or TargetPosition
                {
                    var dir = Vector3.Normalize(freeCamera.TargetPosition - freeCamera.CameraPosition);

                    freeCamera.TargetPosition = freeCamera.CameraPosition + (dir * floatValue);
                }
            } },
        { CameraAnimatedProperties.FieldOfView, (camera, floatValue) => 
            {
                if (camera is IPerspectiveCamera perspectiveCamera)
                    perspectiveCamera.FieldOfView = floatValue;
            }  },
        { CameraAnimatedProperties.CameraWidth, (camera, floatValue) =>
            {
                if (camera is IOrthographicCamera orthographicCamera)
                    orthographicCamera.ViewWidth = floatValue;
            } }
    };

    // Map an AnimatedProperty to an Action<TargetType, Vector3> (that will set the value to a property)
    // Those mappings use value type Vector3 (not Nullable<Vector3>)
    private readonly Dictionary<CameraAnimatedProperties, Action<ICamera, Vector3>> _mapVector3AnimatedPropertyToTargetObjectAction = new Dictionary<CameraAnimatedProperties, Action<ICamera, Vector3>>()
    {
        { CameraAnimatedProperties.CameraPosition, (camera, position) =>
            {
                if (camera is ICameraPositionCamera cameraPositionCamera)
                    cameraPositionCamera.CameraPosition = position;
            }
        },
        { CameraAnimatedProperties.TargetPosition, (camera, position) =>
            {
                if (camera is ITargetPositionCamera targetPositionCamera)
                    targetPositionCamera.TargetPosition = position;
            }
        },
        { CameraAnimatedProperties.UpDirection, (camera, direction) =>
            {
                if (camera is IFreeCamera freeCamera)
                    freeCamera.UpDirection = direction;
            }
        }
    };

    // Initial float values that are set by calling SetInitialValue
    private Dictionary<CameraAnimatedProperties, float> _floatDefaultInitialValues = new Dictionary<CameraAnimatedProperties, float>();

    // fieldAnimatedProperty - float - Keyframes list
    // Define all keyframes for this Animation
    // Each item is a key (e.g. CameraAnimatedProperties.Distance)
    // - and a value that is a list of all keyframes - and each keyframe has its value (e.g. (0sec, 10), (1sec, 5), (2sec, 30))
    private Dictionary<CameraAnimatedProperties, List<KeyframeInfo<float>>> _floatKeyframeInfos = new();

    // Map an AnimatedProperty to an Func<TargetType, float> for getting default initial value
    // Default value types are float (non-nullable)
    private readonly Dictionary<CameraAnimatedProperties, Func<ICamera, float>> _mapFloatAnimatedPropertyToTargetObjectFunc = new ()
    {
        { CameraAnimatedProperties.TranslateX,      camera => camera is ICameraPositionCamera cameraPositionCamera ? cameraPositionCamera.CameraPosition.X
            : camera is ITargetPositionCamera targetPositionCamera ? targetPositionCamera.TargetPosition.X : 0 },
        { CameraAnimatedProperties.TranslateY,      camera => camera is ICameraPositionCamera cameraPositionCamera ? cameraPositionCamera.CameraPosition.Y
            : camera is ITargetPositionCamera targetPositionCamera ? targetPositionCamera.TargetPosition.Y : 0 },
        { CameraAnimatedProperties.TranslateZ,      camera => camera is ICameraPositionCamera cameraPositionCamera ? cameraPositionCamera.CameraPosition.Z
            : camera is ITargetPositionCamera targetPositionCamera ? targetPositionCamera.TargetPosition.Z : 0 },
        { CameraAnimatedProperties.Heading,         camera => camera is ISphericalCamera sphericalCamera ? sphericalCamera.Heading : 0 },
        { CameraAnimatedProperties.Attitude,        camera => camera is ISphericalCamera sphericalCamera ? sphericalCamera.Attitude : 0 },
        { CameraAnimatedProperties.Bank,            camera => camera is ISphericalCamera sphericalCamera ? sphericalCamera.Bank : 0 },
        { CameraAnimatedProperties.Distance,        camera => camera is IDistanceCamera distanceCamera ? distanceCamera.Distance
            : camera is IFreeCamera freeCamera ? (freeCamera.TargetPosition - freeCamera.CameraPosition).Length() : 0 },
        { CameraAnimatedProperties.FieldOfView,     camera => camera is IPerspectiveCamera perspectiveCamera ? perspectiveCamera.FieldOfView : 0 },
        { CameraAnimatedProperties.CameraWidth,     camera => camera is IOrthographicCamera orthographicCamera ? orthographicCamera.ViewWidth : 0 },
    };


    // fieldAnimatedProperty - Vector3 - Keyframes list
    // Define all keyframes for this Animation
    // Each item is a key (e.g. CameraAnimatedProperties.CameraPosition)
    // - and a value that is a list of all keyframes - and each keyframe has its value
    private Dictionary<CameraAnimatedProperties, List<KeyframeInfo<Vector3>>> _vector3KeyframeInfos = new();

    // Initial Vector3 values that are set by calling SetInitialValue
    private Dictionary<CameraAnimatedProperties, Vector3> _vector3DefaultInitialValues = new Dictionary<CameraAnimatedProperties, Vector3>();

    // Map an AnimatedProperty to an Func<TargetType, Vector3> for getting default initial vector values
    // Default Vector3 (non-nullable)
    private readonly Dictionary<CameraAnimatedProperties, Func<ICamera, Vector3>> _mapVector3AnimatedPropertyToTargetObjectFunc = new ()
    {
        { CameraAnimatedProperties.CameraPosition, camera => camera is ICameraPositionCamera cameraPositionCamera ? cameraPositionCamera.CameraPosition : Vector3.Zero },
        { CameraAnimatedProperties.TargetPosition, camera => camera is ITargetPositionCamera targetPositionCamera ? targetPositionCamera.TargetPosition : Vector3.Zero },
        { CameraAnimatedProperties.UpDirection,    camera => camera is IFreeCamera freeCamera ? freeCamera.UpDirection : Vector3.Zero },
    };

    // All animated properties that use Vector3 values
    private static readonly CameraAnimatedProperties[] _allVector3Properties = new[]
    {
        CameraAnimatedProperties.CameraPosition,
        CameraAnimatedProperties.TargetPosition,
        CameraAnimatedProperties.UpDirection,
    };

    internal CameraAnimation(ICamera targetCamera, string? name = null) : base(name)
    {
        if (targetCamera == null)
            throw new ArgumentNullException(nameof(targetCamera));

        _targetCamera = targetCamera;
    }

    /// <summary>
    /// Sets the initial value for the specified <see cref="CameraAnimatedProperties"/>.
    /// </summary>
    /// <param name="animatedProperty">animated property</param>
    /// <param name="initialValue">initial value</param>
    public void SetInitialValue(CameraAnimatedProperties animatedProperty, float initialValue)
    {
        CheckAnimatedPropertiesAllowed(animatedProperty, false, nameof(animatedProperty));

        _floatDefaultInitialValues[animatedProperty] = initialValue;
    }

    /// <summary>
    /// Sets the initial value for the specified <see cref="CameraAnimatedProperties"/>.
    /// </summary>
    /// <param name="animatedProperty">animated property (<see cref="CameraAnimatedProperties.CameraPosition"/>, <see cref="CameraAnimatedProperties.TargetPosition"/> or <see cref="CameraAnimatedProperties.UpDirection"/>)</param>
    /// <param name="initialValue">initial Vector3 value</param>
    public void SetInitialValue(CameraAnimatedProperties animatedProperty, Vector3 initialValue)
    {
        CheckAnimatedPropertiesAllowed(animatedProperty, true, nameof(animatedProperty));

        _vector3DefaultInitialValues[animatedProperty] = initialValue;
    }

    /// <summary>
    /// Sets a target float value for a single property that will be the only keyframe that we define for animating this property.
    /// <para>
    /// Note that by setting only a single keyframe we can only define the property's target value and not also the source property. 
    /// The source value is defined by reading the current value when the animation is played.
    /// </para>
    /// <para>
    /// This method is a simplified alternative to the classic AddKeyframe method.
    /// </para>
    /// </summary>
    /// <param name="animatedProperty">animated property</param>
    /// <param name="propertyValue">destination value of animated property</param>
    /// <param name="duration">time in seconds that specified how long will the single keyframe be animated - for values float.NaN we take value from animation duration.</param>
    /// <param name="delay">time in seconds that specified pause before the keyframe's animation starts - for values float.NaN we take value from animation's EndDelay.</param>
    /// <param name="easingFunction">optional EasingFunction method</param>
    public void Set(CameraAnimatedProperties animatedProperty, float propertyValue, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        AddFloatKeyframeInternal(animatedProperty, propertyValue, null, duration, delay, easingFunction);
    }
    
    /// <summary>
    /// Sets a target Vector3 value for a single property that will be the only keyframe that we define for animating this property.
    /// <para>
    /// Note that by setting only a single keyframe we can only define the property's target value and not also the source property. 
    /// The source value is defined by reading the current value when the animation is played.
    /// </para>
    /// <para>
    /// This method is a simplified alternative to the classic AddKeyframe method.
    /// </para>
    /// </summary>
    /// <param name="animatedProperty">animated property (<see cref="CameraAnimatedProperties.CameraPosition"/>, <see cref="CameraAnimatedProperties.TargetPosition"/> or <see cref="CameraAnimatedProperties.UpDirection"/>)</param>
    /// <param name="propertyValue">destination Vector3 value of animated property</param>
    /// <param name="duration">time in seconds that specified how long will the single keyframe be animated - for values float.NaN we take value from animation duration.</param>
    /// <param name="delay">time in seconds that specified pause before the keyframe's animation starts - for values float.NaN we take value from animation's EndDelay.</param>
    /// <param name="easingFunction">optional EasingFunction method</param>
    public void Set(CameraAnimatedProperties animatedProperty, Vector3 propertyValue, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        AddVector3KeyframeInternal(animatedProperty, propertyValue, null, duration, delay, easingFunction);
    }

    /// <summary>
    /// Adds float keyframe for specified property at specified time.
    /// </summary>
    /// <param name="animatedProperty">animated property</param>
    /// <param name="time">time in seconds when the value will be reached</param>
    /// <param name="propertyValue">target float value</param>
    /// <param name="easingFunction">optional EasingFunction method</param>
    public void AddKeyframe(CameraAnimatedProperties animatedProperty, float time, float propertyValue, Func<float, float>? easingFunction = null)
    {
        AddFloatKeyframeInternal(animatedProperty, propertyValue, time, null, null, easingFunction);
    }

    /// <summary>
    /// Adds Vector3 keyframe for specified property at specified time.
    /// </summary>
    /// <param name="animatedProperty">animated property (<see cref="CameraAnimatedProperties.CameraPosition"/>, <see cref="CameraAnimatedProperties.TargetPosition"/> or <see cref="CameraAnimatedProperties.UpDirection"/>)</param>
    /// <param name="time">time in seconds when the value will be reached</param>
    /// <param name="propertyValue">target Vector3 value</param>
    /// <param name="easingFunction">optional EasingFunction method</param>
    public void AddKeyframe(CameraAnimatedProperties animatedProperty, float time, Vector3 propertyValue, Func<float, float>? easingFunction = null)
    {
        AddVector3KeyframeInternal(animatedProperty, propertyValue, time, null, null, easingFunction);
    }

    private void AddFloatKeyframeInternal(CameraAnimatedProperties animatedProperty, float propertyValue, float? time, float? duration, float? delay, Func<float, float>? easingFunction)
    {
        if (animatedProperty == CameraAnimatedProperties.None)
            return;

        // Check AnimatedProperty and throw exception if it should be Vector3
        CheckAnimatedPropertiesAllowed(animatedProperty, false, "animatedProperty");

        CheckIsRunning();

        // get or add keyframe info
        if (!_floatKeyframeInfos.TryGetValue(animatedProperty, out var keyframeInfos))
        {
            keyframeInfos = new List<KeyframeInfo<float>>();
            _floatKeyframeInfos.Add(animatedProperty, keyframeInfos);
        }

        var keyframeInfo = new KeyframeInfo<float>()
        {
            AnimatedProperty = (int)animatedProperty,
            Value    = propertyValue,
            ValueFunc = null,
            Time     = time ?? float.NaN,
            Delay    = delay ?? float.NaN,
            Duration = duration ?? float.NaN,
            EasingFunction = easingFunction
        };

        keyframeInfos.Add(keyframeInfo);
    }

    private void AddVector3KeyframeInternal(CameraAnimatedProperties animatedProperty, Vector3 propertyValue, float? time, float? duration, float? delay, Func<float, float>? easingFunction)
    {
        if (animatedProperty == CameraAnimatedProperties.None)
            return;

        CheckAnimatedPropertiesAllowed(animatedProperty, true, "animatedProperty");

        CheckIsRunning();

        // get or add keyframe info
        if (!_vector3KeyframeInfos.TryGetValue(animatedProperty, out var keyframeInfos))
        {
            keyframeInfos = new List<KeyframeInfo<Vector3>>();
            _vector3KeyframeInfos.Add(animatedProperty, keyframeInfos);
        }

        var keyframeInfo = new KeyframeInfo<Vector3>()
        {
            AnimatedProperty = (int)animatedProperty,
            Value = propertyValue,
            ValueFunc = null,
            Time = time ?? float.NaN,
            Delay = delay ?? float.NaN,
            Duration = duration ?? float.NaN,
            EasingFunction = easingFunction
        };

        keyframeInfos.Add(keyframeInfo);
    }


    // Check AnimatedProperty and throw exception if the animated property is not allowed
    private void CheckAnimatedPropertiesAllowed(CameraAnimatedProperties animatedProperty, bool shouldBeVector3, string parameterName)
    {
        var isVector3Property = Array.IndexOf(_allVector3Properties, animatedProperty) != -1;

        if (shouldBeVector3)
        {
            if (!isVector3Property)
                throw new ArgumentException($"Wrong animated property value: The {animatedProperty} used for {parameterName} is not of Vector3 type. Please use a AddKeyframe method that have float type as propertyValue parameter.");
        }
        else
        {
            if (isVector3Property)
                throw new ArgumentException($"Wrong animated property value: The {animatedProperty} used for {parameterName} is of Vector3 type. Please use a AddKeyframe method that have Vector3 type as propertyValue parameter.");
        }
    }



    /// <summary>
    /// Method that constructs AnimationTracks from keyframes defined in _floatKeyframeInfos, _vector3KeyframeInfos
    /// </summary>
    protected override void OnInitialize()
    {
        // First add all Vector3 type of properties - because they can overwrite float values - for example: Distance
        foreach (var (animatedProperty, keyframeInfos) in _vector3KeyframeInfos)
        {
            // Find setTargetAction for the specified AnimatedProperty
            if (!_mapVector3AnimatedPropertyToTargetObjectAction.TryGetValue(animatedProperty, out var setTargetActionInternal))
            {
                throw new ArgumentException($"Property setter map has no action for {animatedProperty}.");
            }

            var propertySetTargetAction = new Vector3KeyframesTrack(this, TargetCamera, (int)animatedProperty)
            {
                SetTargetPropertyAction = vector3 => setTargetActionInternal(TargetCamera, vector3)
            };
            var initialValue = _vector3DefaultInitialValues.TryGetValue(animatedProperty, out var defaultInitialValue) ? defaultInitialValue : _mapVector3AnimatedPropertyToTargetObjectFunc[animatedProperty](TargetCamera);

            // NOTE: Warning - this method is called in 2 places - so if you change this - please check also other
            ConstructAnimationTrack<Vector3, Vector3>(propertySetTargetAction, initialValue, keyframeInfos, static (item, time) => new Keyframe<Vector3>(time, item.Value, item.EasingFunction));
            

            animationTracks.Add(propertySetTargetAction);
        }

        foreach (var (animatedProperty, keyframeInfos) in _floatKeyframeInfos)
        {
            // Find setTargetAction for the specified AnimatedProperty
            if (!_mapFloatAnimatedPropertyToTargetObjectAction.TryGetValue(animatedProperty, out var setTargetActionInternal))
            {
                throw new ArgumentException($"Property setter map has no action for {animatedProperty}.");
            }

            FloatKeyframesTrack propertySetTargetAction;

            var isAngleAnimatedProperty = animatedProperty is CameraAnimatedProperties.Heading or CameraAnimatedProperties.Attitude or CameraAnimatedProperties.Bank;

            if (UseShortestPath && isAngleAnimatedProperty)
            {
                propertySetTargetAction = new ShortestAngleKeyframesTrack(this, TargetCamera, (int)animatedProperty);
            }
            else
            {
                propertySetTargetAction = new FloatKeyframesTrack(this, TargetCamera, (int)animatedProperty);
            }

            propertySetTargetAction.SetTargetPropertyAction = floatValue => setTargetActionInternal(TargetCamera, floatValue);

            var initialValue = _floatDefaultInitialValues.TryGetValue(animatedProperty, out var defaultInitialValue) ? defaultInitialValue : _mapFloatAnimatedPropertyToTargetObjectFunc[animatedProperty](TargetCamera);

            // NOTE: Warning - this method is called in 2 places - so if you change this - please check also other
            ConstructAnimationTrack<float, float>(propertySetTargetAction, initialValue, keyframeInfos, static (item, time) => new Keyframe<float>(time, item.Value, item.EasingFunction));
            

            animationTracks.Add(propertySetTargetAction);
        }

        TemporallyScaleAnimationTracks(animationTracks, GetDelay(TargetCamera, 0, 1), GetDuration(TargetCamera, 0, 1), GetEndDelay(TargetCamera, 0, 1));
        
    }



    #region AddTargetsInfoText

    /// <summary>
    /// This method is called from GetAnimatedObjectInfo in base Animation class.
    /// <para>
    /// Here we can add info about default properties and other animation implementation to the sb StringBuilder.
    /// </para>
    /// </summary>
    /// <param name="sb"></param>
    protected override void AddTargetsInfoText(StringBuilder sb)
    {
        // get more info from SceneView.GetCameraInfo
        if (TargetCamera.SceneView != null)
        {
            sb.Append(TargetCamera.SceneView.GetCameraInfo(false));
        }
        else
        {
            sb.AppendLine($"{TargetCamera.GetType().Name} is used as TargetCamera");
        }
    }

    #endregion

    #region SetEasingFunctionToAllKeyframes
    /// <summary>
    /// Sets the specified easingFunction to all existing keyframes in this Animation
    /// </summary>
    /// <param name="easingFunction">The easing function that will be used for all defined keyframes</param>
    public override void SetEasingFunctionToAllKeyframes(Func<float, float>? easingFunction)
    {
        CheckIsRunning();

        foreach (var (animatedProperty, keyframeInfos) in _vector3KeyframeInfos)
        {
            SetEasingFunctionToKeyframeInfos(keyframeInfos, easingFunction);
        }

        foreach (var (animatedProperty, keyframeInfos) in _floatKeyframeInfos)
        {
            SetEasingFunctionToKeyframeInfos(keyframeInfos, easingFunction);
        }

        settingsChanged = true;
    }

    /// <summary>
    /// Sets the specified easingFunction to all existing keyframes in this Animation
    /// </summary>
    /// <param name="animatedProperty">CameraAnimatedProperty value that has to be changed.</param>
    /// <param name="easingFunction">The easing function that will be used for all defined keyframes</param>
    public void SetEasingFunctionToAllKeyframes(CameraAnimatedProperties animatedProperty, Func<float, float>? easingFunction)
    {
        CheckIsRunning();

        // First check if it is Vector3 key
        if (_allVector3Properties.Contains(animatedProperty))
        {
            if (_vector3KeyframeInfos.TryGetValue(animatedProperty, out var keyframeInfos))
                SetEasingFunctionToKeyframeInfos(keyframeInfos, easingFunction);
        }
        else
        {
            // float keyframe
            if (_floatKeyframeInfos.TryGetValue(animatedProperty, out var keyframeInfos))
                SetEasingFunctionToKeyframeInfos(keyframeInfos, easingFunction);
        }

        settingsChanged = true;
    }
    #endregion

    /// <summary>
    /// Register animation with the ICamera
    /// </summary>
    protected override void RegisterAnimation()
    {
        if (TargetCamera.SceneView == null)
            throw new InvalidOperationException($"UIElement is not attached to any scene view. Cannot register animation");

        TargetCamera.SceneView.AddAnimation(this);
    }

    /// <summary>
    /// Un-register animation with the ICamera
    /// </summary>
    protected override void UnRegisterAnimation()
    {
        if (TargetCamera.SceneView != null)
            TargetCamera.SceneView.RemoveAnimation(this);
    }

    /// <summary>
    /// Gets the animated property name
    /// </summary>
    /// <param name="animatedProperty">animated property integer (cast to the specific CameraAnimatedProperties enum)</param>
    /// <returns>The name of the specified AnimatedProperty</returns>
    public override string GetAnimatedPropertyName(int animatedProperty)
    {
        return ((CameraAnimatedProperties)animatedProperty).ToString();
    }
}
