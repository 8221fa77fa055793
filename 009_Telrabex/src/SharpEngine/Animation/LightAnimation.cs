/*
 * Animates a set of lights by collecting keyframe descriptions per property and, on
 * initialization, turning them into one keyframe track per property for each target light. The
 * Set, AddKeyframe and SetInitialValue overloads check that the value type fits the property and
 * store entries in one of three dictionaries split by value type: float, Vector3 or Color3. Each
 * of these changes also raises settingsChanged. OnInitialize walks the targets list and builds
 * each light's tracks. Their values come from per-light callbacks or fixed values, and their
 * setters write back through the interface-checked lambda tables. Colors blend either as RGB or as
 * an HSV Vector3 that is converted back to RGB on each write. All tracks of one light are then
 * scaled in time together by that light's delay, duration and end delay.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Lights;

namespace Telrabex.SharpEngine.Animation;

public class LightAnimation : LightTargetsAnimation
{
    /// <summary>
    /// Chooses how Color and SpecularColor keyframes are blended in OnInitialize. RgbColorSpace
    /// builds a ColorKeyframesTrack over Color3 values. HsvColorSpace converts every key to HSV and
    /// builds an HsvColorKeyframesTrack over Vector3 values.
    /// </summary>
    public enum ColorInterpolationModes
    {
        RgbColorSpace,
        HsvColorSpace
    }

    private ColorInterpolationModes _colorInterpolationMode;

    /// <summary>
    /// Read only in OnInitialize, so a change affects the next build of the tracks. The setter goes
    /// through CheckIsRunning and marks settingsChanged, the same way the keyframe mutators do.
    /// </summary>
    public ColorInterpolationModes ColorInterpolationMode
    {
        get
        {
            return _colorInterpolationMode;
        }
        set
        {
            CheckIsRunning();
            _colorInterpolationMode = value;
            settingsChanged = true;
        }
    }

    /// <summary>
    /// Writers for float properties. A light that lacks the needed interface is skipped without
    /// error, so OuterConeAngle on a light that is not an ISpotLight gets a track whose writes do
    /// nothing. The keys here decide which float properties OnInitialize accepts.
    /// </summary>
    private readonly Dictionary<LightAnimatedProperties, Action<ILight, float>>
        _floatSetTargetFunctions =
            new Dictionary<LightAnimatedProperties, Action<ILight, float>>
            {
                { LightAnimatedProperties.InnerConeAngle, (light, v) => { if (light is ISpotLight lightSpot) lightSpot.InnerConeAngle = v; } },
                { LightAnimatedProperties.OuterConeAngle, (light, v) => { if (light is ISpotLight lightSpot) lightSpot.OuterConeAngle = v; } },
            };

    /// <summary>
    /// Position is written only to IPointLight targets and Direction only to IDirectionalLight
    /// targets; other lights ignore the value.
    /// </summary>
    private readonly Dictionary<LightAnimatedProperties, Action<ILight, Vector3>>
        _vector3SetTargetFunctions =
            new Dictionary<LightAnimatedProperties, Action<ILight, Vector3>>
            {
                { LightAnimatedProperties.Position, (light, v) => { if (light is IPointLight lightPoint) lightPoint.Position = v; } },
                { LightAnimatedProperties.Direction, (light, v) => { if (light is IDirectionalLight lightDir) lightDir.Direction = v; } },
            };

    /// <summary>
    /// Color is written to any ILight, while SpecularColor reaches only lights that implement
    /// ISpecularColorLight.
    /// </summary>
    private readonly Dictionary<LightAnimatedProperties, Action<ILight, Color3>>
        _color3SetTargetFunctions =
            new Dictionary<LightAnimatedProperties, Action<ILight, Color3>>
            {
                { LightAnimatedProperties.Color, (light, v) => light.Color = v },
                { LightAnimatedProperties.SpecularColor, (light, v) => { if (light is ISpecularColorLight lightSpecular) lightSpecular.SpecularColor = v; } },
            };

    /// <summary>
    /// Keyframe entries per property, appended in call order. A property's list is created on its
    /// first keyframe. Time, Delay and Duration hold NaN when the caller gave no value.
    /// </summary>
    private Dictionary<LightAnimatedProperties, List<KeyframeInfo<float>>> _floatKeyframeInfos = new();
    private Dictionary<LightAnimatedProperties, List<KeyframeInfo<Vector3>>> _vector3KeyframeInfos = new();
    private Dictionary<LightAnimatedProperties, List<KeyframeInfo<Color3>>> _color3KeyframeInfos = new();

    /// <summary>
    /// Optional start-value callbacks per property. Each is called with the light, its index in
    /// targets and the target count. When a property has none, OnInitialize reads the light's
    /// current value instead.
    /// </summary>
    private Dictionary<LightAnimatedProperties, Func<ILight, int, int, float>>
        _floatInitialValueFunctions = new();

    private Dictionary<LightAnimatedProperties, Func<ILight, int, int, Vector3>>
        _vector3InitialValueFunctions = new();

    private Dictionary<LightAnimatedProperties, Func<ILight, int, int, Color3>>
        _color3InitialValueFunctions = new();

    /// <summary>
    /// Readers paired with the writer tables and holding the same keys, so the indexer lookup in
    /// OnInitialize finds an entry once the writer lookup has passed. A light without the interface
    /// yields 0 as the start value.
    /// </summary>
    private Dictionary<LightAnimatedProperties, Func<ILight, float>>
        _floatGetTargetFunctions =
            new Dictionary<LightAnimatedProperties, Func<ILight, float>>
            {
                { LightAnimatedProperties.InnerConeAngle, (light) => light is ISpotLight lightSpot ? lightSpot.InnerConeAngle : 0 },
                { LightAnimatedProperties.OuterConeAngle, (light) => light is ISpotLight lightSpot ? lightSpot.OuterConeAngle : 0 },
            };

    /// <summary>
    /// Lights that are not point or directional lights start from Vector3.Zero for the matching
    /// property.
    /// </summary>
    private Dictionary<LightAnimatedProperties, Func<ILight, Vector3>>
        _vector3GetTargetFunctions =
            new Dictionary<LightAnimatedProperties, Func<ILight, Vector3>>
            {
                { LightAnimatedProperties.Position, (light) => light is IPointLight lightPoint ? lightPoint.Position : Vector3.Zero },
                { LightAnimatedProperties.Direction, (light) => light is IDirectionalLight lightDir ? lightDir.Direction : Vector3.Zero },
            };

    /// <summary>
    /// A light that is not an ISpecularColorLight starts its SpecularColor track from Color3.Black.
    /// </summary>
    private Dictionary<LightAnimatedProperties, Func<ILight, Color3>>
        _color3GetTargetFunctions =
            new Dictionary<LightAnimatedProperties, Func<ILight, Color3>>
            {
                { LightAnimatedProperties.Color, light => light.Color },
                { LightAnimatedProperties.SpecularColor, light => light is ISpecularColorLight lightSpecular ? lightSpecular.SpecularColor : Color3.Black },
            };

    internal LightAnimation(Scene ownerScene, string name)
        : base(ownerScene, name)
    { }


    // SetInitialValue - float
    public void SetInitialValue(LightAnimatedProperties animatedProperty, float initialValue)
    {
        // The fixed value is wrapped in a callback that ignores the light and its index, so every
        // target starts from the same value.
        SetInitialValue(animatedProperty, (item, itemIndex, totalItemsCount) => initialValue);
    }

    /// <summary>
    /// None is ignored, and a later call for the same property replaces the earlier callback. A
    /// property whose value is not float, such as Position, makes CheckPropertyValueType throw
    /// ArgumentException.
    /// </summary>
    public void SetInitialValue(LightAnimatedProperties animatedProperty, Func<ILight, int, int, float> initialValueFunc)
    {
        if (animatedProperty == LightAnimatedProperties.None)
            return;

        CheckPropertyValueType(animatedProperty, typeof(float));

        _floatInitialValueFunctions[animatedProperty] = initialValueFunc;
        settingsChanged = true;
    }


    // SetInitialValue - Vector3
    public void SetInitialValue(LightAnimatedProperties animatedProperty, Vector3 initialValue)
    {
        SetInitialValue(animatedProperty, (item, itemIndex, totalItemsCount) => initialValue);
    }

    public void SetInitialValue(LightAnimatedProperties animatedProperty, Func<ILight, int, int, Vector3> initialValueFunc)
    {
        if (animatedProperty == LightAnimatedProperties.None)
            return;

        CheckPropertyValueType(animatedProperty, typeof(Vector3));

        _vector3InitialValueFunctions[animatedProperty] = initialValueFunc;
        settingsChanged = true;
    }


    // SetInitialValue - Color3
    public void SetInitialValue(LightAnimatedProperties animatedProperty, Color3 initialValue)
    {
        SetInitialValue(animatedProperty, (item, itemIndex, totalItemsCount) => initialValue);
    }

    public void SetInitialValue(LightAnimatedProperties animatedProperty, Func<ILight, int, int, Color3> initialValueFunc)
    {
        if (animatedProperty == LightAnimatedProperties.None)
            return;

        CheckPropertyValueType(animatedProperty, typeof(Color3));

        _color3InitialValueFunctions[animatedProperty] = initialValueFunc;
        settingsChanged = true;
    }


    // Set - float
    public void Set(LightAnimatedProperties animatedProperty, float propertyValue,
        float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        // With no time given, the entry's Time stays NaN. Duration and delay are stored as given,
        // or as NaN when omitted.
        AddPropertyValue(animatedProperty, propertyValue, valueFunc: null, duration: duration, delay: delay, easingFunction: easingFunction);
    }

    public void Set(LightAnimatedProperties animatedProperty, Func<ILight, int, int, float> valueFunc,
        float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        // NaN is only a placeholder value. Once ValueFunc is set, OnInitialize uses the callback
        // result for each light and ignores Value.
        AddPropertyValue(animatedProperty, float.NaN, valueFunc, duration: duration, delay: delay, easingFunction: easingFunction);
    }


    // Set - Color3
    public void Set(LightAnimatedProperties animatedProperty, Color3 propertyValue,
        float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        AddPropertyValue(animatedProperty, propertyValue, valueFunc: null, duration: duration, delay: delay, easingFunction: easingFunction);
    }

    public void Set(LightAnimatedProperties animatedProperty, Func<ILight, int, int, Color3> valueFunc,
        float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        // Color3.White is ignored for the same reason: the callback result takes precedence in
        // OnInitialize.
        AddPropertyValue(animatedProperty, Color3.White, valueFunc, duration: duration, delay: delay, easingFunction: easingFunction);
    }

    // Set - Vector
    public void Set(LightAnimatedProperties animatedProperty, Vector3 propertyValue,
        float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        AddPropertyValue(animatedProperty, propertyValue, valueFunc: null, duration: duration, delay: delay, easingFunction: easingFunction);
    }

    public void Set(LightAnimatedProperties animatedProperty, Func<ILight, int, int, Vector3> valueFunc,
        float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        // Vector3.Zero goes unused whenever valueFunc is present, because the keyframe builder
        // prefers the callback.
        AddPropertyValue(animatedProperty, Vector3.Zero, valueFunc, duration: duration, delay: delay, easingFunction: easingFunction);
    }


    // AddKeyframe - float
    public void AddKeyframe(LightAnimatedProperties animatedProperty, float time, float propertyValue, Func<float, float>? easingFunction = null)
    {
        // A keyframe at an explicit time leaves Duration and Delay as NaN. Repeated calls for one
        // property append to the same list in call order.
        AddPropertyValue(animatedProperty, propertyValue, valueFunc: null, time, easingFunction: easingFunction);
    }

    // AddKeyframe - Vector3
    public void AddKeyframe(LightAnimatedProperties animatedProperty, float time, Vector3 propertyValue, Func<float, float>? easingFunction = null)
    {
        AddPropertyValue(animatedProperty, propertyValue, valueFunc: null, time, easingFunction: easingFunction);
    }


    // AddKeyframe - Color3
    public void AddKeyframe(LightAnimatedProperties animatedProperty, float time, Color3 propertyValue, Func<float, float>? easingFunction = null)
    {
        AddPropertyValue(animatedProperty, propertyValue, valueFunc: null, time, easingFunction: easingFunction);
    }


    // Internal method to create keyframe for float value
    private void AddPropertyValue(LightAnimatedProperties animatedProperty, float propertyValue,
        Func<ILight, int, int, float>? valueFunc,
        float? time = null, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        // CheckIsRunning runs before the None test, so it is reached on every call, including
        // calls with None that are otherwise ignored.
        CheckIsRunning();

        if (animatedProperty == LightAnimatedProperties.None)
        {
            return;
        }

        CheckPropertyValueType(animatedProperty, typeof(float));

        // A property enters the dictionary only once a keyframe is added for it. OnInitialize
        // builds tracks only for properties found here.
        if (!_floatKeyframeInfos.TryGetValue(animatedProperty, out var keyframeInfosList))
        {
            keyframeInfosList = new List<KeyframeInfo<float>>();
            _floatKeyframeInfos.Add(animatedProperty, keyframeInfosList);
        }

        var keyframeInfo = new KeyframeInfo<float>()
        {
            AnimatedProperty = (int)animatedProperty,
            Value = propertyValue,
            Time = time ?? float.NaN,
            Delay = delay ?? float.NaN,
            Duration = duration ?? float.NaN,
            EasingFunction = easingFunction,
        };

        if (valueFunc != null)
        {
            // Adapts the typed callback to the untyped item taken by KeyframeInfo. The item is
            // cast back to ILight before the caller's function runs.
            keyframeInfo.ValueFunc = (item, itemIndex, totalItemsCount) => valueFunc((ILight)item, itemIndex, totalItemsCount);
        }

        keyframeInfosList.Add(keyframeInfo);
        // Marks the settings as changed so the stored entries are picked up again.
        settingsChanged = true;
    }


    // Internal method to create keyframe for Vector3 value
    private void AddPropertyValue(LightAnimatedProperties animatedProperty, Vector3 propertyValue,
        Func<ILight, int, int, Vector3>? valueFunc,
        float? time = null, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        CheckIsRunning();

        if (animatedProperty == LightAnimatedProperties.None)
        {
            return;
        }

        // Same steps as the float overload, with the check made against Vector3.
        CheckPropertyValueType(animatedProperty, typeof(Vector3));

        if (!_vector3KeyframeInfos.TryGetValue(animatedProperty, out var keyframeInfosList))
        {
            keyframeInfosList = new List<KeyframeInfo<Vector3>>();
            _vector3KeyframeInfos.Add(animatedProperty, keyframeInfosList);
        }

        var keyframeInfo = new KeyframeInfo<Vector3>()
        {
            AnimatedProperty = (int)animatedProperty,
            Value = propertyValue,
            Time = time ?? float.NaN,
            Delay = delay ?? float.NaN,
            Duration = duration ?? float.NaN,
            EasingFunction = easingFunction,
        };

        if (valueFunc != null)
        {
            keyframeInfo.ValueFunc = (item, itemIndex, totalItemsCount) => valueFunc((ILight)item, itemIndex, totalItemsCount);
        }

        keyframeInfosList.Add(keyframeInfo);
        settingsChanged = true;
    }


    // Internal method to create keyframe for Color3 value
    private void AddPropertyValue(LightAnimatedProperties animatedProperty, Color3 propertyValue,
        Func<ILight, int, int, Color3>? valueFunc,
        float? time = null, float? duration = null, float? delay = null, Func<float, float>? easingFunction = null)
    {
        CheckIsRunning();

        if (animatedProperty == LightAnimatedProperties.None)
        {
            return;
        }

        // Same steps as the float overload, with the check made against Color3.
        CheckPropertyValueType(animatedProperty, typeof(Color3));

        if (!_color3KeyframeInfos.TryGetValue(animatedProperty, out var keyframeInfosList))
        {
            keyframeInfosList = new List<KeyframeInfo<Color3>>();
            _color3KeyframeInfos.Add(animatedProperty, keyframeInfosList);
        }

        var keyframeInfo = new KeyframeInfo<Color3>()
        {
            AnimatedProperty = (int)animatedProperty,
            Value = propertyValue,
            Time = time ?? float.NaN,
            Delay = delay ?? float.NaN,
            Duration = duration ?? float.NaN,
            EasingFunction = easingFunction,
        };

        if (valueFunc != null)
        {
            keyframeInfo.ValueFunc = (item, itemIndex, totalItemsCount) => valueFunc((ILight)item, itemIndex, totalItemsCount);
        }

        keyframeInfosList.Add(keyframeInfo);
        settingsChanged = true;
    }


    /// <summary>
    /// Maps each property to the value type it accepts and throws ArgumentException on a mismatch.
    /// For example, Color with typeof(float) fails because Color expects Color3. None, and any
    /// value outside the six listed, return without a check.
    /// </summary>
    private void CheckPropertyValueType(LightAnimatedProperties animatedProperty, Type valueType)
    {
        Type expectedValueType;

        switch (animatedProperty)
        {
            case LightAnimatedProperties.Position:
            case LightAnimatedProperties.Direction:
                expectedValueType = typeof(Vector3);
                break;

            case LightAnimatedProperties.Color:
            case LightAnimatedProperties.SpecularColor:
                expectedValueType = typeof(Color3);
                break;

            case LightAnimatedProperties.InnerConeAngle:
            case LightAnimatedProperties.OuterConeAngle:
                expectedValueType = typeof(float);
                break;

            default:
                return;
        }

        if (valueType != expectedValueType)
            throw new ArgumentException($"Invalid value for {animatedProperty} property. The expected type is {expectedValueType} but the actual type is {valueType}");
    }

    /// <summary>
    /// Builds tracks per target, passing index and count to every callback so values can vary along
    /// the list. For example, SetInitialValue(Position, (l, i, n) =&gt; new Vector3(i, 0, 0)) gives
    /// the third of five lights (i = 2) a start of (2, 0, 0).
    /// </summary>
    protected override void OnInitialize()
    {
        var count = targets.Count;
        for (var index = 0; index < count; index++)
        {
            var target = targets[index];
            // One light's tracks are gathered in their own list so they can be scaled in time
            // together before joining the shared animationTracks.
            var animationTracksList = new List<IAnimationTrack>();

            foreach (var (animatedProperty, keyframeInfos) in _vector3KeyframeInfos)
            {
                // Only properties that have a writer are accepted; any other key throws here.
                if (!_vector3SetTargetFunctions.TryGetValue(animatedProperty, out var setTargetVectorAction))
                    throw new ArgumentException($"Invalud AnimatedProperty {animatedProperty}.");

                // The setter closes over target, which is declared inside the loop, so each track
                // writes to its own light.
                var track = new Vector3KeyframesTrack(this, target, (int)animatedProperty)
                {
                    SetTargetPropertyAction = value => setTargetVectorAction(target, value)
                };

                // The registered start-value callback wins over the light's current value.
                Vector3 initialValue;
                if (_vector3InitialValueFunctions.TryGetValue(animatedProperty, out var valueFunc))
                    initialValue = valueFunc(target, index, count);
                else
                    initialValue = _vector3GetTargetFunctions[animatedProperty](target);

                // Each keyframe takes this light's callback result when one exists, or else the
                // stored Value. The time comes from ConstructAnimationTrack, and the easing comes
                // from the entry.
                ConstructAnimationTrack(track, initialValue, keyframeInfos, (keyframeInfo, time) => new Keyframe<Vector3>(time, keyframeInfo.ValueFunc?.Invoke(target, index, count) ?? keyframeInfo.Value, keyframeInfo.EasingFunction));
                animationTracksList.Add(track);
            }

            foreach (var (animatedProperty, keyframeInfos) in _floatKeyframeInfos)
            {
                if (!_floatSetTargetFunctions.TryGetValue(animatedProperty, out var setTargetFloatAction))
                    throw new ArgumentException($"Invalud AnimatedProperty {animatedProperty}.");

                var track = new FloatKeyframesTrack(this, target, (int)animatedProperty)
                {
                    SetTargetPropertyAction = value => setTargetFloatAction(target, value)
                };

                // Same start-value rule as for Vector3: use the callback if registered, otherwise
                // read the light.
                var initialValue =
                    _floatInitialValueFunctions.TryGetValue(animatedProperty, out var valueFunc)
                    ? valueFunc(target, index, count)
                    : _floatGetTargetFunctions[animatedProperty](target);

                ConstructAnimationTrack(track, initialValue, keyframeInfos, (keyframeInfo, time) => new Keyframe<float>(time, keyframeInfo.ValueFunc?.Invoke(target, index, count) ?? keyframeInfo.Value, keyframeInfo.EasingFunction));
                animationTracksList.Add(track);
            }

            foreach (var (animatedProperty, keyframeInfos) in _color3KeyframeInfos)
            {
                if (!_color3SetTargetFunctions.TryGetValue(animatedProperty, out var setTargetColor3Action))
                    throw new ArgumentException($"Invalud AnimatedProperty {animatedProperty}.");

                // The color mode is read here, so the same color entries yield either RGB tracks
                // or HSV tracks.
                if (_colorInterpolationMode == ColorInterpolationModes.RgbColorSpace)
                {
                    var track = new ColorKeyframesTrack(this, target, (int)animatedProperty)
                    {
                        SetTargetPropertyAction = value => setTargetColor3Action(target, value)
                    };

                    var initialValue =
                        _color3InitialValueFunctions.TryGetValue(animatedProperty, out var valueFunc)
                        ? valueFunc(target, index, count)
                        : _color3GetTargetFunctions[animatedProperty](target);

                    ConstructAnimationTrack(track, initialValue, keyframeInfos, (keyframeInfo, time) => new Keyframe<Color3>(time, keyframeInfo.ValueFunc?.Invoke(target, index, count) ?? keyframeInfo.Value, keyframeInfo.EasingFunction));

                    animationTracksList.Add(track);
                }
                else
                {
                    // Hue, saturation and value are carried as the X, Y and Z of a Vector3. Each
                    // result is converted back with Color3.FromHsv before it is written, so
                    // channels are not blended as RGB.
                    var track = new HsvColorKeyframesTrack(this, target, (int)animatedProperty)
                    {
                        SetTargetPropertyAction = value => setTargetColor3Action(target, Color3.FromHsv(value.X, value.Y, value.Z))
                    };
                    
                    var initialValueColor = _color3InitialValueFunctions.TryGetValue(animatedProperty, out var valueFunc)
                        ? valueFunc(target, index, count)
                        : _color3GetTargetFunctions[animatedProperty](target);

                    // The start value and every keyframe value are converted to HSV, so all keys
                    // of this track are in the space the setter expects.
                    var initialValue = Color3.ConvertRgbToHsv(initialValueColor);

                    ConstructAnimationTrack(track, initialValue, keyframeInfos, (keyframeInfo, time) => new Keyframe<Vector3>(time, Color3.ConvertRgbToHsv(keyframeInfo.ValueFunc?.Invoke(target, index, count) ?? keyframeInfo.Value), keyframeInfo.EasingFunction));
                    animationTracksList.Add(track);
                }
            }

            // Delay, duration and end delay are looked up per light with its index, so lights can
            // be staggered. Every track of this light gets the same scaling.
            TemporallyScaleAnimationTracks(animationTracksList, GetDelay(target, index, count), GetDuration(target, index, count), GetEndDelay(target, index, count));

            // The light's tracks are added only after scaling, so the shared list receives them
            // already timed.
            animationTracks.AddRange(animationTracksList);
        }
    }


    /// <summary>
    /// Overwrites the easing of every stored keyframe for all three value types. Entries added
    /// afterwards keep the easing they are given.
    /// </summary>
    public override void SetEasingFunctionToAllKeyframes(Func<float, float>? easingFunction)
    {
        CheckIsRunning();

        foreach (var (_, keyframeInfos) in _vector3KeyframeInfos)
            SetEasingFunctionToKeyframeInfos(keyframeInfos, easingFunction);

        foreach (var (_, keyframeInfos) in _floatKeyframeInfos)
            SetEasingFunctionToKeyframeInfos(keyframeInfos, easingFunction);

        foreach (var (_, keyframeInfos) in _color3KeyframeInfos)
            SetEasingFunctionToKeyframeInfos(keyframeInfos, easingFunction);

        settingsChanged = true;
    }

    /// <summary>
    /// Changes only the given property's list. A property with no keyframes, or None, changes no
    /// keyframe, yet settingsChanged is still set.
    /// </summary>
    public void SetEasingFunctionToAllKeyframes(LightAnimatedProperties animatedProperty, Func<float, float>? easingFunction)
    {
        CheckIsRunning();

        switch (animatedProperty)
        {
            case LightAnimatedProperties.Color:
            case LightAnimatedProperties.SpecularColor:
                if (_color3KeyframeInfos.TryGetValue(animatedProperty, out var keyframeInfosColor))
                    SetEasingFunctionToKeyframeInfos(keyframeInfosColor, easingFunction);
                break;

            case LightAnimatedProperties.Position:
            case LightAnimatedProperties.Direction:
                if (_vector3KeyframeInfos.TryGetValue(animatedProperty, out var keyframeInfosVector3))
                    SetEasingFunctionToKeyframeInfos(keyframeInfosVector3, easingFunction);
                break;

            case LightAnimatedProperties.InnerConeAngle:
            case LightAnimatedProperties.OuterConeAngle:
                if (_floatKeyframeInfos.TryGetValue(animatedProperty, out var keyframeInfosFloat))
                    SetEasingFunctionToKeyframeInfos(keyframeInfosFloat, easingFunction);
                break;
        }

        settingsChanged = true;
    }

    /// <summary>
    /// Casts the int back to the enum. An int with no named member prints as its number, as
    /// Enum.ToString does.
    /// </summary>
    public override string GetAnimatedPropertyName(int animatedProperty)
    {
        return ((LightAnimatedProperties)animatedProperty).ToString();
    }
}
