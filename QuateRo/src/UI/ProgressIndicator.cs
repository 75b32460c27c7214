/*
 * Exposes a read-only Progress value that maps the control's Value onto the range 0 to 1 across
 * its Minimum to Maximum span. Progress is recomputed whenever any of those three properties
 * changes, so a control template can draw from it.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace QuateRo.UI
{
	public class ProgressIndicator : RangeBase
	{
		private static readonly System.Windows.DependencyPropertyKey ProgressPropertyKey =
			DependencyProperty.RegisterReadOnly("Progress", typeof(double), typeof(ProgressIndicator),
				new System.Windows.UIPropertyMetadata(0.0));
		public static readonly System.Windows.DependencyProperty ProgressProperty = ProgressPropertyKey.DependencyProperty;
		public double Progress
		{
			get { return (double)GetValue(ProgressProperty); }
			private set { SetValue(ProgressPropertyKey, value); }
		}

		/// <summary>
		/// Makes WPF look up this control's default style by its own type instead of the RangeBase
		/// style.
		/// </summary>
		static ProgressIndicator()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressIndicator),
				new FrameworkPropertyMetadata(typeof(ProgressIndicator)));
		}

		/// <summary>
		/// A span that is infinite, NaN or narrower than 0.001 counts as complete (1.0). Otherwise,
		/// with Minimum 10, Maximum 60 and Value 35, Progress is 25 / 50 = 0.5. Any result outside
		/// 0 to 1 is clamped to the nearest end.
		/// </summary>
		private void UpdateProgress()
		{
			double newProg;
			double totalRange = this.Maximum - this.Minimum;

			if (double.IsInfinity(totalRange) || double.IsNaN(totalRange) || Math.Abs(totalRange) < .001)
				newProg = 1.0;
			else
				newProg = (this.Value - this.Minimum) / totalRange;

			if (newProg < 0.0)
				newProg = 0.0;
			else if (newProg > 1.0)
				newProg = 1.0;
			Progress = newProg;
		}

		protected override void OnMinimumChanged(double oldMinimum, double newMinimum)
		{
			base.OnMinimumChanged(oldMinimum, newMinimum);
			UpdateProgress();
		}
		protected override void OnMaximumChanged(double oldMaximum, double newMaximum)
		{
			base.OnMaximumChanged(oldMaximum, newMaximum);
			UpdateProgress();
		}
		protected override void OnValueChanged(double oldValue, double newValue)
		{
			base.OnValueChanged(oldValue, newValue);
			UpdateProgress();
		}
	}
}
