namespace WELRORA.Lib
{
    /// <summary>
    /// The other name some windows use for the user levels: its members are values of
    /// <see cref="EnOperatorLevel"/>, so they compare with <see cref="User.Level"/>.
    /// </summary>
    public static class UserLevel
    {
        public const EnOperatorLevel SuperUser = EnOperatorLevel.SuperUser;
    }
}
