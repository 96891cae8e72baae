/*
 * Wraps WebClient behind IWebClient so the upload code can work through an interface.
 * HttpWebClient forwards Credentials and UploadFile to one WebClient it owns and releases in
 * Dispose. FileExists does not use that WebClient: it sends its own HEAD request, so credentials
 * must be passed to it explicitly.
 */
using System;
using System.Net;

namespace Mivolix.Action.WebDAV
{
    public interface IWebClient : IDisposable
    {
        bool FileExists(Uri targetUri, ICredentials credential, String fileName);

        ICredentials Credentials
        {
            get;
            set;
        }

        byte[] UploadFile(Uri address, string method, string fileName);
    }
}

internal sealed partial class HttpWebClient : Mivolix.Action.WebDAV.IWebClient, IDisposable
{
    private WebClient _webClient = new WebClient();

    /// <summary>
    /// A constructor for this class.
    /// </summary>
    public HttpWebClient()
    {
    }

    /// <summary>
    /// A method that determines whether the file exists on the target location
    /// </summary>
    /// <param name="targetUri"></param>
    /// <param name="credential"></param>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public bool FileExists(Uri targetUri, ICredentials credential, String fileName)
    {
        try
        {
            var request = Mivolix.Action.WebDAV.WebDavActionImpl.CreateWebRequest(targetUri, credential, fileName, "HEAD");
            request.KeepAlive = true;
            using (var response = request.GetResponse())
            {
                // A success reply without an ETag header counts as absent, so a server that omits
                // the header makes every file look new.
                var etag = response.Headers["ETag"];
                if (String.IsNullOrEmpty(etag))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }
        catch (WebException)
        {
        }
        // Any WebException also reports the file as missing, because HttpWebRequest raises one for
        // an error status such as 404 or for a refused connection.
        return false;
    }

    /// <summary>
    /// The accessor of Credential 
    /// </summary>
    public ICredentials Credentials
    {
        get
        {
            return _webClient.Credentials;
        }
        set
        {
            _webClient.Credentials = value;
        }
    }

    /// <summary>
    /// A method to upload the content of the file to the target location.
    /// </summary>
    /// <param name="address"></param>
    /// <param name="method"></param>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public byte[] UploadFile(Uri address, string method, string fileName)
    {
        // WebClient reads the local file, sends its bytes with the given method and returns the
        // server's response body.
        return _webClient.UploadFile(address, method, fileName);
    }

    public void Dispose()
    {
        _webClient.Dispose();
    }

}
