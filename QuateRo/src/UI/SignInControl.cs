using System;
using System.ComponentModel;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuateRo.UI
{
    /// <summary>
    /// Control to sign into game.
    /// </summary>
    [TemplatePart(Name = "PART_UserName", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_Password", Type = typeof(PasswordBox))]
    public class SignInControl : Control, SignInState.IListener
    {
        #region Properties
        /// <summary>
        /// Dependency property <see cref="AllowEditUserName"/>.
        /// </summary>
        public static readonly DependencyProperty AllowEditUserNameProperty =
            DependencyProperty.Register("AllowEditUserName", typeof(bool), typeof(SignInControl),
                                        new UIPropertyMetadata(true));

        /// <summary>
        /// Gets the handler for the <see cref="SignInState"/> that the 
        /// control is bound to.  If the control is not bound to a custom
        /// <see cref="SignInState"/>, this is
        /// <see cref="QuateRo.UI.Application.SignInState">Application.Current.SignInState</see>.
        /// </summary>
        public SignInState State { get; private set; }

        /// <summary>
        /// Gets or sets whether the user should be allowed to edit their 
        /// username.  A default value of false would prevent this login 
        /// control from being used to log in as a different user.
        /// </summary>
        public bool AllowEditUserName {
            get { return (bool)GetValue(AllowEditUserNameProperty); }
            set { SetValue(AllowEditUserNameProperty, value); }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Command to sign in.
        /// </summary>
        public static readonly RoutedCommand SignInCommand =
            new RoutedCommand("SignIn", typeof(SignInControl));

        /// <summary>
        /// Class-level handler for SignInCommand, so sender is the control the command was routed
        /// to; it is marked handled even when the cast fails so the command stops routing here.
        /// </summary>
        private static void SignIn_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var control = sender as SignInControl;
            if( control != null ) {
                control.BeginSigningIn();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Returns without setting CanExecute in design mode, so the designer sees the default of
        /// false and the button stays disabled there.
        /// </summary>
        private static void SignIn_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var control = sender as SignInControl;
            if( DesignerProperties.GetIsInDesignMode(control) ) {
                return;
            }
            // A null sender falls back to the application-wide state; State itself is null in
            // design mode, which the early return above keeps from being dereferenced.
            e.CanExecute = ( control != null
                       ? control.State.CanBeginSigningIn
                       : Application.Current.SignInState.CanBeginSigningIn );
            e.Handled = true;
            // Stops routing so an outer element cannot override the enabled state this control
            // reports.
            e.ContinueRouting = false;
        }
        #endregion

        #region Events
        /// <summary>
        /// Routed event raised when sign in completes.
        /// </summary>
        public static readonly RoutedEvent SignedInEvent =
            EventManager.RegisterRoutedEvent("SignedIn", RoutingStrategy.Bubble,
                                             typeof(RoutedEventHandler),
                                             typeof(SignInControl));

        /// <summary>
        /// Raised when sign in completes.
        /// </summary>
        public event RoutedEventHandler SignedIn {
            add { AddHandler(SignedInEvent, value); }
            remove { RemoveHandler(SignedInEvent, value); }
        }

        /// <summary>
        /// Raises the <see cref="SignedIn"/> event.
        /// </summary>
        protected virtual void OnSignedIn(RoutedEventArgs e)
        {
            RaiseEvent(e);
        }

        private void RaiseSignedIn()
        {
            OnSignedIn(new RoutedEventArgs(SignedInEvent));
        }

        /// <summary>
        /// Routed event raised when sign out completes.
        /// </summary>
        public static readonly RoutedEvent SignedOutEvent =
            EventManager.RegisterRoutedEvent("SignedOut", RoutingStrategy.Bubble,
                                             typeof(RoutedEventHandler),
                                             typeof(SignInControl));

        /// <summary>
        /// Raised when sign out completes.
        /// </summary>
        public event RoutedEventHandler SignedOut {
            add { AddHandler(SignedOutEvent, value); }
            remove { RemoveHandler(SignedOutEvent, value); }
        }

        /// <summary>
        /// Raises the <see cref="SignedOut"/> event.
        /// </summary>
        protected virtual void OnSignedOut(RoutedEventArgs e)
        {
            RaiseEvent(e);
        }

        private void RaiseSignedOut()
        {
            OnSignedOut(new RoutedEventArgs(SignedOutEvent));
        }
        #endregion

        #region Init
        /// <summary>
        /// The style key override makes the control pick up its theme template; the class command
        /// binding means every instance handles SignInCommand without per-instance bindings.
        /// </summary>
        static SignInControl()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SignInControl),
                                                                      new FrameworkPropertyMetadata(typeof(SignInControl)));
            CommandManager.RegisterClassCommandBinding(typeof(SignInControl),
                new CommandBinding(SignInCommand,
                                   SignIn_Executed,
                                   SignIn_CanExecute));
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public SignInControl()
        {
            // In the designer no application state exists, so State stays null and no listener is
            // registered.
            if( DesignerProperties.GetIsInDesignMode(this) ) {
                return;
            }
            State = Application.Current.SignInState;
            State.RegisterListener(this);
        }
        #endregion

        #region State Binding
        /// <summary>
        /// Rebinds the control to a different <see cref="SignInState"/>
        /// </summary>
        /// <param name="newState">The new <see cref="SignInState"/> to bind this
        /// control to. </param>
        public void RebindState(SignInState newState)
        {
            // Unregisters from the old state before switching so it no longer calls back into this
            // control; the requery refreshes CanExecute for the new state's CanBeginSigningIn, and
            // credentials are reloaded from it.
            State.UnregisterListener(this);
            State = newState;
            State.RegisterListener(this);
            CommandManager.InvalidateRequerySuggested();
            LoadCredentials();
        }
        #endregion

        private TextBox tbUserName;
        private PasswordBox tbPassword;
        SecureString savedPw;

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call ApplyTemplate. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if( DesignerProperties.GetIsInDesignMode(this) ) {
                return;
            }

            // Template parts are optional; a missing or wrongly typed part leaves the field null
            // and every later use checks for that.
            tbUserName = Template.FindName("PART_UserName", this) as TextBox;
            tbPassword = Template.FindName("PART_Password", this) as PasswordBox;

            // Handlers are added each time a template is applied, so the same parts can receive
            // duplicate subscriptions if the template is reapplied.
            if( tbUserName != null ) tbUserName.GotFocus += tbUserName_GotFocus;
            if( tbPassword != null ) {
                tbPassword.GotFocus += tbPassword_GotFocus;
                tbPassword.PasswordChanged += tbPassword_PasswordChanged;
            }
            // Runs after both parts are found so the saved credentials land in the fields.
            LoadCredentials();
        }

        void LoadCredentials()
        {
            var credentials = ( State != null
                           ? State.Credentials
                           : Application.Current.SignInState.Credentials );

            // With no saved credentials the fields keep whatever the user typed.
            if( credentials == null ) return;

            if( tbUserName != null )
                tbUserName.Text = credentials != null ? credentials.UserName : String.Empty;

            var password = credentials != null ? credentials.Password : null;
            if( tbPassword != null ) {                
                // Setting Password fires PasswordChanged, which clears savedPw; savedPw is
                // therefore assigned afterwards, keeping the saved SecureString for sign-in.
                tbPassword.Password = (password != null)
                                          ? CryptoHelpers.BreakSecurity(password)
                                          : String.Empty;
            }
            savedPw = password;

            if( tbUserName != null ) {
                // Focuses and selects the user name so typing replaces it.
                FocusManager.SetFocusedElement(this, tbUserName);
                tbUserName.SelectAll();
            }
        }

        void tbUserName_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selection is deferred because the click that gave focus would otherwise reset the
            // caret and undo SelectAll.
            DispatcherHelpers.DeferredInvoke(Dispatcher, () => {
                tbUserName.SelectAll();
            });
        }

        void tbPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            DispatcherHelpers.DeferredInvoke(Dispatcher, () => {
                tbPassword.SelectAll();
            });
        }

        void tbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Once the user edits the password, the typed value must win over the loaded one, so
            // the saved copy is dropped.
            savedPw = null;
        }

        /// <summary>
        /// Begins the sign in process.
        /// </summary>
        public void BeginSigningIn()
        {
            // Without both template parts there is nothing to read credentials from.
            if( tbUserName == null || tbPassword == null ) return;
            if( !State.CanBeginSigningIn ) return;
            // savedPw is non-null only while the field still holds the loaded password; otherwise
            // the box's own SecurePassword is used.
            var credentials = new LoginCredentials(tbUserName.Text, savedPw ?? tbPassword.SecurePassword);
            // Sign-in starts only when both the user name and the password are non-empty.
            if( credentials.UserName == String.Empty ||
                credentials.Password == null || credentials.Password.Length == 0 ) {
                //no password
                return;
            }
            State.BeginSigningIn(credentials);
        }

        #region IListener Members
        void SignInState.IListener.OnCredentialsChanged()
        {
            LoadCredentials();
        }

        void SignInState.IListener.OnIsSigningInChanged()
        {
        }

        void SignInState.IListener.OnSignedIn(Profile newProfile)
        {
            RaiseSignedIn();
        }

        void SignInState.IListener.OnSignedOut()
        {
            RaiseSignedOut();
        }

        void SignInState.IListener.OnSignInAttemptFailed(Exception ex)
        {
            // Deferred so the focus change is not lost to whatever still holds focus when the
            // failure is reported; selecting the password lets the user retype it at once.
            DispatcherHelpers.DeferredInvoke(Dispatcher, () => {
                if( tbPassword != null ) {
                    tbPassword.SelectAll();
                    tbPassword.Focus();
                }
            });
        }
        #endregion
    }
}
