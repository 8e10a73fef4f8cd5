using Microsoft.OneDrive.Sdk;

namespace Allanex.Indexing.Index.OneDrive
{
    /// <summary>
    /// The file item.
    /// </summary>
    public class FileItem
    {
		#region |  Fields  |

		/// <summary>
		/// Stays null until assigned, since the constructor leaves it unset; callers must check
		/// before use.
		/// </summary>
		public Item _item;

		#endregion

		#region |  Constructor  |

		/// <summary>
		/// Initialize new instance of <see cref="FileItem"/> class
		/// </summary>
		public FileItem()
		{

		}
		#endregion
	}
}
