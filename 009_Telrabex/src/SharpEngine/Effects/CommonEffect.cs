using System.Collections.Generic;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// Common base class for all custom effects
/// </summary>
public abstract class CommonEffect<T> : Effect where T : EffectTechnique
{
    private static readonly string ClassFullName = typeof(StandardEffect).FullName;

    /// <summary>
    /// Standard multisampling count that is set by SharpEngine.
    /// Custom technique must store the effect techniques in effectTechniques field
    /// </summary>
    protected SampleCountFlags standardSampleCount;

    /// <summary>
    /// Current multisampling count.
    /// CheckCurrentSampleCount method keeps this variable in sync with currently used SampleCount.
    /// </summary>
    protected internal SampleCountFlags currentSampleCount;
    /// <summary>
    /// Stored currentSampleCount as text
    /// This is used to speed up creation of unique effect technique and pipeline name
    /// </summary>
    protected string currentSampleCountText = "";

    /// <summary>
    /// Effect techniques used by current multisampling (anti-aliasing) setting. 
    /// If multisampling count is changed, new effectTechniques instance is created.
    /// </summary>
    protected T[] effectTechniques;

    /// <summary>
    /// When the multisampling count is changed, the existing techniques are stored here 
    /// and new instances are used.
    /// </summary>
    private List<(SampleCountFlags SampleCount, T[] EffectTechniques)> _effectTechniques;


    /// <summary>
    /// Initializes a new instance of the <see cref="CommonEffect{T}"/> class.
    /// </summary>
    /// <param name="scene">Current scene</param>
    /// <param name="effectTechniquesCount">Number of effect techniques</param>
    /// <param name="name">Optional name</param>
    protected CommonEffect(Scene scene, int effectTechniquesCount, string? name)
        : base(scene, name)
    {
        effectTechniques = new T[effectTechniquesCount];
    }


    /// <inheritdoc cref="Effect.OnBeginUpdate"/>
    public override void OnBeginUpdate(RenderingContext renderingContext)
    {
        // Make sure new effect instances are created if the multisampling (anti-aliasing quality) is changed.
        CheckCurrentSampleCount(renderingContext);
    }

    /// <inheritdoc cref="Effect.ResetEffectTechniques"/>
    public override void ResetEffectTechniques()
    {
        // ResetEffectTechniques is called after the Device is changed.
        DisposeEffectTechniques();
    }
    

    /// <summary>
    /// Make sure new effect instance is creates if the multisampling setting has changed.
    /// </summary>
    /// <param name="renderingContext">RenderingContext</param>
    protected void CheckCurrentSampleCount(RenderingContext renderingContext)
    {
        var newSampleCount = renderingContext.MultisampleCount;
        if (newSampleCount == currentSampleCount)
            return;

        // MultisampleCount changed => we need to use new effect techniques
        // When shader pipeline is created, Multisampling is taken from the effect properties and must match the set MultisampleCount.
        // If we use a different Multisampling, we need to have different shader pipeline - therefore we need new effect techniques.

        if (currentSampleCount != SampleCountFlags.None)
        {
            // Change of multisampling is very rare.
            // To speed up this process we remember the previous effect techniques - this is stored in the _effectTechniques list.
            _effectTechniques ??= [(currentSampleCount, effectTechniques)];

            T[]? effectTechniquesForNewSampleCount = null;

            foreach ((SampleCountFlags SampleCount, T[] EffectTechniques) effectTechnique in _effectTechniques)
            {
                var techniqueSampleCount = effectTechnique.SampleCount;
                var techniqueEffectTechniques = effectTechnique.EffectTechniques;
                
                if (techniqueSampleCount == newSampleCount)
                {
                    effectTechniquesForNewSampleCount = techniqueEffectTechniques;
                    effectTechniques = effectTechniquesForNewSampleCount;
                    break;
                }
            }

            if (effectTechniquesForNewSampleCount == null)
            {
                // If new effectTechniquesForNewSampleCount is not found in _effectTechniques
                // then create new effect techniques and store it to _effectTechniques list (it can be used later if multisampling is changed again)
                effectTechniquesForNewSampleCount = new T[effectTechniques.Length];

                _effectTechniques.Add((newSampleCount, effectTechniquesForNewSampleCount));

                effectTechniques = effectTechniquesForNewSampleCount;
            }
        }


        currentSampleCount = newSampleCount;
        currentSampleCountText = newSampleCount.ToString();

        renderingContext.SceneView.NotifyChange(SceneViewDirtyFlags.EffectSampleCountChanged);
    }

    /// <summary>
    /// Disposes all effect techniques used by this Effect (CheckCurrentSampleCount supports multiple instances of effect techniques
    /// and all are stored in _effectTechniques list).
    /// The method is called when the Device is changed or the Scene is disposed. 
    /// </summary>
    protected void DisposeEffectTechniques()
    {
        if (_effectTechniques != null)
        {
            for (var j1 = 0; j1 < _effectTechniques.Count; j1++)
            {
                var effectTechnique = _effectTechniques[j1];
                var sampleCountEffectTechniques = effectTechnique.EffectTechniques;
                
                for (var i = 0; i < sampleCountEffectTechniques.Length; i++)
                {
                    var oldEffectTechnique = sampleCountEffectTechniques[i];
                    if (oldEffectTechnique != null && !oldEffectTechnique.IsDisposed)
                    {
                        oldEffectTechnique.Dispose();
                        sampleCountEffectTechniques[i] = null!;
                    }
                }
            }

            _effectTechniques = null!;
        }
        else
        {
            if (effectTechniques != null)
            {
                for (var i = 0; i < effectTechniques.Length; i++)
                {
                    var oldEffectTechnique = effectTechniques[i];
                    if (oldEffectTechnique != null && !oldEffectTechnique.IsDisposed)
                    {
                        oldEffectTechnique.Dispose();
                        effectTechniques[i] = null!;
                    }
                }
            }
        }
    }
}
