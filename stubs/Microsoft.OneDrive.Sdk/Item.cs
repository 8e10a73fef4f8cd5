// Stand-in for the Microsoft.OneDrive.Sdk item type, which the OneDrive provider's FileItem holds.
namespace Microsoft.OneDrive.Sdk
{
    public class Item
    {
    }
}
