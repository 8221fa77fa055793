using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Reflection;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.Animation;

/// <summary>
/// SceneNodeAnimation enables setting animation keyframes with C# code.<br />
/// To start animation you call the Start, Start(TimeSpan duration) or Start(TimeSpan duration, int repeatCount) method.<br />
/// Animation can be in one of the 4 states:<br />
/// - Initial: after constructing animation<br />
/// - Running: after calling Start methods<br />
/// - Paused: after calling Pause method<br />
/// - Stopped: after calling Stop method<br />
/// If Start is called while animation is Paused, then animation will resume running.<br />
/// </summary>
[RequiresUnreferencedCode("SceneNodeAnimation is incompatible with trimming because it uses Reflection with property names.")]
public class SceneNodeAnimation : SceneNodeTargetsAnimation
{
    private readonly List<string>                                   _animatedPropertyNames            = new List<string>();
    private          Dictionary<string, int>                        _animatedPropertyNamesToIndexes   = new Dictionary<string, int>();
    private          Dictionary<string, List<KeyframeInfo<float>>>  _animatedFloatPropertiesKeyframes = new Dictionary<string, List<KeyframeInfo<float>>>();
    private          Dictionary<string, List<KeyframeInfo<Vector3>>> _animatedVector3PropertiesKeyframes = new Dictionary<string, List<KeyframeInfo<Vector3>>>();
    private readonly Dictionary<string, Func<SceneNode, int, int, float>>    _initialFloatValues = new Dictionary<string, Func<SceneNode, int, int, float>>();
    private readonly Dictionary<string, Func<SceneNode, int, int, Vector3>>  _initialVector3Values = new Dictionary<string, Func<SceneNode, int, int, Vector3>>();

    internal SceneNodeAnimation(Scene scene, string name)
        : base(scene, name)
    {
    }

    private int GetOrAddAnimatedProperty(string propertyName)
    {
        if (_animatedPropertyNamesToIndexes.TryGetValue(propertyName, out var index))
            return index;

        index = _animatedPropertyNames.Count;
        _animatedPropertyNames.Add(propertyName);
        _animatedPropertyNamesToIndexes.Add(propertyName, index);
        return index;
    }

    /// <summary>
    /// SetInitialValue sets the initial value that is used in animation <br />
    /// This method can be used for setting initial position of the object that will be moven around the screen with our animation.<br />
    /// If the initial value is not set, we get it from the current value of the object.
    /// </summary>
    /// <param name="propertyName">property name</param>
    /// <param name="initialValue">initial value</param>
    public void SetInitialValue(string propertyName, float initialValue)
    {
        SetInitialValue(propertyName, (_, _, _) => initialValue);
    }
    
    /// <summary>
    /// SetInitialValue sets the func that will return the initial value that is used in animation <br />
    /// This method can be used for setting initial position of the object that will be moven around the screen with our animation.<br />
    /// If the initial value is not set, we get it from the current value of the object.
    /// </summary>
    /// <param name="propertyName">property name</param>
    /// <param name="initialValueFunc">initialValueFunc to get the initial value</param>
    public void SetInitialValue(string propertyName, Func<SceneNode, int, int, float> initialValueFunc)
    {
        CheckIsRunning();
        
        _initialFloatValues[propertyName] = initialValueFunc;
        settingsChanged = true;
    }
    
    /// <summary>
    /// SetInitialValue sets the initial value that is used in animation <br />
    /// This method can be used for setting initial position of the object that will be moven around the screen with our animation.<br />
    /// If the initial value is not set, we get it from the current value of the object.
    /// </summary>
    /// <param name="propertyName">property name</param>
    /// <param name="initialValue">initial value</param>
    public void SetInitialValue(string propertyName, Vector3 initialValue)
    {
        SetInitialValue(propertyName, (_, _, _) => initialValue);
    }

    /// <summary>
    /// SetInitialValue sets the func that will return the initial value that is used in animation <br />
    /// This method can be used for setting initial position of the object that will be moven around the screen with our animation.<br />
    /// If the initial value is not set, we get it from the current value of the object.
    /// </summary>
    /// <param name="propertyName">property name</param>
    /// <param name="initialValueFunc">initialValueFunc to get the initial value</param>
    public void SetInitialValue(string propertyName, Func<SceneNode, int, int, Vector3> initialValueFunc)
    {
        CheckIsRunning();
        
        _initialVector3Values[propertyName] = initialValueFunc;
        settingsChanged = true;
    }


