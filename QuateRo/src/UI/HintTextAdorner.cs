/*
 * Shows a hint as an adorner over an element while its text is empty, driven by the attached
 * HintText and ShowWhenFocused properties. Setting HintText finds or creates the element's
 * HintTextAdorner in its adorner layer and passes the text to the hosted child; clearing it
 * unhooks the adorner and removes it from the layer. An adorner subscribes to text, password and
 * focus changes on its target, or on the first TextBox found in the target's visual tree. It
 * recomputes its Visibility on each of these changes. Work for an element that is not yet loaded
 * waits for its Loaded event, and an adorner detaches on Unloaded and reattaches on the next
 * Loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuateRo.UI
{
    public class HintTextAdorner : ControlHostingAdorner
    {
        /// <summary>
        /// An empty string, the default, means no hint. The same property is also set on the
        /// adorner's hosted child to carry the text.
        /// </summary>
        public static readonly DependencyProperty HintTextProperty =
            DependencyProperty.RegisterAttached("HintText", typeof(string), typeof(HintTextAdorner),
            new UIPropertyMetadata(String.Empty, OnHintTextChanged));

        /// <summary>
        /// When false, the hint hides while the element whose focus is checked has focus.
        /// </summary>
        public static readonly DependencyProperty ShowWhenFocusedProperty =
            DependencyProperty.RegisterAttached("ShowWhenFocused", typeof(bool), typeof(HintTextAdorner),
            new UIPropertyMetadata(false, OnShowWhenFocusedChanged));

        public static string GetHintText(DependencyObject obj) {
            return (string)obj.GetValue(HintTextProperty);
        }

        public static void SetHintText(DependencyObject obj, string value) {
            obj.SetValue(HintTextProperty, value);
        }

        public static bool GetShowWhenFocused(DependencyObject obj)
        {
            return (bool)obj.GetValue(ShowWhenFocusedProperty);
        }

        public static void SetShowWhenFocused(DependencyObject obj, bool value)
        {
            obj.SetValue(ShowWhenFocusedProperty, value);
        }

        /// <summary>
        /// Points the default style key at this type, so its look comes from a style keyed by
        /// HintTextAdorner.
        /// </summary>
        static HintTextAdorner() {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(HintTextAdorner),
                            new FrameworkPropertyMetadata(typeof(HintTextAdorner)));
        }

        private static void OnHintTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // guard against us being called from our own adorner
            if (sender is HostControl) {
                return;
            }

            var targetElement = sender as UIElement;
            if (targetElement == null) {
                return;
            }

            var targetParentElement = targetElement as FrameworkElement;
            // There may be no adorner layer before the element loads, so the change is replayed
            // from target_Loaded instead.
            if (targetParentElement != null && !targetParentElement.IsLoaded)
            {
                targetParentElement.Loaded += new RoutedEventHandler(target_Loaded);
                return;
            }

            AdornerLayer layer;


            // The element's adorner is looked up rather than inferred from the old value, which a
            // replay after loading doesn't know.
            // existing element -> no hint
            if (String.IsNullOrEmpty((string)e.NewValue)) {
                var adorner = FindAdorner(targetElement, out layer);
                if (adorner != null) {
                    // Its handlers go too, so a later reload doesn't bring the hint back.
                    adorner.Unhook(targetElement);
                    if (targetParentElement != null) {
                        targetParentElement.Loaded -= adorner.hookTarget_Loaded;
                        targetParentElement.Unloaded -= adorner.hookTarget_Unloaded;
                    }
                }
            }
            else {
                // hint -> hint
                HintTextAdorner adorner = FindAdorner(targetElement, out layer);
                // no hint -> existing element
                if (adorner == null) {
                    // With no adorner layer above the element, the hint is dropped and not
                    // retried.
                    if (layer == null) {
                        return;
                    }
                    // The constructor hooks the target, and Hook adds the adorner to the layer.
                    adorner = new HintTextAdorner(targetElement);
                }

                // set message
                if (adorner != null) {
                    // The text goes to the hosted child, so an existing adorner simply shows the
                    // new text.
                    adorner.Child.SetValue(HintTextProperty, e.NewValue);
                }
            }
        }

        private static void target_Loaded(object sender, RoutedEventArgs e)
        {
            var target = sender as FrameworkElement;
            // The replay uses the value current at load time; the old value isn't known.
            OnHintTextChanged(target, new DependencyPropertyChangedEventArgs(HintTextProperty, null, GetHintText(target)));
            // Unsubscribed so later loads don't replay the value again; from then on the adorner's
            // own Loaded and Unloaded handlers take over.
            target.Loaded -= new RoutedEventHandler(target_Loaded);
        }

        private static void layer_Unloaded(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// Only updates an adorner that already exists; with no hint set, nothing is created.
        /// </summary>
        private static void OnShowWhenFocusedChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            var target = sender as UIElement;
            if (target == null) {
                return;
            }

            AdornerLayer layer;
            var adorner = FindAdorner(target, out layer);
            if (adorner != null)
            {
                adorner.CheckVisibility();
            }
        }

        /// <summary>
        /// layer is still reported when the element has no hint adorner, which lets the caller
        /// create one there. With no layer the result is null; otherwise the first HintTextAdorner
        /// on the element is returned.
        /// </summary>
        private static HintTextAdorner FindAdorner(UIElement element, out AdornerLayer layer) {
            layer = AdornerLayer.GetAdornerLayer(element);
            if (layer == null) {
                return null;
            }

            var adorners = layer.GetAdorners(element);
            if (adorners == null) {
                return null;
            }

            foreach (var adorner in adorners) {
                var result = adorner as HintTextAdorner;
                if (result != null) {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// A loaded FrameworkElement is hooked now and watched for Unloaded. An unloaded one waits
        /// for Loaded. Any other UIElement is hooked at once with no lifetime tracking.
        /// </summary>
        private HintTextAdorner(UIElement target) : base(target) {
            var targetFE = target as FrameworkElement;
            if (targetFE != null)
            {
                if (targetFE.IsLoaded)
                {
                    Hook(target);
                    targetFE.Unloaded += new RoutedEventHandler(hookTarget_Unloaded);
                }
                else
                {
                    targetFE.Loaded += new RoutedEventHandler(hookTarget_Loaded);
                }
            }
            else {
                Hook(target);
            }
            CheckVisibility();
        }

        private void hookTarget_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloaded and Loaded swap handlers, so the adorner is hooked and in the layer only
            // between a load and the next unload.
            var target = sender as FrameworkElement;
            Unhook(target);
            target.Unloaded -= new RoutedEventHandler(hookTarget_Unloaded);
            target.Loaded += new RoutedEventHandler(hookTarget_Loaded);
        }

        private void hookTarget_Loaded(object sender, RoutedEventArgs e)
        {
            var target = sender as FrameworkElement;
            Hook(target);
            target.Loaded -= new RoutedEventHandler(hookTarget_Loaded);
            target.Unloaded += new RoutedEventHandler(hookTarget_Unloaded);
        }

        private void Hook(UIElement target) {

            // Focus events stay on the element passed in, while target may be swapped for an inner
            // TextBox whose text changes and adorner layer are then used.
            var original = target;
            if (target is TextBox) {
                (target as TextBox).TextChanged += new TextChangedEventHandler(hookTarget_Recheck);
            }
            else if (target is PasswordBox) {
                (target as PasswordBox).PasswordChanged += new RoutedEventHandler(hookTarget_Recheck);
            }
            else {
                var tb = FindContainedTextBox(target);
                if (tb != null) {
                    target = tb;
                    tb.TextChanged += new TextChangedEventHandler(hookTarget_Recheck);
                }
            }
            original.GotFocus += new RoutedEventHandler(hookTarget_Recheck);
            original.LostFocus += new RoutedEventHandler(hookTarget_Recheck);
           
            // Visibility is brought up to date before the adorner joins the layer.
            CheckVisibility();

            var layer = AdornerLayer.GetAdornerLayer(target);
            if (layer != null) {
                layer.Add(this);
            }
        }

        private void Unhook(UIElement target) {
            // Leaves the adorner layer first, then drops the same text and focus subscriptions
            // Hook made.
            var layer = AdornerLayer.GetAdornerLayer(target);
            if (layer != null) {
                layer.Remove(this);
            }

            if (target is TextBox) {
                (target as TextBox).TextChanged -= hookTarget_Recheck;
            }
            else if (target is PasswordBox) {
                (target as PasswordBox).PasswordChanged -= new RoutedEventHandler(hookTarget_Recheck);
            }
            else {
                var tb = FindContainedTextBox(target);
                if (tb != null) {
                    tb.TextChanged -= hookTarget_Recheck;
                }
            }

            target.GotFocus -= hookTarget_Recheck;
            target.LostFocus -= hookTarget_Recheck;
        }

        private void hookTarget_Recheck(object sender, RoutedEventArgs e) {
            CheckVisibility();
        }

        private void CheckVisibility() {
            var target = AdornedElement;

            // disable for non-empty text boxes
            bool isTextEmpty;
            // Example: an empty focused TextBox with ShowWhenFocused false gives false || !true,
            // so the hint is Hidden. Once focus leaves it becomes Visible, and typing any
            // character hides it again.
            var textbox = target as TextBox;
            if (textbox != null) {
                isTextEmpty = (String.IsNullOrEmpty(textbox.Text));
            }
            else {
                var pass = target as PasswordBox;
                if (pass != null) {
                    isTextEmpty = (String.IsNullOrEmpty(pass.Password));
                }
                else {
                    var tb = FindContainedTextBox(target);
                    if (tb != null) {
                        isTextEmpty = (String.IsNullOrEmpty(tb.Text));
                        // From here on, focus is read from the inner TextBox; ShowWhenFocused stays
                        // the adorned element's.
                        target = tb;
                    }
                    else {
                        // A target with no TextBox in its visual tree never shows the hint.
                        isTextEmpty = false;
                    }
                }
            }

            // hide when focused
            bool showWhenFocused = GetShowWhenFocused(AdornedElement) || !target.IsFocused;

            Visibility = (isTextEmpty && showWhenFocused) ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Breadth-first over the visual tree starting at target itself, so target is returned when
        /// it is a TextBox and otherwise the shallowest TextBox wins. An element with no TextBox
        /// among its current visual descendants yields null.
        /// </summary>
        private TextBox FindContainedTextBox(UIElement target) {
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(target);
            while (queue.Count > 0) {
                var current = queue.Dequeue();
                var casted = current as TextBox;
                if (casted != null) {
                    return casted;
                }

                for (int i = 0, max = VisualTreeHelper.GetChildrenCount(current); i < max; i++) {
                    queue.Enqueue(VisualTreeHelper.GetChild(current, i));
                }
            }
            return null;
        }
    }
}
