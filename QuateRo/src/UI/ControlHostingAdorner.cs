using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace QuateRo.UI
{
	/// <summary>
	/// An adorner that shows one <see cref="HostControl"/> over the whole adorned element. The
	/// control's look is the adorner's <see cref="Template"/>, set by the adorner's theme style.
	/// Clicks go through to the adorned element.
	/// </summary>
	public abstract class ControlHostingAdorner : Adorner
	{
		public static readonly DependencyProperty TemplateProperty =
			DependencyProperty.Register("Template", typeof(ControlTemplate), typeof(ControlHostingAdorner),
				new FrameworkPropertyMetadata(null, (s, e) => ((ControlHostingAdorner)s).Child.Template = (ControlTemplate)e.NewValue));

		protected ControlHostingAdorner(UIElement adornedElement)
			: base(adornedElement)
		{
			Child = new HostControl();
			IsHitTestVisible = false;
			AddVisualChild(Child);
		}

		/// <summary>
		/// The hosted control.
		/// </summary>
		public HostControl Child { get; private set; }

		public ControlTemplate Template
		{
			get { return (ControlTemplate)GetValue(TemplateProperty); }
			set { SetValue(TemplateProperty, value); }
		}

		protected override int VisualChildrenCount
		{
			get { return 1; }
		}

		protected override Visual GetVisualChild(int index)
		{
			if (index != 0)
				throw new ArgumentOutOfRangeException("index");
			return Child;
		}

		protected override Size MeasureOverride(Size constraint)
		{
			Child.Measure(AdornedElement.RenderSize);
			return AdornedElement.RenderSize;
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			Child.Arrange(new Rect(finalSize));
			return finalSize;
		}
	}
}
