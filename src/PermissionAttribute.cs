namespace Evrerel.Api
{
    /// <summary>
    /// Names the page code whose grants decide the Permission of an action.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class PermissionAttribute : Attribute
    {
        public string ActionName { get; set; }
    }
}
