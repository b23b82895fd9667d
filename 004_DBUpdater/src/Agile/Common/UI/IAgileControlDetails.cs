using System.Collections;

namespace Agile.Common.UI
{
    /// <summary>
    /// What a UI list control needs to show an item.
    /// </summary>
    public interface IAgileControlDetails
    {
        IList ChildObjects { get; }
        string DisplayValue { get; }
        string ForeColor { get; }
        string BackColor { get; }
    }
}
