#region Using Directives

using System;
using System.Windows;
using System.Windows.Controls;

using QuateRo.Launcher.UI;
using QuateRo.Launcher.Tasks;

#endregion // Using Directives

namespace QuateRo.Launcher.UI.Overlays
{
	/// <summary>
	/// Overlay that is shown to visualize an ongoing TaskObject.
	/// </summary>
	public class TaskOverlay : UserControl, IModalOverlay
	{
		/// <summary>
		/// A reference to the task that is being visualized.
		/// Use SetTask and UnsetTask to change.
		/// </summary>
		public TaskObject Task {
			get { return (TaskObject)GetValue( TaskProperty ); }
			private set { SetValue( TaskPropertyKey, value ); }
		}

		/// <summary>
		/// Only this class holds the key, so Task can be read from outside but only changed through
		/// SetTask and UnsetTask.
		/// </summary>
		private static readonly DependencyPropertyKey TaskPropertyKey = DependencyProperty.RegisterReadOnly( "Task", typeof( TaskObject ), typeof( TaskOverlay ), new UIPropertyMetadata( null ) );

		/// <summary>
		/// Identifies the TaskOverlay.Task dependency property.
		/// </summary>
		public static readonly DependencyProperty TaskProperty = TaskPropertyKey.DependencyProperty;

		/// <summary>
		/// Reflects TaskObject.IsRunning of the currently set Task.
		/// </summary>
		public bool IsTaskRunning {
			get { return (bool)GetValue( IsTaskRunningProperty ); }
			private set { SetValue( IsTaskRunningPropertyKey, value ); }
		}

		private static readonly DependencyPropertyKey IsTaskRunningPropertyKey = DependencyProperty.RegisterReadOnly( "IsTaskRunning", typeof( bool ), typeof( TaskOverlay ), new UIPropertyMetadata( false ) );

		/// <summary>
		/// Identifies the IsTaskRunning dependency property.
		/// </summary>
		public static readonly DependencyProperty IsTaskRunningProperty = IsTaskRunningPropertyKey.DependencyProperty;

		private bool canClose;

		/// <summary>
		/// Indicates whether the overlay can currently be closed. While
		/// the task is running the user has to wait for it to complete
		/// before the overlay can be closed or switched.
		/// </summary>
		public bool CanClose {
			get { return this.canClose; }
			private set {
				// Raise CanCloseChanged only on a real change, so repeated running-state
				// notifications don't fire it again.
				if ( this.canClose == value )
					return;

				this.canClose = value;
				this.OnCanCloseChanged( EventArgs.Empty );
			}
		}

		private EventHandler canCloseChanged;

		/// <summary>
		/// The event that is raised when CanClose has changed.
		/// </summary>
		public event EventHandler CanCloseChanged {
			add { this.canCloseChanged += value; }
			remove { this.canCloseChanged -= value; }
		}

		/// <summary>
		/// Raises the TaskOverlay.CanCloseChanged event.
		/// </summary>
		/// <param name="e">Details about the event.</param>
		protected virtual void OnCanCloseChanged( EventArgs e ) {
			if ( this.canCloseChanged != null )
				this.canCloseChanged( this, e );
		}

		/// <summary>
		/// Initializes a new TaskOverlay instance.
		/// </summary>
		public TaskOverlay()
		{
			// The field starts out false, so a new overlay with no task would otherwise block
			// closing.
			this.CanClose = true;
		}

		/// <summary>
		/// Initializes a new TaskOverlay instance.
		/// </summary>
		/// <param name="task">The task attached to the overlay.</param>
		protected TaskOverlay( TaskObject task )
			: this()
		{
			this.SetTask( task );
		}

		/// <summary>
		/// Attaches a TaskObject to the overlay and subscribes to its events.
		/// </summary>
		/// <param name="task">The task to attach.</param>
		/// <exception cref="System.ArgumentNullException">task is null.</exception>
		/// <exception cref="System.InvalidOperationException">A task is already set.</exception>
		protected void SetTask( TaskObject task )
		{
			if ( task == null )
				throw new ArgumentNullException( "task" );

			// Only one task at a time; call UnsetTask before attaching another.
			if ( this.Task != null )
				throw new InvalidOperationException( "A task is already set." );

			this.Task = task;
			// A task that has already finished leaves the overlay closable right away; one that
			// is already running shows as running.
			this.CanClose = !task.IsRunning;
			this.IsTaskRunning = task.IsRunning;

			task.IsRunningChanged += new EventHandler( task_IsTaskRunningChanged );
			task.TaskSucceeded += new StatusEventHandler( task_TaskSucceeded );
			task.TaskFailed += new StatusEventHandler( task_TaskFailed );
		}

		/// <summary>
		/// Detaches the attached task from the overlay.
		/// </summary>
		protected void UnsetTask()
		{
			TaskObject oldTask = this.Task;
			if ( oldTask == null ) {
				return;
			}

			// Fresh delegates still unsubscribe, because delegates compare equal by target and
			// method.
			oldTask.IsRunningChanged -= new EventHandler( task_IsTaskRunningChanged );
			oldTask.TaskSucceeded -= new StatusEventHandler( task_TaskSucceeded );
			oldTask.TaskFailed -= new StatusEventHandler( task_TaskFailed );

			this.Task = null;
			this.CanClose = true;
		}

		/// <summary>
		/// Called when the attached task has succeeded.
		/// </summary>
		/// <param name="e">Details about the event.</param>
		protected virtual void OnTaskSucceeded( StatusEventArgs e )
		{ }

		/// <summary>
		/// Called when the attached task has failed.
		/// </summary>
		/// <param name="e">Details about the event.</param>
		protected virtual void OnTaskFailed( StatusEventArgs e )
		{ }

		/// <summary>
		/// Displays an overlay if possible.
		/// Always returns true if newOverlay == this, as we're already showing the desired overlay!
		/// </summary>
		/// <param name="newOverlay">A IOverlay instance.</param>
		/// <exception cref="System.InvalidOperationException">Locked by task, can't switch yet.</exception>
		/// <returns>True if the overlay was switched, false otherwise.</returns>
		protected bool SwitchOverlay( object newOverlay ) {
			// Checked before CanClose, so asking for the current overlay succeeds even while the
			// task is running.
			if ( newOverlay == this )
				return true;

			if ( !this.CanClose )
				throw new InvalidOperationException( "Can't switch away to another overlay while still modal." );

			// Reads the window from MainWindow.AppWindowProperty on this element; without a
			// MainWindow there is nothing to switch with.
			MainWindow window = this.GetValue( MainWindow.AppWindowProperty ) as MainWindow;
			if ( window == null )
				throw new InvalidOperationException( "AppWindow unavailable." );

			return window.DisplayOverlay( newOverlay );
		}

		private void task_TaskSucceeded( object sender, StatusEventArgs e )
		{
			// CanClose is set before the hook so an override can call SwitchOverlay without it
			// throwing.
			this.CanClose = true;
			this.OnTaskSucceeded( e );
		}

		private void task_TaskFailed( object sender, StatusEventArgs e )
		{
			this.CanClose = true;
			this.OnTaskFailed( e );
		}

		private void task_IsTaskRunningChanged( object sender, EventArgs e )
		{
			// Reads this.Task, not sender; this holds because UnsetTask removes the handlers
			// before clearing Task.
			this.IsTaskRunning = this.Task.IsRunning;
			this.CanClose = !this.Task.IsRunning;
		}
	}
}
