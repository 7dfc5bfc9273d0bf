using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using WELRORA.UtilsManaged;

namespace WELRORA.Lib
{
    /// <summary>
    /// The methods saved in a folder, one XML file each, kept up to date while files there are
    /// added, changed or removed. Files are read as the method types handed to
    /// <see cref="BaseMeasurement.InjectDerivedTypes"/>.
    /// </summary>
    public class ListOfMethods : IDisposable
    {
        private readonly object sync = new object();
        private readonly object reloading = new object();
        private List<BaseMethod> knownMethods = new List<BaseMethod>();
        private string directory;
        private FileSystemWatcher watcher;

        /// <summary>
        /// Raised after every reading of the folder, on the thread that read it.
        /// </summary>
        public event EventHandler<AvailableMethodsChangedEventArgs> KnownMethodsChanged;

        /// <summary>
        /// A copy of the methods last read, in file name order.
        /// </summary>
        public ICollection<BaseMethod> KnownMethods
        {
            get
            {
                lock (sync)
                {
                    return new List<BaseMethod>(knownMethods);
                }
            }
        }

        /// <summary>
        /// Reads the methods of the folder and watches it from then on.
        /// </summary>
        public void Init(string directory)
        {
            StopWatching();
            this.directory = directory;
            Reload();

            watcher = new FileSystemWatcher(directory, "*.xml");
            watcher.Created += (s, e) => ReloadAfterChange();
            watcher.Changed += (s, e) => ReloadAfterChange();
            watcher.Deleted += (s, e) => ReloadAfterChange();
            watcher.Renamed += (s, e) => ReloadAfterChange();
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Runs on a thread of the watcher, where an exception would end the program; it is
        /// traced instead.
        /// </summary>
        private void ReloadAfterChange()
        {
            try
            {
                Reload();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(Utils.Timestamp + "Reading the methods of '" + directory + "' failed: " + Utils.DescribeException(ex));
            }
        }

        /// <summary>
        /// A file that holds no known method, or one being written, is left out until its next
        /// change.
        /// </summary>
        private void Reload()
        {
            lock (reloading)
            {
                string[] files = Directory.GetFiles(directory, "*.xml");
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);

                var methods = new List<BaseMethod>();
                foreach (string file in files)
                {
                    try
                    {
                        BaseMethod method = XmlUtils.DeserializeFile<BaseMethod>(file, BaseMeasurement.MethodTypes);
                        if (method != null)
                        {
                            method.PathName = file;
                            method.Update();
                            methods.Add(method);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(Utils.Timestamp + "Method file '" + file + "' skipped: " + Utils.DescribeException(ex));
                    }
                }

                lock (sync)
                {
                    knownMethods = methods;
                }

                EventHandler<AvailableMethodsChangedEventArgs> handler = KnownMethodsChanged;
                if (handler != null)
                    handler(this, new AvailableMethodsChangedEventArgs());
            }
        }

        private void StopWatching()
        {
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                watcher = null;
            }
        }

        public void Dispose()
        {
            StopWatching();
        }
    }
}
