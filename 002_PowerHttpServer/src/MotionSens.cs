/*
 * Switches lamps on when a device reports motion and back to another mode after a wait set per
 * lamp. StartAction runs under a lock on the shared InAction list. For a new device address it
 * creates a Motion and sends each lamp mode 0 and a dimming level of 100; for a known address it
 * restarts that Motion's timers if it began more than a minute ago. Each Motion holds one one-shot
 * timer per lamp. The first timer to fire sends mode 1 to all of that Motion's lamps and raises
 * MotionStop, whose handler removes the Motion from InAction and disposes its timers.
 */
using Microsoft.CSharp.RuntimeBinder;
using PowerHttpServer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PowerHttpServer.Controllers;
using PowerHttpServer;

namespace PowerHttpServer
{
    public class MotionSens
    {
        private class Motion
        {
            public string DevAddr { get; private set; }
            public Dictionary<string, Timer> bs { get; private set; }
            public event EventHandler MotionStop;
            public DateTime start;

            public Motion(string devAddr, List<dynamic> macs)
            {
                start = DateTime.Now;
                DevAddr = devAddr;
                bs = new Dictionary<string, Timer>();
                foreach (var mac in macs)
                {
                    // The wait is in minutes, so a wait of 5 gives 5*60*1000 = 300000 ms, and a
                    // period of -1 makes the timer fire only once. A repeated mac in the list
                    // makes Add throw.
                    var timer = new Timer(endAction, null, (int)mac.wait*60*1000, -1);
                    bs.Add(mac.mac, timer);
                }
            }
            private void endAction(object state)
            {
                // When any one timer fires, every lamp in this Motion is switched, not only that
                // timer's lamp.
                foreach (var key in bs.Keys)
                {
                  Ixlavia_DeviceController.SendMode(key, 1, true, true, false, false);
                }

                if (MotionStop != null)
                    MotionStop(this, new EventArgs());
            }

            internal void Restart(List<dynamic> macs)
            {
                foreach (var it in bs)
                {
                    // Only lamps that are both in the timer map and in the new list are restarted,
                    // and start is refreshed only when at least one of them matches.
                    var mac = macs.FirstOrDefault(m => (bool)(m.mac == it.Key));
                    if (mac == null)
                        continue;
                    start = DateTime.Now;
                    var timer = it.Value;
                    timer.Change((int)mac.wait * 60 * 1000, -1);
                }
            }
        }
        public static void StartAction(string devaddr, List<dynamic> macs) 
        {
          lock (InAction)
          if (InAction.Any(a => a.DevAddr == devaddr))
            {
              var old = InAction.First(a => a.DevAddr == devaddr);
              // A repeat report within a minute of start leaves the timers unchanged.
              if (DateTime.Now - old.start > TimeSpan.FromMinutes(1))
                            old.Restart(macs);
            }
            else
            {
                var motion = new Motion(devaddr, macs);
                {

                    foreach (var mac in macs)
                  {
                    Ixlavia_DeviceController.SendMode(mac.mac, 0, true, true);
                    Ixlavia_DeviceController.SendDimm(mac.mac, 
                        100, 
                        true, 
                        false, 
                       LoraProfiles.ixlavia_nema_v2, 
                       true);
                  }
                  motion.MotionStop += Motion_MotionStop;
                  InAction.Add(motion);
                }
            }
        }

        /// <summary>
        /// This list is shared by all callers, and each read and change of it happens under a lock
        /// on the list itself.
        /// </summary>
        static List<Motion> InAction = new List<Motion>();
        private static void Motion_MotionStop(object sender, EventArgs e)
        {
            // The motion's other timers are released with it, so they send no second stop.
            lock (InAction)
            {
                InAction.Remove(sender as Motion);
                foreach (var timer in ((Motion)sender).bs.Values)
                    timer.Dispose();
            }
        }
    }
}
