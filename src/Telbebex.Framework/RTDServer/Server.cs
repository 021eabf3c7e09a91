/*
 * Serves Excel real-time data. Each topic's parameter array is stored under its topic ID, and a
 * timer tells Excel every two seconds that updates are ready. Excel then pulls new values through
 * RefreshData, which reruns the parser's query for every stored topic. ServerStart must run first,
 * and ServerTerminate stops the timer and forgets the topics and the callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Office.Interop.Excel;

namespace Telbebex.Framework.RTDServer
{
    public interface IParser
    {
        object ExecuteQuery(Array parameters);
    }

    public class Server : IRtdServer
    {
        /// <summary>
        /// This class never assigns the parser, yet ConnectData and RefreshData both call it, so a
        /// derived class must set it before Excel connects any topic.
        /// </summary>
        protected IParser parser;

        private IRTDUpdateEvent callback;
        private Timer timer;
        private readonly Dictionary<int, Array> topics = new Dictionary<int, Array>();

        public int ServerStart(IRTDUpdateEvent callbackObject)
        {
            callback = callbackObject;
            timer = new Timer(state => callback?.UpdateNotify(), null, 2000, 2000);
            return 1;
        }

        public object ConnectData(int topicId, ref Array strings, ref bool getNewValues)
        {
            topics[topicId] = strings;
            getNewValues = true;
            // The first value is returned at once; connecting again with the same ID replaces the
            // stored parameters.
            return parser.ExecuteQuery(strings);
        }

        public Array RefreshData(ref int topicCount)
        {
            // The result is a 2-by-n array: row 0 holds the topic IDs and row 1 their new values.
            // For example, topics 3 and 7 give {{3, 7}, {v3, v7}}, and topicCount ends at 2.
            var data = new object[2, topics.Count];
            topicCount = 0;
            foreach (var topic in topics)
            {
                data[0, topicCount] = topic.Key;
                data[1, topicCount++] = parser.ExecuteQuery(topic.Value);
            }
            return data;
        }

        public void DisconnectData(int topicId)
        {
            topics.Remove(topicId);
        }

        public int Heartbeat()
        {
            return 1;
        }

        public void ServerTerminate()
        {
            timer?.Dispose();
            timer = null;
            topics.Clear();
            callback = null;
        }
    }
}
