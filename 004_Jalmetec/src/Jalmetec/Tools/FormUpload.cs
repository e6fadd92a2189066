using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Jalmetec.Tools
{
    /// <summary>
    /// Sends form fields and files as one multipart/form-data request with the given verb.
    /// </summary>
    public static class FormUpload
    {
        public class FileParameter
        {
            public FileParameter(byte[] file, string fileName, string contentType)
            {
                File = file;
                FileName = fileName;
                ContentType = contentType;
            }

            public byte[] File { get; }
            public string FileName { get; }
            public string ContentType { get; }
        }

        /// <summary>
        /// A FileParameter value is sent as a file part; any other value as a text field from its
        /// ToString. A non-success status throws WebException.
        /// </summary>
        public static HttpWebResponse MultipartFormDataPost(string url, string userAgent, Dictionary<string, object> postParameters, string method)
        {
            // A fresh GUID in "N" form is 32 hex digits, so the boundary is unlikely to occur
            // inside a part's content. If it did, the receiver would end that part early.
            var boundary = "----------" + Guid.NewGuid().ToString("N");
            var body = GetMultipartFormData(postParameters, boundary);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.UserAgent = userAgent;
            // The length must be set before GetRequestStream and must equal the bytes written;
            // HttpWebRequest rejects a mismatch.
            request.ContentLength = body.Length;

            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            // The caller owns the response and must dispose it, or the connection stays held.
            return (HttpWebResponse)request.GetResponse();
        }

        private static byte[] GetMultipartFormData(Dictionary<string, object> postParameters, string boundary)
        {
            using (var stream = new MemoryStream())
            {
                // Keys, file names and text values are encoded as UTF-8, including in the part
                // headers.
                void Write(string text)
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    stream.Write(bytes, 0, bytes.Length);
                }

                foreach (var param in postParameters)
                {
                    Write("--" + boundary + "\r\n");
                    if (param.Value is FileParameter file)
                    {
                        Write($"Content-Disposition: form-data; name=\"{param.Key}\"; filename=\"{file.FileName}\"\r\n");
                        Write($"Content-Type: {file.ContentType ?? "application/octet-stream"}\r\n\r\n");
                        // File bytes are copied raw, with no encoding; a null File array throws
                        // here.
                        stream.Write(file.File, 0, file.File.Length);
                    }
                    else
                    {
                        Write($"Content-Disposition: form-data; name=\"{param.Key}\"\r\n\r\n");
                        // A null value is sent as an empty field, not skipped.
                        Write(param.Value?.ToString() ?? "");
                    }
                    // The CRLF after each part's content is part of the next delimiter line.
                    Write("\r\n");
                }

                // The closing delimiter ends in "--". An empty dictionary produces a body of only
                // this line.
                Write("--" + boundary + "--\r\n");
                return stream.ToArray();
            }
        }
    }
}
