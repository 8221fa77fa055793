using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Vulkan;


namespace Telrabex.SharpEngine.Utilities;


/// <summary>
/// <para>
/// The <see cref="EffectsManager"/> class maintains a collection of registered effects (<see cref="Effect"/> base class).
/// </para>
/// <para>
/// The <see cref="EffectsManager.SetStandardEffect"/> method can be used to replace the <see cref="StandardEffect"/> that is used by default.
/// </para>
/// <para>
/// Note: Do not instantiate the EffectsManager class directly in you app - it is available as Scene.EffectsManager or with calling the static Create method.
/// </para>
/// </summary>
public partial class EffectsManager : SceneComponent
{
    /// <summary>
    /// Raised when an effect is registered with the EffectsManager
    /// </summary>
    public event EffectRegisteredEventHandler? EffectRegistered;


    /// <summary>
    /// Indicates whether y axis in clip space goes down or up.
    /// </summary>
    public bool IsYAxisUpInClipSpace { get; set; } = true;


    /// <summary>
    /// Gets a count of registered effects with the EffectsManager.
    /// </summary>
    public int EffectsCount => _effects.Count - _removedEffectsCount;

    /// <summary>
    /// Gets a collection of the currently register effects in the EffectsManager.
    /// </summary>
    public ReadOnlyCollection<Effect> Effects
    {
        get
        {
            if (_effectsReadonlyWrapper == null)
            {
                lock (this) // We must lock because if we have multiple render threads this property could be called on any of them
                {
                    if (_tempEffectsList == null)
                        _tempEffectsList = new List<Effect>(_effects.Count);
                    else
                        _tempEffectsList.Clear();

                    for (var i = 0; i < _effects.Count; i++)
                    {
                        var currentEffect = _effects[i];
                        if (currentEffect != null)
                            _tempEffectsList.Add(currentEffect);
                    }

                    _effectsReadonlyWrapper = new ReadOnlyCollection<Effect>(_tempEffectsList);
                }
            }

            return _effectsReadonlyWrapper;
        }
    }


    /// <summary>
    /// Gets a value that indicates whether a custom effect was set as the standard effect with the SetStandardEffect method.
    /// </summary>
    public bool IsCustomStandardEffect => _currentStandardEffect != _standardEffect;

