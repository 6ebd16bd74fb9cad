/*
 * Holds email file names waiting to be sent, grouped by server and then by recipient address, with
 * one priority queue per address. Eequeue adds a file, and Dequeue hands out the next file for a
 * server, rotating over that server's addresses so one busy address cannot starve the others. All
 * state is touched only under one lock. A file name stays in errorQueue from enqueue until
 * dequeue, which is how a stored error message travels with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Email.Gateway.Interface;
using PELDEBEX.Library.CommonLibrary;

namespace PELDEBEX.ServerCluster.Email.Gateway.Delivery
{
    public class EmailSendQueue : IEmailSendQueue
    {
        /// <summary>
        /// Maps each pending file name to its error message, which may be null; the key alone also
        /// marks the file as queued.
        /// </summary>
        private IDictionary<string, string> errorQueue = new Dictionary<string, string>();

        readonly object lockObject;

        /// <summary>
        /// Per server, the addresses in the order they were first enqueued; entries are only ever
        /// added, so the rotation order stays stable and the list is never empty once created.
        /// </summary>
        readonly IDictionary<string, IList<String>> maintain;
        readonly IDictionary<string, IDictionary<string, PriorityQueue<string, int>>> queue;
        /// <summary>
        /// Index into the server's address list of the address that last served a file.
        /// </summary>
        readonly IDictionary<string, int> serverQueuePosition;

        public EmailSendQueue()
        {
            lockObject = new object();
            maintain = new Dictionary<string, IList<string>>();
            queue = new Dictionary<string, IDictionary<string, PriorityQueue<string, int>>>();
            serverQueuePosition = new Dictionary<string, int>();
        }

        public String Dequeue(String serverName, out int priority, out string errorMessage)
        {
            if (String.IsNullOrWhiteSpace(serverName))
                throw new ArgumentOutOfRangeException("serverName", "IP address must not be empty");

            priority = 0;
            errorMessage = null;
            using (TimedLock.Lock(lockObject))
            {
                IDictionary<string, PriorityQueue<string, int>> v;

                if (queue.TryGetValue(serverName, out v))
                {
                    IList<string> addrs;
                    if (maintain.TryGetValue(serverName, out addrs))
                    {
                        int pos;
                        // The scan starts one past the last served address: for addresses [a, b,
                        // c] with stored position 0, it tries b, then c, then a.
                        if (serverQueuePosition.TryGetValue(serverName, out pos))
                            pos = (pos + 1) % addrs.Count;
                        else
                            pos = 0;
                        // Each address is visited once and empty queues are skipped; the position
                        // is saved only when a file is returned, so a call that returns null
                        // leaves it unchanged.
                        for (int i = 0; i < addrs.Count; i++)
                        {
                            PriorityQueue<string, int> p;
                            if (v.TryGetValue(addrs[pos], out p))
                            {
                                if (p.Count > 0)
                                {
                                    String s = p.Dequeue(ref priority);
                                    if (errorQueue.TryGetValue(s, out errorMessage))
                                        errorQueue.Remove(s);
                                    serverQueuePosition[serverName] = pos;
                                    return s;
                                }
                            }
                            pos = (pos + 1) % addrs.Count;
                        }
                    }
                }
            }

            return null;
        }

        public void Eequeue(String serverName, String emailAddress, String fileName, String errorMessage = null, int priority = 0)
        {
            if (string.IsNullOrWhiteSpace(serverName))
                throw new ArgumentOutOfRangeException("serverName", "IP address must not be empty");
            if (String.IsNullOrWhiteSpace(emailAddress))
                throw new ArgumentOutOfRangeException("emailAddress", "Email address must not be empty");
            if (String.IsNullOrWhiteSpace(fileName))
                throw new ArgumentOutOfRangeException("fileName", "filename must not be empty");
            using (TimedLock.Lock(lockObject))
            {
                // A file that is already waiting is ignored, so the same file never sits in the
                // queues twice.
                if (errorQueue.ContainsKey(fileName))
                    return;

                IDictionary<string, PriorityQueue<string, int>> v;

                if (!queue.TryGetValue(serverName, out v))
                {
                    v = new Dictionary<string, PriorityQueue<string, int>>();
                    queue.Add(serverName, v);
                }

                PriorityQueue<string, int> p;

                if (!v.TryGetValue(emailAddress, out p))
                {
                    p = new PriorityQueue<string, int>();
                    v.Add(emailAddress, p);
                }
                p.Enqueue(fileName, priority);
                // The key is recorded even when errorMessage is null, because it also marks the
                // file as pending.
                errorQueue.Add(fileName, errorMessage);

                IList<string> a;
                if (!maintain.TryGetValue(serverName, out a))
                {
                    a = new List<string>();
                    maintain.Add(serverName, a);
                }
                // Each address is kept once, so it gets a single slot in the rotation.
                if (!a.Contains(emailAddress))
                    a.Add(emailAddress);
            }
        }
    }
}
