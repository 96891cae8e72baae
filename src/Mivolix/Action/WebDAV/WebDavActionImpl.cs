/*
 * Uploads a list of local files to a WebDAV folder and keeps the settings that control the upload.
 * DoAction makes the target URI end in a slash and builds credentials from UserName and Password.
 * For each file it may create a subfolder with MKCOL and may refuse a file that already exists,
 * then PUTs the file through IWebClient and raises ProgressChanged. Cancel only sets a flag that
 * DoAction checks after each upload. TestConnection uses the same URI rule and credentials to send
 * a PROPFIND to the base folder, while ReadXml and WriteXml define the settings format used by
 * Save and ActionFactory.Create.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.ComponentModel;

namespace Mivolix.Action.WebDAV
{
    /// <summary>
    /// A class handling the actions to upload the scanned files onto the server.
    /// </summary>
    [XmlRoot("WebDavAction")]
    public class WebDavActionImpl : IAction, IXmlSerializable
    {
        /// <summary>
        /// FileInfo
        /// </summary>
        private List<IFileInfo> _fileInfoList = new List<IFileInfo>();

        /// <summary>
        /// A flag to denote whether the operation was canceled
        /// </summary>
        private bool _canceled = false;

        /// <summary>
        /// The URL of the server to store the scanned images. 
        /// </summary>
        private Uri _targetUri;

        /// <summary>
        /// The password used to upload to the web DAV server.
        /// </summary>
        private string _password;

        /// <summary>
        /// The username used to upload to the web DAV server.
        /// </summary>
        private string _userName;

        /// <summary>
        /// Determine whether to overwrite the existing file
        /// </summary>
        private bool _overwriteFile;

        /// <summary>
        /// The action id
        /// </summary>
        private Guid _id;

        /// <summary>
        /// The action name
        /// </summary>
        private string _name;

        /// <summary>
        /// The constructor of the class.
        /// </summary>
        public WebDavActionImpl()
        {
            // Each new instance gets a fresh Id, and ReadXml replaces it with the stored Id, so a
            // saved action keeps its identity across loads.
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// The accessor for TargetUri.
        /// </summary>
        public Uri TargetUri
        {
            get
            {
                return _targetUri;
            }
            set
            {
                _targetUri = value;
            }
        }

        /// <summary>
        /// The accessor to for the password.
        /// </summary>
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
            }
        }

        /// <summary>
        /// The accessor for user name.
        /// </summary>
        public string UserName
        {
            get
            {
                return _userName;
            }
            set
            {
                _userName = value;
            }
        }

        /// <summary>
        /// The accessor for OverwriteFile.
        /// </summary>
        public bool OverwriteFile
        {
            get
            {
                return _overwriteFile;
            }
            set
            {
                _overwriteFile = value;
            }
        }

        private static void CreateDirectoryIfNotExists(System.Uri targetUri, System.Net.ICredentials credential, System.String fileName)
        {
            try
            {
                // Sends MKCOL for the bare name of fileName under targetUri, and swallows any
                // WebException.
                HttpWebRequest request = CreateWebRequest(targetUri, credential, fileName, "MKCOL");
                request.KeepAlive = true;
                using (request.GetResponse());
            }
            catch (WebException)
            {
            }
        }

        internal static HttpWebRequest CreateWebRequest(Uri baseUri, ICredentials credential, System.String fileName, System.String method)
        {
            Uri uri = new Uri(CombineUri(baseUri), Path.GetFileName(fileName));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.KeepAlive = true;
            request.Method = method;
            // A null credential is what PrepareCredential returns when UserName or Password is
            // empty; the request then carries no credentials.
            if (credential != null)
            {
                request.Credentials = credential;
            }
            return request;
        }

        /// <summary>
        /// A method to upload the content of a file to the web DAV server.
        /// </summary>
        /// <param name="fileName"></param>
        private void UploadFile(IWebClient webClient, Uri baseUri, System.String fileName)
        {
            try
            {
                // Uses the same URI rule as CreateWebRequest: only the file's name is appended to
                // the slash-terminated folder URI.
                Uri uri = new Uri(CombineUri(baseUri), Path.GetFileName(fileName));
                webClient.UploadFile(uri, "PUT", fileName);
            }
            catch (WebException ex)
            {
                // Network and request-state failures become an ActionException whose message
                // includes the server's error text. Other exception types propagate unchanged and
                // end DoAction.
                throw new ActionException(Messages.CannotConnectServer() + "\n" + ex.Message +
                                          "\nCheck the network configuration.", ex);
            }
            catch (InvalidOperationException ex)
            {
                throw new ActionException(Messages.CannotConnectServer() + "\n" + ex.Message +
                                          "\nCheck the network configuration.", ex);
            }
        }

        private static Uri CombineUri(Uri baseUri)
        {
            // baseUri must not be null, because ToString is called on it before any check.
            string base_uri = baseUri.ToString();
            if (string.IsNullOrEmpty(base_uri))
            {
                return baseUri;
            }
            if (!base_uri.EndsWith("/", System.StringComparison.OrdinalIgnoreCase))
            {
                return new Uri(base_uri + "/");
            }
            // A URI that already ends in a slash is returned as the same instance.
            return baseUri;
        }

        #region IAction メンバ

        /// <summary>
        /// A method to add a file to the WebDAV action.
        /// </summary>
        /// <param name="fileInfo"></param>
        public void AddFile(IFileInfo fileInfo)
        {
            // Files are uploaded in the order they were added. Nothing in this class removes
            // entries, so every later DoAction uploads the whole accumulated list again.
            _fileInfoList.Add(fileInfo);
        }

        /// <summary>
        /// A method to create a WebDAV client.
        /// </summary>
        /// <returns>the client</returns>
        private IWebClient CreateWebClient()
        {
            return new HttpWebClient();
        }

        /// <summary>
        /// A method to create a collection at the WebDAV server.
        /// </summary>
        /// <param name="baseUri"></param>
        /// <param name="credential"></param>
        /// <param name="WebDAVFileDirectory"></param>
        private void CheckCreateCollection(Uri baseUri, ICredentials credential, System.String WebDAVFileDirectory)
        {
            // WebDAVFileDirectory is resolved against the slash-terminated base. A server refuses an
            // MKCOL whose parent is missing, so for a path such as "sub/inner/" a missing "sub/" is
            // created first, level by level, and then "sub/inner/".
            string parent = WebDAVFileDirectory.Substring(0, WebDAVFileDirectory.LastIndexOf('/', WebDAVFileDirectory.Length - 2) + 1);
            if (parent.Length > 1 && !PathExists(credential, new Uri(CombineUri(baseUri), parent)))
                CheckCreateCollection(baseUri, credential, parent);
            Uri uri = new Uri(CombineUri(baseUri), WebDAVFileDirectory);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "MKCOL";
            request.KeepAlive = true;
            if (credential != null)
                request.Credentials = credential;
            // GetResponse raises a WebException for an error status or a connection failure. It is
            // not caught here, so CreateDirectoryForFile handles it.
            using (request.GetResponse())
            {
            }
        }

        private static bool PathExists(ICredentials credential, Uri targetUri)
        {
            try
            {
                // Existence means the PROPFIND in DoesPathExist completed. A WebException or an
                // InvalidOperationException gives false, while other exception types still
                // propagate.
                Uri uri = CombineUri(targetUri);
                DoesPathExist(uri, credential);
            }
            catch (WebException )
            {
                return false;
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }
            return true;
        }

        private Uri CreateDirectoryForFile(ICredentials credential, Uri targetUri, IFileInfo fileInfo)
        {
            // newUri starts as the incoming folder, so any failure below leaves the file to be
            // uploaded directly into that folder.
            Uri newUri = targetUri;
            try
            {
                String hierachyFolder = String.Empty;
                // The cast throws if the property is not a string; that exception, like every
                // other one in this block, is swallowed by the catch at the end.
                hierachyFolder = (String)fileInfo.GetProperty("HierachyFolder");
                if (!String.IsNullOrEmpty(hierachyFolder))
                {
                    // Local separators become URI separators and a trailing slash is added, so
                    // "sub\inner" turns into "sub/inner/" and file names then resolve inside it.
                    hierachyFolder = hierachyFolder.Replace(Path.DirectorySeparatorChar, '/');
                    if (!hierachyFolder.EndsWith("/"))
                    {
                        hierachyFolder += "/";
                    }
                    targetUri = CombineUri(targetUri);
                    // Both branches point newUri at the subfolder; the existence check only
                    // decides whether an MKCOL is sent first.
                    if (!PathExists(credential, new Uri(targetUri, hierachyFolder)))
                    {
                        // If the MKCOL throws, the assignment after it is skipped and newUri stays
                        // at the base folder.
                        CheckCreateCollection(targetUri, credential, hierachyFolder);
                        newUri = new Uri(targetUri, hierachyFolder);
                    }
                    else
                    {
                        newUri = new Uri(targetUri, hierachyFolder);
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return newUri;
        }

        /// <summary>
        /// A method to do the scan action. Upload scanned images to the WebDAV server.
        /// </summary>
        public void DoAction()
        {
            // The flag is reset first so that a Cancel from an earlier run does not stop this one.
            // As a result, a Cancel issued before this call is also discarded.
            _canceled = false;

            // The slash-terminated form is stored back into the field, so TargetUri returns the
            // normalized value after a run. A null TargetUri makes this line throw
            // NullReferenceException.
            _targetUri = CombineUri(_targetUri);
            NetworkCredential credential = null;
            using (IWebClient webClient = CreateWebClient())
            {
                // The same credential is kept for the raw HttpWebRequest calls in
                // CreateDirectoryForFile and FileExists, which do not read the WebClient's
                // Credentials.
                credential = PrepareCredential();
                if (credential != null)
                {
                    webClient.Credentials = credential;
                }

                // This is a substring test, so any host name containing "localhost" is refused
                // with an ActionException before any request is sent.
                if (((_targetUri != null) && (_targetUri.Host.IndexOf("localhost") >= 0)))
                {
                    throw new ActionException(Messages.CannotConnectServer());
                }
                // i counts the files done, so the progress percentage can be computed from it.
                int i = 0;
                foreach (IFileInfo fileInfo in _fileInfoList)
                {
                    // newUri starts from the base folder for each file so that one file's
                    // subfolder does not carry over to the next.
                    Uri newUri = CreateDirectoryForFile(credential, _targetUri, fileInfo);
                    // With overwriting off, the first file that already exists throws and ends the
                    // run; files uploaded before it stay on the server.
                    if (!_overwriteFile)
                    {
                        if (webClient.FileExists(newUri, credential, fileInfo.FileName))
                        {
                            throw new ActionException(Messages.TargetFileExistError());
                        }
                    }
                    UploadFile(webClient, newUri, fileInfo.FileName);
                    if (ProgressChanged != null)
                    {
                        // Integer percentage of files done: with 3 files the events report 33, 66
                        // and 100.
                        int percentage = (((i + 1) * 100) / _fileInfoList.Count);
                        ProgressChanged(this, new ProgressChangedEventArgs(percentage, Path.GetFileName(fileInfo.FileName)));
                    }
                    i++;
                    // Cancel task if the _canceled flag is set to true.
                    if (_canceled)
                    {
                        // Cancel is checked only after a file finishes, so the file in progress
                        // always completes before the loop stops.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A method to prepare the network credential so as to access the web DAV server with authentication turned ON.
        /// </summary>
        /// <returns></returns>
        private NetworkCredential PrepareCredential()
        {
            NetworkCredential credential = null;
            // A credential is built only when both UserName and Password are non-empty; otherwise
            // null is returned and requests go out without credentials.
            if ((!(String.IsNullOrEmpty(UserName)) && !(String.IsNullOrEmpty(Password))))
            {
                credential = new NetworkCredential();
                credential.UserName = UserName;
                credential.Password = Password;
                if (((UserName.IndexOf(@"\", System.StringComparison.OrdinalIgnoreCase) >= 1)))
                {
                    int domainIndex = UserName.IndexOf(@"\", System.StringComparison.OrdinalIgnoreCase);
                    string domain = UserName.Substring(0, domainIndex);
                    // Only the first backslash splits, so "a\b\c" gives Domain "a" and UserName
                    // "b\c".
                    string inputUserName = UserName.Substring((domainIndex + 1), (UserName.Length - domainIndex - 1));
                    credential.Domain = domain;
                    credential.UserName = inputUserName;
                }
            }
            return credential;
        }

        /// <summary>
        /// The accessor of Id.
        /// </summary>
        public Guid Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// The accessor of Name.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// A method to save this Action to the file 
        /// </summary>
        /// <param name="fileName"></param>
        public void Save(string fileName)
        {
            // XmlSerializer writes the root element named by XmlRoot and calls WriteXml for its
            // contents; ActionFactory.Create reads the same file back through ReadXml.
            XmlSerializer serializer = new XmlSerializer(typeof(WebDavActionImpl));
            // StreamWriter replaces any existing file at fileName.
            using (var sw = new StreamWriter(fileName))
            {
                serializer.Serialize(sw, this);
            }
        }

        /// <summary>
        /// Method That support to get Parameter.
        /// Nothing use in this implement
        /// </summary>
        /// <param name="name">the parameter name</param>
        /// <param name="value">the parameter value</param>
        public void SetParameter(string name, object value)
        {
        }


        /// <summary>
        /// The accessor of Type ID.
        /// </summary>
        public Guid TypeId
        {
            get
            {
                // This must stay equal to the id ActionFactory checks, or that factory can no
                // longer create saved actions of this type.
                return new Guid("244B744C-6AF0-4ccb-92D1-BE0029175E41");
            }
        }

        /// <summary>
        /// A method to cancel the job.
        /// </summary>
        /// <returns>cancel status</returns>
        public bool Cancel()
        {
            // Cancel only raises a flag, which DoAction reads after each upload, and it always
            // returns true.
            _canceled = true;
            return _canceled;
        }

        /// <summary>
        /// Event when the progress changes.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;
        #endregion

        #region IXmlSerializable Members

        /// <summary>
        /// A method required for XmlSerializable interface; no schema is provided.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// A method to implement read xml into object which is required for XmlSerializable interface 
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml(XmlReader reader)
        {
            // Maps each child element name to the action that reads that element's text;
            // Utils.ReadXmlBody receives the map and the root name.
            Dictionary<String, ElementReader> rule = new Dictionary<string, ElementReader>();
            Version ver = new Version(Utils.GetVersion());
            rule.Add("WebDavAction", () =>
            {
                // The WebDavAction child holds the version string that WriteXml stores, and it is
                // skipped rather than read.
                reader.Skip();
            });
            rule.Add("Name", () =>
            {
                Name = reader.ReadString();
            });
            rule.Add("Id", () =>
            {
                // Guid.Parse throws FormatException on malformed text; the "D" format that
                // WriteXml uses parses back.
                Id = Guid.Parse(reader.ReadString());
            });
            rule.Add("UserName", () =>
            {
                UserName = reader.ReadString();
            });
            rule.Add("OverwriteFile", () =>
            {
                // Only the exact text "true" gives true; "True", "1" or an empty element all give
                // false.
                OverwriteFile = reader.ReadString() == "true";
            });
            rule.Add("Password", () =>
            {
                string decryptedPassword = string.Empty;
                try
                {
                    if (ver.ToString() == Utils.GetVersion())
                    {
                        decryptedPassword = Utils.Decode(reader.ReadString());
                    }
                    else
                    {
                        decryptedPassword = Utils.Decode_0_0_0_1(reader.ReadString());
                    }
                }
                catch (Exception) 
                {
                    // A password that fails to decode loads as empty instead of aborting the load,
                    // so PrepareCredential then returns null and the action runs without
                    // credentials.
                    decryptedPassword = string.Empty;
                }
                Password = decryptedPassword;
            });
            rule.Add("TargetUri", () =>
            {
                string targetUri = reader.ReadString();
                // new Uri requires absolute text; relative or empty text throws
                // UriFormatException.
                TargetUri = new Uri(targetUri);
            });
            Utils.ReadXmlBody(reader, rule, "WebDavAction");
        }

        /// <summary>
        /// A method to implement write object into xml which is required for XmlSerializable interface 
        /// </summary>
        /// <param name="writer"></param>
        public void WriteXml(XmlWriter writer)
        {
            if (null == writer)
            {
                // A null writer writes nothing and does not throw.
                return;
            }
            writer.WriteElementString("WebDavAction", Utils.GetVersion());
            writer.WriteElementString("Name", Name);
            writer.WriteElementString("Id", Id.ToString("D"));
            writer.WriteElementString("UserName", UserName);
            Utils.WriteXmlValue(writer, "OverwriteFile", OverwriteFile);
            XmlValueWriter.WriteXmlValue(writer, "Password", Password, string.Empty);
            // TargetUri must be set before saving; a null value throws NullReferenceException
            // here.
            writer.WriteElementString("TargetUri", TargetUri.ToString());
        }

        #endregion

        public bool TestConnection()
        {
            try
            {
                // Applies the same slash rule and localhost refusal as DoAction, but reports false
                // instead of throwing.
                Uri newUri = CombineUri(TargetUri);
                if (((newUri != null) && (newUri.Host.IndexOf("localhost") >= 0)))
                {
                    return false;
                }

                NetworkCredential credential = PrepareCredential();
                // True here means the PROPFIND on the base folder got a success status using the
                // prepared credentials.
                DoesPathExist(newUri, credential);
            }
            catch (WebException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch
            {
                // Every other exception, including the NullReferenceException from a null
                // TargetUri, also gives false, so this method never throws.
                return false;
            }
            return true;
        }

        private static void DoesPathExist(Uri targetUri, ICredentials credential)
        {
            var webRequest = CreateWebRequest(targetUri, credential, string.Empty, "PROPFIND");
            // Headers must be set before the request stream is obtained.
            webRequest.Headers.Add("Depth", "0");
            using (Stream stream = webRequest.GetRequestStream())
            {
                // The request body asks only for the resourcetype property.
                string requestString =
                    @"<?xml version=""1.0"" encoding=""utf-8""?>
                        <DAV:propfind xmlns:DAV='DAV:'>
                            <DAV:prop>
                                <DAV:resourcetype/>
                            </DAV:prop>
                        </DAV:propfind>";
                byte[] requestBytes = Encoding.UTF8.GetBytes(requestString);
                stream.Write(requestBytes, 0, requestBytes.Length);
                stream.Close();

                // The response content is not examined; the result is only whether GetResponse
                // returns, since it throws WebException on an error status.
                using (var response = webRequest.GetResponse())
                {
                    using (var sr = new StreamReader(response.GetResponseStream()))
                    {
                    }
                }
            }
        }

    }
}
