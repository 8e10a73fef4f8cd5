using System.Linq;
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

	public void Drop(IDropInfo dropInfo)
	{
		ResultItem item = (ResultItem)dropInfo.Data;
		Allanex.Client.AllanexPedia pedia = _mainWindow.ViewModel.SelectedAllanexPedia;
		if (pedia.NogglepediaList.Any(ri => ri.path == item.path))
			return;
		pedia.NogglepediaList.Add((ResultItem)item.Clone());
	}
}
