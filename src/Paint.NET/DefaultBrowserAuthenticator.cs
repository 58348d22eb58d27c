using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;

using WebUtil;

namespace Twitter
{
    /// <summary>
    /// An authenticator that mimics the behavior of a native Twitter application.
    /// When Twitter authentication is initiated the user's system's web browser will be opened to the Twitter
    /// authentication pop-up. After confirming their Twitter credentials, the browser will redirect to an
    /// authentication result, which is returned to the client via a listening socket.
    ///
    /// The general flow in the plugin is as follows:
    /// - User opens their Twitter pane and is shown a prompt to sign in their Twitter account
    /// - User presses the 'Sign in with Twitter' button, which will open the system's web browser in a modal window
    /// - The browser redirects to the Twitter authentication service to prompt the user for their Twitter credentials
    /// - After authenticating with Twitter (or cancelling the operation), the browser redirects back to a designated
    ///     callback URL with any authentication tokens in the query string
    /// - The Twitter authenticator listens over a designated callback URL to receive query result (authentication tokens)
    /// - Once received, the authenticator parses the query results for a success marker, which indicates
    ///     that the user was able to signin successfully to Twitter
    /// </summary>
    internal sealed class DefaultBrowserAuthenticator : IDisposable
    {
        /// <summary>
        /// The port DefaultBrowserAuthenticator will open for callback response.
        /// </summary>
        /// <remarks>
        /// This must match what is defined in the Callback_URL within the OAuth harness.
        /// </remarks>
        private const int DefaultPort = 8080;

        /// <summary>
        /// Denotes a successful sign in. oauth_verifier is passed as one of the authentication tokens in the query string.
        /// </summary>
        private const string SuccessMarker = "oauth_verifier";

        /// <summary>
        /// Bundles the needed sockets and buffer for an asynchronous accept over a listening socket.
        /// </summary>
        internal sealed class SocketBundle
        {
            /// <summary>
            /// Only one receive is made, so the request line holding the query string must arrive
            /// within the first 1024 bytes.
            /// </summary>
            public const int ReceiveBufferSize = 1024;

            /// <summary>
            /// Socket from which to accept connections.
            /// </summary>
            public Socket Listener { get; set; }

            /// <summary>
            /// Accepted socket which represents an incoming connection.
            /// </summary>
            public Socket Worker { get; set; }

            /// <summary>
            /// Query string containing the results of the authentication query.
            /// </summary>
            public string AuthParams { get; set; }

            /// <summary>
            /// Receive buffer which is used as part of an asynchronous send/receive.
            /// </summary>
            public byte[] ReceiveBuffer { get; } = new byte[ReceiveBufferSize];
        }

        #region Members

        private readonly AutoResetEvent _acceptCallbackCompleteEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _signInFinishedEvent = new AutoResetEvent(false);

        private Thread _authorizeThread;
        private CancellationTokenSource _cancelToken;

        /// <summary>
        /// Loopback only, so the callback can come only from this machine.
        /// </summary>
        private readonly IPEndPoint _ipEndPoint = new IPEndPoint(IPAddress.Loopback, DefaultPort);

        /// <summary>
        /// Twitter authentication tokens passed via successful authentication response. Will be an empty string
        /// if the sign in has failed.
        /// </summary>
        public string AuthParams { get; private set; }

        /// <summary>
        /// Flag to indicate whether or not authentication with Twitter has succeeded.
        /// </summary>
        public bool SignInSuccess { get; private set; }

        #endregion

        /// <summary>
        /// Starts listening for an authentication response to be sent back from Twitter.
        /// </summary>
        /// <param name="requestUrl"> The URL which will be loaded in the browser for Twitter authentication. </param>
        /// <returns> The background thread which handles the authentication response listening and processing. </returns>
        public Thread SignInAsync(Uri requestUrl)
        {
            // Results start in the failed state for each new attempt.
            SignInSuccess = false;
            AuthParams = string.Empty;

            // If a sign in async begins without a cancellation call in between (user hit sign in again before 1st request timed out),
            // the current processing thread and cancellation token will need to be cleaned up
            CancelSignIn();
            // The old token source is disposed only after CancelSignIn has joined the thread that
            // uses it.
            _cancelToken?.Dispose();
            _cancelToken = new CancellationTokenSource();

            // Open a new window of the user's default web browser using the given URL
            Browser browser = new Browser();
            browser.OpenNewWindow(requestUrl);

            // Begin listening for authentication result;
            _authorizeThread = new Thread(StartListening) { IsBackground = true };
            _authorizeThread.Start();

            // Return the listening thread so the caller can monitor when this processing finishes
            return _authorizeThread;
        }

