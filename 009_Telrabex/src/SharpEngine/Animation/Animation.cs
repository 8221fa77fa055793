using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Animation
{
    /// <summary>
    /// Base class for all animation classes that animate a list of animation tracks.
    /// </summary>
    public abstract class Animation<T> : IAnimation
        where T : class
    {
        /// <summary>
        /// Gets the name of the animation.
        /// </summary>
        public string Name => name;

        /// <summary>
        /// Gets a bool value that indicates whether the animation is initialized
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Gets a value that indicates whether the animation is currently running.
        /// <para>
        /// Note that this is false when the animation is stopped or completed.
        /// </para>
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Gets current animation time in ms.
        /// <para>
        /// Note that this value takes into account the Loop, LoopCount and Direction properties.
        /// Use the TotalTime property to get the real time from the start of the animation.
        /// </para>
        /// </summary>
        public float Time => TotalTime - LoopIteration * Duration;

        /// <summary>
        /// Gets current animation progress - a value from 0.0 to 1.0 that indicates the progress of the animation from 0% to 100%.
        /// </summary>
        public float Progress => Duration > 0 ? Time / Duration : 0;

        /// <summary>
        /// Gets total time in ms from the start of the animation
        /// </summary>
        public float TotalTime { get; private set; }

        /// <summary>
        /// Gets total progress of the animation from 0.0 to 1.0 (calculated from total time and the animation TotalDuration).
        /// </summary>
        public float TotalProgress => TotalTime / TotalDuration;

        /// <summary>
        /// Gets the number of times that the animation was repeated.
        /// <para>
        /// This value is incremented by one every time when the Duration time has passed.
        /// </para>
        /// </summary>
        public int LoopIteration { get; private set; }

        /// <summary>
        /// Gets length of the animation in milliseconds.<br />
        /// This value is calculated when the animation is initialized.<br />
        /// Note that the when the Direction value is set to Alternative, double animation Duration is used, because half the animation is done forward and half is done backward.
        /// </summary>
        public float Duration { get; protected set; } = 0;

        /// <summary>
        /// Gets total duration of the animation in milliseconds (LoopCount * Duration)
        /// </summary>
        public float TotalDuration
        {
            get
            {
                if (Loop)
                {
                    if (LoopCount != 0)
                        return LoopCount * Duration;

                    return float.PositiveInfinity;
                }

                return Duration;
            }
        }

        /// <summary>
        /// Gets or sets a bool value that indicates whether externally constructed TransformationAnimation changes the existing transform's (e.g. SceneNode's Transform property) value or a new value.
        /// </summary>
        public bool IsUsingExistingStandardTransform { get; set; } = true;

        /// <summary>
        /// Gets or sets the animation direction.
        /// <para>
        /// Default is AnimationDirections.Normal.
        /// </para>
        /// </summary>
        public AnimationDirections Direction
        {
            get;
            set
            {
                CheckIsRunning();
                field = value;
                settingsChanged = true;
            }
        } = AnimationDirections.Normal;

        /// <summary>
        /// Gets or sets a bool value that specifies whether the animation is looped for LoopCount times.
        /// <para>
        /// Default is false.
        /// </para>
        /// </summary>
        public bool Loop
        {
            get;
            set
            {
                CheckIsRunning();
                field = value;
                settingsChanged = true;
            }
        }

        /// <summary>
        /// Gets or sets how many times the animation is repeated when the Loop property is set to true.
        /// <para>
        /// Default is 0, which repeats the animation infinitely.
        /// </para>
        /// </summary>
        public int LoopCount
        {
            get;
            set
            {
                CheckIsRunning();
                field = value;
                settingsChanged = true;
            }
        }

        /// <summary>
        /// Gets or sets the easing function that is used to calculate in-between values for the animated values.
        /// </summary>
        public System.Func<float, float>? EasingFunction // easingFunction expects a float parameter in the 0..1 range 
        {
            get;
            set
            {
                CheckIsRunning();
                field = value;
                settingsChanged = true;
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether the animation is automatically updated (registered by the RegisterAnimation method when the animation is started)
        /// <para>
        /// Default is true
        /// </para>
        /// </summary>
        public bool IsAutomaticallyUpdating { get; set; } = true;

        /// <summary>
        /// Occurs when the animation values are updated
        /// </summary>
        public event System.EventHandler? Updated;

        /// <summary>
        /// Occurs after the desired number of animation repeats is done.
        /// </summary>
        public event System.EventHandler? Completed;

        /// <summary>
        /// Occurs when the animation LoopIteration property changes (happens when Loop is set to true an Duration time is passed).
        /// </summary>
        public event System.EventHandler? LoopIterationChanged;

        /// <summary>
        /// collection of all animated tracks. Each track is separetely animated, but all animation are syncronized.
        /// </summary>
        protected List<IAnimationTrack> animationTracks = new List<IAnimationTrack>();
        
        /// <summary>
        /// Gets or sets value that indicates whether all information about settings changed are updated at Start method (together with Initialize method)
        /// </summary>
        protected bool settingsChanged;

        private readonly string name;
            
        // time of the last Update call - used to calculate the time difference between two updates
        private System.DateTime currentTimeTicks;
        
        private System.Func<T, int, int, float>? durationFunc;
        private System.Func<T, int, int, float>? delayFunc;
        private System.Func<T, int, int, float>? endDelayFunc;


        private bool internalIsAutomaticallyUpdated;


        /// <summary>
        /// Initializes a new animation.
        /// </summary>
        /// <param name="name">Animation name</param>
        protected Animation(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Updates the animation.
        /// <para>
        /// This method uses the DateTime to get the time difference between the last two Update methods.
        /// You can also call the overloaded Update method that will use the provided timeDifference to update the animation.
        /// </para>
        /// </summary>
        public void Update()
        {
            if (!IsRunning)
                return;

            var realTimeNow = System.DateTime.Now;

            if (currentTimeTicks != System.DateTime.MinValue)
            {
                var timeDifference = (float)(realTimeNow - currentTimeTicks).TotalMilliseconds;
                UpdateForTimeDifference(TotalTime + timeDifference);
            }

            currentTimeTicks = realTimeNow;
        }

        /// <summary>
        /// Updates the animation.
        /// <para>
        /// This method uses the provided timeDifferenceMs argument to update the animation.
        /// The Update method is also available and it uses the DateTime to get the time difference between the last two Update methods.
        /// </para>
        /// </summary>
        /// <param name="timeDifferenceMs">Time difference from the previous animation update</param>
        public void Update(float timeDifferenceMs)
        {
            if (!IsRunning)
                return;

            UpdateForTimeDifference(TotalTime + timeDifferenceMs);
        }

        private void UpdateForTimeDifference(float newTimeInMs)
        {
            if (newTimeInMs >= TotalDuration)
            {
                TotalTime = TotalDuration;

                if (Loop && LoopIteration != LoopCount - 1)
                {
                    OnLoopIterationChanged();
                    LoopIteration = LoopCount - 1;
                }

                if (Direction == AnimationDirections.Normal)
                    OnUpdate(Duration);
                else
                    OnUpdate(0);

                OnUpdated();

                OnCompleted();

                Stop();
                return;
            }


            var time = newTimeInMs;

            if (Loop)
            {
                var newLoopIteration = (int)System.MathF.Floor(newTimeInMs / Duration);
                time %= Duration;


                // this is for the case when we play the last repeat; in this case the (_currentTime % Duration) would return 0,
                // we need to fix this by setting time to Duraction and _loopIteration to the end value
                if (MathUtils.IsZero(time) && newTimeInMs > 0)
                {
                    time = Duration;
                    newLoopIteration -= 1;
                }
                
                
                if (newLoopIteration != LoopIteration)
                {
                    LoopIteration = newLoopIteration;
                    OnLoopIterationChanged();
                }
            }

            if (EasingFunction != null)
                time = EasingFunction(time / Duration) * Duration;


            switch (Direction)
            {
                case AnimationDirections.Reverse:
                    time = Duration - time;
                    break;
                case AnimationDirections.Alternate:
                {
                    // normal                    turn                     reverse
                    // 0 -- --> 500  --> 1000    1000 <-- turn --> 1000    1000 <-- --> 500 <-- 0

                    var halfDuration = 0.5f * Duration; // the time for forward half for the animation
                    if (time >= halfDuration)
                        time = halfDuration - (time % halfDuration);
                    break;
                }
            }


            OnUpdate(time);
            TotalTime = newTimeInMs;
            OnUpdated();
        }

        /// <summary>
        /// Called by Update (and its overloads)
        /// <para>
        /// This method animates all animation tracks.
        /// </para>
        /// </summary>
        /// <param name="time">Current time</param>
        protected virtual void OnUpdate(float time)
        {
            foreach (var animationTrack in animationTracks)
                animationTrack.UpdateAnimatedProperty(time);
        }


        /// <summary>
        /// Initializes this animation.
        /// <para>
        /// This method is called from Start method.
        /// </para>
        /// </summary>
        public void Initialize()
        {
            TotalTime      = 0;
            LoopIteration  = 0;
            IsRunning      = false;
            
            animationTracks.Clear();
            

            OnInitialize();

            float maxAnimationTrackDuration = 0;
            foreach (var animationTrack in animationTracks)
                maxAnimationTrackDuration = System.MathF.Max(maxAnimationTrackDuration, animationTrack.Duration);

            Duration = maxAnimationTrackDuration;

            if (Direction == AnimationDirections.Alternate) // when Direction is Alternate then duration is doubled - it is played forward to the end and then it is played backward to the start
                Duration *= 2;

            IsInitialized = true;
            settingsChanged = false;

            UpdateForTimeDifference(TotalTime);
        }

        /// <summary>
        /// This method needs to be overriden by a derived animation class.
        /// <para>
        /// This method is called from the Initialize method.
        /// </para>
        /// <para>
        /// The overriden method must create animation tracks (IAnimationTrack objects) with corresponding key frames and add them to animationTracks collection.
        /// <br />
        /// After that, the duration time is calculated from all animation tracks (the longest duration time).
        /// The Duration value is set to the longest duration from animation tracks.
        /// <br />
        /// Every time the Start method is called, the Initialize method is called that will call this method and create all the tracks.
        /// </para>
        /// </summary>
        protected abstract void OnInitialize();

        /// <summary>
        /// Starts the animation. When IsAutomaticallyUpdating is true, this method calls RegisterAnimation to continuously update the animation.
        /// <para>
        /// You can call Stop, Rewind and Seek to stop, rewind or change the current time in the animation.
        /// </para>
        /// <para>Note that if you set the IsAutomaticallyUpdating property to false, you must manually call the Update method.</para>
        /// </summary>
        public virtual void Start()
        {
            if (IsRunning)
                return;

            if (!IsInitialized || settingsChanged)
                Initialize();
            
            if (TotalTime >= TotalDuration)
                Rewind();

            currentTimeTicks = System.DateTime.Now;

            OnStart();

            IsRunning = true;

            OnUpdated();

            if (IsAutomaticallyUpdating)
            {
                RegisterAnimation();
                internalIsAutomaticallyUpdated = true;
            }
        }
            
        /// <summary>
        /// This method needs to be overwritten in a derived animation class when the derived animation class should
        /// perform some operation when animation starts for example register event handler to some event.
        /// </summary>
        protected virtual void OnStart()
        {
        }


        /// <summary>
        /// Stop animation
        /// </summary>
        public virtual void Stop()
        {
            if (!IsRunning)
                return;

            OnStop();

            IsRunning = false;

            if (internalIsAutomaticallyUpdated)
            {
                UnRegisterAnimation();
            }
        }

        /// <summary>
        /// Abstract method that must be overriden in a derived class to start automatically calling the Update method
        /// </summary>
        protected abstract void RegisterAnimation();

        /// <summary>
        /// Abstract method that must be overriden in a derived class to stop automatically calling the Update method
        /// </summary>
        protected abstract void UnRegisterAnimation();

        /// <summary>
        /// Method can be overriden in a derived animation class when the derived animation class should
        /// perform some operation when animation stops for example unregister event handler to some event.
        /// </summary>
        protected virtual void OnStop()
        {
        }

        /// <summary>
        /// Resets the animation to the initial state.
        /// <para>
        /// This means that the animation is reinitialized (each animation track is recreated)
        /// and the TotalTime is set to 0.
        /// </para>
        /// </summary>
        public void Rewind()
        {
            if (!IsInitialized || settingsChanged)
                Initialize();

            TotalTime     = 0;
            LoopIteration = 0;
            currentTimeTicks  = System.DateTime.MinValue;

            OnRewind();

            UpdateForTimeDifference(TotalTime);
        }

        /// <summary>
        /// Method can be overriden in a derived animation class when the derived animation class should
        /// perform some operation when the animation is rewinded for example update some internal state.
        /// </summary>
        protected virtual void OnRewind()
        {
        }


        /// <summary>
        /// Seeks to the specified point in the animation.
        /// </summary>
        /// <param name="time">Time to which this animation will be moved.</param>
        public void Seek(float time)
        {
            if (!IsInitialized || settingsChanged)
                Initialize();


            time = System.Math.Clamp(time, 0, TotalDuration);

            UpdateForTimeDifference(time);
        }


        /// <summary>
        /// Method called by every animation when the animation values are updated
        /// </summary>
        protected void OnUpdated()
        {
            Updated?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Method called by the Update method when the animating process is completed.
        /// </summary>
        protected void OnCompleted()
        {
            Completed?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Method called by the Update method when the LoopIteration property changes (the Duration time passed since the animation has started).
        /// </summary>
        protected void OnLoopIterationChanged()
        {
            LoopIterationChanged?.Invoke(this, System.EventArgs.Empty);
        }


        #region Set Duration, Delay and EndDelay


        /// <summary>
        /// Default duration in milliseconds that is used for a keyframe when neither its duration nor its time is specified.
        /// </summary>
        public const float DefaultDuration = 1000;


        #endregion



        /// <summary>
        /// Sets the same Duration for all objects (ignored  when the duration is set for individual element)
        /// </summary>
        /// <param name="duration">Duration for the animation in milliseconds (1 second = 1000 milliseconds)</param>
        public void SetDuration(float duration)
        {
            CheckIsRunning();
            durationFunc = (_, _, _) => duration;
            settingsChanged = true;
        }

        /// <summary>
        /// Sets the same Duration for all objects (ignored  when the duration is set for individual element)
        /// </summary>
        /// <param name="duration">TimeSpan value that specifies duration of the animation.</param>
        public void SetDuration(System.TimeSpan duration)
        {
            CheckIsRunning();
            durationFunc = (_, _, _) => (float)duration.TotalMilliseconds;
            settingsChanged = true;
        }

        /// <summary>
        /// Sets custom Duration function that provides the duration for each element in a collection (ignored  when the duration is set for individual element)
        /// </summary>
        /// <param name="durationFunc">Function that provides duration for each element</param>
        public void SetDuration(System.Func<T, int, int, float>? durationFunc)
        {
            CheckIsRunning();
            this.durationFunc = durationFunc;
            settingsChanged = true;
        }

        /// <summary>
        /// Sets the same delay before the animation (ignored when the delay is set for individual element)
        /// </summary>
        /// <param name="delay">Delay in milliseconds before the animation starts (1 second = 1000 milliseconds)</param>
        public void SetDelay(float delay)
        {
            CheckIsRunning();
            delayFunc = (_, _, _) => delay;
            settingsChanged = true;
        }

        /// <summary>
        /// Sets the same delay before the animation (ignored when the delay is set for individual element)
        /// </summary>
        /// <param name="delay">TimeSpan value that specifies delay before the animation starts.</param>
        public void SetDelay(System.TimeSpan delay)
        {
            CheckIsRunning();
            delayFunc = (_, _, _) => (float)delay.TotalMilliseconds;
            settingsChanged = true;
        }

        /// <summary>
        /// Sets custom delay function that provides delays for each element in provided collection (ignored when the delay is set for individual element)
        /// </summary>
        /// <param name="delayFunc">Function that provides the delay for each element in a collection</param>
        public void SetDelay(System.Func<T, int, int, float> delayFunc)
        {
            CheckIsRunning();
            this.delayFunc = delayFunc;
            settingsChanged = true;
        }

        /// <summary>
        /// Sets the same delay at the end of the animation before the animation restarts (when Loop is set to true)
        /// <para>
        /// This is ignored when Loop = false and when the animation is not looped.
        /// </para>
        /// </summary>
        /// <param name="endDelay">Delay in milliseconds at the end of the animation (1 second = 1000 milliseconds)</param>
        public void SetEndDelay(float endDelay)
        {
            CheckIsRunning();
            endDelayFunc = (_, _, _) => endDelay;
            settingsChanged = true;
        }

        /// <summary>
        /// Sets the same delay at the end of the animation before the animation restarts (when Loop is set to true)
        /// <para>
        /// This is ignored when Loop = false and when the animation is not looped.
        /// </para>
        /// </summary>
        /// <param name="endDelay">TimeSpan value that specifies delay at the end of the animation.</param>
        public void SetEndDelay(System.TimeSpan endDelay)
        {
            CheckIsRunning();
            endDelayFunc = (_, _, _) => (float)endDelay.TotalMilliseconds;
            settingsChanged = true;
        }

        /// <summary>
        /// Sets a function that provides the delay at the end of the animation time (when Loop is set to true) in milliseconds (1 second is 1000 milliseconds).
        /// <para>
        /// The delay function is used to set different delay for each element in provided collection.
        /// </para>
        /// <para>
        /// This is ignored when Loop = false and when the animation is not looped.
        /// </para>
        /// </summary>
        /// <param name="endDelayFunc">Function that provides delay at the end of the animation for each element</param>
        public void SetEndDelay(System.Func<T, int, int, float>? endDelayFunc)
        {
            CheckIsRunning();
            this.endDelayFunc = endDelayFunc;
            settingsChanged = true;
        }


        #region GetDuration, GetDelay and GetEndDelay



        /// <summary>
        /// Gets the duration for the animation for the specified element.
        /// </summary>
        /// <param name="element">The element for which the duration will be returned.</param>
        /// <param name="elementIndex">Index of the element in the collection that is used for animation - default value is 0.</param>
        /// <param name="elementsCount">Number of all elements in the collection that is used for animation - default value is 1 </param>
        /// <returns>Duration in milliseconds</returns>
        public float GetDuration(object element, int elementIndex, int elementsCount)
        {
            if (durationFunc == null)
                return 0;
            else
                return durationFunc((T)element, elementIndex, elementsCount);
        }

        /// <summary>
        /// Gets the delay before the animation for the specified element.
        /// </summary>
        /// <param name="element">The element for which the delay will be returned.</param>
        /// <param name="elementIndex">Index of the element in the collection that is used for animation - default value is 0.</param>
        /// <param name="elementsCount">Number of all elements in the collection that is used for animation - default value is 1 </param>
        /// <returns>Delay in milliseconds</returns>
        public float GetDelay(object element, int elementIndex, int elementsCount)
        {
            if (delayFunc == null)
                return 0;
            else
                return delayFunc((T)element, elementIndex, elementsCount);
        }

        /// <summary>
        /// Gets the delay at the end of the animation for the specified element.
        /// </summary>
        /// <param name="element">The element for which the delay will be returned.</param>
        /// <param name="elementIndex">Index of the element in the collection that is used for animation - default value is 0.</param>
        /// <param name="elementsCount">Number of all elements in the collection that is used for animation - default value is 1 </param>
        /// <returns>Delay in milliseconds</returns>
        public float GetEndDelay(object element, int elementIndex, int elementsCount)
        {
            if (endDelayFunc == null)
                return 0;
            else
                return endDelayFunc((T)element, elementIndex, elementsCount);
        }

        #endregion


        #region Helper methods


        /// <summary>
        /// Sets the provided easing function to all keyframes in all animation tracks.
        /// </summary>
        /// <param name="easingFunction">easing function</param>
        public abstract void SetEasingFunctionToAllKeyframes(System.Func<float, float>? easingFunction);

        /// <summary>
        /// Throws InvalidOperationException when the animation is running
        /// </summary>
        protected void CheckIsRunning()
        {
            if (IsRunning)
                throw new System.InvalidOperationException("The animation is running. You can only change animation properties when the animation is not running.");
        }


        /// <summary>
        /// Adds keyframes that are created from the keyframeInfoList to the provided KeyframesTrack.
        /// </summary>
        /// <param name="track">Animatino track to be initialized</param>
        /// <param name="initialValue">Animation's inital value</param>
        /// <param name="keyframeInfoList">Property and timing info</param>
        /// <param name="createKeyframeFunc">Function to create keyframes</param>
        /// <exception cref="System.Exception">Thrown when the keyframe time is not increasing between keyframes</exception>
        protected static void ConstructAnimationTrack<TProperty, TInfoProperty>(KeyframesTrack<TProperty> track, TProperty initialValue, List<KeyframeInfo<TInfoProperty>> keyframeInfoList, System.Func<KeyframeInfo<TInfoProperty>, float, Keyframe<TProperty>> createKeyframeFunc)
            where TProperty : struct
            where TInfoProperty : struct
        {
            var currentTime = 0f;

            track.Keyframes.EnsureCapacity(track.Keyframes.Count + keyframeInfoList.Count);

            foreach (var keyframeInfo in keyframeInfoList)
            {
                var delay    = float.IsNaN(keyframeInfo.Delay) ? 0 : keyframeInfo.Delay;
                var duration = float.IsNaN(keyframeInfo.Duration) ? (float.IsNaN(keyframeInfo.Time) ? DefaultDuration : 0) : keyframeInfo.Duration;

                float time;
                if (float.IsNaN(keyframeInfo.Time))
                {
                    time = currentTime + delay;
                }
                else
                {
                    time = keyframeInfo.Time;
                    if (time < currentTime)
                        throw new System.Exception($"The key frame time {keyframeInfo.Time} is smaller than the time of the previous keyframe {currentTime}");

                    time += delay;
                }

                if (track.Keyframes.Count == 0 && (time + duration > 0))
                    track.Keyframes.Add(new Keyframe<TProperty>(0, initialValue));

                if (float.IsNaN(keyframeInfo.Time) && track.Keyframes.Count > 0 && !MathUtils.IsSame(time, currentTime))
                {
                    var lastValue = track.Keyframes[^1].Value;
                    track.Keyframes.Add(new Keyframe<TProperty>(time, lastValue));
                }

                var keyframe = createKeyframeFunc(keyframeInfo, time + duration);
                track.Keyframes.Add(keyframe);

                currentTime = keyframe.Time;
            }
        }


        /// <summary>
        /// Arranges the list of animation tracks to the scale the duration time and add delays to the beginning and end of the animation.
        /// </summary>
        /// <param name="tracks">Animation tracks that need to be arranged (scaled)</param>
        /// <param name="animationDelay">Delay at the start of the animation</param>
        /// <param name="animationDuration">Duration of the animation (if set to 0 then duration of the animation will be used; if it is not 0 then all tracks will be scaled so that all tracks will finish animating at the animationDutation time)</param>
        /// <param name="animationEndDelay">Delay at the end of the animation</param>
        protected static void TemporallyScaleAnimationTracks(List<IAnimationTrack> tracks, float animationDelay, float animationDuration, float animationEndDelay)
        {
            var scaleFactor = 1f;

            if (animationDuration != 0)
            {
                float longestTime = 0;
                foreach (var track in tracks)
                    longestTime = System.MathF.Max(longestTime, track.Duration);

                if (longestTime != 0)
                    scaleFactor = animationDuration / longestTime;
            }

            foreach (var track in tracks)
                track.ApplyTemporalScalingAndDelays(scaleFactor, animationDelay, animationEndDelay);
        }

        #endregion


        #region Methods to get information from animation

        /// <summary>
        /// Gets a string with description of all animation tracks and their keyframes
        /// </summary>
        /// <param name="showKeyframes">true to show keyframe information; false to skip keyframe info</param>
        /// <param name="showTargets">true to show animation targets and their property values for the calculated times; false to skip animation target info</param>
        /// <returns>Formatted text</returns>
        public string GetInfoText(bool showKeyframes = true, bool showTargets = true)
        {
            var sb = new StringBuilder();

            if (showKeyframes)
            {
                sb.AppendLine("-------------------------------------------");
                sb.AppendLine($"Animation keyframes");
                sb.AppendLine("-------------------------------------------");
                sb.AppendLine();

                AddKeyframesInfoText(sb);
            }


            if (showTargets)
            {
                if (showKeyframes)
                    sb.AppendLine();

                sb.AppendLine("-------------------------------------------");
                sb.AppendLine($"Animation target properties");
                sb.AppendLine("-------------------------------------------");
                sb.AppendLine();

                AddTargetsInfoText(sb);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes information about the animation to the debug output
        /// </summary>
        public void DumpInfo()
        {
            DebugLogger.WriteDebugLine(GetInfoText());
        }

        /// <summary>
        /// Returns the name of the target or null when the name is not available
        /// </summary>
        protected virtual string? GetTargetName(object target)
        {
            return null;
        }

        /// <summary>
        /// Called from the GetInfoText method to build keyframes information text.
        /// <para>
        /// This method needs to be overriden by a derived class to format the data from the keyframes to the StringBuilder.
        /// </para>
        /// </summary>
        /// <param name="sb">StringBuilder to which information need to be added</param>
        protected virtual void AddKeyframesInfoText(StringBuilder sb)
        {
            if (animationTracks.Count == 0)
            {
                sb.AppendLine("No animation tracks");
                return;
            }

            foreach (var animationTrack in animationTracks)
            {
                var animatedProperty = animationTrack.AnimatedProperty;
                var animatedPropertyName = GetAnimatedPropertyName(animatedProperty);
                var targetType = animationTrack.Target.GetType().Name;
                var targetName = GetTargetName(animationTrack.Target);
                var trackType = animationTrack.GetType().Name;

                sb.Append($"{trackType} (animated property: {animatedPropertyName}, target: {targetType}");
                if (targetName != null)
                    sb.Append($"; name: {targetName}");

                sb.AppendLine(")");

                animationTrack.AddKeyframeInfoText(sb);
            }
        }

        /// <summary>
        /// Called from the GetInfoText method to build target information text.
        /// <para>
        /// This method needs to be overriden by a derived class to format the target values for the current time to the StringBuilder.
        /// </para>
        /// </summary>
        /// <param name="sb">StringBuilder to which information need to be added</param>
        protected virtual void AddTargetsInfoText(StringBuilder sb)
        {
            sb.AppendLine("* Not implemented *");
        }


        /// <summary>
        /// Abstract method that must be implemented by derived classes to return the name of the animated property.
        /// </summary>
        /// <param name="animatedProperty">Animated property</param>
        /// <returns>Animated property name</returns>
        public abstract string GetAnimatedPropertyName(int animatedProperty);

        /// <summary>
        /// Sets the easing function to all key frame infos in the list.
        /// <para>
        /// Keyframe info can provide its own easing function. Overriden methods often
        /// have Keyframe info that is used as input for the creation of animation tracks.
        /// To set an easing function to all those key frames, a derived class needs to
        /// overwrite the SetEasingFunctionToAllKeyframes and call this helper method
        /// to set the easing function to all internal key frame info's.
        /// </para>
        /// </summary>
        /// <param name="keyframeInfos">list that contains the KeyframeInfo'a that need to have easing function set</param>
        /// <param name="easingFunction">easing function that is set to all keyframes</param>
        protected static void SetEasingFunctionToKeyframeInfos<TKeyframeInfo>(List<KeyframeInfo<TKeyframeInfo>> keyframeInfos, System.Func<float, float>? easingFunction)
            where TKeyframeInfo : struct
        {
            foreach (var keyframeInfo in keyframeInfos)
                keyframeInfo.EasingFunction = easingFunction;
        }

        #endregion

        /// <summary>
        /// Returns a string representation of the animation
        /// </summary>
        public override string ToString()
        {
            return $"{GetType().Name} {Name ?? ""} (Duration: {Duration:#.#} ms; Progress: {Progress:P}; IsRunning: {IsRunning})";
        }
    }
}
