/*
 * Builds and sends a multipart/form-data POST body from a list of field and file parameters.
 * ParseParameters renders the parameters as UTF-8 text, using Environment.NewLine line breaks from
 * AppendLine. Text up to and including each file's part header is stored as that file's Header and
 * the file is queued. Post sums the sizes to set Content-Length, then writes each queued file's
 * header and content, and finally the remaining text ending with the closing boundary.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;

#endregion Using

namespace QuateRo.SystemInfo
{
    public class PostData
    {
        private List<PostDataFileParam> files;
        private List<PostDataParam> m_Params;
        /// <summary>
        /// Written after -- before every part and as --boundary-- at the end. Post puts the same
        /// value in the Content-Type header.
        /// </summary>
        public static string boundary = "AaB03x";

        public List<PostDataParam> Params
        {
            get { return m_Params; }
            set { m_Params = value; }
        }

        public PostData()
        {
            m_Params = new List<PostDataParam>();
            files = new List<PostDataFileParam>();
        }

        /// <summary>
        /// Example with SystemInfo's order (machine_id, token, systemprofile): the file's Header
        /// holds both field parts plus the file part's own headers. The returned bytes are only a
        /// line break and the closing boundary.
        /// </summary>
        private byte[] ParseParameters()
        {
            StringBuilder parameterbuilder = new StringBuilder();
            Encoding encoding = Encoding.UTF8;

            foreach (PostDataParam param in m_Params)
            {
                parameterbuilder.AppendLine("--" + boundary);
                if (param.Type == PostDataParamType.File)
                {
                    PostDataFileParam paramfile = (PostDataFileParam)param;
                    parameterbuilder.AppendLine(String.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"", paramfile.Name, paramfile.FileName));
                    parameterbuilder.AppendLine("Content-Type: application/xml");
                    parameterbuilder.AppendLine();

                    // The header includes any field parts that came before this file, so those
                    // fields are sent ahead of the file bytes, keeping the parameter order.
                    paramfile.Header = encoding.GetBytes(parameterbuilder.ToString());
                    files.Add(paramfile);
                    parameterbuilder = new StringBuilder();
                    // The file's content is followed by a line break, so the next delimiter
                    // starts a line.
                    parameterbuilder.AppendLine();
                }
                else
                {
                    PostDataFieldParam paramfield = (PostDataFieldParam)param;
                    parameterbuilder.AppendLine(String.Format("Content-Disposition: form-data; name=\"{0}\"", paramfield.Name));
                    parameterbuilder.AppendLine();
                    parameterbuilder.AppendLine(paramfield.Value);
                }
            }

            parameterbuilder.AppendLine("--" + boundary + "--");
            return encoding.GetBytes(parameterbuilder.ToString());
        }

        public WebResponse Post(Uri uri)
        {
            // With no parameters it throws before any request is made.
            if (m_Params.Count < 1)
            {
                throw new ArgumentException("Invalid parameters, add at least one parameter.");
            }

            Encoding encoding = Encoding.UTF8;
            byte[] parameters = ParseParameters();

            // Content-Length must equal the bytes written below: each file's Header plus FileSize,
            // plus the trailing text. Example: a 300-byte header, a 1000-byte file and 12 trailing
            // bytes give 1312.
            long length = 0;
            foreach (PostDataFileParam file in files)
            {
                length += file.Size;
            }

            length += parameters.Length;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            req.Method = "POST";
            req.ContentLength = length;
            req.AllowAutoRedirect = false;

            // The request stream is closed once the body is written, or when writing it fails.
            using (Stream s = req.GetRequestStream())
            {
                if (files.Count > 0)
                {
                    foreach (PostDataFileParam file in files)
                    {
                        using (Stream headerStream = ToStream(file.Header))
                        {
                            Send(headerStream, s);
                        }

                        // Reads from the file stream's current position, which the
                        // PostDataFileParam constructor set to 0, then closes the stream.
                        Send(file.Stream, s);
                        file.Stream.Close();
                    }
                }

                using (Stream parameterStream = ToStream(parameters))
                {
                    Send(parameterStream, s);
                }
            }

            // Get response from server - let caller handle this
            return req.GetResponse();
        }

        private Stream ToStream(byte[] buffer)
        {
            MemoryStream mem = new MemoryStream();
            mem.Write(buffer, 0, buffer.Length);
            // Rewound so that Send reads the buffer from its start.
            mem.Position = 0;
            return mem;
        }

        /// <summary>
        /// Copies until Read returns 0. A failure in either stream is wrapped as a WebException,
        /// which SystemInfo.PostXml turns into a CodedErrorException.
        /// </summary>
        public void Send(Stream inStream, Stream outStream)
        {
            int bufferSize = 512;
            byte[] buffer = new byte[bufferSize];
            int read = 0;
            try
            {
                while ((read = inStream.Read(buffer, 0, bufferSize)) > 0)
                {
                    outStream.Write(buffer, 0, read);
                }
            }
            catch (Exception ex)
            {
                throw new WebException("Unable to upload system specifications", ex);
            }
        }
    }

    public class PostDataParam
    {
        public String Name;
        /// <summary>
        /// Decides which subclass ParseParameters casts to; each subclass's constructor sets it.
        /// </summary>
        public PostDataParamType Type;

        protected PostDataParam()
        {
        }
    }

    public class PostDataFileParam : PostDataParam
    {
        public String FileName;
        public Stream Stream;
        public byte[] Header;
        public long FileSize;

        public long Size 
        {
            get
            {
                // this is the number of bytes in the file - xml {header (Header.Length) + FileSize}
                return Header.Length + FileSize;
            }
        }
        /// <summary>
        /// Rewinds the stream so its whole content is sent. size is taken as given and must match
        /// the stream's length for Content-Length to be right.
        /// </summary>
        public PostDataFileParam(String name, String filename, Stream stream, long size)
        {
            Name = name;
            stream.Position = 0;
            Stream = stream;
            FileName = filename;
            Type = PostDataParamType.File;

            FileSize = size;
        }
    }

    public class PostDataFieldParam : PostDataParam
    {
        public String Value;

        /// <summary>
        /// A null value is written as an empty line, because AppendLine with null appends only the
        /// line break.
        /// </summary>
        public PostDataFieldParam(String name, String value)
        {
            Name = name;
            Value = value;
            Type = PostDataParamType.Field;
        }
    }
}
