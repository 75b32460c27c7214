using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
namespace QuateRo.UI
{
    public class DoubleClickButton : ContentControl, ICommandSource
    {
        /// <summary>
        /// The change callback moves the CanExecuteChanged subscription from the old command to the
        /// new one.
        /// </summary>
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command", typeof(ICommand),
            typeof(DoubleClickButton), new UIPropertyMetadata(null, (s,e) => (s as DoubleClickButton).OnCommandChanged(e)));
        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register("CommandParameter",
            typeof(object), typeof(DoubleClickButton), new UIPropertyMetadata(null));
        public static readonly DependencyProperty CommandTargetProperty = DependencyProperty.Register("CommandTarget",
            typeof(IInputElement), typeof(DoubleClickButton), new UIPropertyMetadata(null));

        /// <summary>
        /// Points the default style key at this type, so the control needs a theme style to look
        /// like anything.
        /// </summary>
        static DoubleClickButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DoubleClickButton), new FrameworkPropertyMetadata(typeof(DoubleClickButton)));
        }

        #region Command Property

        /// <summary>
        /// A command that is executed when the button is double clicked.
        /// </summary>
        public ICommand Command
        {
            get
            {
                return (ICommand)GetValue(CommandProperty);
            }
            set
            {
                SetValue(CommandProperty, value);
            }
        }

        #endregion

        /// <summary>
        /// Parameters to be passed to <see cref="Command"/>.
        /// </summary>
        public object CommandParameter
        {
            get
            {
                return GetValue(CommandParameterProperty);
            }
            set
            {
                SetValue(CommandParameterProperty, value);
            }
        }


        /// <summary>
        /// The item on which to execute <see cref="Command"/>.
        /// </summary>
        public IInputElement CommandTarget
        {
            get
            {
                return (System.Windows.IInputElement)GetValue(CommandTargetProperty);
            }
            set
            {
                SetValue(CommandTargetProperty, value);
            }
        }


        // Command has changed, perform appropriate initialization.
        private void OnCommandChanged(DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing the old command keeps it from holding this button alive and from
            // updating it after it has been replaced.
            if (e.OldValue is ICommand)
            {
                ((ICommand)e.OldValue).CanExecuteChanged -= new EventHandler(Command_CanExecuteChanged);
            }
            if (e.NewValue is ICommand)
            {
                ((ICommand)e.NewValue).CanExecuteChanged += new EventHandler(Command_CanExecuteChanged);
            }

            UpdateCanExecute();
        }

        // Command's CanExecute is changed, update button appropriately.
        private void Command_CanExecuteChanged(object sender, EventArgs e)
        {
            UpdateCanExecute();
        }


        /// <summary>
        /// Starts true so that a button with no command is not disabled.
        /// </summary>
        private bool canExecute = true;


        private bool CanExecute
        {
            get
            {
                return canExecute;
            }
            set
            {
                if (canExecute != value)
                {
                    // CoerceValue makes WPF read IsEnabledCore again; without it the enabled state
                    // would not follow the command.
                    canExecute = value;

                    // Force the button to update its IsEnabled state:
                    CoerceValue(IsEnabledProperty);
                }
            }
        }

        // Refresh whether the command can currently be executed.
        private void UpdateCanExecute()
        {
            if (Command != null)
            {
                // With a command set, UiHelpers.CanExecuteCommandSource decides; with no command
                // the button is always executable.
                CanExecute = UiHelpers.CanExecuteCommandSource(this);
            }
            else
            {
                CanExecute = true;
            }
        }

        #region Disable Property

        /// <summary>
        /// Gets whether the button can be clicked.
        /// </summary>
        protected override bool IsEnabledCore
        {
            get
            {
                // Disabled if either the command refuses or the normal inherited rules would
                // disable it.
                return CanExecute && base.IsEnabledCore;
            }
        }

        #endregion

        // Command has been invoked, perform button Click.
        private void Click()
        {
            UiHelpers.ExecuteCommandSource(this);
        }

        // If the button is double clicked with the left mouse button, execute its Command.
        protected override void OnMouseDoubleClick(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // Only a left-button double-click runs the command; other buttons just raise the base
            // event.
            if (e.ChangedButton == MouseButton.Left)
            {
                Click();
            }
        }
    }
}
