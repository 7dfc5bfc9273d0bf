namespace WELRORA.Lib
{
    /// <summary>
    /// The level of a user, in rising order of rights; <see cref="UserLevel"/> names the same
    /// values.
    /// </summary>
    public enum EnOperatorLevel
    {
        Operator = 0,
        SuperUser = 1,
        Administrator = 2,
        Service = 3,
    }
}
