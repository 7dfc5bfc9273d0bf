namespace WELRORA.Lib
{
    /// <summary>
    /// The collection as the tester names it; the main window reads it as its base,
    /// <see cref="MuAndMethodsCollection"/>.
    /// </summary>
    public class MUsAndMethodsCollection : MuAndMethodsCollection
    {
    }
}
