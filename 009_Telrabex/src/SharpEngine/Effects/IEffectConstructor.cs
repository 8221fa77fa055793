namespace Telrabex.SharpEngine.Effects;

/// <summary>
/// Marks an effect that the EffectsManager can create: the effect has a constructor that takes (Scene scene, string name).
/// </summary>
/// <typeparam name="T">Type of the effect</typeparam>
public interface IEffectConstructor<T> where T : Effect
{
}
