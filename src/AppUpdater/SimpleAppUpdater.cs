using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace AppUpdater
{
	/// <summary>
	/// The manifest root must be UpdateInfo in this namespace, or Deserialize fails.
	/// </summary>
	[XmlRoot(Namespace="urn:Ionic.Apps.Updates")]
	public class UpdateInfo
	{
		public UpdateInfo()
		{
			TimeStamp = System.DateTime.Now;
		}

		[XmlElement] public string LatestAvailableVersion;
		[XmlElement] public string ImageName;
		[XmlElement] public string AssemblyFullName;
		[XmlElement] public DateTime TimeStamp;
		/// <summary>
		/// hexBinary: the manifest carries the hash as hex text, two hex digits per byte.
		/// </summary>
		[XmlElement (DataType="hexBinary")] public byte[] Md5Hash;
		[XmlElement] public string DownloadLocation;
		/// <summary>
		/// Catches the Signature element, which is in the xmldsig namespace and matches no named
		/// member.
		/// </summary>
		[XmlAnyElement] public XmlElement Signature;

		/// <summary>
		/// Not part of the manifest; true only after a manifest was fetched and its signature
		/// checked.
		/// </summary>
		[XmlIgnore] public bool CheckSucceeded;
	}

	/// <summary>
	/// Implements a simple programmatic updater for a single .NET assembly.
	/// </summary>
	///
	/// <remarks>
	/// 
	/// <para>
	/// To use the SimpleAppUpdater, your application must publish a manifest (.xml) file to
	/// an appropriate web or file server. This manifest indicates the newest version of the
	/// assembly that is available.  A sample ("manifest") file is shown here:
	/// 
	/// <code>
	/// &lt;?xml version="1.0" encoding="utf-8" ?>
	/// &lt;UpdateInfo xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns="urn:Ionic.Apps.Updates">
	///    &lt;LatestAvailableVersion>1.0.5.18&lt;/LatestAvailableVersion>
	///    &lt;ImageName>WindowsAppSample/&lt;/ImageName>
	///    &lt;AssemblyFullName>WindowsAppSample, Version=1.0.5.18, Culture=neutral, PublicKeyToken=null&lt;/AssemblyFullName>
	///    &lt;DownloadLocation>http://updates.example/path/to/WinFormsSampleApp.exe&lt;/DownloadLocation>
	///    &lt;TimeStamp>2006-11-12T09:41:54.5624014-08:00&lt;/TimeStamp>
	///    &lt;Md5Hash>519D5F84A76635163DB4FCEF76BFC0B8&lt;/Md5Hash>
	///    &lt;Signature  xmlns="http://www.w3.org/2000/09/xmldsig#">
	///         ... snip ...
	///    &lt;/Signature>
	/// &lt;/UpdateInfo>
	/// </code>
	/// 
	/// </para>
	/// 
	/// <para>
	/// The schema of the &lt;LatestAvailableVersion&gt; element is a dotted quad of integers in the
	/// format &lt;integer&gt;.&lt;integer&gt;.&lt;integer&gt;.&lt;integer&gt; just like the
	/// format of the .NET System.Reflection.Assembly version.
	/// </para>
	/// 
	/// <para>
	/// To perform the updates, this class uses the command-line arguments passed to the
	/// Startup() method. In order to support the programmatic updater, your application should
	/// pass its command-line arguments into the Startup() method of the Updater.
	/// Like this:
	/// </para>
	/// 
	/// <para>
	/// <code>
	///    public static void Main(string[] args)
	///    {
	///        SimpleAppUpdater upd = new SimpleAppUpdater(ManifestUrl);
	///        var result = upd.Startup(args);
	///        if (result.NeedToTerminate)
	///        {
	///            return;
	///        }
	///        
	///        if (upd.UpdateIsAvailable)
	///        {
	///           // Show the UI that tells the user there is an update.
	///           // Possibly this is modal.
	///               
	///           DialogResult userChoice = MessageBox.Show(...);
	///               
	///           if (userChoice == DialogResult.OK)
	///           {
	///              upd.UpdateApp();
	///              return;
	///           }
	///        }
	///
	///        Application.Run(...);
	///    }
	/// </code>
	/// </para>
	/// </remarks>
	public class SimpleAppUpdater
	{
        Dictionary<String, String> CommandLineArgs = new Dictionary<string, string>();
        private string _ManifestUrl = null;
        private string _TempFileName;
        private Exception _LastException;
        string _ManifestXml;
        UpdateInfo _Info;
        /// <summary>
        /// RSA public key in XML form. A manifest verifies only if it was signed with the matching
        /// private key.
        /// </summary>
        private string _PublicKeyXml = "<RSAKeyValue><Modulus>zebBeKiVXmC1uYtSvi6t1esCSVQ2Z09WX/g0froVi9J6fKyXjV9fhSbOBnNbvqCF52K0lE/HUun92LILf5TzouX9atumCteee7T5KvVnYDtbRdaTfrF5INZe1gAfl+AqmSsbq/2C0EtmpftI8hiS8XXIK5FLSZU1yKgazQL2VeU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public SimpleAppUpdater()
        {
        }

        public SimpleAppUpdater(String ManifestUrl)
        {
            _ManifestUrl = ManifestUrl;
        }

        /// <summary>
        /// The role depends on where the exe runs: the temp copy performs the update, and the
        /// normal app deletes a copy passed as /rmfile.
        /// </summary>
        public UpdateStatus Startup(String[] args)
        {
            BuildArgDictionary(args);

            if (_InUpdaterApp)
                return DoTheUpdate(CommandLineArgs);
            else
                return MaybeCleanUp(CommandLineArgs);
        }

        private void BuildArgDictionary(String[] args)
        {
            if (args == null) return;
            // Each argument must be /name:value, e.g. "/orig:C:\App\App.exe" gives orig =>
            // C:\App\App.exe. A repeated name, including one from a second Startup call, makes
            // Dictionary.Add throw.
            string pattern = "\\/(?<argname>\\w+):(?<argvalue>\\S+)";
            foreach (string arg in args)
            {
                Match m = Regex.Match(arg, pattern);
                if (!m.Success)
                    throw new ArgumentException("The command line arguments are improperly formed. Use /argname:argvalue.");
                else
                    CommandLineArgs.Add(m.Groups["argname"].Value, m.Groups["argvalue"].Value);
            }
        }

        /// <summary>
        /// Runs inside the temp copy: replaces the exe named by /orig with the downloaded image,
        /// then starts it.
        /// </summary>
        UpdateStatus DoTheUpdate(Dictionary<String, String> CommandLineArgs)
        {
            UpdateStatus Status;

            if ((CommandLineArgs == null) || (!CommandLineArgs.ContainsKey("orig")))
            {
                Status = new UpdateStatus { Success = true, Message = "not updating."};
                return Status;
            }

            // Location is the original exe's full path. The image keeps its file name but is first
            // written to the task's temp folder, not to TargetFolder.
            String Location = CommandLineArgs["orig"];
            String TargetFolder = Path.GetDirectoryName(Location);
            String FileToDownload = Path.GetFileName(Location);

            // Reading _AppLatestImageUrl loads and verifies the manifest if needed; a bad
            // signature throws here, outside the downloader's error handling.
            HttpDownloader.DownloadItem item = new HttpDownloader.DownloadItem(FileToDownload, TargetFolder, _AppLatestImageUrl);
            HttpDownloader.DownloadTask task = new HttpDownloader.DownloadTask(item);
            HttpDownloader.Downloader download = new HttpDownloader.Downloader();
            // Blocks up to two minutes. Download errors do not throw; they leave task.State other
            // than Completed.
            download.Download(task, new TimeSpan(0,2,0)); // 2 minutes 

            Status = new UpdateStatus { Success = false, Message = "unknown" };

            if (task.State == HttpDownloader.DownloadTaskState.Completed)
            {
                // _Info was loaded by _AppLatestImageUrl above, so the expected hash comes from
                // the verified manifest.
                if (VerifyMd5Hash(this._Info.Md5Hash, task.DownloadedImage))
                {
                    // copy using task.DownloadedImage
                    File.Copy(task.DownloadedImage, Location, true);
                    File.Delete(task.DownloadedImage);
                    // A non-recursive delete needs the folder empty, which holds once the image is
                    // gone.
                    System.IO.Directory.Delete(task.LocalTempDownloadLocation);

                    // The restarted app gets /rmfile to delete this temp copy. If this process is
                    // still running then, the delete fails and MaybeCleanUp reports it in its
                    // status.
                    System.Diagnostics.Process.Start(Location, "/rmfile:" + this._CurrentExeName);
                    Status.Success = true;
                    Status.Message = String.Format("Updated {0}.", Location);
                    // A host that is not a WPF application has no Current; it reads the status and exits itself.
                    if (System.Windows.Application.Current != null)
                        System.Windows.Application.Current.Shutdown();
                }
                else
                {
                    Status.Success = false;
                    Status.Message = "During verify...\nThe downloaded image had a bad MD5 hash";
                }
            }
            else
            {
                Status.Success = false;
                Status.Message = string.Format("During update...\nThe download failed with {0}", download.LastException);
            }
            return Status;
        }

        /// <summary>
        /// An /rmfile argument names a file to delete. A failure goes into the returned status and
        /// is not thrown.
        /// </summary>
        public UpdateStatus MaybeCleanUp(Dictionary<String, String> CommandLineArgs)
        {
            UpdateStatus Status = new UpdateStatus { Success = true, Message = "No cleanup necessary." };

            try
            {
                if ((CommandLineArgs != null) && (CommandLineArgs.ContainsKey("rmfile")))
                {
                    File.Delete(CommandLineArgs["rmfile"]);
                    Status.Success = true;
                    Status.Message = String.Format("Removed file {0}.", CommandLineArgs["rmfile"]);
                }
            }
            catch (Exception e1)
            {
                Status.Success = false;
                Status.Message = string.Format("Exception while removing file.\nFile: {0}\nException: {1}",
                    CommandLineArgs["rmfile"], e1.ToString());
            }

            return Status;
        }

        /// <summary>
        /// Copies this exe to a fresh temp name and starts it with /orig:&lt;this exe&gt;. Does
        /// nothing when TEMP is unset.
        /// </summary>
        public void UpdateApp()
        {
            if (_TempFileNameLocation!=null)
            {
                // Copy the updater application to the temp directory.  
                File.Copy(_CurrentExeName, _TempFileNameLocation);

                // Check to see if the updater application was copied.
                if (File.Exists(_TempFileNameLocation))
                {
                    // Run the updater application from the temp location.
                    System.Diagnostics.Process.Start(_TempFileNameLocation, "/orig:" + this._CurrentExeName);

                    try
                    {
                        // Application.Current is null outside a WPF app, so this throws and is
                        // caught below; that process keeps running and must exit on its own.
                        System.Windows.Application.Current.Shutdown();
                    }
                    catch (Exception exc1)
                    {
                        Console.WriteLine("Whoops!" + exc1.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Indicates whether the caller is running within the temporary executable invoked by the primary application.
        /// </summary>
        bool _InUpdaterApp
        {
            get
            {
                string UpdaterName = _MyAssembly.GetName().Name;
                string TempDir = System.Environment.GetEnvironmentVariable("TEMP");
                // Only an exe under the TEMP folder can be the updater copy.
                if (!_CurrentExeName.StartsWith(TempDir))
                    return false;

                // Check that the temporary executable was built from the
                // SimpleAppUpdater.
                string pattern = String.Format("{0}-{1}-Update.exe",
                                UpdaterName,
                                @"(\d{4}\S{3}\d{2}\-\d{6})");

                Match m = Regex.Match(_CurrentExeName, pattern);
                if (m != null && m.Captures.Count==1)
                {
                    return true;
                }
                return false;
            }
        }

        Assembly _Assembly = null;
        Assembly _MyAssembly
        {
            get
            {
                if (_Assembly==null)
                {
                    _Assembly = System.Reflection.Assembly.GetExecutingAssembly();
                }
                return _Assembly;
            }
        }

        /// <summary>
        /// The current version of the executable image.
        /// </summary>
        public String AppCurrentVersion
        {
            get
            {
                return _MyAssembly.GetName().Version.ToString();
            }
        }

		/// <summary>
		/// The name of the current assembly.
		/// </summary>
		string _AppName
		{
			get
			{
				return _MyAssembly.GetName().Name;
			}
		}

		/// <summary>
		/// The URL of the update manifest.
		/// </summary>
		string _AppManifestFileUrl
		{
			get
			{
                return _ManifestUrl;
			}
		}

		/// <summary>
		/// Fetches the manifest on first use. When the fetch failed, DownloadLocation is null.
		/// </summary>
		string _AppLatestImageUrl
		{
			get
			{
                if (_Info == null)
				{
					GetUpdateInfo();
				}
				return _Info.DownloadLocation;
			}
		}


		string _TempFileNameLocation
		{
			get
			{
                // The name is fixed on first use. It carries the time to the second, so while such
                // a file exists the loop sleeps 200 ms and builds a new name.
                if (_TempFileName == null)
				{
					string appName = _MyAssembly.GetName().Name;
					string TempDir = Environment.GetEnvironmentVariable("TEMP");

					// Null when TEMP is unset; UpdateApp then does nothing.
					if (TempDir == null) return null;

					do
					{
						if (_TempFileName != null)
						{
							Thread.Sleep(200);
                        }
						string BaseName = String.Format("{0}-{1}-Update.exe",
							appName, DateTime.Now.ToString("yyyyMMMdd-HHmmss"));
						_TempFileName = Path.Combine(TempDir, BaseName);
					} while (File.Exists(_TempFileName));
				}

				return _TempFileName;
			}
		}


		public Exception LastException
		{
			get {   return _LastException;   }
		}

		string _CurrentExeName
		{
			get
			{
				// The full path of the file the assembly was loaded from.
				return _MyAssembly.Location;
			}
		}

		public String AppLatestPublishedVersion
		{
			get
			{
				if (_Info == null)
				{
					GetUpdateInfo();
				}
				return _Info.LatestAvailableVersion;
			}
		}

		public DateTime AppLatestPublishTimestamp
		{
			get
			{
				if (_Info == null)
				{
					GetUpdateInfo();
				}
				return _Info.TimeStamp;
			}
		}

        Nullable<Boolean> _wantUpdate;
		public bool UpdateIsAvailable
		{
			get
			{
                if (_wantUpdate.HasValue)
                    return _wantUpdate.Value;

                string[] splitVersion = AppCurrentVersion.Split(".".ToCharArray());
                var ThisVersion = new List<string>(splitVersion).ConvertAll(s => Convert.ToInt32(s));
                
                string[] splitAppVersion = AppLatestPublishedVersion.Split(".".ToCharArray());
                var LatestVersion = new List<string>(splitAppVersion).ConvertAll(s => Convert.ToInt32(s));
                
                bool wantUpdate = false;
                for (int i=0; i < ThisVersion.Count; i++)
                {
                    if (i < LatestVersion.Count)
                    {
                        if (ThisVersion[i] < LatestVersion[i])
                            wantUpdate = true;

                        if (ThisVersion[i] > LatestVersion[i])
                        {
                            wantUpdate = false;
                            break;
                        }
                    }
                    if (wantUpdate)
                    {
                        break;
                    }
                }

                _wantUpdate = wantUpdate;
				return _wantUpdate.Value;
			}
		}


		public bool CheckSucceeded
		{
			// Valid only after something has loaded _Info, such as UpdateIsAvailable; before that
			// _Info is null.
			get {  return _Info.CheckSucceeded; }
		}


		/// <summary>
		/// Returns the trimmed body, or null on a WebException, which is kept in LastException.
		/// Other exceptions propagate.
		/// </summary>
		string HttpGetString(string URI)
		{
			try
			{
				string s = null;
				WebRequest req = WebRequest.Create(URI);
				using (WebResponse resp = req.GetResponse())
				using (System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream()))
					s = sr.ReadToEnd().Trim();
				return s;
			}
			catch (WebException e1)
			{
				this._LastException = e1;
				return null;
			}
		}

		void GetUpdateInfo()
		{
			_ManifestXml = HttpGetString(_AppManifestFileUrl);
			if (_ManifestXml == null)
			{
				_Info = new UpdateInfo()
                    {
					    LatestAvailableVersion = "0.0.0.0", 
					    TimeStamp = DateTime.Now, 
					    CheckSucceeded = false
				    };
			}
            else
    			VerifyManifest();
		}


        // Verify the signature of a signed XML document and load the manifest.
        public void VerifyManifest()
        {
            // The _PublicKeyXml string is set at compile time.

            // Create a new XML document.
            XmlDocument doc = new XmlDocument();

            // Format the document to ignore white spaces.
            doc.PreserveWhitespace = true;
            // With no XmlResolver, external DTDs and entities are not fetched while loading.
            doc.XmlResolver = null;

			// Whitespace is kept so the signature is checked against the text exactly as it was
			// signed.
			doc.LoadXml(_ManifestXml);
			
            // Create a new RSA signing key and import its values.
            RSACryptoServiceProvider Key = new RSACryptoServiceProvider();
            // Only the public key is loaded, so this key can verify signatures but not create
            // them.
            Key.FromXmlString(_PublicKeyXml);

            // Verify the signature.
            bool isSigOk = VerifyXml(doc, Key);

            // Only a verified manifest becomes _Info. An invalid signature throws and leaves _Info
            // null, so the next getter that reads it fetches again.
            if (isSigOk)
            {
				XmlSerializer ser = new XmlSerializer(typeof(UpdateInfo));
				using (StringReader sr = new StringReader(_ManifestXml))
				{
					// Deserialized from the same string whose signature was just checked.
					_Info = (UpdateInfo)ser.Deserialize(new XmlTextReader(sr) { XmlResolver = null });
					_Info.CheckSucceeded = true;
				}
            }
            else
            {
				throw new ApplicationException("Invalid XML signature.");
            }
        }

        // Verify the signature of an XML file against an asynmetric 
        // algorithm and return the result.
        public Boolean VerifyXml(XmlDocument Doc, RSA Key)
        {
            // Check arguments.
            if (Doc == null)
                throw new ArgumentException("Doc");
            if (Key == null)
                throw new ArgumentException("Key");

            // Create a new SignedXml object and pass it
            // the XML document class.
            SignedXml signedXml = new SignedXml(Doc);

            // Find the "Signature" node and create a new
            // XmlNodeList object.
            XmlNodeList nodeList = Doc.GetElementsByTagName("Signature");

            // Throw an exception if no signature was found.
            if (nodeList.Count <= 0)
            {
                // The element is found by tag name anywhere in the document, whatever its
                // namespace.
                throw new CryptographicException("Verification failed: No Signature was found in the document.");
            }

            // This xml file only supports one signature,
            // so throw an exception it if there is more than one.
            if (nodeList.Count >= 2)
            {
                throw new CryptographicException("Verification failed: More that one signature was found for the document.");
            }

            // Load the first <signature> node.  
            signedXml.LoadXml((XmlElement)nodeList[0]);

            // Check the signature and return the result.
            return signedXml.CheckSignature(Key);
        }

		/// <summary>
		/// Uppercase hex, two digits per byte: {0x0A, 0xFF} gives "0AFF". The buffer must not be
		/// null, so a manifest without Md5Hash makes the comparison throw.
		/// </summary>
		static string ByteArrayToString(byte[] buffer)
		{
            var sb = new System.Text.StringBuilder();
            foreach (byte b in buffer)
                sb.Append( b.ToString("X2") );
            return sb.ToString();
		}


		bool VerifyMd5Hash(byte[] hash, string ImageName)
		{
			bool isSame = false;

            // A missing file counts as a mismatch instead of throwing.
            if (! File.Exists(ImageName))
                return false;

			byte[] imageHash = ComputeMd5Hash(ImageName);
			if (ByteArrayToString(imageHash) == ByteArrayToString(hash))
			{
				isSame = true;
			}

			return isSame;
		}

        /// <summary>
        /// Reads the whole file through a read-only stream; MD5 always yields 16 bytes.
        /// </summary>
        public byte[] ComputeMd5Hash(string Image)
        {
            byte[] result = null;
            MD5 csp = new MD5CryptoServiceProvider();
            using (FileStream fs = new FileStream(Image, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                result = csp.ComputeHash(fs);
            }
            return result;
        }
	}

}
