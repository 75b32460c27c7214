using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace QuateRo.UI
{
	/// <summary>
	/// Animates an <see cref="ImageSource"/> property.
	/// </summary>
	public abstract class ImageSourceAnimationBase : AnimationTimeline
	{
		/// <summary>
		/// Gets the type of value this animation generates.
		/// </summary>
		public override sealed Type TargetPropertyType => typeof(ImageSource);

		/// <summary>
		/// Creates a new instance of the <see cref="ImageSourceAnimationBase"/> class.
		/// </summary>
		protected ImageSourceAnimationBase()
			: base()
		{
		}


		/// <summary>
		/// Creates a modifiable clone of this <see cref="ImageSourceAnimationBase"/>, making deep copies of this object's values.
		/// </summary>
		/// <returns>A modifiable clone of the current object. The cloned object's <see cref="Freezable.IsFrozen"/> property will be <see langword="false"/> even if the source's <see cref="Freezable.IsFrozen"/> property is <see langword="true"/>.</returns>
		public new ImageSourceAnimationBase Clone()
		{
			// base.Clone creates the copy through CreateInstanceCore, so the cast holds only while
			// every subclass overrides it to return its own type.
			return (ImageSourceAnimationBase)base.Clone();
		}


		#region GetCurrentValue

		/// <summary>
		/// Calculates a value that represents the current value of the property being animated, as determined by the <see cref="ImageSourceAnimationBase"/>.
		/// </summary>
		/// <param name="defaultOriginValue">The suggested origin value, used if the animation doesn't have its own explicitly set start value.</param>
		/// <param name="defaultDestinationValue">The suggested destination value, used if the animation doesn't have its own explicitly set end value.</param>
		/// <param name="animationClock">The <see cref="AnimationClock"/> which can generate the <see cref="Clock.CurrentTime"/> or <see cref="Clock.CurrentProgress"/> value to be used by the animation to generate its output value.</param>
		/// <returns>The value this animation believes should be the current value for the property.</returns>
		public sealed override object GetCurrentValue(object defaultOriginValue, object defaultDestinationValue, AnimationClock animationClock)
		{
			// The object overload is what WPF calls while animating; it checks the clock the same
			// way as the typed overload and then casts both values to ImageSource.
			if (animationClock == null)
			{
				throw new ArgumentNullException("animationClock");
			}

			// A stopped clock gives the base value, so the property returns to its unanimated
			// image when the animation stops.
			if (animationClock.CurrentState == ClockState.Stopped)
			{
				return defaultDestinationValue;
			}

			// These casts throw if the animated property does not hold an ImageSource, which
			// TargetPropertyType is meant to rule out.
			return GetCurrentValueCore((ImageSource)defaultOriginValue, (ImageSource)defaultDestinationValue, animationClock);
		}
		/// <summary>
		/// Calculates a value that represents the current value of the property being animated, as determined by the <see cref="ImageSourceAnimationBase"/>.
		/// </summary>
		/// <param name="defaultOriginValue">The value of the property at the current time, ignoring the <see cref="ImageSourceAnimationBase"/>.</param>
		/// <param name="defaultDestinationValue">The base value of the property, ignoring the effects of the <see cref="ImageSourceAnimationBase"/>.</param>
		/// <param name="animationClock">The <see cref="AnimationClock"/> which can generate the <see cref="Clock.CurrentTime"/> or <see cref="Clock.CurrentProgress"/> value to use by the <see cref="ImageSourceAnimationBase"/> in calculating the value of the property being animated.</param>
		/// <returns>The <see cref="ImageSource"/> value this animation believes should be the current value for the property.</returns>
		public ImageSource GetCurrentValue(ImageSource defaultOriginValue, ImageSource defaultDestinationValue, AnimationClock animationClock)
		{
			if (animationClock == null)
			{
				throw new ArgumentNullException("animationClock");
			}

			// A stopped clock yields the base value rather than the last
			// animation value; checking this first also avoids calling GetCurrentValueCore.
			if (animationClock.CurrentState == ClockState.Stopped)
			{
				return defaultDestinationValue;
			}

			return GetCurrentValueCore(defaultOriginValue, defaultDestinationValue, animationClock);
		}

		/// <summary>
		/// This method must be implemented by a derived class such that it returns an <see cref="ImageSource"/> value given the input values.
		/// </summary>
		/// <param name="defaultOriginValue">The value of the property at the current time, ignoring the <see cref="ImageSourceAnimationBase"/>.</param>
		/// <param name="defaultDestinationValue">The base value of the property, ignoring the effects of the <see cref="ImageSourceAnimationBase"/>.</param>
		/// <param name="animationClock">The <see cref="AnimationClock"/> which can generate the <see cref="Clock.CurrentTime"/> or <see cref="Clock.CurrentProgress"/> value to use by the <see cref="ImageSourceAnimationBase"/> in calculating the value of the property being animated.</param>
		/// <returns>The <see cref="ImageSource"/> value this animation believes should be the current value for the property.</returns>
		protected abstract ImageSource GetCurrentValueCore(ImageSource defaultOriginValue, ImageSource defaultDestinationValue, AnimationClock animationClock);

		#endregion
	}
}
