/*
 * Uploads a local file to the Dropbox chunked-upload API on a background Task. The first PUT goes
 * without an upload id, and each response supplies the upload id and the server's offset, which
 * drive the next chunk until the offset reaches the file length. A final POST then commits the
 * file under the given remote path. Progress and completion are raised as events carrying the user
 * token. CancelAll cancels a token that is checked between chunks and between buffer writes.
 */
using System;
using System.Net;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dropbox
{
    /// <summary>
    /// BytesSent counts from the start of the file, not of the current chunk; the receive counts
    /// are always 0.
    /// </summary>
    public class UploadProgressChangedEventArgs4Dropbox
    {
        public UploadProgressChangedEventArgs4Dropbox(int bytesSent, int totalBytesToSend, object userState = null)
        {
            BytesSent = bytesSent;
            TotalBytesToSend = totalBytesToSend;
            BytesReceived = 0;
            TotalBytesToReceive = 0;
            UserState = userState;
        }
        public int BytesReceived { get; set; }
        public int BytesSent { get; set; }
        public int TotalBytesToReceive { get; set; }
        public int TotalBytesToSend { get; set; }
        public object UserState { get; set; }
    };

    /// <summary>
    /// Error is null on success; Cancelled is set for request cancellation or a cancelled token.
    /// </summary>
    public class AsyncCompletedEventArgs4Dropbox
    {
        public AsyncCompletedEventArgs4Dropbox(Exception error, bool cancelled = false, object userState = null)
        {
            Error = error;
            Cancelled = cancelled;
            UserState = userState;
        }
        public bool Cancelled { get; set; }
        public Exception Error { get; set; }
        public object UserState { get; set; }
    }

    public class DropboxApi
    {
        /// <summary>
        /// One source per instance. Once cancelled it stays cancelled, so after CancelAll every
        /// later upload on this instance fails as cancelled.
        /// </summary>
        CancellationTokenSource tokenSource_;
 
        public delegate void UploadFileCompletedEventHandler4Dropbox(AsyncCompletedEventArgs4Dropbox e);
        public delegate void UploadProgressChangedEventHandler4Dropbox(UploadProgressChangedEventArgs4Dropbox e);

        public event UploadFileCompletedEventHandler4Dropbox UploadFileCompleted;

        public event UploadProgressChangedEventHandler4Dropbox UploadProgressChanged;



        public DropboxApi()
        {
            tokenSource_ = new CancellationTokenSource();
            // Every chunk request and the commit request use this same collection as their
            // headers.
            Headers = new WebHeaderCollection();
            user_token_ = null;
        }

        public void CancelAll()
        {
            tokenSource_.Cancel();
        }
    
        public WebHeaderCollection Headers { get; set; }

        /// <summary>
        /// Maximum bytes sent per chunk request. It is exactly eight stream_size_ buffers, which
        /// keeps full chunks on buffer boundaries.
        /// </summary>
        static int upload_size_ = 1048576;
        static int stream_size_ = 131072;
        static string request_upload_method_ = "PUT";
        static string request_commit_method_ = "POST";


        /// <summary>
        /// Attached as UserState to every event; each call to UploadFileAsync4Dropbox replaces it.
        /// </summary>
        object user_token_;
        public void UploadFileAsync4Dropbox(string dropbox_filename, string local_filename, object userToken = null)
        {
            user_token_ = userToken;

            CancellationToken token = tokenSource_.Token;

            var actTask = new Task(() =>
             {
                 try
                 {
                     // Opened only to read the length. A missing file throws here and is reported
                     // through UploadFileCompleted as an error.
                     var fileStream = new FileStream(local_filename, FileMode.Open, FileAccess.Read);
                     long fileLength = fileStream.Length;
                     fileStream.Close();

                     int bytes = 0;

                     string upload_id = "";
                     // The first chunk starts at offset 0 with no upload id in the URL; the
                     // response fills upload_id and returns the server's offset.
                     bytes = UploadChunkedFile4Dropbox("https://api-content.dropbox.com/1/chunked_upload", local_filename, ref upload_id, ref token, 0, upload_size_);

                     string uri_ext = "";

                     // bytes is the offset acknowledged by the server. For example, a
                     // 2,500,000-byte file acknowledged in full goes 1048576, then 2097152, then a
                     // clamped final chunk of 402848 bytes brings it to 2500000, and the loop
                     // ends.
                     while (bytes < fileLength )
                     {
                         token.ThrowIfCancellationRequested();

                         uri_ext = "https://api-content.dropbox.com/1/chunked_upload?upload_id=" + upload_id + "&offset=" + bytes.ToString();

                         bytes = UploadChunkedFile4Dropbox(uri_ext, local_filename, ref upload_id, ref token, bytes, upload_size_);
                     }

                     // Each '/'-separated segment is escaped and the slashes are kept, so "a
                     // b/c.txt" becomes "a%20b/c.txt".
                     string uri_ext_commit = "https://api-content.dropbox.com/1/commit_chunked_upload/auto/" + String.Join("/", Array.ConvertAll(dropbox_filename.Split('/'), Uri.EscapeDataString)) + "?upload_id=" + upload_id;

                     UploadChunkedFileCommit4Dropbox(uri_ext_commit);

                     if (UploadFileCompleted != null)
                     {
                         var finishEvent = new AsyncCompletedEventArgs4Dropbox(null, false, user_token_);
                         UploadFileCompleted(finishEvent);
                     }
                }
                catch (WebException e)
                {
                    if (UploadFileCompleted != null)
                    {
                        bool isCancelled = false;
                        // Aborted requests surface as WebException with RequestCanceled, and are
                        // reported as cancelled.
                        if (WebExceptionStatus.RequestCanceled == e.Status)
                        {
                            isCancelled = true;
                        }
                        var finishEvent = new AsyncCompletedEventArgs4Dropbox(e, isCancelled, user_token_);
                        UploadFileCompleted(finishEvent);
                    }
                }
                catch (System.Exception e)
                {
                    if (UploadFileCompleted != null)
                    {
                        bool isCancelled = false;
                        // Raised by ThrowIfCancellationRequested after CancelAll.
                        if (e is System.OperationCanceledException)
                        {
                            isCancelled = true;
                        }
                        var finishEvent = new AsyncCompletedEventArgs4Dropbox(e, isCancelled, user_token_);
                        UploadFileCompleted(finishEvent);
                    }
                }
            }, token);

            // Returns before any data is sent; all outcomes arrive through the events.
            actTask.Start();
        }



        /// <summary>
        /// Commits the uploaded chunks with a bodiless POST and discards the reply. It returns true
        /// whenever GetResponse does not throw; an error status throws WebException to the upload
        /// task.
        /// </summary>
        public bool UploadChunkedFileCommit4Dropbox(string uri)
        {
            HttpWebRequest webRequest = (HttpWebRequest)System.Net.WebRequest.Create(new Uri(uri));
            webRequest.Headers = Headers;
            webRequest.Method = request_commit_method_;

            WebResponse webResponse = webRequest.GetResponse();

            Stream respStream = webResponse.GetResponseStream();
            StreamReader reader = new StreamReader(respStream);
            string rsp = reader.ReadToEnd();
            
            webResponse.Close();

            return true;
        }

        /// <summary>
        /// Sends up to count bytes of fileName starting at offset, as one PUT. It returns the
        /// offset reported by the server, not the bytes written, and updates upload_id from the
        /// reply.
        /// </summary>
        public int UploadChunkedFile4Dropbox(string uri, string fileName,  ref string upload_id, ref CancellationToken token, int offset = 0, int count = 0)
        {
            int bytesUpload = 0;
            HttpWebRequest webRequest = (HttpWebRequest)System.Net.WebRequest.Create(new Uri(uri));
            webRequest.KeepAlive = true;
             webRequest.Headers = Headers;
            webRequest.Method = request_upload_method_;
            webRequest.ContentType = "application/octet-stream";

            var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            int fileSize = (int)fileStream.Length;
            // A count of 0, or one running past the end, means the rest of the file. For example,
            // with fileSize 2500000, offset 2097152 and count 1048576, the count becomes 402848.
            if (count == 0 || count > (fileSize - offset))
            {
                count = fileSize - offset;
            }

            // The bytes written must equal this declared length, or the request fails.
            webRequest.ContentLength = count;
            Stream stream;
            try
            {
                stream = webRequest.GetRequestStream();
            }
            catch
            {
                // The file is closed before the failure propagates, since the write loop never
                // runs.
                fileStream.Close();
                throw;
            }
            var bytes = new byte[stream_size_];
            int bytesRead = 0;

            if (offset != 0)
            {
                fileStream.Seek(offset, SeekOrigin.Begin);
            }

            try
            {

                // The read happens before the count check. A chunk stops exactly at count only
                // because count is a multiple of the buffer size or reaches the end of the file.
                while ((bytesRead = fileStream.Read(bytes, 0, bytes.Length)) != 0 && bytesUpload < count)
                {
                    token.ThrowIfCancellationRequested();

                    stream.Write(bytes, 0, bytesRead);
                    stream.Flush();

                    bytesUpload += bytesRead;
                    if (UploadProgressChanged != null)
                    {
                        // Reports the position within the whole file, so the progress count
                        // continues across chunk boundaries.
                        UploadProgressChangedEventArgs4Dropbox progress = new UploadProgressChangedEventArgs4Dropbox(bytesUpload + offset, fileSize, user_token_);
                        UploadProgressChanged(progress);
                    }
                }
                fileStream.Close();

                stream.Close();

            }
            catch (System.Exception ex)
            {
                fileStream.Close();
                stream.Close();
                throw ex;
            }

            WebResponse webResponse = webRequest.GetResponse();

            Stream responseStream = webResponse.GetResponseStream();
            StreamReader reader = new StreamReader(responseStream);
            try
            {
                string readString = reader.ReadToEnd();

                UploadChunkedFileRsp crsp = new UploadChunkedFileRsp();
                // The reply is parsed into offset and upload_id, which the caller uses to build
                // the next chunk URL.
                UploadChunkedFileRsp.Decode(readString, ref crsp);
                bytesUpload = crsp.offset;
                upload_id = crsp.upload_id;
                webResponse.Close();
           }
            catch (System.Exception ex)
            {
                webResponse.Close();
                throw ex;
            }
            return bytesUpload;
        }
    }
}
