using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace HRUpdater
{
    /// <summary>
    /// HTTP/1.1 requests to the device over the open serial port that also carries the binary
    /// protocol. The caller detaches its own receive handler for the duration of a request.
    /// </summary>
    internal class HttpClient
    {
        public delegate void ProgressUpdate(int total_size, int current_count);
        public delegate void VerificationHandler(int time);

        public enum Error
        {
            eOK,
            eNO_RESPONSE,
            eINVALID_RESPONSE,
            eINTERNAL_ERROR
        }

        // How long a GET waits for the first byte of the reply, and how long any later byte may
        // take once the reply has started.
        private const int GetReplyTimeoutMSecs = 10000;
        private const int ByteTimeoutMSecs = 5000;
        private const int ChunkSize = 1024;

        private readonly SerialPort m_port;
        private readonly ProgressUpdate m_receiveProgress;
        private readonly ProgressUpdate m_sendProgress;
        private readonly VerificationHandler m_verification;

        public HttpClient(SerialPort port, ProgressUpdate receiveProgress, ProgressUpdate sendProgress, VerificationHandler verification)
        {
            m_port = port;
            m_receiveProgress = receiveProgress;
            m_sendProgress = sendProgress;
            m_verification = verification;
        }

        /// <summary>
        /// Requests url and writes the body of a 200 reply into output. binary asks for an
        /// application/octet-stream body rather than text.
        /// </summary>
        public Error Get(string url, bool binary, Stream output)
        {
            SendHeader("GET " + url + " HTTP/1.1\r\nAccept: " + MediaType(binary) + "\r\n");
            return ReadResponse(GetReplyTimeoutMSecs, output);
        }

        /// <summary>
        /// Sends input as the body, binary choosing application/octet-stream over text/plain, then
        /// waits up to timeout ms for the reply while the device verifies the file.
        /// </summary>
        public Error Post(string url, bool binary, Stream input, int timeout)
        {
            long length = input.Length - input.Position;
            SendHeader("POST " + url + " HTTP/1.1\r\nContent-Type: " + MediaType(binary) + "\r\nContent-Length: " + length + "\r\n");

            byte[] buffer = new byte[ChunkSize];
            long sent = 0;
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                m_port.Write(buffer, 0, count);
                sent += count;
                m_sendProgress?.Invoke((int)length, (int)sent);
            }
            return ReadResponse(timeout, null);
        }

        private static string MediaType(bool binary)
        {
            return binary ? "application/octet-stream" : "text/plain";
        }

        private void SendHeader(string requestLines)
        {
            byte[] header = Encoding.ASCII.GetBytes(requestLines + "\r\n");
            m_port.Write(header, 0, header.Length);
        }

        /// <summary>
        /// Waits up to timeout ms for the reply, then reads its status line, headers and
        /// Content-Length body; the body goes to output only for a 200 reply.
        /// </summary>
        private Error ReadResponse(int timeout, Stream output)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (m_port.BytesToRead == 0)
            {
                if (waited.ElapsedMilliseconds >= timeout)
                {
                    Log.Print("HTTP: no reply within " + timeout + " ms");
                    return Error.eNO_RESPONSE;
                }
                Thread.Sleep(100);
                m_verification?.Invoke((int)waited.ElapsedMilliseconds);
            }

            int saveTimeout = m_port.ReadTimeout;
            m_port.ReadTimeout = ByteTimeoutMSecs;
            try
            {
                string[] status = ReadLine().Split(' ');
                if (status.Length < 2 || !status[0].StartsWith("HTTP/1."))
                    return Error.eINVALID_RESPONSE;

                int contentLength = -1;
                string line;
                while ((line = ReadLine()).Length > 0)
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!int.TryParse(line.Substring(colon + 1).Trim(), out contentLength))
                            return Error.eINVALID_RESPONSE;
                    }
                }

                bool ok = status[1] == "200";
                if (contentLength < 0)
                    return (ok && output == null) ? Error.eOK : Error.eINVALID_RESPONSE;

                byte[] buffer = new byte[ChunkSize];
                int received = 0;
                while (received < contentLength)
                {
                    int count = m_port.Read(buffer, 0, Math.Min(buffer.Length, contentLength - received));
                    if (ok && output != null)
                        output.Write(buffer, 0, count);
                    received += count;
                    m_receiveProgress?.Invoke(contentLength, received);
                }
                Log.Print("HTTP reply: " + string.Join(" ", status) + ", " + contentLength + " bytes");
                return ok ? Error.eOK : Error.eINVALID_RESPONSE;
            }
            finally
            {
                m_port.ReadTimeout = saveTimeout;
            }
        }

        private string ReadLine()
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = m_port.ReadByte()) != '\n' && b >= 0)
            {
                if (b != '\r')
                    line.Append((char)b);
            }
            return line.ToString();
        }
    }
}
