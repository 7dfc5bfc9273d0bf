namespace WELRORA.Wpf.ControlLibrary
{
    /// <summary>
    /// One series shown by a chart.
    /// </summary>
    public abstract class ChartData
    {
        protected ChartData(ChartValueType valueType)
        {
            ValueType = valueType;
        }

        public ChartValueType ValueType { get; }
    }
}
