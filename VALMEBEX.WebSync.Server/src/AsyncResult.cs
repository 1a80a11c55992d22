using System;
using System.Threading;
using System.Web;

namespace VALMEBEX.WebSync.Server
{
    /// <summary>Async result for a request.</summary>
    internal class AsyncResult : IAsyncResult
    {
        #region Members

        /// <summary>
        /// Private so that only SetCompleted invokes it.
        /// </summary>
        private AsyncCallback Callback { get; set; }

        #endregion Members


        #region Properties

        /// <summary>Gets the context.</summary>
        public HttpContextBase Context { get; set; }

        /// <summary>Gets or sets the async state.</summary>
        public object AsyncState { get; set; }

        /// <summary>Gets the async wait handle.</summary>
        public WaitHandle AsyncWaitHandle { get { return null; } }

        /// <summary>Gets whether the operation completed synchronously.</summary>
        public bool CompletedSynchronously { get; private set; }

        /// <summary>Gets whether the operation is completed.</summary>
        public bool IsCompleted { get; private set; }

        #endregion Properties


        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="AsyncResult"/> class.</summary>
        /// <param name="context">The context.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="asyncState">State of the async.</param>
        internal AsyncResult(HttpContextBase context, AsyncCallback callback, Object asyncState)
        {
            this.Context = context;
            this.Callback = callback;
            this.AsyncState = asyncState;
        }

        #endregion Constructors


        #region Methods

        /// <summary>Sets it as being completed.</summary>
        /// <param name="completedSynchronously">If set to <c>true</c> completed synchronously.</param>
        public void SetCompleted(bool completedSynchronously)
        {
            // Both flags are set before the callback runs, so a callback that reads IsCompleted or
            // CompletedSynchronously sees the finished state. AsyncWaitHandle always returns null,
            // so callers learn of completion only through the callback or by polling IsCompleted.
            this.IsCompleted = true;
            this.CompletedSynchronously = completedSynchronously;
            // A null callback is allowed; completion is then visible only through IsCompleted.
            if (this.Callback != null)
            {
                this.Callback.Invoke(this);
            }
        }

        /// <summary>Writes text.</summary>
        /// <param name="text">The text.</param>
        /// <param name="contentType">The content type.</param>
        public void WriteText(string text, string contentType = "text/plain")
        {
            ResponseWriter.WriteText(Context, text, contentType);
        }

        /// <summary>Writes the messages.</summary>
        /// <param name="requests">The requests.</param>
        /// <param name="responses">The responses.</param>
        public void WriteMessages(Message[] requests, Message[] responses)
        {
            ResponseWriter.WriteMessages(Context, requests, responses);
        }

        #endregion Methods
    }
}
