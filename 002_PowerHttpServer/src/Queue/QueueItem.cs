/*
 * Holds one queued request to a device address and port, with its sending options and counters.
 * The constructor fixes Profile, whose setter is private, and starts with no request time, zero
 * requests and no wait before the next request. ResponseContent, Gateway and Send_on_end stay null
 * until they are assigned.
 */
using System;
using System.Collections.Generic;

namespace PowerHttpServer.Queue
{
    public class QueueItem
    {
         public string DevAddr {
            get;
            set;
        }
        public int Port {
            get;
            set;
        }
        public bool IsMulticast {
            get;
            set;
        }
        public LoraProfiles Profile {
            get;
            private set;
        }
        public string RequestData {
            get;
            set;
        }
        public DateTime? RequestTime {
            get;
            set;
        }
        /// <summary>
        /// Set to 0 by the constructor; nothing in this class changes it afterwards.
        /// </summary>
        public int Requsts {
            get;
            set;
        }

        public string ResponseContent {
            get;
            set;
        }

        public bool once
        {
            get;
            set;
        }
        public bool Nonvolatile
        {
            get;
            set;
        }

        public int WaitResponse
        {
            get;
            set;
        }

        public int WaitNextRequest
        {
            get;
            set;
        }

        public string Gateway
        {
            get;
            set;
        }
        public int Priority
        {
            get;
            set;
        }
        /// <summary>
        /// Another QueueItem held by reference; it is null unless assigned.
        /// </summary>
        public QueueItem Send_on_end
        {
            get;
            set;
        }


        /// <summary>
        /// A wait of -1 means the server-wide DravonexPowerHttpServer.WaitResponce value. Any other
        /// value, including 0, is kept as given.
        /// </summary>
        public QueueItem(string devaddr, int port, LoraProfiles profile, string request, int priority = 0, bool multicast = false, bool Once = false, bool nonvolatile = false, int wait = -1)
        {
            DevAddr = devaddr;
            RequestData = request;
            RequestTime = null;
            Requsts = 0;
            IsMulticast = multicast;
            Port = port;
            Profile = profile;
            once = Once;
            Nonvolatile = nonvolatile;
            // When omitted, priority is 0 and each flag is false.
            Priority = priority;
            WaitNextRequest = 0;
            if (wait == -1) WaitResponse = DravonexPowerHttpServer.WaitResponce; else WaitResponse = wait;
        }
    }
}
