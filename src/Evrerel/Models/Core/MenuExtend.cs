namespace Evrerel.Models.Core
{
    /// <summary>
    /// Base of the menu models that a system's menu interface extends; a LeftMenu keeps the model
    /// it was made from in ExtendedProps.
    /// </summary>
    public class MenuExtend
    {
    }

    /// <summary>
    /// Kind of a menu.
    /// </summary>
    public enum MenuType
    {
    }
}