    /// <summary>
    /// Set method sets the keyframe with specified propertyValue and optional time, animationTime and easingFunction<br />
    /// The time is specified in percents from 0 to 1 where 0 is at the start of animation and 1 at the end of animation.<br />
    /// </summary>
    /// <param name="propertyName">property name</param>
    /// <param name="propertyValue">property value</param>
    /// <param name="duration">optional duration</param>
    /// <param name="delay">optional delay</param>
    /// <param name="easingFunction">optional easingFunction</param>
    public void Set(string propertyName, float propertyValue, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null) 
    { 
        AddKeyframe(propertyName, null, propertyValue, default, duration, delay, easingFunction); 
    }

    /// <summary>
    /// Set method sets the keyframe with specified valueFunc and optional time, animationTime and easingFunction<br />
    /// The time is specified in percents from 0 to 1 where 0 is at the start of animation and 1 at the end of animation.<br />
    /// </summary>
    /// <param name="propertyName">property name</param>
    /// <param name="valueFunc">valueFunc called for each target</param>
    /// <param name="duration">optional duration</param>
    /// <param name="delay">optional delay</param>
    /// <param name="easingFunction">optional easingFunction</param>
    public void Set(string propertyName, Func<SceneNode, int, int, float> valueFunc, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null) 
    { 
        AddKeyframe(propertyName, null, float.NaN, valueFunc, duration, delay, easingFunction); 
    }

    /// <summary>
    /// Set method sets the keyframe with specified propertyValue and optional time, animationTime and easingFunction<br />
    /// The time is specified in percents from 0 to 1 where 0 is at the start of animation and 1 at the end of animation.<br />
    /// </summary>
    /// <param name="propertyName">property name</param>
    /// <param name="propertyValue">property value</param>
    /// <param name="duration">optional duration</param>
    /// <param name="delay">optional delay</param>
    /// <param name="easingFunction">optional easingFunction</param>
    public void Set(string propertyName, Vector3 propertyValue, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null) 
    { 
        AddKeyframe(propertyName, null, propertyValue, default, duration, delay, easingFunction); 
    }

    /// <summary>
    /// Set method sets the keyframe with specified valueFunc and optional time, animationTime and easingFunction<br />
    /// The time is specified in percents from 0 to 1 where 0 is at the start of animation and 1 at the end of animation.<br />
    /// </summary>
    /// <param name="propertyName">property name</param>
    /// <param name="valueFunc">valueFunc called for each target</param>
    /// <param name="duration">optional duration</param>
    /// <param name="delay">optional delay</param>
    /// <param name="easingFunction">optional easingFunction</param>
    public void Set(string propertyName, Func<SceneNode, int, int, Vector3> valueFunc, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null) 
    { 
        AddKeyframe(propertyName, null, Vector3.Zero, valueFunc, duration, delay, easingFunction); 
    }

    /// <summary>
    /// AddKeyframe method sets the keyframe with specified time, propertyValue and optional easingFunction<br />
    /// The time is specified in percents from 0 to 1 where 0 is at the start of animation and 1 at the end of animation.<br />
    /// </summary>
    /// <param name="propertyName">property name</param>
    /// <param name="time">key frame time</param>
    /// <param name="propertyValue">property value</param>
    /// <param name="easingFunction">optional easingFunction</param>
    public void AddKeyframe(string propertyName, float time, float propertyValue, Func<float, float>? easingFunction = null) 
    { 
        AddKeyframe(propertyName, time, propertyValue, null, null, null, easingFunction); 
    }

    /// <summary>
    /// AddKeyframe method sets the keyframe with specified time, propertyValue and optional easingFunction<br />
    /// The time is specified in percents from 0 to 1 where 0 is at the start of animation and 1 at the end of animation.<br />
    /// </summary>
    /// <param name="propertyName">property name</param>
    /// <param name="time">key frame time</param>
    /// <param name="propertyValue">property value</param>
    /// <param name="easingFunction">optional easingFunction</param>
    public void AddKeyframe(string propertyName, float time, Vector3 propertyValue, Func<float, float>? easingFunction = null)
    { 
        AddKeyframe(propertyName, time, propertyValue, null, null, null, easingFunction); 
    }

