/*
 * A List<QueueItem> that adds only a parameterless constructor.
 */
using System.Collections.Generic;

namespace PowerHttpServer.Queue
{
    public class Queue: System.Collections.Generic.List<QueueItem>
    {
      

        public Queue(): base()
        {

        }
    }
}
