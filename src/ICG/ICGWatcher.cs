/*
 * Watches one folder for request files and turns each new file into an event that carries its
 * path. Two FileSystemWatchers run from construction until Dispose: the one for REQUEST.TXT raises
 * RequestRecieved, and the one for Z_REQUEST*.JSON raises ZRecieved. Watching starts inside the
 * constructor, so a file created before anyone subscribes is dropped by the null checks.
 * CheckFolder, called after subscribing, reports files already present through the same events.
 */
using System;
using System.IO;
using NLog;

namespace IxviRo.ICG
{
    /// <summary>
    /// Carries only the path; the watcher never opens the file itself.
    /// </summary>
    public class ICGWatcherEventArgs : EventArgs
    {
        public string FileName
        {
            get; private set;
        }

        public ICGWatcherEventArgs(string FileName)
        {
            this.FileName = FileName;
        }
    }

    public class ICGWatcher : IDisposable
    {

        private FileSystemWatcher _watcher;
        /// <summary>
        /// Watcher para el z-request
        /// </summary>
        private FileSystemWatcher _zWatcher;

        /// <summary>
        /// Carpeta monitorizada
        /// </summary>
        public string Folder
        {
            get;
            private set;
        }

        /// <summary>
        /// Evento que recibira la inforamcion del request
        /// </summary>
        public event EventHandler<ICGWatcherEventArgs> RequestRecieved;
        /// <summary>
        /// Evento que recibira la informacion y el cierre del z request
        /// </summary>
        public event EventHandler<ICGWatcherEventArgs> ZRecieved;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Folder">Folder a monitorizar</param>
        public ICGWatcher(string Folder)
        {
            // An empty name is rejected as well as null, and a folder that does not exist makes
            // the FileSystemWatcher constructor throw ArgumentException.
            if (String.IsNullOrEmpty(Folder))
            {
                throw new ArgumentNullException("Folder");
            }
            this.Folder = Folder;

            _watcher = new FileSystemWatcher(this.Folder, "REQUEST.TXT");
            _watcher.Created += _watcher_Created;
            _watcher.EnableRaisingEvents = true;

            _zWatcher = new FileSystemWatcher(this.Folder, "Z_REQUEST*.JSON");
            _zWatcher.Created += _zWatcher_Created;
            _zWatcher.EnableRaisingEvents = true;

        }

        /// <summary>
        /// FileSystemWatcher raises Created on a thread-pool thread, so handlers for both events
        /// can run at the same time as each other and as the caller.
        /// </summary>
        private void _zWatcher_Created(object sender, System.IO.FileSystemEventArgs e)
        {
            if (ZRecieved != null)
            {
                ZRecieved(this, new ICGWatcherEventArgs(e.FullPath));
            }
        }

        private void _watcher_Created(object sender, System.IO.FileSystemEventArgs e)
        {
            if (RequestRecieved != null)
            {
                RequestRecieved(this, new ICGWatcherEventArgs(e.FullPath));
            }
        }

        /// <summary>
        /// Comprueba si existe alguna peticion para el POS
        /// </summary>
        public void CheckFolder()
        {

            // Runs synchronously on the caller's thread. A file that the watcher also reports can
            // reach handlers twice, so handlers must tolerate repeats.
            if (File.Exists(Folder + @"\REQUEST.TXT"))
            {
                if (RequestRecieved != null)
                {
                    RequestRecieved(this, new ICGWatcherEventArgs(Folder + @"\REQUEST.TXT"));
                }
            }


            // Each matching Z_REQUEST file is raised in turn, in whatever order Directory.GetFiles
            // returns, which is not guaranteed to be sorted.
            string[] files = Directory.GetFiles(Folder, "Z_REQUEST*.JSON");
            if (files.Length > 0)
            {
                foreach (var file in files)
                {
                    if (ZRecieved != null)
                    {
                        ZRecieved(this, new ICGWatcherEventArgs(file));
                    }
                }
            }
        }


        public void Dispose()
        {
            if (_watcher != null)
            {
                _watcher.Dispose();
            }

            if (_zWatcher != null)
            {
                _zWatcher.Dispose();
            }

        }


    }
}
