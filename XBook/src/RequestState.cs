/*
 * Holds everything one asynchronous HTTP request needs across its callbacks: the request, the
 * response and file streams, the read buffer, the content and text encodings, and collected text.
 * HttpFile passes one instance as the async state from BeginGetResponse through each BeginRead.
 */
using System;
using System.Text;
using System.Net;
using System.IO;

public class RequestState
{

    // StringBuilder to hold received data.


    // Buffer for reading data.
    private const int BUFFER_SIZE = 1024;
    public StringBuilder RequestData;
    public byte[] BufferRead;
    private string _CommpressType = "";
    public string CommpressType
    {
        get { return _CommpressType; }
        set
        {
            // Lowercased so HttpFile can compare it with "gzip" and "deflate" exactly.
            _CommpressType = value.ToLower();
        }
    }

    private object info;
    public object Info
    {
        get { return info; }
        set { info = value; }
    }

    private Encoding _encoding = Encoding.Default;
    public System.Text.Decoder StreamDecode
    {
        get { return StreamEncoding.GetDecoder(); }
    }
    public System.Text.Encoding StreamEncoding
    {
        set
        {
            // Null falls back to Encoding.Default, so the getter never returns null.
            if (value == null)
                _encoding = Encoding.Default;
            else
                _encoding = value;
        }
        get { return _encoding; }
    }



    // The ResponseStream that's passed to our callback
    // when BeginGetReqsponse is complete.
    public HttpWebRequest Request;
    public Stream ResponseStream;
    public Stream FileSaveStream;
    public RequestState()
    {

        BufferRead = new byte[BUFFER_SIZE];
        RequestData = new StringBuilder("");
        Request = null;

        ResponseStream = null;
        FileSaveStream = null;
    }

}