    /// <summary>
    /// <see cref="EffectsManager"/> constructor.
    /// Note that the EffectsManager is automatically created with the <see cref="Scene"/> constructor.
    /// </summary>
    /// <param name="scene">Parent <see cref="Scene"/> object</param>
    /// <param name="name">Name of the EffectsManager</param>
    /// <exception cref="ArgumentNullException">scene is null</exception>
    private EffectsManager(Scene scene, string name)
        : base(scene, name)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));

        _effects    = new List<Effect>();
        _subEffects = new List<EffectRegistration>();
    }


    /// <summary>
    /// <para>
    /// Static <see cref="EffectsManager"/> constructor.
    /// </para>
    /// 
    /// <para>
    /// Note that the EffectsManager is automatically created with the <see cref="Scene"/> constructor; there is not really a need to call this method and create another EffectsManager.
    /// </para>
    /// </summary>
    /// <param name="scene">Parent Scene object</param>
    /// <param name="name">Name of the EffectsManager</param>
    /// <exception cref="ArgumentNullException">scene is null</exception>
    public static (EffectsManager EffectsManager, DisposeToken DisposeToken) Create(Scene scene, string? name = null)
    {
        var effectsManager = new EffectsManager(scene, name);
        var disposeToken   = new DisposeToken(effectsManager.DisposeManagerWhenSceneIsDisposing);

        return (effectsManager, disposeToken);
    }


    private void DisposeManagerWhenSceneIsDisposing()
    {
        CheckAndDispose(disposing: true);
    }


    /// <summary>
    /// InitializeDeviceResources method creates StandardEffect (if it was not created yet) and initializes all other registered effects (if they have not yet been initialized).
    /// </summary>
    /// <param name="gpuDevice"></param>
    protected override void OnInitializeDeviceResources(VulkanDevice gpuDevice)
    {
        // First make sure that _standardEffect exists
        if (_standardEffect == null)
        {
            (_standardEffect, _) = CreateNewEffectImpl<StandardEffect>(DefaultStandardEffectName, isDefaultEffect: true, useLock: false);
        }


        if (_currentStandardEffect == null)
            _currentStandardEffect = _standardEffect;

        // Use direct iteration to loop for all registered effects and create their device resources
        for (var i = 0; i < _effects.Count; i++)
        {
            var effect = _effects[i];
            if (effect is { IsInitialized: false })
                effect.InitializeDeviceResources();
        }

        base.OnInitializeDeviceResources(gpuDevice);
    }


    /// <summary>
    /// Gets a registered <see cref="Effect"/> with the specified name.
    /// </summary>
    /// <remarks>
    /// The <see cref="EffectsManager"/> contains only one effect with the specified name in one point of time.
    /// If you want to create a new effect, use the <see cref="CreateNew{T}(string)"/> method.
    /// </remarks>
    /// <typeparam name="T">Effect type</typeparam>
    /// <param name="effectName">Effect name</param>
    /// <returns>T or null if none of the effects did not match the specified name</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public virtual T? Get<T>(string effectName)
        where T: Effect
    {
        Effect? resultEffect = null;

        lock (this) // We must lock because if we have multiple render threads this method could be called on any of them
        {
            for (var i = 0; i < _effects.Count; i++)
            {
                var currentEffect = _effects[i];
                if (currentEffect != null && currentEffect.GetType() == typeof(T) && currentEffect.Name.Equals(effectName, StringComparison.Ordinal)) // string.Equals from .NET Core 2.1 is optimized with AggressiveInlining attribute
                {
                    resultEffect = currentEffect;
                    break;
                }
            }
        }

        return (T?)resultEffect;
    }


    /// <summary>
    /// Gets a registered <see cref="Effect"/> with the specified name.
    /// If such effect does not exist yet, a new effect with the specified name is created with the <see cref="CreateNew{T}(string)"/> method.
    /// </summary>
    /// <remarks>
    /// The <see cref="EffectsManager"/> contains only one effect with the specified name in one point of time.
    /// </remarks>
    /// <typeparam name="T">Effect type</typeparam>
    /// <param name="effectName">Effect name</param>
    /// <returns>New created instance of T or existing registered effect with the specified name</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public T GetOrCreate<T>(string effectName)
        where T : Effect, IEffectConstructor<T>
    {
        var existingEffect = Get<T>(effectName);
        if (existingEffect == null)
        {
            (existingEffect, var disposeToken) = CreateNew<T>(effectName);
            _additionalDisposables.Add(disposeToken);
        }

        return existingEffect;
    }


    /// <summary>
    /// Gets the default <see cref="Effect"/> for the specified type.
    /// If such effect does not exist yet, a new default effect is created.
    /// </summary>
    /// <typeparam name="T">Effect type</typeparam>
    /// <returns>New created instance of T or existing registered effect</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public virtual T GetDefault<T>()
        where T : Effect, IEffectConstructor<T>
    {
        CheckIfDisposed();

        // For standard effects, use strongly typed fields. Fastest way of accessing.

        if (typeof(T) == typeof(StandardEffect) && _standardEffect != null)
            return (T)(object)_standardEffect;

        if (typeof(T) == typeof(ThickLineEffect) && _thickLineEffect != null)
            return (T)(object)_thickLineEffect;

        if (typeof(T) == typeof(SolidColorEffect) && _solidColorEffect != null)
            return (T)(object)_solidColorEffect;

        if (typeof(T) == typeof(VolumeRenderingEffect) && _volumeRenderingEffect != null)
            return (T)(object)_volumeRenderingEffect;

        lock (this)
        {
            // Find the first item in _subEffects with the requested type
            var subEffectTypeIndex = -1;
            for (var i = 0; i < _subEffects.Count; i++)
            {
                if (_subEffects[i].EffectType == typeof(T))
                {
                    subEffectTypeIndex = i;
                    break;
                }
            }

            if (subEffectTypeIndex != -1)
            {
                var subEffectInfo = _subEffects[subEffectTypeIndex];

                if (subEffectInfo.EffectInstance != null)
                    return (T)(object)subEffectInfo.EffectInstance;
            }
        
            return CreateNewEffectImpl<T>(typeof(T).Name, true, false).Item1;
        }
    }

    /// <summary>
    /// <para>
    /// This method creates a new instance of type Effect
    /// </para>
    /// <para>
    /// Note that the method will create a new effect even when the EffectsManager already contains an effect with the specified name.
    /// </para>
    /// </summary>
    /// <typeparam name="T">Type name</typeparam>
    /// <param name="uniqueEffectName">
    /// Effect's name
    /// <para>
    /// Note the Effect names must be unique.
    /// </para>
    /// </param>
    /// <returns>CreatedEffect</returns>

    public virtual (T Effect, DisposeToken DisposeToken) CreateNew<T>(string uniqueEffectName)
        where T : Effect, IEffectConstructor<T>
    {
        CheckIfDisposed();

        return CreateNewEffectImpl<T>(uniqueEffectName, false, true);
    }

    /// <summary>
    /// Manually register an effect. This is required if you create a new effect by calling its constructor (new EffectType(...))
    /// </summary>
    /// <param name="effect">The previously created effect</param>
    public void RegisterEffect(Effect effect)
    {
        CheckIfDisposed();

        if (effect == null)
            throw new ArgumentNullException(nameof(effect));

        RegisterEffectInternal(effect, true);
    }

    private void RegisterEffectInternal(Effect effect, bool useLock)
    {
        if (effect.isMaterialUpdatePending)
            return;

        if (effect.Scene != null && effect.Scene != Scene)
            throw new InvalidOperationException($"Cannot register {effect.GetType().Name} '{effect.Name}' because the effect belongs to another Scene. " +
                                                $"Effect must not be registered in multiple scenes.");

        if (string.IsNullOrEmpty(effect.Name))
            throw new InvalidOperationException($"Cannot register {effect.GetType().Name} because its Name is empty.Effect must have a unique Name.");


        // First check that effects does not contain the same effect
        for (var i = 0; i < _effects.Count; i++)
        {
            var currentEffect = _effects[i];
            if (currentEffect != null && currentEffect.Name.Equals(effect.Name, StringComparison.Ordinal)) // string.Equals from .NET Core 2.1 is optimized with AggressiveInlining attribute
            {
                throw new InvalidOperationException($"Cannot register an effect because the effect with the name '{effect.Name}' is already registered." +
                                                    $"Effect must have a unique Name.");
            }
        }

        if (useLock)
        {
            lock (this)
            {
                _effects.Add(effect);
            }
        }
        else
        {
            _effects.Add(effect);
        }

        if (!effect.IsInitialized && Scene.GpuDevice != null)
            effect.InitializeDeviceResources();

        _effectsReadonlyWrapper = null;

        effect.isMaterialUpdatePending = true;

        OnEffectRegistered(effect);
    }

    /// <summary>
    /// Removes the specified effect from the EffectManager.
    /// </summary>
    /// <param name="effect">Effect to remove from the EffectsManager</param>
    public void RemoveRegisteredEffect(Effect? effect)
    {
        if (IsDisposed || IsDisposing || effect == null)
            return;

        lock (this) // We must lock because if we have multiple render threads this method could be called on any of them
        {
            for (var i = 0; i < _effects.Count; i++)
            {
                if (ReferenceEquals(_effects[i], effect))
                {
                    _effects[i]                 = null;
                    _removedEffectsCount++;
                    _effectsReadonlyWrapper = null;

                    effect.isMaterialUpdatePending = false;
                    return;
                }
            }
        }
    }


    /// <summary>
    /// Gets the current default standard effect that is applied to new objects that do not have an Effect (or Material) set.
    /// </summary>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public virtual Effect? GetStandardEffect()
    {
        if (_currentStandardEffect != null)
            return _currentStandardEffect;

        CheckIfDisposed();
        CheckIfInitialized();

        // If it is null, then return the default standard effect
        if (_currentStandardEffect == null)
            _currentStandardEffect = _standardEffect;

        return _currentStandardEffect;
    }


    /// <summary>
    /// With this method the specified effects will be set as the default standard effect that will be applied to new objects that do not have an Effect (or Material) set.
    /// When null is passed, the default StandardEffect is used again.
    /// </summary>
    /// <param name="newStandardEffect">New standard effect.</param>
    public virtual void SetStandardEffect(Effect? newStandardEffect)
    {
        CheckIfDisposed();

        if (_currentStandardEffect == newStandardEffect)
            return;

        if (newStandardEffect == null)
        {
            _currentStandardEffect = _standardEffect;
            return;
        }

        lock (this)
        {
            var isEffectRegistered = false;

            var effectsCount = _effects.Count;
            for (var i = 0; i < effectsCount; i++)
            {
                if (ReferenceEquals(_effects[i], newStandardEffect))
                {
                    isEffectRegistered = true;
                    break;
                }
            }


            if (!isEffectRegistered)
                RegisterEffectInternal(newStandardEffect, false);


            _currentStandardEffect = newStandardEffect;
        }
    }



    /// <summary>
    /// Cleanup method compacts the list of registered effects by removing the entries of the effects that were removed with the RemoveRegisteredEffect method.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Cleanup()
    {
        if (_removedEffectsCount == 0)
            return;

        int removeTargetIndex = -1;
        var effectsList = _effects;
        var effectsCount = effectsList.Count;

        // fast search for the first null item
        for (var i = 0; i < effectsCount; i++)
        {
            if (effectsList[i] == null)
            {
                removeTargetIndex = i;
                break;
            }
        }

        _removedEffectsCount = 0; // Mark that we have not effects to remove - this is set before we even test removeTargetIndex == -1, so other threads can continue adding effects

        if (removeTargetIndex == -1)
            return;


        // compact the list. move items left over null-gaps (sequential reads, sequential writes)
        int newItemIndex = removeTargetIndex + 1;
        while (newItemIndex < effectsCount)
        {
            // skip nulls
            while (newItemIndex < effectsCount && effectsList[newItemIndex] == null)
                newItemIndex++;

            if (newItemIndex >= effectsCount)
                break;

            // move the current item to its new place
            effectsList[removeTargetIndex] = effectsList[newItemIndex];
            removeTargetIndex++;
            newItemIndex++;
        }

        // resize the list count
        var removeCount = effectsCount - removeTargetIndex;
        if (removeCount > 0)
            effectsList.RemoveRange(removeTargetIndex, removeCount);
    }

    #region Events and InvokeEvent methods
    protected void OnEffectRegistered(Effect registeredEffect)
    {
        EffectRegistered?.Invoke(this, new EffectRegisteredEventArgs(registeredEffect));
    }

    #endregion



    /// <summary>
    /// Dispose method disposes the sub-effects and the additionally created effects and clears the registered effects.
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;

        if (disposing)
        {
            var subEffects = _subEffects;

            for (var i = subEffects.Count - 1; i >= 0; i--)
            {
                var nextSubEffect = subEffects[i];

                nextSubEffect.Token.Dispose();
            }

            foreach (var disposable in _additionalDisposables)
                disposable.Dispose();


            _effects.Clear();
            subEffects.Clear();

            _currentStandardEffect = null;
            _standardEffect      = null;
            _thickLineEffect     = null;
            _effectsReadonlyWrapper = null;
            _solidColorEffect      = null;
        }
    }


    // Creates an effect of type T with its (Scene, string) constructor and registers it.
    // Default effects are kept in _subEffects so that GetDefault returns the same instance later.
    private (T, DisposeToken) CreateNewEffectImpl<T>(string effectName, bool isDefaultEffect, bool useLock)
        where T : Effect
    {
        var constructor = typeof(T).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                                                   binder: null, _standardEffectContructorParameterTypes, modifiers: null);
        if (constructor == null)
            throw new InvalidOperationException($"Cannot create {typeof(T).Name} because it does not have a constructor with (Scene scene, string name) parameters.");

        var newEffect = (T)constructor.Invoke(new object[] { Scene, effectName });
        RegisterEffectInternal(newEffect, useLock);

        var disposeToken = new DisposeToken(newEffect.CheckAndDisposeInternal);

        if (isDefaultEffect)
        {
            var registration = new EffectRegistration(typeof(T)) { EffectInstance = newEffect, Token = disposeToken };
            if (useLock)
            {
                lock (this)
                    _subEffects.Add(registration);
            }
            else
            {
                _subEffects.Add(registration);
            }
        }

        return (newEffect, disposeToken);
    }

    //
    // Fields and classes
    //
    #region Private fields and classes

    /// <summary>Name of the StandardEffect that the EffectsManager creates.</summary>
    public const string DefaultStandardEffectName = "DefaultStandardEffect";

    private static readonly Type[] _standardEffectContructorParameterTypes = new Type[] { typeof(Scene), typeof(string) };

    private class EffectRegistration
    {
        public EffectRegistration(Type effectType)
        {
            EffectType = effectType;
        }

        public Type EffectType;
        public Effect? EffectInstance;
        public DisposeToken Token;
    }

    private static readonly string _edName = typeof(EffectsManager).FullName!;
    private List<Effect?> _effects;
    private int _removedEffectsCount;
    private ReadOnlyCollection<Effect>? _effectsReadonlyWrapper;

    private StandardEffect? _standardEffect;
    private ThickLineEffect? _thickLineEffect;
    private SolidColorEffect? _solidColorEffect;
    private VolumeRenderingEffect? _volumeRenderingEffect;

    private Effect? _currentStandardEffect;

    private List<Effect>? _tempEffectsList;

    private List<EffectRegistration> _subEffects;

    private List<DisposeToken> _additionalDisposables = new List<DisposeToken>();
    #endregion

    internal void NotifyInFlightFramesCountChanged(int newInFlightFramesCount)
    {
        foreach (var effect in _effects)
            effect?.OnInFlightFramesCountChanged(newInFlightFramesCount);
    }
}
