/*
 * Runs HTTP work asynchronously in two modes: SendRequest fetches a page as text and reports
 * through DataArrival, while DownloadFile streams a file to disk with resume support and reports
 * through DownloadProgressChanged. Each mode starts a BeginGetResponse chain that passes one
 * RequestState to a response callback and then to a read callback. The read callback queues each
 * next BeginRead itself until the body ends or fails, or, for files, until the download is
 * canceled. The counters BytesTotal and BytesDownload, the body buffers and the allDone event are
 * instance state shared by these callbacks. Every finishing path of a started file download sets
 * allDone, and CancelDownload waits on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Compression;

public class HttpFile : IDisposable
{

        // Buffer for reading data.
        private const int BUFFER_SIZE = 1024;

        /// <summary>
        /// Raised from inside the asynchronous callbacks, so handlers may run on a thread other
        /// than the caller's. SendRequest reports chunks with IsComplete false and ends with one
        /// event whose IsComplete is true and whose FinalResult holds the whole text or an error
        /// message.
        /// </summary>
        public event EventHandler<DataArrivalEventArgs> DataArrival;
        /// <summary>
        /// File downloads report each chunk that does not finish the file with no flag set, then
        /// once with exactly one of complete, canceled or error set.
        /// </summary>
        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;
        /// <summary>
        /// 手动控制标志类
        /// </summary>
        private ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// 任务标识ID
        /// </summary>
        private string _id = "";
        /// <summary>
        /// Starts as the task's ID. SendRequest replaces it with a hash, and DownloadFile copies
        /// the current value back into the task.
        /// </summary>
        public string ID
        {
            get { return _id; }
            private set { _id = value; }
        }
        /// <summary>
        /// Supplies the URL and target path to DownloadFile, and travels as the Info of its
        /// progress events.
        /// </summary>
        private TaskInfo _taskinfo;
        /// <summary>
        /// -1 means the total length is unknown; both modes derive the total from Content-Length.
        /// </summary>
        public long BytesTotal { get; private set; }
        public long BytesDownload { get; private set; }
        /// <summary>
        /// 是否为下载已取消状态
        /// </summary>
        public bool IsCanceled { get; set; }
        /// <summary>
        /// 是否为正在下载状态
        /// </summary>
        public bool IsWorking { get; private set; }

        /// <summary>
        /// Holds the decoded, decompressed body of a SendRequest response, grown chunk by chunk;
        /// ReceivedBytes below holds the raw bytes as they arrived.
        /// </summary>
        private MemoryStream ReceivedData = new MemoryStream();
        private MemoryStream ReceivedBytes = new MemoryStream();
        private Encoding mRequestEncoding = Encoding.Default;
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// ToArray returns a fresh copy, so each read of Data costs a copy of the whole body
        /// received so far.
        /// </summary>
        public byte[] Data
        {
            get { return ReceivedData.ToArray(); }
        }

        public HttpFile(TaskInfo taskinfo)
        {
            // IsCanceled starts true and DownloadFile clears it; BytesTotal starts as the
            // unknown-length marker.
            this.IsCanceled = true;
            this.IsWorking = false;
            BytesTotal = -1;
            BytesDownload = 0;
            _taskinfo = taskinfo;
            ID = taskinfo.ID;
        }

        ~HttpFile()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            // Releases only the two in-memory buffers; the streams of a running request are closed
            // by its callbacks.
            ReceivedBytes.Dispose();
            ReceivedData.Dispose();
        }
        private void OnDataArrival(DataArrivalEventArgs e)
        {
            if (this.DataArrival != null)
            {
                this.DataArrival(this, e);
            }
        }
        private void OnDownloadProgressChanged(DownloadProgressChangedEventArgs e)
        {
            if (this.DownloadProgressChanged != null)
            {
                this.DownloadProgressChanged(this, e);
            }
        }

        public string SendRequest(string RequestURL, string RequestData, string RequestMethod)
        {
            StartTime = DateTime.Now;
            System.Security.Cryptography.MD5 md5_obj = System.Security.Cryptography.MD5.Create();
            // The ID is the MD5 hash of the URL plus the start time, written as 32 hex characters
            // without dashes. It is returned so that DataArrival events can be matched to this
            // call.
            this.ID = System.BitConverter.ToString(md5_obj.ComputeHash(Encoding.UTF8.GetBytes(RequestURL + StartTime.ToString("yyyyMMddhhmmss")))).Replace("-", "");
            md5_obj.Clear();

            HttpWebRequest Request;
            RequestState rs = new RequestState();
            // Populate the post data.
            if (RequestData != null)
            {
                int start_pos = 0;
                int end_pos;
                char[] split_arr = new char[] { '?', '=', '&' };
                while (start_pos < RequestData.Length)
                {
                    end_pos = RequestData.IndexOfAny(split_arr, start_pos);
                    return "";
                }
            }
            // Upper-casing lets any casing of POST send a POST. Every other method goes to the
            // second branch, which leaves Method at its default GET and appends the data as a
            // query string.
            if (RequestMethod.ToUpper() == "POST")
            {
                byte[] byteArray = mRequestEncoding.GetBytes(rs.RequestData.ToString());
                Request = (HttpWebRequest)HttpWebRequest.Create(RequestURL);
                // ContentLength has to match the encoded body before the request stream is
                // written.
                Request.ContentLength = byteArray.Length;
                Request.Method = RequestMethod;
                Request.ContentType = "application/x-www-form-urlencoded";
                Request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.2; User-agent: Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; http://bsalsa.com) ; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";

                // The body is written synchronously here, before the asynchronous response is
                // requested.
                Stream stream = Request.GetRequestStream();
                stream.Write(byteArray, 0, byteArray.Length);
                stream.Close();
            }
            else
            {
                // The query part is added only when RequestData holds text; otherwise the URL is
                // used unchanged.
                Request = (HttpWebRequest)HttpWebRequest.Create(new Uri(rs.RequestData.Length == 0 ? RequestURL : RequestURL + "?" + rs.RequestData.ToString()));
                Request.AllowAutoRedirect = true;
                Request.Accept = "*/*";
                Request.ContentLength = 0;
                Request.ProtocolVersion = HttpVersion.Version11;//HttpVersion.Version10 or Version1.1
                Request.KeepAlive = true;//设置为false又服务器自动重定向到网址，如果是SPDY协议要设置true
                Request.Headers.Add(HttpRequestHeader.AcceptCharset, "gb2312,utf-8");
                Request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.2; .NET CLR 1.1.4322; .NET CLR 2.0.50727)"; //大众点评这个ua不能乱用，否则不跳转。。
                Request.Headers.Add("Accept-Language", "zh-cn");
                Request.Headers.Add("UA-CPU", "x86");
                // Because compressed bodies are accepted, ResponseCallback records
                // Content-Encoding and ReadCallBack decompresses with it.
                Request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, deflate");
            }
            rs.Request = Request; //rs对象里存放http请求要用的参数。

            // Returns at once; everything after the request is handled by ResponseCallback and
            // ReadCallBack on the shared RequestState.
            Request.BeginGetResponse(new AsyncCallback(ResponseCallback), rs);

            return ID;
        }

        private void ResponseCallback(IAsyncResult ar)
        {
            RequestState rs = (RequestState)ar.AsyncState;
            HttpWebRequest Request = rs.Request;
            HttpWebResponse Response = null;
            try
            {
                // EndGetResponse also throws WebException for an error status code. Any failure
                // therefore ends here with one completed event whose text and final result are the
                // message.
                Response = (HttpWebResponse)Request.EndGetResponse(ar);
            }
            catch (WebException wex)
            {
                rs.RequestData.AppendLine("\r\n"+wex.Message);
                OnDataArrival(new DataArrivalEventArgs(rs.RequestData.ToString(), true, this.ID, 100, rs.RequestData.ToString()));
                return;
            }
            //调整自适应的字符集
            BytesTotal = (int)Response.ContentLength;

            // For a header like text/html; charset=utf-8 the group captures utf-8, stopping at a
            // double quote.
            Regex reg = new Regex(@"charset\b\s*=\s*(?<charset>[^""]*)");
            string encoding = string.Empty;
            if (Response.ContentType.IndexOf("charset") > 0 && reg.IsMatch(Response.ContentType))
            {
                encoding = reg.Match(Response.ContentType).Groups["charset"].Value;
            }
            if (encoding != "")
            {
                System.Text.Encoding enc = null;
                try
                {
                    // An unknown name throws; the default encoding then stays and the page itself
                    // is searched later. A usable header charset sets gotEncoding, which skips
                    // that search.
                    enc = Encoding.GetEncoding(encoding);
                }
                catch
                {
                    enc = null;
                }
                if (enc != null)
                {
                    gotEncoding = true;
                    rs.StreamEncoding = enc;
                }
            }

            Stream streamResponse = Response.GetResponseStream();

            // The setter lowercases this value for the exact comparisons in GetDecompressStream.
            rs.CommpressType = Response.ContentEncoding;
            rs.ResponseStream = streamResponse; //rs对象里存放Response.GetResponseStream对象的stream

            // Only the first read starts here; ReadCallBack queues each following read into the
            // same buffer.
            streamResponse.BeginRead(rs.BufferRead, 0, BUFFER_SIZE, new AsyncCallback(ReadCallBack), rs);
        }

        /// <summary>
        /// Set once the header or the page has settled the encoding. While it is false, every chunk
        /// triggers a search of the decoded body.
        /// </summary>
        bool gotEncoding = false;
        private void ReadCallBack(IAsyncResult asyncResult)
        {
            RequestState rs = (RequestState)asyncResult.AsyncState;
            Stream responseStream = rs.ResponseStream;

            int read;
            try
            {
                read = responseStream.EndRead(asyncResult); //当前返回数据的长度
            }
            catch (Exception ex)
            {
                // A dropped connection ends the page like a failed response, with its message.
                rs.RequestData.AppendLine("\r\n" + ex.Message);
                OnDataArrival(new DataArrivalEventArgs(rs.RequestData.ToString(), true, this.ID, 100, rs.RequestData.ToString()));
                allDone.Set();
                return;
            }
            if (read > 0)
            {
                BytesDownload += read;
                // When the length is unknown or exceeded, the total is estimated 1000 bytes ahead.
                // With Content-Length missing, the first 1024 bytes make BytesTotal 2024 and
                // progress 50. This keeps the divisor positive and progress under 100.
                if (BytesTotal < BytesDownload)
                {
                    BytesTotal = BytesDownload + 1000;
                }
                ReceivedBytes.Write(rs.BufferRead, 0, read);
                // Rewinding makes the decoding pass read the raw body from its first byte.
                ReceivedBytes.Position = 0; //复位位置

                // ReceivedBytes is a Stream, so the Stream overload applies. It returns a gzip or
                // deflate wrapper that leaves ReceivedBytes open for later appends, or
                // ReceivedBytes itself for any other encoding.
                Stream gzipStream = GetDecompressStream(ReceivedBytes, rs.CommpressType);
                int count = 0;
                byte[] buffer = new byte[BUFFER_SIZE];
                // Each chunk decodes the whole body received so far again, not only the new bytes.
                count = gzipStream.Read(buffer, 0, buffer.Length);
                if (count > 0)
                {
                    
                    MemoryStream ms = new MemoryStream();
                    while (count > 0)
                    {
                        
                        ms.Write(buffer, 0, count);
                        count = gzipStream.Read(buffer, 0, buffer.Length);
                    }
                    // Only the newly decoded tail is appended. If ReceivedData held 1500 bytes and
                    // this pass decoded 3200, bytes 1500 to 3199 of ms are written, 1700 in all.
                    // GetBuffer gives ms's array without copying it.
                    ReceivedData.Write(ms.GetBuffer(), (int)ReceivedData.Length, (int)(ms.Length - ReceivedData.Length));
                    ms.Close();
                    ms.Dispose();
                }

                //非utf-8编码，搜索返回中的页面编码。
                if (!gotEncoding)
                {
                    // The decoded body is turned into text with the current encoding and searched
                    // for a meta charset or XML encoding declaration.
                    string html = rs.StreamEncoding.GetString(Data);
                    if (html != "")
                    {

                        // For example, content="text/html; charset=gb2312" in a meta tag yields
                        // gb2312, and <?xml version="1.0" encoding="utf-8"?> yields utf-8.
                        Regex reg = new Regex(@"(<meta[^>]*charset=(?<charset>[^>'""]*)[\s\S]*?>)|(xml[^>]+encoding=(""|')*(?<charset>[^>'""]*)[\s\S]*?>)", RegexOptions.IgnoreCase);
                        Match mat = reg.Match(html);
                        if (mat.Success)
                        {
                            // The first match ends the search for good, even if its charset is
                            // empty or unknown and the encoding stays as it was.
                            gotEncoding = true;
                            string charset = mat.Captures.Count == 0 ? "" : mat.Result("${charset}");
                            if (charset != "")
                            {
                                System.Text.Encoding enc = null;
                                try
                                {
                                    enc = Encoding.GetEncoding(charset);
                                }
                                catch
                                {
                                    enc = null;
                                }
                                // A different, known encoding replaces the one used for later
                                // chunks and for the final text.
                                if (enc != null && !Equals(enc, rs.StreamEncoding))
                                {
                                    rs.StreamEncoding = enc;
                                }
                            }
                        }
                    }
                }





                // Finishing by count needs the total to be hit exactly: with Content-Length 2048,
                // the second 1024-byte read ends it.
                bool end = BytesTotal != -1 && BytesDownload == BytesTotal;
                // The chunk text decodes only this read's raw bytes from the buffer; the full
                // decoded body goes into FinalResult when the request finishes.
                string resultStr = rs.StreamEncoding.GetString(rs.BufferRead, 0, read);
                // Otherwise progress is BytesDownload times 100 over BytesTotal, so 1024 of 2048
                // gives 50, and the next read reuses the same buffer.
                if (end)
                {
                    OnDataArrival(new DataArrivalEventArgs(resultStr, true, this.ID, 100, rs.StreamEncoding.GetString(Data)));
                    responseStream.Close();
                    allDone.Set();
                }
                else
                {
                    //发送进度改变的消息
                    OnDataArrival(new DataArrivalEventArgs(resultStr, false, this.ID, (int)(BytesDownload * 100 / BytesTotal)));
                    //继续接收
                    responseStream.BeginRead(rs.BufferRead, 0, BUFFER_SIZE,
                       new AsyncCallback(ReadCallBack), rs);
                }
            }
            else
            {
                //将数据转换为String
                string ss = "";
                // A read of 0 bytes means the body ended, the usual end when the length was
                // unknown or estimated; the whole decoded body is then both the chunk text and the
                // final result.
                if (Data.Length > 1)
                {
                    ss = rs.StreamEncoding.GetString(Data);
                }

                responseStream.Close();
                
                OnDataArrival(new DataArrivalEventArgs(ss, true, this.ID, 100, ss));
                allDone.Set();
            }
        }

        /// <summary>
        /// Starts an asynchronous download of the task's URL into FullName and returns 0. It
        /// returns 3 if a download is already running, 2 if the target file exists, 1 if no request
        /// can be made from the URL, 4 if the partial file can't be opened and 5 if starting the
        /// request throws.
        /// </summary>
        public int DownloadFile()
        {
            // Cleared before the checks, so even a rejected call clears an earlier cancel.
            IsCanceled = false;
            HttpWebRequest Request;
            if (IsWorking == true)
            {
                //错误
                return 3;
            }
            // Refusing an existing target also keeps the final File.Move in DownloadFileComplete
            // from meeting an existing file.
            if (File.Exists(_taskinfo.FullName))
            {
                //错误
                return 2;
            }
            try
            {
                Request = (HttpWebRequest)HttpWebRequest.Create(_taskinfo.URL);
            }
            catch
            {
                return 1;
            }

            IsWorking = true;
            // Each run finishes anew, so CancelDownload waits for this one.
            allDone.Reset();

            StartTime = DateTime.Now;
            if (!Directory.Exists(_taskinfo.FilePath))
            {
                Directory.CreateDirectory(_taskinfo.FilePath);
            }
            
            RequestState rs = new RequestState();
            FileStream partialFile;
            try
            {
                // Append opens or creates the partial file positioned at its end, which is what
                // makes resuming work. With 300000 bytes already there, the count starts at 300000
                // and the request asks for the range from byte 300000 onward.
                partialFile = new FileStream(_taskinfo.FullName + ".partial", FileMode.Append);
                if (partialFile.Length > 0)
                {
                    BytesDownload = partialFile.Length;
                    Request.AddRange(partialFile.Length);
                }
                rs.FileSaveStream = partialFile;
            }
            catch (Exception)
            {
                // The same lock guards every place that clears IsWorking and closes the file.
                lock (this)
                {
                    this.IsWorking = false;
                    // FileSaveStream is still null if opening the file threw.
                    if (rs.FileSaveStream != null)
                    {
                        rs.FileSaveStream.Close();
                        rs.FileSaveStream.Dispose();
                    }
                }
                // rs.Info is set only later, so this error event carries a null Info.
                OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(this.ID, false, false, true, BytesTotal, BytesDownload, StartTime, rs.Info));
                allDone.Set();
                return 4;
            }

            {
                Request.AllowAutoRedirect = true;
                Request.Accept = "*/*";
                Request.Method = "GET";
                Request.ProtocolVersion = HttpVersion.Version11;//HttpVersion.Version10 or Version1.1
                Request.KeepAlive = true;
                Request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.2; .NET CLR 1.1.4322; .NET CLR 2.0.50727)"; //大众点评这个ua不能乱用，否则不跳转。。
                Request.Headers.Add("Accept-Language", "zh-cn");
                Request.Headers.Add("UA-CPU", "x86");
            }
            // The instance ID goes into the task, which rides along in rs.Info and so appears in
            // each progress event.
            _taskinfo.ID = ID;
            rs.Info = _taskinfo;
            rs.Request = Request;
            try
            {
                // A throw while starting is reported here as an error event with code 5; failures
                // after that point arrive in FileResponseCallback.
                Request.BeginGetResponse(new AsyncCallback(FileResponseCallback), rs);
            }
            catch
            {
                lock (this)
                {
                    this.IsWorking = false;
                    rs.FileSaveStream.Close();
                    rs.FileSaveStream.Dispose();
                }
                OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(this.ID, false, false, true, BytesTotal, BytesDownload, StartTime, rs.Info));
                allDone.Set();
                return 5;
            }

            return 0;
        }

        private void FileResponseCallback(IAsyncResult ar)
        {
            RequestState rs = (RequestState)ar.AsyncState;
            HttpWebRequest Request = rs.Request;
            HttpWebResponse Response = null;
            try
            {
                // Any failure to get a response closes the partial file, keeping its bytes for a
                // later resume, and reports an error.
                Response = (HttpWebResponse)Request.EndGetResponse(ar);
            }
            catch (Exception)
            {
                lock (this)
                {
                    this.IsWorking = false;
                    rs.FileSaveStream.Close();
                    rs.FileSaveStream.Dispose();
                }
                OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(this.ID, false, false, true, BytesTotal, BytesDownload, StartTime, rs.Info));
                allDone.Set();
                return;
            }
            // A server that ignores the Range header sends the whole file, which then replaces the
            // partial one.
            if (BytesDownload > 0 && Response.StatusCode != HttpStatusCode.PartialContent)
            {
                rs.FileSaveStream.Close();
                rs.FileSaveStream = new FileStream(_taskinfo.FullName + ".partial", FileMode.Create);
                BytesDownload = 0;
            }
            // A 206 reply's length covers only the rest, so the bytes already on disk are added:
            // 700000 more after 300000 makes 1000000. A missing length gives a total that never
            // matches the count, so the file then finishes at end of stream.
            BytesTotal = Response.ContentLength + BytesDownload;
            // An empty body finishes at once and renames the partial file as it is.
            if (Response.ContentLength == 0)
            {
                //下载完毕
                Response.Close();
                rs.FileSaveStream.Close();
                rs.FileSaveStream.Dispose();
                DownloadFileComplete();
                return;
            }
            else
                try
                {
                    Stream streamResponse = Response.GetResponseStream();

                    rs.CommpressType = Response.ContentEncoding;
                    rs.ResponseStream = streamResponse; //rs对象里存放Response.GetResponseStream对象的stream

                    // FileReadCallBack takes over from the first read and queues each next read
                    // itself.
                    streamResponse.BeginRead(rs.BufferRead, 0, BUFFER_SIZE, new AsyncCallback(FileReadCallBack), rs);
                }
                catch (Exception)
                {
                    lock (this)
                    {
                        this.IsWorking = false;
                        rs.FileSaveStream.Close();
                        rs.FileSaveStream.Dispose();
                    }
                    OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(this.ID, false, false, true, BytesTotal, BytesDownload, StartTime, rs.Info));
                    allDone.Set();
                }
        }


        private void FileReadCallBack(IAsyncResult asyncResult)
        {
            bool end = false;
            RequestState rs = (RequestState)asyncResult.AsyncState;
            Stream responseStream = rs.ResponseStream;

            int read = 0;
            try
            {
                read = responseStream.EndRead(asyncResult); //当前返回数据的长度
            }
            catch (Exception)
            {
                lock (this)
                {
                    this.IsWorking = false;
                    rs.FileSaveStream.Close();
                    rs.FileSaveStream.Dispose();
                }
                OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(this.ID, false, false, true, BytesTotal, BytesDownload, StartTime, rs.Info));
                allDone.Set();
                return;
            }
            // Cancellation is noticed only once a read completes, and that read's bytes are
            // dropped. The event reports IsCanceled, and the partial file stays on disk for
            // CancelDownload's thread.
            if (IsCanceled)
            {
                lock (this)
                {
                    this.IsWorking = false;
                    responseStream.Close();
                    responseStream.Dispose();
                    rs.FileSaveStream.Close();
                    rs.FileSaveStream.Dispose();
                }
                OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(this.ID, false, true, false, BytesTotal, BytesDownload, StartTime, rs.Info));
                allDone.Set();
                return;
            }
            if (read > 0)
            {
                // Each chunk goes straight to disk, so an interrupted download leaves a partial
                // file to resume from.
                BytesDownload += read;

                //对于敏感文件，需要实时写入。
                rs.FileSaveStream.Write(rs.BufferRead, 0, read);
                // The file is done when the count reaches the total exactly.
                if (BytesTotal == BytesDownload)
                {
                    end = true;
                }
                else
                {
                    //跳出数据处理消息，改为进度发生改变消息。
                    OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(this.ID, false, false, false, BytesTotal, BytesDownload, StartTime, rs.Info));
                    // A throw while queuing the next read ends the download as an error, like a
                    // failed read.
                    try
                    {
                        //继续接收
                        responseStream.BeginRead(rs.BufferRead, 0, BUFFER_SIZE,
                           new AsyncCallback(FileReadCallBack), rs);
                    }
                    catch (Exception)
                    {
                        lock (this)
                        {
                            this.IsWorking = false;
                            rs.FileSaveStream.Close();
                            rs.FileSaveStream.Dispose();
                        }
                        OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(this.ID, false, false, true, BytesTotal, BytesDownload, StartTime, rs.Info));
                        allDone.Set();
                        return;
                    }
                }
            }
            else
                end = true; //读到结束。关闭
            // Reached either by hitting the total or by a zero-byte read, whatever the count is at
            // that point.
            if (end)
            {
                responseStream.Close();
                responseStream.Dispose();
                rs.FileSaveStream.Close();
                rs.FileSaveStream.Dispose();
                DownloadFileComplete();
            }
        }

        private void DownloadFileComplete()
        {
            lock (this)
            {
                this.IsWorking = false;
                // The rename happens under the lock, which is then held while polling every 200 ms
                // until the final file shows up.
                File.Move(_taskinfo.FullName + ".partial", _taskinfo.FullName);
                do
                {
                    Thread.Sleep(200);
                }
                while (File.Exists(_taskinfo.FullName) == false);
            }
            // The completion event is sent only after the lock is released, and allDone is set
            // last.
            OnDownloadProgressChanged(new DownloadProgressChangedEventArgs(this.ID, true, false, false, BytesTotal, BytesDownload, StartTime, this._taskinfo));
            allDone.Set();
        }


        /// <summary>
        /// 取消下载
        /// </summary>
        public void CancelDownload()
        {
            // allDone is reset when a download starts and set by every finishing path. So the
            // partial file is deleted only after the streams are closed, and when no download is
            // running the wait returns at once.
            System.Threading.Thread th_wait = new System.Threading.Thread(() =>
            {
                allDone.WaitOne();
                // This runs on the waiting thread, so CancelDownload returns without blocking.
                // After a finished download the partial file has already been renamed, so nothing
                // is deleted.
                if (File.Exists(_taskinfo.FullName + ".partial"))
                {
                    File.Delete(_taskinfo.FullName + ".partial");
                }
            });
            th_wait.Start();
            // Only FileReadCallBack reads this flag; SendRequest's reads go on regardless.
            IsCanceled = true;
        }

        /// <summary>
        /// 返回解压值
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private Stream GetDecompressStream(HttpWebResponse response)
        {
            Stream myResponseStream = null;
            try
            {
                // Matched case-insensitively. Any other encoding, or a wrapper constructor that
                // throws, returns the plain response stream.
                if (response.ContentEncoding.ToLower() == "gzip")
                {
                    myResponseStream = new GZipStream(response.GetResponseStream(), CompressionMode.Decompress);
                }
                else if (response.ContentEncoding.ToLower() == "deflate")
                {
                    myResponseStream = new DeflateStream(response.GetResponseStream(), CompressionMode.Decompress);
                }
            }
            catch
            {
                myResponseStream = null;
            }
            if (myResponseStream != null)
                return myResponseStream; //新的解压后的值
            else
                return response.GetResponseStream();
        }
        /// <summary>
        /// Decompresses the whole array into a new MemoryStream whose position is left at the end.
        /// For any other type it wraps the array unchanged, at position 0.
        /// </summary>
        private MemoryStream GetDecompressStream(byte[] b, string compresstype)
        {
            Stream myResponseStream = null;
            try
            {
                if (compresstype == "gzip")
                {
                    myResponseStream = new GZipStream(new MemoryStream(b), CompressionMode.Decompress, false);
                }
                else if (compresstype == "deflate")
                {
                    myResponseStream = new DeflateStream(new MemoryStream(b), CompressionMode.Decompress);
                }
            }
            catch
            {
                myResponseStream = null;
            }
            if (myResponseStream != null)
            {

                byte[] buffer = new byte[BUFFER_SIZE];
                MemoryStream ms = new MemoryStream();
                int mycount = myResponseStream.Read(buffer, 0, buffer.Length);
                while (mycount > 0)
                {
                    ms.Write(buffer, 0, mycount);
                    mycount = myResponseStream.Read(buffer, 0, BUFFER_SIZE);
                }
                return ms; //新的解压后的值
            }
            else
                return new MemoryStream(b);
        }

        /// <summary>
        /// leaveOpen true means disposing the wrapper leaves stm open; with any other type, stm
        /// itself is returned.
        /// </summary>
        private Stream GetDecompressStream(Stream stm, string compresstype)
        {
            Stream myResponseStream = null;
            try
            {
                if (compresstype == "gzip")
                {
                    myResponseStream = new GZipStream(stm, CompressionMode.Decompress, true);
                }
                else if (compresstype == "deflate")
                {
                    myResponseStream = new DeflateStream(stm, CompressionMode.Decompress, true);
                }
            }
            catch
            {
                myResponseStream = null;
            }
            if (myResponseStream != null)
            {
                return myResponseStream;
            }
            else
                return stm;
        }
}
