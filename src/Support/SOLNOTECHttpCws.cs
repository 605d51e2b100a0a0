/*
 * Receives HTTP requests on one URL prefix and passes each request body, as text, to onReceived on
 * a separate queue thread. Link stops any earlier listener, starts an HttpListener and a PCQueue,
 * stores them under syncRoot, and then starts a background thread that runs ListenLoop over those
 * same two objects. The loop reports each request path to onUrl, enqueues the body and answers
 * 200. UnLink takes the three objects out under the lock, stops the listener so the loop ends,
 * waits for the thread and disposes the queue. Dispose does the same through UnLink.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECHttpCws : IDisposable
    {
        /// <summary>
        /// Guards only the swap of listener, queue and worker. Stopping the listener and joining
        /// the thread happen outside it, so a slow stop never blocks callers of Link or UnLink.
        /// </summary>
        private readonly object       syncRoot = new object();
        private          HttpListener listener;
        private          PCQueue<string> queue;
        private          Thread        worker;
        private          bool          removeCrLf;

        /// <summary>
        /// onUrl and onConsole run on the listen thread, and onReceived runs on the queue thread.
        /// Exceptions from onUrl and onReceived are caught and passed to onException.
        /// </summary>
        public Action<string> onConsole, onReceived, onUrl;

        public Action<string, Exception> onException;

        /// <summary>
        /// Raised when Link fails and IsDuplicate judges that the prefix is already taken. Link
        /// then returns false without raising onException.
        /// </summary>
        public Action onDuplicate;

        public SOLNOTECHttpCws()
        {

        }

        public bool IsSupported
        {
            get { return HttpListener.IsSupported; }
        }

        public bool IsListening
        {
            get
            {
                // Reads the field once into a local, so an UnLink that sets it to null between the
                // null check and the IsListening call cannot cause a null dereference. A listener
                // that throws here counts as not listening.
                HttpListener current = listener;
                try { return current != null && current.IsListening; }
                catch { return false; }
            }
        }

        public bool RemoveCRLF
        {
            get { return removeCrLf; }
            set { removeCrLf = value; }
        }

        /// <summary>
        /// Returns true once the listener has started and the worker thread is running. On any
        /// failure, whatever was created is cleaned up, the failure is reported through onDuplicate
        /// or onException, and the method returns false.
        /// </summary>
        public bool Link(string url)
        {
            onConsole?.Invoke(ai.hl(-1979851356) + url);
            // Unlinking first keeps at most one listener per instance, and it frees a prefix that
            // is reused before Start claims it again.
            UnLink();
            HttpListener       newListener = null;
            PCQueue<string> newQueue = null;
            try
            {
                newListener = new HttpListener();
                newListener.Prefixes.Add(url);
                newListener.Start();
                onConsole?.Invoke(ai.hl(-1979851384) + url);
                newQueue = new PCQueue<string>(ai.hl(-1979851287), ThreadPriority.Normal, 100);
                newQueue.onDequeued += OnDequeued;
                newQueue.onException += (context, exception) => onException?.Invoke(context, exception);
                // The thread receives the new listener and queue as captured locals rather than
                // reading the fields, so after a later UnLink or Link it keeps working on its own
                // pair and stops with it.
                Thread newWorker = new Thread(() => ListenLoop(newListener, newQueue)) {IsBackground = true, Name = ai.hl(-1979851291) + url};
                // The fields are set before newWorker.Start, so an UnLink that runs any time after
                // this point finds the thread and can join it.
                lock (syncRoot)
                {
                    listener = newListener;
                    queue = newQueue;
                    worker = newWorker;
                }

                newWorker.Start();
                return true;
            }
            catch (HttpListenerException ex)
            {
                // Stops and closes whatever was created, so a failed Link leaves no listener
                // holding the prefix and no idle queue.
                Cleanup(newListener, newQueue);
                if (IsDuplicate(ex))
                {
                    onConsole?.Invoke(string.Format(ai.hl(-1979851319), url, ex.ErrorCode, ex.Message));
                    onDuplicate?.Invoke();
                }
                else
                {
                    onException?.Invoke(ai.hl(-1979852262), ex);
                }
            }
            catch (Exception ex)
            {
                Cleanup(newListener, newQueue);
                onException?.Invoke(ai.hl(-1979852262), ex);
            }

            return false;
        }

        /// <summary>
        /// A failure counts as a duplicate when the error code is 183 or 32, or when the message
        /// contains any of three texts, ignoring case. A null message is treated as empty.
        /// </summary>
        private static bool IsDuplicate(HttpListenerException exception)
        {
            if (exception.ErrorCode == 183 || exception.ErrorCode == 32)
                return true;
            string message = exception.Message ?? string.Empty;
            return message.IndexOf(ai.hl(-1979852279), StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf(ai.hl(-1979852165), StringComparison.OrdinalIgnoreCase) >=
                0
                || message.IndexOf(ai.hl(-1979852172), StringComparison.OrdinalIgnoreCase) >=
                0;
        }

        /// <summary>
        /// Each step has its own try, so a failing Stop still lets Close and Dispose run. Errors
        /// are discarded because the caller is already reporting the original failure.
        /// </summary>
        private static void Cleanup(HttpListener httpListener, PCQueue<string> pending)
        {
            try { if (httpListener != null && httpListener.IsListening) httpListener.Stop(); }
            catch { }
            try { httpListener?.Close(); }
            catch { }
            try { pending?.Dispose(); }
            catch { }
        }

        public void Dispose()
        {
            UnLink();
        }

        public void UnLink()
        {
            HttpListener       oldListener;
            PCQueue<string> oldQueue;
            Thread        oldWorker;
            lock (syncRoot)
            {
                oldListener = listener;
                oldQueue = queue;
                oldWorker = worker;
                listener = null;
                queue = null;
                worker = null;
            }

            // All three are null when the instance was never linked or was already unlinked, so
            // repeated UnLink or Dispose calls return quietly.
            if (oldListener == null && oldQueue == null && oldWorker == null)
                return;
            try
            {
                onConsole?.Invoke(ai.hl(-1979852193));
                // Stopping the listener makes the blocked GetContext in ListenLoop throw, and the
                // loop treats that as its end.
                try { if (oldListener != null && oldListener.IsListening) oldListener.Stop(); }
                catch { }
                try { oldListener?.Close(); }
                catch { }

                // When UnLink runs on the worker itself, for example from an onUrl handler,
                // joining would block forever, so the wait is skipped. Otherwise it waits up to 3
                // s and only logs if the thread is still running.
                if (oldWorker != null && !ReferenceEquals(oldWorker, Thread.CurrentThread) && !oldWorker.Join(TimeSpan.FromSeconds(3)))
                    onConsole?.Invoke(ai.hl(-1979852224));
                // The queue is disposed after the wait, so in the normal case the loop has already
                // stopped enqueueing into it.
                oldQueue?.Dispose();
            }
            catch (Exception ex)
            {
                onException?.Invoke(ai.hl(-1979852193), ex);
            }
        }

        /// <summary>
        /// Runs on the queue thread. Handler exceptions are reported here and do not escape into
        /// the queue.
        /// </summary>
        private void OnDequeued(string message)
        {
            try { onReceived?.Invoke(message); }
            catch (Exception ex) { onException?.Invoke(ai.hl(-1979852137), ex); }
        }

        private void ListenLoop(HttpListener httpListener, PCQueue<string> pending)
        {
            onConsole?.Invoke(ai.hl(-1979852036));
            // Ends when the listener stops, or earlier when one of the stop-related catches below
            // breaks out of the loop.
            while (httpListener.IsListening)
            {
                HttpListenerContext context = null;
                try
                {
                    context = httpListener.GetContext();
                    // A null RawUrl is replaced by the same string that the prefix test below
                    // checks for.
                    string rawUrl = context.Request.RawUrl ?? ai.hl(-1979927506);
                    // Requests whose raw URL equals this fixed string skip onUrl, but their body
                    // is still read and queued.
                    if (rawUrl != ai.hl(-1979852065))
                    {
                        // When the URL starts with that default string, only its first character
                        // is dropped before onUrl. A throwing handler is reported and does not
                        // abort the request.
                        string path = rawUrl.StartsWith(ai.hl(-1979927506)) ? rawUrl.Substring(1) : rawUrl;
                        try { onUrl?.Invoke(path); }
                        catch (Exception exception) { onException?.Invoke(ai.hl(-1979852094), exception); }
                    }

                    if (context.Request.HasEntityBody)
                    {
                        string text;
                        // The body is decoded in the request's declared encoding, or UTF-8 when
                        // none is given.
                        using (var reader = new System.IO.StreamReader(context.Request.InputStream,
                            context.Request.ContentEncoding ?? Encoding.UTF8))
                        {
                            text = reader.ReadToEnd();
                        }

                        // Each CR and LF is replaced separately, so "a\r\nb" becomes "a  b" with
                        // two spaces.
                        if (RemoveCRLF)
                            text = text.Replace('\n', ' ')
                                .Replace('\r', ' ');
                        onConsole?.Invoke(ai.hl(-1979851978) + text + ai.hl(-1979916644));
                        // If TryEnqueue refuses the text, the body is dropped and only a console
                        // line records it. The client still receives 200.
                        if (!pending.TryEnqueue(text))
                            onConsole?.Invoke(ai.hl(-1979852001));
                    }

                    context.Response.StatusCode = 200;
                    context.Response.StatusDescription = ai.hl(-1979954068);
                }
                catch (HttpListenerException) when (!httpListener.IsListening)
                {
                    break;
                }
                catch (InvalidOperationException) when (!httpListener.IsListening)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception exception)
                {
                    onException?.Invoke(ai.hl(-1979851923), exception);
                    // No context means GetContext itself failed. The 250 ms pause keeps a
                    // repeating failure from spinning the CPU. When a context exists, the client
                    // is sent 500 instead.
                    if (context == null)
                        Thread.Sleep(250);
                    else
                    {
                        try { context.Response.StatusCode = 500; }
                        catch { }
                    }
                }
                finally
                {
                    // Closing the response in finally sends the status to the client on both the
                    // success path and the error path.
                    if (context != null)
                    {
                        try { context.Response.Close(); }
                        catch { }
                    }
                }
            }

            onConsole?.Invoke(ai.hl(-1979851946));
        }
    }
}
