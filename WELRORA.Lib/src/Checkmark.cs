namespace WELRORA.Lib
{
    /// <summary>
    /// Marks inserted into the ADC sample data to note when an axis started or stopped moving.
    /// </summary>
    public enum Checkmark
    {
        CheckmarkStartAxis,
        CheckmarkStopAxis,
        CheckmarkStartMovingUp,
        CheckmarkStopMovingUp,
    }
}
