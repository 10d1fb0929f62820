/*
 * Wraps HttpWebRequest and WebClient for simple GET and POST calls and for file transfers keyed by
 * a transaction id chosen by the caller. The plain request methods return either 0/-1 or a
 * response string and swallow their exceptions. The asynchronous GET and POST start a request and
 * never report its outcome. File downloads and uploads store their WebClient or DropboxApi in the
 * shared webclients table under the transaction id. They report progress and a final status to an
 * AetherHttpTransactionStatus listener that travels as the async user state. The completion
 * handlers then remove the table entry, and HttpCancelRequest looks transfers up there to cancel
 * them.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;

namespace AetherHelperLib
{
    /// <summary>
    /// Each instance holds its own transfer table, so a transfer can only be cancelled through the
    /// instance that started it.
    /// </summary>
    public class AetherHttpHelper
    {
        /// <summary>
        /// Sends a GET and discards the response. The result is 0 only when a response with a
        /// success status arrives: GetResponse throws WebException for error statuses, and that
        /// maps to -1, like a malformed URL or a network failure.
        /// </summary>
        public int HttpGetSynchronous(string url) {
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = userAgent;
                // Closing the response without reading it releases the connection.
                request.GetResponse().Close();
                return 0;
            }
            catch {
            }
            return -1;
        }

        /// <summary>
        /// Completes the request begun in HttpGetAsynchronous; the result, or the failure, is
        /// discarded.
        /// </summary>
        private void FinishWebRequest(IAsyncResult result) {
            var request = result.AsyncState as HttpWebRequest;
            try {
                // EndGetResponse throws for network failures and HTTP error statuses; these are
                // swallowed because nothing in this class waits on the result.
                request.EndGetResponse(result).Close();
            }
            catch {
            }
        }

        /// <summary>
        /// Returns 0 as soon as the request has been started, before any response arrives. Only a
        /// failure in Create or BeginGetResponse, such as a malformed URL, yields -1; the response
        /// itself is handled later by FinishWebRequest on a callback thread.
        /// </summary>
        public int HttpGetAsynchronous(string url) {
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = userAgent;
                request.BeginGetResponse(new AsyncCallback(FinishWebRequest), request);
                return 0;
            }
            catch {
            }
            return -1;
        }

        /// <summary>
        /// Posts message as a UTF-8 form body and reads the whole reply before returning 0, then
        /// drops the reply text. ContentLength is the UTF-8 byte count, so a message "é=1" declares
        /// 4 bytes, not 3.
        /// </summary>
        public int HttpPostSynchronous(string url, string message) {
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = userAgent;
                request.Method = "POST";
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bytes.Length;
                Stream stream = request.GetRequestStream();
                stream.Write(bytes, 0, bytes.Length);
                // All ContentLength bytes must be written and the stream closed before GetResponse
                // is called.
                stream.Close();
                WebResponse response = request.GetResponse();
                stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                String resp = reader.ReadToEnd();
                reader.Close();
                stream.Close();
                response.Close();
                return 0;
            }
            catch {
            }
            return -1;
        }

        /// <summary>
        /// Last stage of HttpPostAsynchronous. It ends the response begun by
        /// GetRequestStreamCallback, reads the body to the end and closes everything, discarding
        /// the text. Every exception, HTTP error statuses included, ends in the catch.
        /// </summary>
        static void GetResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                httpWebRequest.UserAgent = userAgent;
                // End the operation
                HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.EndGetResponse(asynchronousResult);
                Stream responseStream = httpResponse.GetResponseStream();
                StreamReader streamRead = new StreamReader(responseStream);
                streamRead.ReadToEnd();
                // Close the Stream object
                responseStream.Close();
                streamRead.Close();
                httpResponse.Close();
            }
            catch (Exception _ex)
            {
                // Error
                var msg = _ex.Message;
            }
        }

        /// <summary>
        /// BeginGetRequestStream carries a single state object, so the request and its body travel
        /// together to GetRequestStreamCallback.
        /// </summary>
        private class PostAsyncParams
        {
            public HttpWebRequest request;
            public string message;

            public PostAsyncParams(HttpWebRequest req, string data)
            {
                request = req;
                message = data;
            }
        }

        /// <summary>
        /// Middle stage of HttpPostAsynchronous. Once the request stream is available, it writes
        /// message as UTF-8, closes the stream and chains to GetResponseCallback. Failures here are
        /// swallowed, so the caller of HttpPostAsynchronous never learns of them.
        /// </summary>
        private static void GetRequestStreamCallback(IAsyncResult asynchronousResult)
        {

            PostAsyncParams _params = (PostAsyncParams)asynchronousResult.AsyncState;

            HttpWebRequest httpWebRequest = _params.request;
            httpWebRequest.UserAgent = userAgent;
            string message = _params.message;


            try
            {
                // End the operation
                Stream postStream = httpWebRequest.EndGetRequestStream(asynchronousResult);

                // Convert the string into an array of bytes.
                byte[] byteArray = Encoding.UTF8.GetBytes(message);

                // Write to the request stream.
                postStream.Write(byteArray, 0, byteArray.Length);
                // Closing completes the body; the response can only be requested after this.
                postStream.Close();

                // Start the asynchronous operation to get the response
                httpWebRequest.BeginGetResponse(new AsyncCallback(GetResponseCallback), httpWebRequest);

            }
            catch (WebException _webEx)
            {
            }
            catch (Exception _ex)
            {
                // Error
            }
        }

        /// <summary>
        /// Starts a two-stage POST (request stream, then response) and returns 0 at once; the
        /// result is never reported. There is no try block here, so an exception from Create or
        /// BeginGetRequestStream, for example for a malformed URL, reaches the caller rather than
        /// becoming -1. The body is sent as text/plain UTF-8 with no ContentLength set in advance.
        /// </summary>
        public int HttpPostAsynchronous(string url, string message) {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = userAgent;
                request.ContentType = "text/plain;charset=utf-8";
                request.Method = "POST";
                var postParams = new PostAsyncParams(request, message);
                request.BeginGetRequestStream(new AsyncCallback(GetRequestStreamCallback), postParams);

            return 0;
        }

        /// <summary>
        /// Returns the body of a GET, or an empty string on any failure, HTTP error statuses
        /// included. An empty body and a failure therefore look the same to the caller.
        /// </summary>
        public string HttpGetResponseString(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = userAgent;
                WebResponse response = request.GetResponse();
                Stream stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                String result = reader.ReadToEnd();
                stream.Close();
                reader.Close();
                response.Close();
                return result;
            }
            catch (Exception e)
            { }
            return "";
        }
        /// <summary>
        /// Turns the response carried by a WebException into the string that the GET and POST
        /// overloads taking headers return. For URLs containing one of the three rw_ paths, the
        /// status and body are wrapped in a JSON error object; any other URL gets the raw error
        /// body. The url is only matched here, never requested.
        /// </summary>
        public string CatchErrorString(string url, WebException e)
        {
            try
            {
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)e.Response)
                using (StreamReader Reader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    if (url.Contains("/rw_list?index=") || url.Contains("/rw_wake?index=") || url.Contains("/rw_state?index="))
                    {
                        // For example, status 404 with body "gone" gives {"error":"[404]gone"}.
                        // The body is inserted as is, without escaping.
                        var httpError = "[" + ((int)httpWebResponse.StatusCode) + "]" + Reader.ReadToEnd();
                        return "{\"error\":\"" + httpError + "\"}";
                    }
                    return Reader.ReadToEnd();
                }

            }
            catch {
                // Reached when the exception carries no HTTP response, as for a DNS or connection
                // failure. The null response makes GetResponseStream throw, and this fixed error
                // object is returned instead.
                return "{\"error\":\"Unknown error\"}";
            }
        }

        /// <summary>
        /// GET with extra headers. On success it returns the body. A WebException returns the text
        /// from CatchErrorString, which may be an error object rather than a body. Any other
        /// exception returns null, such as a null header dictionary or a restricted header that the
        /// Headers indexer rejects with ArgumentException.
        /// </summary>
        public string HttpGetResponseString(string url, Dictionary<string, string> header)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = userAgent;
                foreach (KeyValuePair<string, string> t in header)
                {
                    request.Headers[t.Key] = t.Value;
                }
                WebResponse response = request.GetResponse();
                Stream stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                String result = reader.ReadToEnd();
                stream.Close();
                reader.Close();
                response.Close();
                return result;
            }
            catch (WebException e) {
                return CatchErrorString(url, e);
            }
            catch (Exception e)
            { }
            return null;
        }

        /// <summary>
        /// Form POST of a body that is already formatted. Returns the reply text, or null on any
        /// failure, HTTP error statuses included, because this overload does not route WebException
        /// to CatchErrorString.
        /// </summary>
        public string HttpPostResponseString(string url, string message)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = userAgent;
                request.Method = "POST";
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bytes.Length;
                Stream stream = request.GetRequestStream();
                stream.Write(bytes, 0, bytes.Length);
                stream.Close();
                WebResponse response = request.GetResponse();
                stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                String resp = reader.ReadToEnd();
                reader.Close();
                stream.Close();
                response.Close();
                return resp;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Posts message as JSON with extra headers. Errors follow the GET overload with headers:
        /// WebException goes to CatchErrorString, and every other failure, including a rejected
        /// header, gives null.
        /// </summary>
        public string HttpPostResponseString(string url, string message, Dictionary<string, string> header)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = userAgent;
                request.Method = "POST";
                foreach (KeyValuePair<string, string> t in header)
                {
                    request.Headers[t.Key] = t.Value;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                Stream stream = request.GetRequestStream();
                stream.Write(bytes, 0, bytes.Length);
                stream.Close();
                WebResponse response = request.GetResponse();
                stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                String resp = reader.ReadToEnd();
                reader.Close();
                stream.Close();
                response.Close();
                return resp;
            }
            catch (WebException e) {
                return CatchErrorString(url, e);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Builds a form body from formparams and posts it with optional headers. The inner try
        /// isolates header failures: a null header dictionary or a rejected header skips the
        /// remaining headers, but the POST is still sent. Any other failure, HTTP error statuses
        /// included, returns null.
        /// </summary>
        public string HttpPostResponseString(string url, Dictionary<string, string> formparams, Dictionary<string, string> header)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = userAgent;
                request.Method = "POST";

                try
                {
                    if (header.Keys.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> t in header)
                        {
                            request.Headers[t.Key] = t.Value;
                        }
                    }
                }
                catch
                {
                }

                string SendString = "";
                foreach (KeyValuePair<string, string> t in formparams)
                {
                     // Keys and values are used verbatim. For example, {a:1, b:2} builds
                     // "a=1&b=2&", and the trailing '&' is trimmed on the next line. An empty
                     // dictionary sends an empty body with ContentLength 0.
                     SendString = SendString + t.Key + "=" + t.Value + "&";
                }
                var data = SendString.TrimEnd('&');
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bytes.Length;

                Stream stream = request.GetRequestStream();
                stream.Write(bytes, 0, bytes.Length);
                stream.Close();

                WebResponse response = request.GetResponse();
                stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                String resp = reader.ReadToEnd();
                reader.Close();
                stream.Close();
                response.Close();
                return resp;
            }
            catch
            {
            }
            return null;
        }
        
        /// <summary>
        /// Listener signature for file transfers: error is 0 or -1, and complete is true only on
        /// the final call, which passes 0 for both byte counts.
        /// </summary>
        public delegate void AetherHttpTransactionStatus(string transid, int error, long bytesreceived, long totalbytes, bool complete);

        /// <summary>
        /// Starts an asynchronous download of url into filepath and returns 0 immediately. Progress
        /// and the final status reach listener through the two web_client_Download handlers.
        /// transid must be unique among transfers in progress, because Hashtable.Add throws on a
        /// duplicate key.
        /// </summary>
        public int HttpGetFile(string transid, string url, string filepath, AetherHttpTransactionStatus listener)
        {
            WebClient webclient = new WebClient();
            webclient.Headers.Add("user-agent", userAgent);
            webclient.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(web_client_DownloadProgressChanged);
            webclient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(web_client_DownloadFileCompleted);

            // TransactionParams travels as the user state and comes back as UserState in each
            // event. filepath is kept so that the completion handler can delete the file after a
            // failed download.
            TransactionParams triparam = new TransactionParams(transid, listener);
            triparam.filepath = filepath;
            webclient.DownloadFileAsync(new Uri(url), filepath, triparam);
            webclients.Add(transid, webclient);
            return 0;
        }

        /// <summary>
        /// Same as the overload without headers, but the extra headers are applied after the user
        /// agent, so a user-agent entry in header replaces it. A tick-count query parameter is also
        /// appended to the URL.
        /// </summary>
        public int HttpGetFile(string transid, string url, string filepath, Dictionary<string, string> header, AetherHttpTransactionStatus listener)
        {
            WebClient webclient = new WebClient();
            webclient.Headers.Add("user-agent", userAgent);
            foreach (KeyValuePair<string, string> t in header)
            {
                webclient.Headers[t.Key] = t.Value;
            }
            webclient.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(web_client_DownloadProgressChanged);
            webclient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(web_client_DownloadFileCompleted);
            // Appends DateTime.Now.Ticks so that each request URL differs; for example, a path
            // ending in f.bin becomes f.bin?time= followed by the current tick count.
            url = url + "?time=" + System.DateTime.Now.Ticks;
            TransactionParams triparam = new TransactionParams(transid, listener);
            triparam.filepath = filepath;
            webclient.DownloadFileAsync(new Uri(url), filepath, triparam);
            webclients.Add(transid, webclient);
            return 0;
        }

        /// <summary>
        /// Per-transfer state passed as the async user state. It holds the id that keys webclients,
        /// the listener and, for downloads only, the target file path.
        /// </summary>
        class TransactionParams
        {
            public string filepath;
            public string trans_id_;
            public AetherHttpTransactionStatus listener_;
            public TransactionParams(string id, AetherHttpTransactionStatus listener) { trans_id_ = id; listener_ = listener; }
        }
        /// <summary>
        /// Reports the end of a download with complete=true and zero byte counts. The error is -1
        /// if the download was cancelled or failed. The handler then drops the WebClient from
        /// webclients and, on failure, hands filepath to WindowsFileOperations for deletion. If the
        /// listener or the cleanup throws, the catch reports -1 to the listener.
        /// </summary>
        private void web_client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e) {
            TransactionParams triparam = (TransactionParams)e.UserState;
            try
            {
                Int32 error_ = 0;
                if (e.Cancelled == true || e.Error != null)
                {
                    error_ = -1;
                }
                if (triparam != null)
                {
                    triparam.listener_(triparam.trans_id_, error_, 0, 0, true);
                    // Once the entry is removed, a later HttpCancelRequest with this id does
                    // nothing.
                    webclients[triparam.trans_id_] = null;
                    webclients.Remove(triparam.trans_id_);
                }

                // An empty filepath skips the deletion.
                if (error_ == -1 && triparam.filepath.Length > 0)
                {
                    // 下载失败，清除写入文件
                    WindowsFileOperations winfile = new WindowsFileOperations();
                    winfile.DeleteFile(triparam.filepath);
                }
            }
            catch (Exception ex)
            {
                if (triparam != null)
                {
                    triparam.listener_(triparam.trans_id_, -1, 0, 0, true);
                }

            }
        }

        /// <summary>
        /// Forwards progress only when the total size is known. WebClient reports a total of -1
        /// when the server sends no length, and such events are dropped, so the listener may see no
        /// progress before the final call.
        /// </summary>
        private void web_client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                if(e.BytesReceived < 0 || e.TotalBytesToReceive <= 0)
                {

                }else
                {
                    TransactionParams triparam = (TransactionParams)e.UserState;
                    if (triparam != null)
                    {
                        triparam.listener_(triparam.trans_id_, 0, e.BytesReceived, e.TotalBytesToReceive, false);
                    }
                }

            }
            catch
            {

            }
        }

        /// <summary>
        /// Uploads filepath through DropboxApi instead of WebClient. Here url is used as the remote
        /// file path inside the commit address, not as a request URL. Headers are added to the
        /// DropboxApi collection without a user agent. The api object is stored in webclients so
        /// that HttpCancelRequest can call CancelAll on it.
        /// </summary>
        public int HttpPostFileForDropbox(string transid, string url, string filepath, Dictionary<string, string> header, AetherHttpTransactionStatus listener)
        {
            global::Dropbox.DropboxApi api = new global::Dropbox.DropboxApi();

            foreach (KeyValuePair<string, string> t in header)
            {
                api.Headers.Add(t.Key, t.Value);
            }

            api.UploadProgressChanged += new global::Dropbox.DropboxApi.UploadProgressChangedEventHandler4Dropbox(web_client_UploadProgressChanged4Dropbox);
            api.UploadFileCompleted += new global::Dropbox.DropboxApi.UploadFileCompletedEventHandler4Dropbox(web_client_UploadFileCompleted4Dropbox);

            TransactionParams triparam = new TransactionParams(transid, listener);

            // Returns at once; the upload runs on a Task and reports through the two 4Dropbox
            // handlers.
            api.UploadFileAsync4Dropbox(url, filepath, triparam);

            webclients.Add(transid, api);
            return 0;
        }
        /// <summary>
        /// Uploads filepath with POST through WebClient.UploadFileAsync, which sends the file as a
        /// multipart form. The extra headers are applied after the user agent.
        /// </summary>
        public int HttpPostFile(string transid, string url, string filepath, Dictionary<string, string> header, AetherHttpTransactionStatus listener)
        {
            WebClient webclient = new WebClient();
            webclient.Headers.Add("user-agent", userAgent);

            foreach (KeyValuePair<string, string> t in header)
            {
                webclient.Headers[t.Key] = t.Value;
            }

            webclient.UploadProgressChanged += new UploadProgressChangedEventHandler(web_client_UploadProgressChanged);
            webclient.UploadFileCompleted += new UploadFileCompletedEventHandler(web_client_UploadFileCompleted);

            TransactionParams triparam = new TransactionParams(transid, listener);

            webclient.UploadFileAsync(new Uri(url), "POST", filepath, triparam);

            webclients.Add(transid, webclient);
            return 0;
        }

        /// <summary>
        /// Same as the overload with headers, minus the extra headers.
        /// </summary>
        public int HttpPostFile(string transid, string url, string filepath, AetherHttpTransactionStatus listener)
        {
            WebClient webclient = new WebClient();
            webclient.Headers.Add("user-agent", userAgent);
            webclient.UploadProgressChanged += new UploadProgressChangedEventHandler(web_client_UploadProgressChanged);
            webclient.UploadFileCompleted += new UploadFileCompletedEventHandler(web_client_UploadFileCompleted);
            TransactionParams triparam = new TransactionParams(transid, listener);
            webclient.UploadFileAsync(new Uri(url), "POST", filepath, triparam);
            webclients.Add(transid, webclient);
            return 0;
        }

        /// <summary>
        /// Completion handler shaped for UploadData events. It maps a cancel or an error to -1,
        /// notifies the listener with complete=true and then removes the transfer from webclients.
        /// </summary>
        private void web_client_dataFileCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            TransactionParams triparam = null;
            try
            {
                Int32 error_ = 0;
                if (e.Cancelled == true || e.Error != null)
                {
                    error_ = -1;
                    var exc = (WebException)e.Error;
                    var webResponse = (HttpWebResponse)exc.Response;
                    using (StreamReader Reader = new StreamReader(webResponse.GetResponseStream()))
                    {
                        var httperr = "[" + ((int)webResponse.StatusCode) + "]" + Reader.ReadToEnd();
                    }
                }
                triparam = (TransactionParams)e.UserState;
                if (triparam != null)
                {
                    triparam.listener_(triparam.trans_id_, error_, 0, 0, true);
                }
                

            }
            catch
            {
                // Just ignore here 
            }


            try
            {
                webclients[triparam.trans_id_] = null;
                webclients.Remove(triparam.trans_id_);
            }

            catch
            {

            }
        }

        /// <summary>
        /// On success the listener gets error 0. On failure the handler reads the HTTP status and
        /// body from the WebException. If that is impossible (the error is not a WebException, or
        /// there is no response, as for a connection failure), the throw lands in the catch, which
        /// still reports -1. The listener therefore sees -1 for any failure.
        /// </summary>
        private void web_client_UploadFileCompleted(object sender, UploadFileCompletedEventArgs e)
        {
            TransactionParams triparam = (TransactionParams)e.UserState;
            try
            {
                Int32 error_ = 0;
                if (e.Cancelled == true || e.Error != null)
                {
                    error_ = -1;
                    var exc = (WebException)e.Error;
                    var webResponse = (HttpWebResponse)exc.Response;
                    using (StreamReader Reader = new StreamReader(webResponse.GetResponseStream()))
                    {
                        var httperr = "[" + ((int)webResponse.StatusCode) + "]" + Reader.ReadToEnd();
                    }
                }
                if (triparam != null)
                {
                    triparam.listener_(triparam.trans_id_, error_, 0, 0, true);
                }
            }
            catch
            {
                if (triparam != null)
                {
                    triparam.listener_(triparam.trans_id_, -1, 0, 0, true);

                }

            }


            // Removal has its own try so that it runs whichever reporting path was taken.
            try
            {
                webclients[triparam.trans_id_] = null;
                webclients.Remove(triparam.trans_id_);
            }

            catch
            {

            }
        }

        /// <summary>
        /// Same filter as for downloads: events with an unknown or zero total are not forwarded.
        /// </summary>
        private void web_client_UploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            try
            {
                if (e.BytesSent < 0 || e.TotalBytesToSend <= 0)
                {
                }
                else
                {
                    TransactionParams triparam = (TransactionParams)e.UserState;
                    if (triparam != null)
                    {
                        triparam.listener_(triparam.trans_id_, 0, e.BytesSent, e.TotalBytesToSend, false);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Raised on the upload Task's thread, not the caller's. The failure and cleanup paths
        /// follow web_client_UploadFileCompleted.
        /// </summary>
        private void web_client_UploadFileCompleted4Dropbox(global::Dropbox.AsyncCompletedEventArgs4Dropbox e)
        {
            TransactionParams triparam = (TransactionParams)e.UserState;

            try
            {
                Int32 error_ = 0;
                if (e.Cancelled == true || e.Error != null)
                {
                    error_ = -1;
                    var exc = (WebException)e.Error;
                    var webResponse = (HttpWebResponse)exc.Response;
                    using (StreamReader Reader = new StreamReader(webResponse.GetResponseStream()))
                    {
                        var httperr = "[" + ((int)webResponse.StatusCode) + "]" + Reader.ReadToEnd();
                    }

                }

                 

                if (triparam != null)
                {
                    triparam.listener_(triparam.trans_id_, error_, 0, 0, true);
                }
            }
            catch
            {
                if (triparam != null)
                {
                    triparam.listener_(triparam.trans_id_, -1, 0, 0, true);

                }
            }

        
            try
            {
                webclients[triparam.trans_id_] = null;
                webclients.Remove(triparam.trans_id_);
            }

            catch
            {

            }
        }

        /// <summary>
        /// BytesSent is the position in the whole file (chunk offset plus progress within the
        /// chunk), so the listener sees one count that rises across all chunks.
        /// </summary>
        private void web_client_UploadProgressChanged4Dropbox(global::Dropbox.UploadProgressChangedEventArgs4Dropbox e)
        {
            try
            {
                if (e.BytesSent < 0 || e.TotalBytesToSend <= 0)
                {
                    return;
                }

                TransactionParams triparam = (TransactionParams)e.UserState;
                if (triparam != null)
                {
                    triparam.listener_(triparam.trans_id_, 0, e.BytesSent, e.TotalBytesToSend, false);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Cancels a transfer that is still in webclients; unknown or finished ids are ignored. For
        /// WebClient, CancelAsync makes the completion handler run with Cancelled set, which
        /// reports -1 and removes the entry. For DropboxApi, CancelAll cancels the token that the
        /// upload checks before each chunk and each buffer write, and the resulting exception is
        /// reported as cancelled.
        /// </summary>
        public void HttpCancelRequest(string transid)
        {
            if (!webclients.Contains(transid))
            {
                return;
            }
            try
            {
                if(webclients[transid] is WebClient) {
                    WebClient webclient = (WebClient)webclients[transid];
                    webclient.Headers.Add("user-agent", userAgent);
                    webclient.CancelAsync();
                }else if(webclients[transid] is global::Dropbox.DropboxApi) {
                    global::Dropbox.DropboxApi api = (global::Dropbox.DropboxApi)webclients[transid];
                    api.CancelAll();
                }
            }
            catch
            {

            }

         
        }

        /// <summary>
        /// Maps transid to the WebClient or DropboxApi of each transfer in progress. The
        /// Synchronized wrapper serializes each single call, because completion handlers may remove
        /// entries from other threads while public methods add them.
        /// </summary>
        private Hashtable webclients = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Built once from the agent version and the OS version string. Every request and WebClient
        /// in this class sends it; the DropboxApi uploads do not.
        /// </summary>
        static string userAgent = "PocketCloud Desktop Windows, v" + PocketCloudAgent.PocketCloudVersion.version + ", " + System.Environment.OSVersion.ToString();

    }

}
