using System;
using System.Windows.Input;

namespace BRIRAVIK.Common
{

	/// <summary>
	/// A command whose sole purpose is to 
	/// relay its functionality to other
	/// objects by invoking delegates. The
	/// default return value for the CanExecute
	/// method is 'true'.
	/// This class allows you to accept command parameters in the
	/// Execute and CanExecute callback methods.
	/// </summary>
	public class DelegateCommand : ICommand
	{
		#region Fields

		readonly Predicate<object> _canExecute;
		readonly Action<object> _execute;

		#endregion // Fields

		#region Constructors

		/// <summary>
		/// Creates a new command that can always execute.
		/// </summary>
		/// <param name="execute">The execution logic.</param>
		public DelegateCommand(Action<object> execute)
			: this(execute, null)
		{
		}

		/// <summary>
		/// Creates a new command.
		/// </summary>
		/// <param name="execute">The execution logic.</param>
		/// <param name="canExecute">The execution status logic.</param>
		public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
		{
			_execute = execute;
			_canExecute = canExecute;
		}
		#endregion // Constructors

		#region ICommand Members

		public bool CanExecute(object parameter)
		{
			// With no predicate supplied, the command is always executable.
			return _canExecute == null ? true : _canExecute(parameter);
		}

		public event EventHandler CanExecuteChanged;

		public void Execute(object parameter)
		{
			// Throws if the command was built with a null execute delegate, since the constructor
			// does not check it.
			_execute(parameter);
		}
		#endregion // ICommand Members

		public void RaiseCanExecuteChanged()
		{
			// Nothing raises this automatically; callers must invoke it after state affecting
			// CanExecute changes, or bound controls keep a stale enabled state.
			CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
