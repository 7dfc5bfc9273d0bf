namespace WELRORA.Lib
{
    /// <summary>
    /// The rotational axes.
    /// </summary>
    public enum EnRotationalAxis
    {
        p_Axis = 0,
        t_Axis = 1,
    }
}
