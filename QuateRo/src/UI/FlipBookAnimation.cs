using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace QuateRo.UI
{
	/// <summary>
	/// Children written in XAML are added to Frames, so frames can be listed directly inside the
	/// element.
	/// </summary>
	[ContentProperty("Frames")]
	public class FlipBookAnimation : ImageSourceAnimationBase, IAddChild
	{
		/// <summary>
		/// Created lazily; it stays null until Frames is read or set, which lets
		/// ShouldSerializeFrames and the clone methods tell "never used" apart from "empty".
		/// </summary>
		private FreezableCollection<ImageSource> frames;
		/// <summary>
		/// One shared frozen empty collection is returned for frozen instances that never had
		/// frames, because a frozen object cannot create and attach a new child.
		/// </summary>
		private static readonly FreezableCollection<ImageSource> emptyFrames;

		#region Dependency Properties

		/// <summary>
		/// The time for which a given frame image will be displayed before advancing to the next value.
		/// </summary>
		public static readonly DependencyProperty FrameTimeProperty = DependencyProperty.Register(
			name: "FrameTime",
			propertyType: typeof(TimeSpan),
			ownerType: typeof(FlipBookAnimation),
			typeMetadata: new UIPropertyMetadata(defaultValue: TimeSpan.FromSeconds(1.0 / 30.0)),
			validateValueCallback: ValidateFrameTime);

		#endregion

		/// <summary>
		/// Gets or sets the frame image sources to use in animation.
		/// </summary>
		public FreezableCollection<ImageSource> Frames
		{
			get
			{
				// ReadPreamble enforces the Freezable thread-access rule before the lazy field is
				// read.
				ReadPreamble();
				if (frames == null)
				{
					// A frozen instance cannot be written to, so it gets the shared empty
					// collection rather than going through WritePreamble.
					if (IsFrozen)
					{
						frames = emptyFrames;
					}
					else
					{
						WritePreamble();

						frames = new FreezableCollection<ImageSource>();
						// Connects the new collection as a Freezable child, so changes inside it
						// raise Changed on this animation and it freezes along with it.
						OnFreezablePropertyChanged(null, frames);

						WritePostscript();
					}
				}
				return frames;
			}
			set
			{
                if(value == null)
                {
                    throw new ArgumentNullException();
                }
                WritePreamble();

                // Assigning the same collection returns early, but only after WritePreamble, so a
                // frozen instance still throws.
                if (frames == value)
                {
                    return;
                }

                // Detaches the old collection and attaches the new one before the field is
                // replaced; the old value is needed for the detach.
                OnFreezablePropertyChanged(frames, value);
                frames = value;
                WritePostscript();
			}
		}

		/// <summary>
		/// Static initialization.
		/// </summary>
		static FlipBookAnimation()
		{
			// Capacity 0 with Freeze makes the shared fallback permanently empty and read-only.
			emptyFrames = new FreezableCollection<ImageSource>(capacity: 0);
			emptyFrames.Freeze();
		}


		/// <summary>
		/// Returns a <see cref="Boolean"/> value that indicates whether serialization processes such as the XAML serializer 
		/// should serialize the value of the <see cref="Frames"/> property on instances of this class.
		/// </summary>
		/// <returns><see langword="true"/> if the value of the <see cref="Frames"/> property should be serialized; otherwise, <see langword="false"/>.</returns>
		/// <remarks>
		/// This method is intended for use by serialization processes including the XAML serializer.
		/// This method does not indicate whether the specific instance contains differing data from 
		/// the default value for this property.
		/// This method is not intended for direct use from within your application code
		/// </remarks>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool ShouldSerializeFrames()
		{
			ReadPreamble();
			// Only a collection that was created and holds at least one frame is written out.
			return frames != null && frames.Count > 0;
		}


		protected virtual void AddChild(ImageSource value)
		{
			Frames.Add(value);
		}

		#region IAddChild Members

		/// <summary>
		/// Adds a child object.
		/// </summary>
		/// <param name="value">The child object to add.</param>
		void IAddChild.AddChild(object value)
		{
			ImageSource valueAsFrame = value as ImageSource;
			if (valueAsFrame == null)
			{
				// Non-image children, including null, are rejected, so only ImageSource values
				// reach Frames.
				throw new ArgumentException();
			}

			AddChild(valueAsFrame);
		}

		/// <summary>
		/// Adds a text string as a child of this element.
		/// </summary>
		/// <param name="text">The text string to add.</param>
		void IAddChild.AddText(string text)
		{
			// Plain text between the tags is not a valid frame.
			throw new InvalidOperationException();
		}

		#endregion

		#region Dependency Property Callbacks and Validators

		/// <summary>
		/// Gets or sets the time for which a given frame image will be displayed before advancing to the next value.
		/// </summary>
		/// <value>The time for which to display each frame, a <see cref="System.TimeSpan"/>. Default is 1/30 of a second.</value>
		public TimeSpan FrameTime
		{
			get
			{
				return (TimeSpan)GetValue(FrameTimeProperty);
			}
			set
			{
				SetValue(FrameTimeProperty, value);
			}
		}

		/// <summary>
		/// Zero or negative times are rejected; GetCurrentValueCore divides by FrameTime.Ticks, so
		/// zero would cause a division by zero.
		/// </summary>
		private static bool ValidateFrameTime(object value)
		{
			TimeSpan time = (TimeSpan)value;
			return time > TimeSpan.Zero;
		}

		#endregion


		public new FlipBookAnimation Clone()
		{
			return (FlipBookAnimation)base.Clone();
		}

		protected override Freezable CreateInstanceCore()
		{
			// Required by Freezable cloning; without it Clone would produce the base type and the
			// cast in Clone would fail.
			return new FlipBookAnimation();
		}


		#region Freezable

		/// <summary>
		/// Checks if this instance can be made read-only through <see cref="Freezable.Freeze"></see>.
		/// </summary>
		/// <param name="isChecking">Indicates whether the <see cref="Freezable.CanFreeze"/> object is being called from <see cref="Freezable.Freeze"/>.</param>
		/// <returns><see langword="true"/> if this instance can be made read-only; otherwise, <see langword="false"/></returns>
		protected override bool FreezeCore(bool isChecking)
		{

			// Base properties are checked first; if they cannot freeze, the frames are left
			// untouched.
			if (!base.FreezeCore(isChecking))
			{
				return false;
			}

			// A collection holding an image that cannot be frozen blocks freezing the whole
			// animation.
			if (frames != null && !Freezable.Freeze(frames, isChecking))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Makes the instance a clone (deep copy) of the specified <seealso cref="Freezable"/> using base (non-animated) property values.
		/// </summary>
		/// <param name="sourceFreezable">The object to clone</param>
		protected override void CloneCore(Freezable sourceFreezable)
		{
			base.CloneCore(sourceFreezable);

			FlipBookAnimation source = (FlipBookAnimation)sourceFreezable;

			if (source.frames != null)
			{
				// Each copy path gives the clone its own collection and re-attaches it as a child,
				// so the clone and the source never share frames.
				frames = source.frames.Clone();
				OnFreezablePropertyChanged(null, frames);
			}
		}

		/// <summary>
		/// Makes the current instance a clone (deep copy) of the specified <see cref="Freezable"/> using current property values.
		/// </summary>
		/// <param name="sourceFreezable">The <see cref="Freezable"/> to be cloned.</param>
		protected override void CloneCurrentValueCore(Freezable sourceFreezable)
		{
			base.CloneCurrentValueCore(sourceFreezable);

			FlipBookAnimation source = (FlipBookAnimation)sourceFreezable;

			if (source.frames != null)
			{
				frames = source.frames.CloneCurrentValue();
				OnFreezablePropertyChanged(null, frames);
			}
		}

		/// <summary>
		/// Makes the current instance a frozen clone of the specified <see cref="Freezable"/>. If the object has animated dependency properties, their current animated values are copied.
		/// </summary>
		/// <param name="sourceFreezable">The <see cref="Freezable"/> to clone and freeze.</param>
		protected override void GetAsFrozenCore(Freezable sourceFreezable)
		{
			base.GetAsFrozenCore(sourceFreezable);

			FlipBookAnimation source = (FlipBookAnimation)sourceFreezable;

			if (source.frames != null)
			{
				frames = (FreezableCollection<ImageSource>)source.frames.GetAsFrozen();
				OnFreezablePropertyChanged(null, frames);
			}
		}

		/// <summary>
		/// Makes the current instance a frozen clone of the specified <see cref="Freezable"/>.  If the object has animated dependency properties, their current animated values are copied.
		/// </summary>
		/// <param name="sourceFreezable">The <see cref="Freezable"/> instance to copy.</param>
		protected override void GetCurrentValueAsFrozenCore(Freezable sourceFreezable)
		{
			base.GetCurrentValueAsFrozenCore(sourceFreezable);

			FlipBookAnimation source = (FlipBookAnimation)sourceFreezable;

			if (source.frames != null)
			{
				frames = (FreezableCollection<ImageSource>)source.frames.GetCurrentValueAsFrozen();
				OnFreezablePropertyChanged(null, frames);
			}
		}

		#endregion

		protected override ImageSource GetCurrentValueCore(ImageSource defaultOriginValue, ImageSource defaultDestinationValue, AnimationClock animationClock)
		{
			// If the array of frames is missing then just return the destination value.
			if (frames == null || frames.Count == 0)
			{
				return defaultDestinationValue;
			}

			// Example: CurrentTime 100 ms with FrameTime 33.3 ms gives 3 whole frames by integer
			// tick division.
			TimeSpan elapsedTimeAsTimeSpan = animationClock.CurrentTime.Value;
			Int64 elapsedTimeInExactFrames = elapsedTimeAsTimeSpan.Ticks / FrameTime.Ticks;
			Int32 frameNumber;

			// Make sure that we return a valid index
			if (elapsedTimeInExactFrames <= 0)
			{
				frameNumber = 0;
			}
			else
			{
				// Taking the modulo wraps playback. With 4 frames, frame count 10 shows frame 2;
				// after the modulo the value fits in an Int32.
				frameNumber = (Int32)(elapsedTimeInExactFrames % frames.Count);
			}

			return frames[frameNumber];
		}

		protected override Duration GetNaturalDurationCore(Clock clock)
		{
			int frameCount = (frames == null) ? 0 : frames.Count;
			// The natural duration is one full pass through the frames. Example: 30 frames at 1/30
			// s gives 1 s; with no frames it is zero.
			return new Duration(new TimeSpan(FrameTime.Ticks * frameCount));
		}
	}
}
