using System.Windows;
using GongSolutions.Wpf.DragDrop;
using Shell;
using ResultItem = Allanex.Client.LibTools.ResultItem;

/// <summary>
/// Lets results be dragged onto the selected Allanex-Pedia; an item already in it is not added
/// twice.
/// </summary>
public sealed class AllanexPediaDropHandler : IDropTarget
{
	private readonly MainWindow2 _mainWindow;

	public AllanexPediaDropHandler(MainWindow2 view)
	{
		_mainWindow = view;
	}

	public void DragOver(IDropInfo dropInfo)
	{
		dropInfo.Effects = dropInfo.Data is ResultItem && _mainWindow.ViewModel.SelectedAllanexPedia != null ? DragDropEffects.Copy : DragDropEffects.None;
	}

	/// <summary>
	/// The dropped result takes the path of the "Add to Allanex-Pedia" button: its stored text goes
	/// with it and a shared pedia queues the insert for the backend.
	/// </summary>
	public void Drop(IDropInfo dropInfo)
	{
		_mainWindow.ResultsList.SelectedItem = dropInfo.Data;
		_mainWindow.SaveToAllanexPediaButton_Click(_mainWindow, null);
	}
}
