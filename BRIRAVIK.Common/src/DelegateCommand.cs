using System;
using System.Runtime.CompilerServices;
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
		EventHandler _canExecuteChanged;

		// WPF's CommandManager is in PresentationCore, which Mono lacks; where it is missing only RaiseCanExecuteChanged tells.
		static readonly bool Requery = Type.GetType("System.Windows.Input.CommandManager, PresentationCore, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") != null;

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

		/// <summary>
		/// Raised by RaiseCanExecuteChanged, and whenever WPF's CommandManager suggests a requery (after the
		/// user's input), so that a bound control asks again, such as when its CommandParameter has changed.
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			add { _canExecuteChanged += value; if (Requery) FollowRequerySuggested(value, true); }
			remove { _canExecuteChanged -= value; if (Requery) FollowRequerySuggested(value, false); }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static void FollowRequerySuggested(EventHandler handler, bool follow)
		{
			if (follow) CommandManager.RequerySuggested += handler;
			else CommandManager.RequerySuggested -= handler;
		}

		public void Execute(object parameter)
		{
			// Throws if the command was built with a null execute delegate, since the constructor
			// does not check it.
			_execute(parameter);
		}
		#endregion // ICommand Members

		public void RaiseCanExecuteChanged()
		{
			// Tells bound controls at once when state affecting CanExecute changes outside the user's input.
			_canExecuteChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