        /// <summary>
        /// Cancel an authentication attempt which is currently in progress. Can be called multiple times.
        /// </summary>
        public void CancelSignIn()
        {
            _cancelToken?.Cancel();
            // Blocks until the listening thread exits. Join on a thread that has already finished
            // returns at once, which is why repeated calls are harmless.
            _authorizeThread?.Join();
        }

        /// <summary>
        /// Opens a listening socket for an authentication response callback.
        /// </summary>
        private void StartListening()
        {
            try
            {
                Socket listenerSocket = new Socket(_ipEndPoint.Address.AddressFamily, SocketType.Stream, ProtocolType.IP);
                // Lets the port be bound again soon after a previous attempt closed it, as when
                // sign in is restarted.
                listenerSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listenerSocket.Bind(_ipEndPoint);
                listenerSocket.Listen(100);

                SocketBundle socketBundle = new SocketBundle
                {
                    Listener = listenerSocket
                };

                listenerSocket.BeginAccept(AsyncAcceptCallback, socketBundle);

                // Wait for 10 minutes, if the auth process does not finish after this time, cancel the sign-in attempt
                const int waitTimeout = 10;
                // WaitAny returns the index of whichever handle is signalled first. Either the
                // finished event or the cancellation token's wait handle ends the wait. After ten
                // minutes with neither set, it returns WaitTimeout, which is turned into a
                // cancellation so the same cleanup path below runs.
                if (WaitHandle.WaitAny(new WaitHandle[] { _signInFinishedEvent, _cancelToken.Token.WaitHandle }, TimeSpan.FromMinutes(waitTimeout)) == WaitHandle.WaitTimeout)
                {
                    _cancelToken.Cancel();
                }

                // Closing the listener completes the pending BeginAccept, so AsyncAcceptCallback
                // runs: either its cancellation check returns or EndAccept throws. Its finally
                // then sets the event waited on below. If the accept already finished earlier,
                // that AutoResetEvent is still signalled and the wait returns at once.
                if (_cancelToken.IsCancellationRequested)
                {
                    // Close the listening socket if the user cancels the authentication attempt
                    CloseSocket(listenerSocket);

                    // Wait for the accept callback to complete before exiting this function
                    // This ensures everything is cleaned up properly
                    _acceptCallbackCompleteEvent.WaitOne();
                    return;
                }

                // Copied only when the wait ended without cancellation.
                AuthParams = socketBundle.AuthParams;
            }
            // Bury exceptions so we don't crash the host application, since we don't really care if this fails
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SecurityException)
            {
            }
        }

        /// <summary>
        /// Callback function when a new asynchronous accept request initiated.
        /// </summary>
        /// <param name="ar"> Contains data passed from the originating BeginAccept call. </param>
        private void AsyncAcceptCallback(IAsyncResult ar)
        {
            SocketBundle socketBundle = (SocketBundle)ar.AsyncState;
            Socket listener = socketBundle.Listener;

            try
            {
                // If we've received cancellation, do not process any further
                if (_cancelToken.IsCancellationRequested)
                {
                    return;
                }

                // Asynchronously read incoming data
                socketBundle.Worker = listener.EndAccept(ar);
                // Only one connection is accepted. The listener is closed right after the receive
                // starts and BeginAccept is never called again.
                socketBundle.Worker.BeginReceive(socketBundle.ReceiveBuffer, 0, SocketBundle.ReceiveBufferSize, 0, AsyncReceiveCallback, socketBundle);

                // Close the listening socket
                listener.Close();
            }
            catch (SocketException)
            {
                // Ends the wait in StartListening at once instead of leaving it to run out the
                // ten-minute timeout.
                _signInFinishedEvent.Set();
            }
            catch (ObjectDisposedException)
            {
                _signInFinishedEvent.Set();
            }
            finally
            {
                // This runs on every exit, including the early return on cancellation. The
                // cancelled branch of StartListening blocks on this event and would otherwise
                // never wake.
                _acceptCallbackCompleteEvent.Set();
            }
        }

