/*
 * Serves custom-scheme requests from disk. ProcessRequest reads the whole file into memory and
 * picks the status and MIME type. GetResponseHeaders reports them with the full length, and
 * ReadResponse copies the buffer out in chunks. SchemeHandlerFactory creates one instance per
 * request, so these fields hold a single request's state.
 */
using Xilium.CefGlue;
using XBook.Lib;
using System;
using System.IO;
using System.Text;

namespace XBook.Browser.Local
{
    /// <summary>
    /// dorvilio:// 资源: www/&lt;path&gt; 取自 WWWPath, www/android_asset/book/&lt;path&gt; 与 book/&lt;path&gt; 取自 BooksPath;
    /// 文件不存在或不在这些目录内时返回 404
    /// </summary>
    internal sealed class ResourceHandler : CefResourceHandler
    {
        private byte[] _data;
        private int _offset;
        private int _status;
        private string _mimeType;

        protected override bool ProcessRequest(CefRequest request, CefCallback callback)
        {
            var uri = new Uri(request.Url);
            // The path is unescaped and its leading slashes removed so that Path.Combine treats it
            // as relative. For example, www/android_asset/book/42/a%20b.html becomes 42/a b.html
            // under BooksPath.
            string path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
            string root = null;
            if (uri.Host == "book")
            {
                root = FileSystem.BooksPath;
            }
            else if (uri.Host == "www" && path.StartsWith("android_asset/book/"))
            {
                root = FileSystem.BooksPath;
                path = path.Substring("android_asset/book/".Length);
            }
            else if (uri.Host == "www")
            {
                root = FileSystem.WWWPath;
            }

            // GetFullPath collapses "..". The prefix test includes the trailing separator, so the
            // result must lie under the root itself, not in a sibling folder whose name starts
            // with the root's name. An unknown host leaves root null, which gives a 404.
            string file = root == null ? null : Path.GetFullPath(Path.Combine(root, path));
            if (file != null && file.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar) && File.Exists(file))
            {
                _data = File.ReadAllBytes(file);
                _status = 200;
                _mimeType = System.Web.MimeMapping.GetMimeMapping(file);
            }
            else
            {
                _data = Encoding.UTF8.GetBytes("<html><head><title>404</title></head><body>Not Found</body></html>");
                _status = 404;
                _mimeType = "text/html";
            }
            // The data is ready at once, so Continue is called immediately and true tells CEF the
            // request is taken.
            callback.Continue();
            return true;
        }

        protected override void GetResponseHeaders(CefResponse response, out long responseLength, out string redirectUrl)
        {
            response.Status = _status;
            response.StatusText = _status == 200 ? "OK" : "Not Found";
            response.MimeType = _mimeType;
            responseLength = _data.Length;
            redirectUrl = null;
        }

        protected override bool ReadResponse(Stream response, int bytesToRead, out int bytesRead, CefCallback callback)
        {
            // Copies at most bytesToRead bytes from the current offset and returns false once
            // nothing is left, which ends the response. For 10000 bytes read 4096 at a time, the
            // reads return 4096, 4096, 1808 and then 0.
            bytesRead = Math.Min(bytesToRead, _data.Length - _offset);
            response.Write(_data, _offset, bytesRead);
            _offset += bytesRead;
            return bytesRead > 0;
        }
    }
}
