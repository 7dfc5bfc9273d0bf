namespace WELRORA.Lib
{
    /// <summary>
    /// The linear axes. The sources name them three ways; X, x_Axis and eXaxis (and so on) are
    /// the same values.
    /// </summary>
    public enum EnLinearAxis
    {
        x_Axis = 0,
        y_Axis = 1,
        z_Axis = 2,

        X = x_Axis,
        Y = y_Axis,
        Z = z_Axis,

        eXaxis = x_Axis,
        eYaxis = y_Axis,
        eZaxis = z_Axis,
    }
}