    private void AddKeyframe(string propertyName, float? time, float propertyValue, Func<SceneNode, int, int, float>? valueFunc = null,  float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        CheckIsRunning();

        if (!_animatedFloatPropertiesKeyframes.TryGetValue(propertyName, out var keyframesInfo))
        {
            keyframesInfo = new List<KeyframeInfo<float>>();
            _animatedFloatPropertiesKeyframes.Add(propertyName, keyframesInfo);
        }
        
        var keyframeInfo = new KeyframeInfo<float>()
        {
            AnimatedProperty = GetOrAddAnimatedProperty(propertyName),
            Value = propertyValue,
            Time = time ?? float.NaN,
            Delay = delay ?? float.NaN,
            Duration = duration ?? float.NaN,
            EasingFunction = easingFunction
        };
        
        if (valueFunc != null)
            keyframeInfo.ValueFunc = (obj, arg2, arg3) => valueFunc((SceneNode)obj, arg2, arg3);
        
        keyframesInfo.Add(keyframeInfo);
        
        settingsChanged = true;
    }

    private void AddKeyframe(string propertyName, float? time, Vector3 propertyValue, Func<SceneNode, int, int, Vector3>? valueFunc = null,  float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        CheckIsRunning();

        if (!_animatedVector3PropertiesKeyframes.TryGetValue(propertyName, out var keyframesInfo))
        {
            keyframesInfo = new List<KeyframeInfo<Vector3>>();
            _animatedVector3PropertiesKeyframes.Add(propertyName, keyframesInfo);
        }
        
        var keyframeInfo = new KeyframeInfo<Vector3>()
        {
            AnimatedProperty = GetOrAddAnimatedProperty(propertyName),
            Value = propertyValue,
            Time = time ?? float.NaN,
            Delay = delay ?? float.NaN,
            Duration = duration ?? float.NaN,
            EasingFunction = easingFunction
        };
        
        if (valueFunc != null)
            keyframeInfo.ValueFunc = (obj, arg2, arg3) => valueFunc((SceneNode)obj, arg2, arg3);
        
        keyframesInfo.Add(keyframeInfo);
        
        settingsChanged = true;
    }

    /// <summary>
    /// OnInitialize is called by base class - prepares the aniamtion<br />
    /// No directly call this method - instead use the Start method
    /// </summary>
    protected override void OnInitialize()
    {
        var targetsCount = targets.Count;
        for (var targetIndex = 0; targetIndex < targetsCount; targetIndex++)
        {
            var target = targets[targetIndex];
            
            var animationTracksForTarget = new List<IAnimationTrack>();

            foreach (var (propertyName, keyframesInfo) in _animatedVector3PropertiesKeyframes)
            {
                var animatedPropertyIndex = _animatedPropertyNamesToIndexes[propertyName];

                var setVector3ValueAction = GetVector3SceneNodeSetValueAction(target, propertyName);
                var keyframesTrack        = new Vector3KeyframesTrack(this, target, animatedPropertyIndex);
                keyframesTrack.SetTargetPropertyAction = setVector3ValueAction;

                Vector3 initialValue;
                if (_initialVector3Values.TryGetValue(propertyName, out var initialValueFunc))
                {
                    initialValue = initialValueFunc.Invoke(target, targetIndex, targetsCount);
                }
                else
                {
                    initialValue = GetVector3SceneNodePropertyValue(target, propertyName);
                }

                ConstructAnimationTrack(keyframesTrack, initialValue, keyframesInfo, (info, value) => new Keyframe<Vector3>(value, info.ValueFunc?.Invoke(target, targetIndex, targetsCount) ?? info.Value, info.EasingFunction));

                animationTracksForTarget.Add(keyframesTrack);
            }
            
            foreach (var (propertyName, keyframesInfo) in _animatedFloatPropertiesKeyframes)
            {
                var animatedPropertyIndex = _animatedPropertyNamesToIndexes[propertyName];

                var setFloatValueAction = GetFloatSceneNodeSetValueAction(target, propertyName);
                var keyframesTrack      = new FloatKeyframesTrack(this, target, animatedPropertyIndex);
                keyframesTrack.SetTargetPropertyAction = setFloatValueAction;

                float initialValue;
                if (_initialFloatValues.TryGetValue(propertyName, out var initialValueFunc))
                {
                    initialValue = initialValueFunc.Invoke(target, targetIndex, targetsCount);
                }
                else
                {
                    initialValue = GetFloatSceneNodePropertyValue(target, propertyName);
                }

                ConstructAnimationTrack(keyframesTrack, initialValue, keyframesInfo, (info, value) => new Keyframe<float>(value, info.ValueFunc?.Invoke(target, targetIndex, targetsCount) ?? info.Value, info.EasingFunction));
                
                animationTracksForTarget.Add(keyframesTrack);
            }
            
            TemporallyScaleAnimationTracks(animationTracksForTarget, GetDelay(target, targetIndex, targetsCount), GetDuration(target, targetIndex, targetsCount), GetEndDelay(target, targetIndex, targetsCount));
            
            animationTracks.AddRange(animationTracksForTarget);
        }
    }

