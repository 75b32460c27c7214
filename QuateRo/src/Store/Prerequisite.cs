/*
 * Describes a prerequisite installer built from an XML element and tracks the download and
 * checking of its installer file. Parse fills the fixed fields. InitDownloadPath must come next,
 * because GetFilePath joins that directory with the last URI segment; it also checks any file
 * already there on a worker thread. Download must be called on the owning dispatcher thread. It
 * runs one fetch at a time, writes the response to disk, checks its length and MD5 hash, and
 * reports progress through property-change events. CheckIsInstalled runs the parsed installation
 * checks, separate from the download state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Linq;

namespace QuateRo.Store
{
    public class Prerequisite : DispatcherObject, INotifyPropertyChanged
    {
        public PrerequisiteID ID
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public string CommandLine
        {
            get;
            private set;
        }

        public bool RequiresReboot
        {
            get;
            private set;
        }

        /// <summary>
        /// These are alternative checks: the prerequisite counts as installed when any one of them
        /// returns true.
        /// </summary>
        private List<InstallationCheck> installedChecks = new List<InstallationCheck>();

        private Prerequisite(PrerequisiteID id)
        {
            this.ID = id;
        }

        public bool CheckIsInstalled()
        {
            foreach(InstallationCheck check in installedChecks)
            {
                try
                {
                    // The first passing check ends the loop, and later checks are not run.
                    if(check.Execute())
                    {
                        return true;
                    }
                }
                catch(Exception e)
                {
                    // A throwing check is logged and treated as not passing, so the next check
                    // still runs.
                    Trace.Error(Trace.Install, e, "Error running prerequisite installation check: (prereq {0} ({1}), check {2}).",
                        Name, ID, check);
                }
            }
            return false;
        }

        public static Prerequisite Parse(XElement elem)
        {
            // Each element read here is required. A missing one makes Element or Attribute return
            // null, and the .Value access then throws.
            PrerequisiteID id = PrerequisiteID.Parse(elem.Attribute("id").Value);
            Prerequisite p = new Prerequisite(id);

            p.Name				= elem.Element("Name").Value;
            p.DownloadUri		= new Uri(elem.Element("Url").Value);
            p.DownloadChecksum	= ParseChecksum(elem.Element("Checksum").Value);
            p.CommandLine		= elem.Element("CommandLine").Value;

            foreach(XElement checkElem in elem.Element("InstallChecks").Elements())
            {
                InstallationCheck check = InstallationCheck.Parse(checkElem);
                // Checks for which InstallationCheck.Parse returns null are skipped rather than
                // failing the whole prerequisite.
                if(check != null)
                {
                    p.installedChecks.Add(check);
                }
            }

            ulong flags = ParseHelpers.ParseUInt64(elem.Element("Flags").Value);
            // Only bit 0 of Flags is read; all other bits are ignored.
            p.RequiresReboot = (flags & 1) != 0;

            return p;
        }

        private static byte[] ParseChecksum(string s)
        {
            List<byte> result = new List<byte>();
            // Reads two hex digits per byte. The i + 1 < s.Length test drops an odd trailing
            // digit, so a 5-character string yields 2 bytes and an empty string yields an empty
            // array.
            for(int i = 0; i + 1 < s.Length; i += 2)
            {
                result.Add(ParseHelpers.ParseHexByte(s, i));
            }
            return result.ToArray();
        }

        // INotifyPropertyChanged:

        private static readonly PropertyChangedEventArgs IsDownloading_ChangedArgs = new PropertyChangedEventArgs("IsDownloading");
        private static readonly PropertyChangedEventArgs DownloadProgress_ChangedArgs = new PropertyChangedEventArgs("DownloadProgress");
        private static readonly PropertyChangedEventArgs DownloadSize_ChangedArgs = new PropertyChangedEventArgs("DownloadSize");
        private static readonly PropertyChangedEventArgs BytesDownloaded_ChangedArgs = new PropertyChangedEventArgs("BytesDownloaded");
        private static readonly PropertyChangedEventArgs IsInstallerDownloaded_ChangedArgs = new PropertyChangedEventArgs("IsInstallerDownloaded");

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if(PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        public Uri DownloadUri
        {
            get;
            private set;
        }

        public byte[] DownloadChecksum
        {
            get;
            private set;
        }

        /// <summary>
        /// Set by InitDownloadPath; GetFilePath, and so Download and VerifyDownload, need it set
        /// first.
        /// </summary>
        private string downloadDirectory;

        private bool isDownloading;

        public bool IsDownloading
        {
            get
            {
                return isDownloading;
            }
            set
            {
                // The setters return early when the value is unchanged, so listeners see only real
                // changes. The properties below follow the same pattern.
                if(isDownloading == value)
                {
                    return;
                }
                isDownloading = value;
                OnPropertyChanged(IsDownloading_ChangedArgs);
            }
        }

        private double downloadProgress;

        public double DownloadProgress
        {
            get
            {
                return downloadProgress;
            }
            set
            {
                // Set between 0 and 1 as bytes arrive, to 1 once the file is verified, and to NaN
                // while the total size is unknown.
                if(downloadProgress == value)
                {
                    return;
                }
                downloadProgress = value;
                OnPropertyChanged(DownloadProgress_ChangedArgs);
            }
        }

        private long downloadSize;

        public long DownloadSize
        {
            get
            {
                return downloadSize;
            }
            set
            {
                if(downloadSize == value)
                {
                    return;
                }
                downloadSize = value;
                OnPropertyChanged(DownloadSize_ChangedArgs);
            }
        }

        private long bytesDownloaded;

        public long BytesDownloaded
        {
            get
            {
                return bytesDownloaded;
            }
            set
            {
                if(bytesDownloaded == value)
                {
                    return;
                }
                bytesDownloaded = value;
                OnPropertyChanged(BytesDownloaded_ChangedArgs);
            }
        }

        private bool isInstallerDownloaded;

        public bool IsInstallerDownloaded
        {
            get
            {
                return isInstallerDownloaded;
            }
            set
            {
                if(isInstallerDownloaded == value)
                {
                    return;
                }
                isInstallerDownloaded = value;
                OnPropertyChanged(IsInstallerDownloaded_ChangedArgs);
            }
        }

        public string GetFilePath()
        {
            // Example: a URI ending in a/b/setup.exe/ has its trailing slash trimmed, and the file
            // becomes setup.exe inside the download directory.
            string downloadUri = DownloadUri.ToString();
            while(downloadUri.Length > 0 && downloadUri[downloadUri.Length - 1] == '/')
            {
                downloadUri = downloadUri.Substring(0, downloadUri.Length - 1);
            }
            int lastSlash = downloadUri.LastIndexOf('/');
            if(lastSlash == -1)
            {
                throw new Exception("Malformed prerequisite URI.");
            }
            return Path.Combine(downloadDirectory, downloadUri.Substring(lastSlash + 1));
        }

        internal void InitDownloadPath(string downloadDirectory)
        {
            this.downloadDirectory = downloadDirectory;

            // The hash of an existing file is computed off the calling thread. The flags are then
            // set through DeferredInvoke on this object's Dispatcher, the thread this object
            // belongs to.
            ThreadPool.QueueUserWorkItem(o =>
            {
                // Only success is reported; a missing or bad file leaves the flags as they were.
                if(VerifyDownload())
                {
                    DispatcherHelpers.DeferredInvoke(Dispatcher, () =>
                    {
                        IsInstallerDownloaded = true;
                        DownloadProgress = 1;
                    });
                }
            });
        }

        private bool VerifyDownload()
        {
            string installerPath = GetFilePath();
            try
            {
                bool result;
                using(FileStream stream = new FileStream(installerPath, FileMode.Open))
                {
                    result = VerifyDownload(stream);
                }
                if(!result)
                {
                    // A file with the wrong hash is deleted, so the next Download writes a fresh
                    // copy.
                    IoHelpers.DeleteFileEatException(installerPath);
                    return false;
                }
                return true;
            }
            catch(FileNotFoundException)
            {
                // A missing file is the normal not-yet-downloaded case, and nothing is deleted.
                Trace.Info(Trace.Install, "Prerequisite has not been downloaded");
                return false;
            }
            catch(Exception e)
            {
                Trace.Error(Trace.Install, e, "Error running checksum on installer {0}", Name);
                // Any other error, such as a locked or unreadable file, also deletes the file.
                IoHelpers.DeleteFileEatException(installerPath);
                return false;
            }
        }

        private bool VerifyDownload(Stream stream)
        {
            byte[] hash;
            try
            {
                // Hashes from the stream's current position to its end, which is why Download
                // rewinds the output stream before calling this.
                hash = new MD5CryptoServiceProvider().ComputeHash(stream);
            }
            catch(Exception e)
            {
                Trace.Error(Trace.Install, e, "Error running checksum on installer {0}", Name);
                return false;
            }

            // The download passes only when the computed MD5 digest matches the checksum parsed
            // from the XML.
            return CollectionHelpers.Equals(hash, DownloadChecksum);
        }

        // Fetching content:

        private FetchRequest fetch = null;

        public void Download()
        {
            // VerifyAccess throws unless called on the thread that owns this object's Dispatcher.
            VerifyAccess();

            // Returns at once if the installer is already verified or a fetch is in flight, so
            // repeated calls start only one download.
            if(IsInstallerDownloaded || fetch != null)
            {
                return;
            }

            string path = GetFilePath();
            fetch = new FetchRequest(DownloadUri, (fetcher, response) =>
            {
                try
                {
                    bool valid;
                    // FileMode.Create truncates any earlier partial file. ReadWrite access lets
                    // the same stream be rewound and hashed after writing.
                    using(FileStream outStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        HandleDownloadStream(response, response.GetResponseStream(), outStream);
                        outStream.Position = 0;
                        // A ContentLength of -1 means the server sent no length, so only the hash
                        // is checked; otherwise the written byte count must equal ContentLength.
                        valid =
                            (response.ContentLength == -1 || outStream.Length == response.ContentLength) &&
                            VerifyDownload(outStream);
                    }

                    if(!valid)
                    {
                        IoHelpers.DeleteFileEatException(path);
                        DispatcherHelpers.DeferredInvoke(Dispatcher, () =>
                        {
                            DownloadProgress = 0;
                            BytesDownloaded = 0;
                        });
                        // This exception is caught just below, where it is logged, the file
                        // deleted and progress reset before it is rethrown.
                        throw new InvalidDataException();
                    }
                }
                catch(Exception e)
                {
                    Trace.Warning(Trace.Install, e, "Failed downloading prerequisite installer for {0} ({1})", Name, ID);
                    IoHelpers.DeleteFileEatException(path);
                    DispatcherHelpers.DeferredInvoke(Dispatcher, () =>
                    {
                        DownloadProgress = 0;
                        BytesDownloaded = 0;
                    });
                    // Rethrowing makes the failure leave the callback instead of falling through
                    // to the success block below.
                    throw;
                }

                // Reached only when the file was written and verified. fetch is cleared on the
                // Dispatcher together with the flags, so a later Download call sees a consistent
                // state.
                DispatcherHelpers.DeferredInvoke(Dispatcher, () =>
                {
                    IsInstallerDownloaded = true;
                    DownloadProgress = 1;
                    fetch = null;
                    IsDownloading = false;
                });
            });
            // A download that ended in an error may be asked for again.
            fetch.Completed += (s, e) =>
            {
                // Success is handled inside the fetch callback above, so this handler acts only on
                // errors.
                if (e.Error == null)
                    return;
                fetch = null;
                IsDownloading = false;
            };
            // Set before Start, so the in-progress state shows as soon as the fetch begins.
            IsDownloading = true;
            fetch.Start();
        }

        private void HandleDownloadStream(WebResponse response, Stream responseStream, Stream outStream)
        {
            byte[] buf = new byte[4096];
            long nTotalRead = 0;
            // Zero here means the total is unknown, which turns off progress updates in the loop
            // below.
            long nTotalToRead;
            
			try
            {
				nTotalToRead = response.ContentLength;
				// -1 means the server sent no length, so the progress is unknown.
				if (nTotalToRead < 0)
				{
					nTotalToRead = 0;
					DispatcherHelpers.DeferredInvoke(Dispatcher, () => DownloadProgress = Double.NaN);
				}
				else
					DispatcherHelpers.DeferredInvoke(Dispatcher, () => DownloadSize = nTotalToRead);
            }
            catch
            {
                // If reading ContentLength throws, the download continues with progress shown as
                // unknown.
                nTotalToRead = 0;
				DispatcherHelpers.DeferredInvoke(Dispatcher, () => DownloadProgress = Double.NaN);
            }
            int nRead;
            
			do
            {
                nRead = responseStream.Read(buf, 0, buf.Length);
                // The final read returns 0, so the last write copies nothing, and the loop then
                // stops.
                outStream.Write(buf, 0, nRead);

                nTotalRead += nRead;
				if(nTotalToRead != 0)
				{
					// Example: 8,192 of 16,384 bytes read gives a progress of 0.5.
					double newProgress = (double)nTotalRead / nTotalToRead;
					DispatcherHelpers.DeferredInvoke(Dispatcher, () => 
					{
						// Each chunk queues its own update. newProgress is declared inside the
						// loop, so each queued update keeps its own value.
						BytesDownloaded = nTotalRead;
						DownloadProgress = newProgress;
					});
				}
            }
            while(nRead != 0);
        }
    }
}
