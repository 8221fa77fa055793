using Telrabex.SharpEngine.Effects;

namespace Telrabex.SharpEngine.Common
{
    /// <summary>
    /// EffectRegisteredEventArgs is used as argument for RendererManager.EffectRegistered event.
    /// </summary>
    public class EffectRegisteredEventArgs : System.EventArgs
    {
        private Effect _registeredEffect;

        /// <summary>
        /// Gets the effect instance that represents the registered effect.
        /// </summary>
        /// <value>
        /// The registered effect.
        /// </value>
        public Effect RegisteredEffect
        {
            get { return _registeredEffect; }
            private set { _registeredEffect = value; }
        }



        /// <summary>
        /// Returns a new EffectRegisteredEventArgs
        /// </summary>
        /// <param name="registeredEffect">effect instance that represents the registered effect</param>
        public EffectRegisteredEventArgs(Effect registeredEffect)
        {
            RegisteredEffect = registeredEffect;
        }        
    }
}
