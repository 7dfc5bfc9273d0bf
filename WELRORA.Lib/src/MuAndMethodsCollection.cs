using System.Collections.Generic;

namespace WELRORA.Lib
{
    /// <summary>
    /// The measurement units at hand with their methods. The tester fills it, the main window
    /// reads it; safe to use from several threads.
    /// </summary>
    public class MuAndMethodsCollection : IMUsAndMethodsCollection
    {
        private readonly List<MUAndMethods> entries = new List<MUAndMethods>();

        public void Add(MUAndMethods muAndMethods)
        {
            lock (entries)
            {
                entries.Add(muAndMethods);
            }
        }

        public void Clear()
        {
            lock (entries)
            {
                entries.Clear();
            }
        }

        /// <summary>
        /// A copy of the entries, in the order they were added.
        /// </summary>
        public ICollection<MUAndMethods> GetMUsAndMethods()
        {
            lock (entries)
            {
                return new List<MUAndMethods>(entries);
            }
        }

        public bool IsNullOrEmpty()
        {
            lock (entries)
            {
                return entries.Count == 0;
            }
        }

        public IBaseMeasurementUnit GetFirstMu()
        {
            lock (entries)
            {
                foreach (MUAndMethods entry in entries)
                {
                    if (entry != null && entry.BaseMu != null)
                        return entry.BaseMu;
                }
                return null;
            }
        }
    }
}
