/*
 * Uploads a user's avatar. uploadAction receives a local image path plus esb, userid and uuid
 * values. It scales the image to 190 by 190 into brain.jpg under WWWPath, posts that file with the
 * values as a multipart form, and turns the JSON reply into the page callback. The savedPath field
 * links the steps, so uploadAction must set it before resize writes to it and before the form
 * names it. Reply code 5000 means success with an avatar value, code 2000 carries an error text,
 * and any other code gets the default failure message.
 */
using PELSAREX_XBook;
using LitJson;
using JALVIRELSystem;
using System;
using System.IO;
using System.Net;
using System.Text;
using Xilium.CefGlue;
using XBook.Lib;
using Encoder = System.Drawing.Imaging.Encoder;
using System.Collections.Specialized;

namespace XBook.Plugin
{
    public sealed class UploadImage : PluginBase
    {
        private string savedPath = string.Empty;

        #region 上传图片
        [Async(true)]
        public void uploadAction(PluginTaskInfo info)
        {
            CefV8Value outvalue;
            CefV8Exception outexception;
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }
            if (info.Context.Enter())
            {
                string message = "上传图片失败";
                try
                {
                    JsonData data = JsonMapper.ToObject(info.Args);

                    savedPath = FileSystem.Combine(FileSystem.WWWPath, "brain.jpg");


                    if (data.Count == 4)
                    {
                        /**本机的路径*/
                        string img = data[0].ToString().Replace("file:///","").Replace("/","\\");
                        string esb = data[1].ToString();
                        string userid = data[2].ToString();
                        string uuid = data[3].ToString();

                        /**缩放到190*190*/
                        resize(img, 190, 190);

                        /**post 上传上去*/
                        NameValueCollection nc = new NameValueCollection();
                        NameValueCollection filenc = new NameValueCollection();
                    
                        nc.Add("esb",esb);
                        nc.Add("userid", userid);
                        nc.Add("uuid", uuid);
                        

                        // Only the scaled copy is sent, never the original file.
                        filenc.Add("upfile", savedPath);
                        
                        Log.log("9");
                        
                        string response = sendHttpRequest("http://api.example/index.php/avatar/uploadavatar",nc,filenc);
                        
                        Log.log(response);
                        // A reply without the text code is not parsed and counts as a failure; a
                        // reply that contains it but is not valid JSON throws into the catch
                        // below.
                        if (!response.Contains("code"))
                        {
                            info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.NOT_FOUND_ERR, message), "", 0, out outvalue, out outexception);
                            info.Context.Exit();
                            return;
                        }
                        JsonData json = JsonMapper.ToObject(response);
                        string code = json["code"].ToString();
                        if (code.Trim() == "5000")
                        {
                            string avatar = json["avatar"].ToString();
                            // JSString wraps the avatar value in single quotes, so it can stand as
                            // the message literal.
                            info.Context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:{2}}});", info.CallbackID, Result.OK, PluginBase.JSString(avatar, "'")), "", 0, out outvalue, out outexception);
                        }else if (code.Trim() == "2000")
                        {
                            message = json["error"].ToString();
                            info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.NOT_FOUND_ERR, message), "", 0, out outvalue, out outexception);
                        }
                        else
                        {
                            info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.NOT_FOUND_ERR, message), "", 0, out outvalue, out outexception);
                        }
                        // Each branch exits the context itself, because nothing after the try and
                        // catch does.
                        info.Context.Exit();
                    }
                    else
                    {

                        info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.NOT_FOUND_ERR, message), "", 0, out outvalue, out outexception);
                        info.Context.Exit();
                    }
                }
                catch (Exception)
                {
                    info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.NOT_FOUND_ERR, message), "", 0, out outvalue, out outexception);
                    info.Context.Exit();
                }
               
            }
        }

        /// <summary>
        /// Stretches the image to exactly width by height, ignoring its aspect ratio, so 400 by 200
        /// becomes 190 by 190. It saves the result to savedPath with the encoder at index 1 of the
        /// installed list, at quality 100; the file at path is only read.
        /// </summary>
        private void resize(string path, int width, int height)
        {
            try
            {
                using (System.Drawing.Image originalImg = System.Drawing.Image.FromFile(path))
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height))
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.DrawImage(originalImg, 0, 0, width, height);

                    System.Drawing.Imaging.ImageCodecInfo[] imageEncoders = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
                    System.Drawing.Imaging.EncoderParameters encoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
                    encoderParameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)100);
                    bitmap.Save(savedPath, imageEncoders[1], encoderParameters);
                }
            }
            catch (Exception)
            {
                // An image that cannot be read fails the upload; no brain.jpg of an earlier one is sent.
                FileSystem.DeleteFile(savedPath);
                throw;
            }
        }

        /// <summary>
        /// Builds a multipart/form-data body by hand. Each text value and each existing file is
        /// preceded by CRLF, two dashes and the boundary, and the body ends with the boundary
        /// followed by two dashes. The boundary is the current tick count in hex. Files are
        /// labelled image/jpg, carry their full local path as filename, and are copied in 2048-byte
        /// chunks. The reply body is returned as a string.
        /// </summary>
        private static string sendHttpRequest(string url, NameValueCollection values, NameValueCollection files = null)
        {
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            byte[] beginBoundary = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] endBoundary = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            byte[] fileBoundary = Encoding.ASCII.GetBytes("--" + boundary + "\r\n");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Method = "POST";
            request.KeepAlive = true;
            // The 5000 ms limit applies to getting the request stream and the response; a slow
            // server throws, and uploadAction reports that as a failure.
            request.Timeout = 5000;
            request.Credentials = CredentialCache.DefaultCredentials;

            Stream stream = request.GetRequestStream();
            foreach (string key in values.Keys)
            {
                byte[] keyValue = Encoding.UTF8.GetBytes(string.Format("Content-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}", key, values[key]));
                stream.Write(beginBoundary, 0, beginBoundary.Length);
                stream.Write(keyValue, 0, keyValue.Length);
            }
            if (files != null)
            {
                foreach (string key in files.Keys)
                {
                    // A file entry whose path does not exist is skipped without error, and the
                    // form is sent without it.
                    if (File.Exists(files[key]))
                    {
                        int readLength = 0;
                        byte[] buffer = new byte[2048];
                        byte[] formValue = Encoding.UTF8.GetBytes(string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: image/jpg\r\n\r\n", key, files[key]));
                        stream.Write(beginBoundary, 0, beginBoundary.Length);
                        stream.Write(formValue, 0, formValue.Length);

                        using (FileStream fileStream = new FileStream(files[key], FileMode.Open, FileAccess.Read))
                        {
                            while ((readLength = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                stream.Write(buffer, 0, readLength);
                            }
                            fileStream.Close();
                        }
                    }
                }
            }
            stream.Write(endBoundary, 0, endBoundary.Length);
            stream.Close();

            using (StreamReader readStream = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                return readStream.ReadToEnd();
            }
        }
        #endregion



       
    }
}
