using System;
using System.Windows.Input;

/// <summary>
/// An ICommand whose execute and can-execute parts are set after construction.
/// </summary>
public sealed class RelayCommand : ICommand
{
	private Func<object, bool> canExecute;

	private Action<object> execute;

	public event EventHandler CanExecuteChanged
	{
		add { CommandManager.RequerySuggested += value; }
		remove { CommandManager.RequerySuggested -= value; }
	}

	public void Set(Func<object, bool> canExecute)
	{
		this.canExecute = canExecute;
	}

	public void Set(Action<object> execute)
	{
		this.execute = execute;
	}

	public bool CanExecute(object parameter)
	{
		return canExecute == null || canExecute(parameter);
	}

	public void Execute(object parameter)
	{
		if (execute != null)
			execute(parameter);
	}
}