    private static float GetFloatSceneNodePropertyValue(SceneNode target, string propertyName)
    {
        var propInfo = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        if (propInfo == null)
            return 0;
            
        var value = propInfo.GetValue(target);
        if (value == null)
            return 0;

        if (propInfo.PropertyType == typeof(float))
            return (float)value;
        if (propInfo.PropertyType == typeof(double))
            return (float)(double)value;
        if (propInfo.PropertyType == typeof(int))
            return (int)value;
            
        return 0;
    }
    
    private static Action<float>? GetFloatSceneNodeSetValueAction(SceneNode target, string propertyName)
    {
        var propInfo = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        if (propInfo == null)
            return null;

        if (propInfo.PropertyType == typeof(float))
            return value => propInfo.SetValue(target, value);
        else if (propInfo.PropertyType == typeof(double))
            return value => propInfo.SetValue(target, (double)value);
        else if (propInfo.PropertyType == typeof(int))
            return value => propInfo.SetValue(target, (int)value);
        
        return null;
    }

    private static Vector3 GetVector3SceneNodePropertyValue(SceneNode target, string propertyName)
    {
        var propInfo = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        if (propInfo == null)
            return Vector3.Zero;
            
        var value = propInfo.GetValue(target);
        if (value == null)
            return Vector3.Zero;

        if (propInfo.PropertyType == typeof(Vector3))
            return (Vector3)value;
        if (propInfo.PropertyType == typeof(Vector2))
        {
            var vector = (Vector2)value;
            return new Vector3(vector.X, vector.Y, 0);
        }

        if (propInfo.PropertyType == typeof(Color3))
            return (Vector3)((Color3)value);
            
        return Vector3.Zero;
    }
    
    private static Action<Vector3>? GetVector3SceneNodeSetValueAction(SceneNode target, string propertyName)
    {
        var propInfo = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        if (propInfo == null)
            return null;

        if (propInfo.PropertyType == typeof(Vector3))
            return value => propInfo.SetValue(target, value);
        else if (propInfo.PropertyType == typeof(Vector2))
            return value => propInfo.SetValue(target, new Vector2(value.X, value.Y));
        else if (propInfo.PropertyType == typeof(Color3))
            return value => propInfo.SetValue(target, new Color3(value.X, value.Y, value.Z));
        
        return null;
    }




    /// <summary>
    /// SetEasingFunctionToAllKeyframes method sets the easing function to all keyframes of the current animation.<br />
    /// This method can be called before calling Start method.
    /// </summary>
    /// <param name="easingFunction">The easing function to apply to all keyframes.</param>
    public override void SetEasingFunctionToAllKeyframes(Func<float, float> easingFunction)
    {
        CheckIsRunning();
        
        foreach (var (_, keyframesInfo) in _animatedVector3PropertiesKeyframes)
        {
            SetEasingFunctionToKeyframeInfos(keyframesInfo, easingFunction);
        }
        
        foreach (var (_, keyframesInfo) in _animatedFloatPropertiesKeyframes)
        {
            SetEasingFunctionToKeyframeInfos(keyframesInfo, easingFunction);
        }
        
        settingsChanged = true;
    }
    
    /// <summary>
    /// Overload of SetEasingFunctionToAllKeyframes method that sets the easing function to all keyframes of the specified animatedProperty.<br />
    /// This method can be called before calling Start method.
    /// </summary>
    /// <param name="propertyName">The name of the animated property.</param>
    /// <param name="easingFunction">The easing function to apply to the keyframes.</param>
    public void SetEasingFunctionToAllKeyframes(string propertyName, Func<float, float> easingFunction)
    {
        CheckIsRunning();

        if (_animatedVector3PropertiesKeyframes.TryGetValue(propertyName, out var keyframesInfoVector3))
        {
            SetEasingFunctionToKeyframeInfos(keyframesInfoVector3, easingFunction);
        }
        
        if (_animatedFloatPropertiesKeyframes.TryGetValue(propertyName, out var keyframesInfoFloats))
        {
            SetEasingFunctionToKeyframeInfos(keyframesInfoFloats, easingFunction);
        }
        
        settingsChanged = true;
    }

    /// <summary>
    /// GetAnimatedPropertyName method returns the name of the animated property based on specified animatedProperty value
    /// </summary>
    /// <param name="animatedProperty">int value of animaged property</param>
    public override string GetAnimatedPropertyName(int animatedProperty)
    {
        return _animatedPropertyNames[animatedProperty];
    }
}