        /// <summary>
        /// Callback function when an accepted socket completes asynchronous receive of incoming data.
        /// We expect the callback which Twitter opens a browser to on successful authentication.
        /// </summary>
        /// <param name="ar"> Contains data passed from the originating BeginReceive call. </param>
        private void AsyncReceiveCallback(IAsyncResult ar)
        {
            SocketBundle socketBundle = (SocketBundle)ar.AsyncState;
            Socket worker = socketBundle.Worker;

            try
            {
                // Read the data from the listening socket
                int bytesRead = worker.EndReceive(ar);

                string buffer = Encoding.UTF8.GetString(socketBundle.ReceiveBuffer, 0, bytesRead);

                // Parse the query string from the browser callback response. If we were not able to sign in,
                // this should be an empty string
                socketBundle.AuthParams = FormatBuffer(buffer);
                // A plain substring search of the request target: the marker anywhere in it counts
                // as success.
                SignInSuccess = socketBundle.AuthParams.Contains(SuccessMarker);

                // Send the results of the sign in back to the browser to present to the user
                if (SignInSuccess)
                {
                    SendHtmlToBrowser(Properties.Resources.AuthSuccessHtml, ref worker, socketBundle);
                }
                else
                {
                    SendHtmlToBrowser(Properties.Resources.AuthErrorHtml, ref worker, socketBundle);
                }
            }
            catch (SocketException)
            {
                _signInFinishedEvent.Set();
            }
            catch (ObjectDisposedException)
            {
                _signInFinishedEvent.Set();
            }
        }

        /// <summary>
        /// Format the contents of the data callback recieved from the web broweser response. The response
        /// will contain a query string embedded withing the request.
        /// </summary>
        /// <param name="buffer"> Data received from the incoming socket callback. </param>
        /// <returns> The query parameters which represent the Twitter authentication tokens. </returns>
        private static string FormatBuffer(string buffer)
        {
            // Splits on Environment.NewLine, which on Windows is "\r\n", matching HTTP line
            // endings. Example: "GET /?oauth_token=a&oauth_verifier=b HTTP/1.1\r\nHost: ..." gives
            // the first line, then ["GET", "/?oauth_token=a&oauth_verifier=b", "HTTP/1.1"]. It
            // returns the whole request target, path included. An empty buffer or a non-GET method
            // yields an empty string.
            string[] formattedBuffer = buffer.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            if (formattedBuffer.Length > 0)
            {
                string[] query = formattedBuffer[0].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if (query[0].ToUpperInvariant() == "GET")
                {
                    return query[1];
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Send HTML data back to user's web browser.
        /// </summary>
        /// <param name="html"> HTML text to send back to the client. </param>
        /// <param name="worker"> Socket which is used to send data to the browser. </param>
        /// <param name="bundle"> Bundles the socket used to send the data. </param>
        private void SendHtmlToBrowser(string html, ref Socket worker, SocketBundle bundle)
        {
            // The response has no Content-Length, so the browser takes the body to end when the
            // connection closes. AsyncSendCallback closes the worker after EndSend. string.Format
            // with no arguments still treats braces in the HTML as format items.
            string message = "HTTP/1.1 200 Okay\r\n" + "Content-Type: text/html; charset=UTF-8 \r\n\r\n" + string.Format(CultureInfo.CurrentCulture, html);
            byte[] data = Encoding.UTF8.GetBytes(message);

            worker.BeginSend(data, 0, data.Length, 0, AsyncSendCallback, bundle);
        }

        /// <summary>
        /// Callback function when a asynchronous send on a socket is completed.
        /// </summary>
        /// <param name="ar"> Contains data passed from the originating BeginSend call. </param>
        private void AsyncSendCallback(IAsyncResult ar)
        {
            SocketBundle socketBundle = (SocketBundle)ar.AsyncState;
            Socket worker = socketBundle.Worker;

            try
            {
                worker.EndSend(ar);
                CloseSocket(worker);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }

            // Set whether or not the send succeeded, so the listening thread stops once a response
            // has been attempted.
            _signInFinishedEvent.Set();
        }

        /// <summary>
        /// Close the given socket.
        /// </summary>
        /// <param name="socket"> Socket to close. </param>
        private void CloseSocket(Socket socket)
        {
            // Shutdown is called only on a connected socket. A listening socket is never
            // Connected, so it only gets Close.
            if (socket.Connected)
            {
                socket.Shutdown(SocketShutdown.Both);
            }

            socket.Close();
        }

        /// <summary>
        /// Dispose unmanaged objects native to the DefaultBrowserAuthenticator.
        /// </summary>
        public void Dispose()
        {
            _acceptCallbackCompleteEvent.Dispose();
            _signInFinishedEvent.Dispose();
            // Null when no sign in was ever started.
            _cancelToken?.Dispose();
        }
    }
}
