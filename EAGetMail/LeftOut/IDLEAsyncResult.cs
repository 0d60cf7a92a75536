/*
 * Runs an IDLE wait on a worker thread and exposes it through IAsyncResult. ThreadProc calls
 * Client.DoNothingWithIDLE with this object at most once every 3 seconds, or on every pass once
 * IsAborted is set, and sleeps 100 ms between checks until that call returns false. It then marks
 * completion, signals CompletedEvent and invokes the callback. An exception raised while not
 * aborted is stored in Exception. Client logging stays suppressed for the whole run.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;

namespace EAGetMail
{
    public class IDLEAsyncResult : IAsyncResult
    {
        protected bool m_completed = false;
        protected event AsyncCallback m_callback;
        internal object StateObject = null;
        internal System.Exception Exception = null;
        internal ManualResetEvent CompletedEvent = new ManualResetEvent(false);
        internal ManualResetEvent StopEvent = new ManualResetEvent(false);
        internal MailClient Client = null;
        internal string Id = "";
        internal int MailCount = 0;
        internal bool IsAborted = false;
        internal bool IsStopping = false;
        internal bool IsRunning = false;

        internal string Water = "";
        internal DateTime StartTime = DateTime.Now;

        private int m_idleicmd = 60;
        internal int MaxWaitSeconds = 600;

        public IDLEAsyncResult(MailClient oClient, AsyncCallback callback, object state, string szId, int mailcount, string water)
        {
            Client = oClient;
            StateObject = state;
            m_callback = callback;
            Id = szId;

            // The constructor always replaces the default of 60 with the client's Timeout.
            m_idleicmd = Client.Timeout;
            MailCount = mailcount;
            Water = water;
        }

        protected internal void ThreadProc()
        {
            try
            {
                Client.SuppressLog = true;
                StartTime = DateTime.Now;
                // Starting an hour in the past makes the first pass call DoNothingWithIDLE at once
                // instead of waiting 3 seconds.
                DateTime oTest = DateTime.Now.AddHours(-1);
                while (true)
                {
                    // While IsAborted is true the 3-second throttle is bypassed, so each pass
                    // calls DoNothingWithIDLE without sleeping.
                    if (DateTime.Now.Subtract(oTest).TotalSeconds >= 3 || IsAborted)
                    {
                        if (!Client.DoNothingWithIDLE(this))
                        {
                            break;
                        }
                        oTest = DateTime.Now;

                    }
                    else
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }

                Client.SuppressLog = false;
                // The flag is set before the event is signalled, so a waiter woken by
                // CompletedEvent sees IsCompleted as true.
                m_completed = true;
                CompletedEvent.Set();
                if (m_callback != null)
                {
                    m_callback(this);
                }	
            }
            catch (System.Exception ep)
            {
                // A failure after abort is discarded, so an aborted run ends without a stored
                // error.
                if (!this.IsAborted)
                {
                    Exception = ep;
                }

                m_completed = true;
                CompletedEvent.Set();
                if (m_callback != null)
                {
                    m_callback(this);
                }	
            }

            // Logging is turned back on after both the normal path and the exception path.
            Client.SuppressLog = false;
            
        }

        public Object AsyncState
        {
            get
            {
                return StateObject;
            }
        }
        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get
            {
                return CompletedEvent;
            }
        }
        public bool CompletedSynchronously
        {
            get
            {
                // Always false, because the work runs on ThreadProc's thread rather than on the
                // caller's.
                return false;
            }
        }
        public bool IsCompleted
        {
            get
            {
                return m_completed;
            }
        }
    }
}
