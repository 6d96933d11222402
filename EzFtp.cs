/*
 * Checks whether an FTP host answers, then lists, uploads or downloads using the .NET FTP client
 * classes. Query probes the host before sending a directory listing request. Upload and UploadReq
 * send a local file to an ftp URL. DownloadReq asks for the remote size before copying the file
 * down. Each method reports success as a bool plus a short message in errMsg, and no state is
 * shared between calls.
 */
using System;

using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;

internal static class EzFtp
{
    /// <summary>
    /// Sends one ICMP echo and treats only a Success status as reachable; the timeout is in
    /// milliseconds. The address is parsed first, so a malformed string throws instead of returning
    /// false.
    /// </summary>
    static bool ChkByPing(string ipV4Addr, int timeout = 100)
    {
        System.Net.IPAddress pingIP = System.Net.IPAddress.Parse(ipV4Addr);

        System.Net.NetworkInformation.Ping pingSender = new Ping();

        System.Net.NetworkInformation.PingReply pingReply = pingSender.Send(pingIP, timeout);
        pingSender.Dispose();
        return (pingReply != null) && (pingReply.Status == IPStatus.Success);
    }

    /// <summary>
    /// Starts an asynchronous connect and waits at most timeout milliseconds. A port that is not a
    /// number falls back to 21, so "abc" is tried as port 21. The client is closed on both
    /// outcomes.
    /// </summary>
    static bool ChkByTcpIp(string ipV4Addr, string port, int timeout = 100)
    {
        TcpClient tcpClient = new TcpClient();
        int intPort = (int.TryParse(port, out intPort)) ? intPort : 21;
        // A refused connection also completes the wait, so only a connected client counts.
        bool WaitConnect = tcpClient.BeginConnect(ipV4Addr, intPort, null, null).AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(timeout)) && tcpClient.Connected;
        tcpClient.Close();
        return WaitConnect;
    }

    /// <summary>
    /// Probing first makes an unreachable host fail within the short timeoutPing rather than
    /// timeoutReq. The listing response is opened and closed at once, so only the ability to list
    /// is tested, and any exception becomes "FTP Query Error !".
    /// </summary>
    internal static bool Query(string username, string password, string ipV4Addr, string port, string path, out string errMsg, int timeoutPing = 100, int timeoutReq = 500)
    {
        errMsg = null;

        // With no username or no port there is nothing to connect to, so ping alone decides
        // reachability.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(port))
        {
            if (!ChkByPing(ipV4Addr, timeoutPing))
            {
                errMsg = "FTP IP Address is Error !";
                return false;
            }
        }
        else if (!ChkByTcpIp(ipV4Addr, port, timeoutPing))
        {
            errMsg = "FTP IP Address with Port is Error !";
            return false;
        }

        string portStr = (port != "") ? ":" + port : "";
        // Outer slashes and spaces are stripped and one leading slash is put back, so "/a/b/" and
        // "a/b" both give "/a/b", and an empty path adds nothing.
        string tmpPath = path.Trim('/').Trim();
        tmpPath = tmpPath != "" ? "/" + tmpPath : tmpPath;

        FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create("ftp://" + ipV4Addr + portStr + tmpPath);
        ftpRequest.KeepAlive = false;
        ftpRequest.Timeout = timeoutReq;

        try
        {
            if (!string.IsNullOrEmpty(username))
            {
                ftpRequest.Credentials = new NetworkCredential(username, password);
            }
            ftpRequest.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
            ftpRequest.GetResponse().Close();
        }
        catch
        {
            errMsg = "FTP Query Error !";
        }

        return (errMsg == null);
    }

    // local file -> ftp file
    internal static bool Upload(string username, string password, string localFilePath, string ftpFilePath, out string errMsg)
    {
        errMsg = null;

        // WebClient sends the file with the FTP STOR method to the full URL in ftpFilePath; any
        // exception during the transfer becomes the Upload error and false.
        using (WebClient client = new WebClient())
        {
            if (!string.IsNullOrEmpty(username))
            {
                client.Credentials = new NetworkCredential(username, password);
            }

            try
            {
                client.UploadFile(ftpFilePath, WebRequestMethods.Ftp.UploadFile, localFilePath);
            }
            catch
            {
                errMsg = "FTP Upload Error !";
                client.Dispose();
            }
        }

        return (errMsg == null);
    }

    /// <summary>
    /// Uploads in binary passive mode under connection group "group". The whole local file is read
    /// into one buffer of its length and then written to the request stream. Setup errors and
    /// transfer errors produce different messages, and each returns false at once.
    /// </summary>
    internal static bool UploadReq(string username, string password, string localFilePath, string ftpFilePath, out string errMsg)
    {
        errMsg = null;

        FtpWebRequest req = (FtpWebRequest)WebRequest.Create(ftpFilePath);
        try
        {
            req.Method = WebRequestMethods.Ftp.UploadFile;
            if (!string.IsNullOrEmpty(username))
            {
                req.Credentials = new NetworkCredential(username, password);
            }
            req.ConnectionGroupName = "group";
            req.UseBinary = true;
            req.UsePassive = true;
        }
        catch
        {
            errMsg = "FTP Upload Request Error !";
            return false;
        }

        try
        {
            using (FileStream fs = File.OpenRead(localFilePath))
            {
                byte[] data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);
                fs.Close();

                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    stream.Close();
                }
            }
        }
        catch
        {
            errMsg = "FTP Upload Not Completed !";
            return false;
        }

        return (errMsg == null);
    }

    /// <summary>
    /// Uses two requests: a SIZE request gives the expected byte count, then a fresh request
    /// fetches the file, because an FtpWebRequest cannot be sent twice. Success means the local
    /// file ends with exactly that many bytes.
    /// </summary>
    internal static bool DownloadReq(string username, string password, string ftpFilePath, string localFilePath, out string errMsg)
    {
        bool OK = false;
        errMsg = null;

        FtpWebRequest req = (FtpWebRequest)WebRequest.Create(ftpFilePath);

        int fileSize;

        try
        {
            req.Method = WebRequestMethods.Ftp.GetFileSize;
            if (!string.IsNullOrEmpty(username))
            {
                req.Credentials = new NetworkCredential(username, password);
            }
            req.KeepAlive = false;
            using (WebResponse sizeRes = req.GetResponse())
                fileSize = (int)sizeRes.ContentLength;

            req = (FtpWebRequest)WebRequest.Create(ftpFilePath);
            req.Method = WebRequestMethods.Ftp.DownloadFile;
            if (!string.IsNullOrEmpty(username))
            {
                req.Credentials = new NetworkCredential(username, password);
            }
            req.UseBinary = true;
            req.UsePassive = true;
        }
        catch
        {
            errMsg = "FTP Download Request Error !";
            return false;
        }


        // =======================
        // Download
        // =======================

        FileInfo fi = new FileInfo(localFilePath);
        // Any existing local file is deleted before the download is requested; if deletion fails,
        // nothing is fetched.
        if (fi.Exists)
        {
            try
            {
                fi.Delete();
            }
            catch
            {
                errMsg = "FTP Download to Local File Error !";
                return false;
            }
        }

        FtpWebResponse res;
        try
        {
            // Only a WebException is caught here; other exceptions leave the method.
            res = (FtpWebResponse)req.GetResponse();
        }
        catch (WebException)
        {
            errMsg = "FTP Download Request Error !";
            return false;
        }

        FileStream fs = new FileStream(localFilePath, FileMode.Create);

        try
        {
            using (Stream stream = res.GetResponseStream())
            {
                byte[] buf = new byte[5];
                // The loop stops when the file reaches the expected size or the stream ends. With
                // fileSize 12, reads of 5, 5 and 2 bytes end at length 12 and OK is true; if the
                // stream ends at 10, OK stays false.
                while (fs.Length < fileSize)
                {
                    int l = stream.Read(buf, 0, buf.Length);
                    if (l <= 0) break;
                    fs.Write(buf, 0, l);

                }
                fs.Flush();
                OK = (fs.Length == fileSize);
                fs.Close();
                if (stream != null) stream.Close();
            }
        }
        catch (Exception ex) when (ex is WebException || ex is IOException)
        {   // PC maybe turned off
            // OK stays false and only the message is set; the finally block still closes the local
            // file.
            errMsg = "FTP Download Not Completed !";
        }
        finally
        {
            fs.Close();
        }

        res.Close();

        return OK;
    }
}
