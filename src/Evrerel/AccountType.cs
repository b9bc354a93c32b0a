namespace Evrerel
{
    /// <summary>
    /// Where a user account lives.
    /// </summary>
    public enum AccountType
    {
        localuser,
    }
}
