using System;


namespace Telrabex.SharpEngine.Common
{
    /// <summary>
    /// EasingFunctions provides a collection of common static easing functions.
    /// </summary>
    public static class EasingFunctions
    {
        /// <summary>
        /// Quadratic easing in - accelerating from zero velocity.
        /// </summary>
        /// <param name="t">Range from 0 to 1.</param>
        /// <returns>A float value in the range from 0 to 1.</returns>
        public static float QuadraticEaseInFunction(float t)
        {
            return t * t;
        }

        /// <summary>
        /// Quadratic easing out - decelerating to zero velocity.
        /// </summary>
        /// <param name="t">Range from 0 to 1.</param>
        /// <returns>A float value in the range from 0 to 1.</returns>
        public static float QuadraticEaseOutFunction(float t)
        {
            return -1 * t * (t - 2);
        }

        /// <summary>
        /// Quadratic easing between 0 and 1.
        /// </summary>
        /// <param name="t">Range from 0 to 1.</param>
        /// <returns>A float value in the range from 0 to 1.</returns>
        public static float QuadraticEaseInOutFunction(float t)
        {
            t *= 2;
            if (t < 1) return t * t * 0.5f;

            return -0.5f * ((t - 1) * (t - 3) - 1);
        }       

        /// <summary>
        /// Cubic easing in - accelerating from zero velocity.
        /// </summary>
        /// <param name="t">Range from 0 to 1.</param>
        /// <returns>A float value in the range from 0 to 1.</returns>
        public static float CubicEaseInFunction(float t)
        {
            return t * t * t;
        }

        /// <summary>
        /// Cubic easing out - decelerating to zero velocity.
        /// </summary>
        /// <param name="t">Range from 0 to 1.</param>
        /// <returns>A float value in the range from 0 to 1.</returns>
        public static float CubicEaseOutFunction(float t)
        {
            t--;
            return t * t * t + 1;
        }

        /// <summary>
        /// Cubic easing between 0 and 1.
        /// </summary>
        /// <param name="t">Range from 0 to 1.</param>
        /// <returns>A float value in the range from 0 to 1.</returns>
        public static float CubicEaseInOutFunction(float t)
        {
            t *= 2;
            if (t < 1) return t * t * t * 0.5f;

            t -= 2;
            return 0.5f * (t * t * t + 2);
        }


        /// <summary>
        /// Exponential easing in - accelerating from zero velocity
        /// </summary>
        /// <param name="t">Range from 0 to 1.</param>
        /// <returns>A float value in the range from 0 to 1.</returns>
        public static float ExponentialEaseInFunction(float t)
        {
            return MathF.Pow(2, 10 * (t - 1));
        }

        /// <summary>
        /// Exponential easing out - decelerating to zero velocity.
        /// </summary>
        /// <param name="t">Range from 0 to 1.</param>
        /// <returns>A float value in the range from 0 to 1.</returns>
        public static float ExponentialEaseOutFunction(float t)
        {
            return 1 - MathF.Pow(2, -10 * (t));
        }

        /// <summary>
        /// Exponential easing between 0 and 1.
        /// </summary>
        /// <param name="t">Range from 0 to 1.</param>
        /// <returns>A float value in the range from 0 to 1.</returns>
        public static float ExponentialEaseInOutFunction(float t)
        {
            t *= 2;
            if (t < 1) return 0.5f * MathF.Pow(2, 10 * (t - 1));

            return 1 - 0.5f * MathF.Pow(2, -10 * (t - 1));
        }



        /// <summary>
        /// Sinusoidal easing in - accelerating from zero velocity
        /// </summary>
        /// <param name="t">Range from 0 to 1.</param>
        /// <returns>A float value in the range from 0 to 1.</returns>
        public static float SinusoidalEaseInFunction(float t)
        {
            return -MathF.Cos(t * MathF.PI * 0.5f) + 1;
        }

        /// <summary>
        /// Sinusoidal easing out - decelerating to zero velocity.
        /// </summary>
        /// <param name="t">Range from 0 to 1.</param>
        /// <returns>A float value in the range from 0 to 1.</returns>
        public static float SinusoidalEaseOutFunction(float t)
        {
            return MathF.Sin(t * MathF.PI * 0.5f);
        }

        /// <summary>
        /// Sinusoidal easing between 0 and 1.
        /// </summary>
        /// <param name="t">Range from 0 to 1.</param>
        /// <returns>A float value in the range from 0 to 1.</returns>
        public static float SinusoidalEaseInOutFunction(float t)
        {
            return -0.5f * (MathF.Cos(t * MathF.PI) - 1);
        }
    }
}
