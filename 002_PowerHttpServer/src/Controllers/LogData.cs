/*
 * Collects timestamped progress messages for one action; Finish marks it inactive and starts a
 * one-shot timer that removes its entry from DravonexPowerHttpServer.ActionsLogs after ten
 * seconds, unless Reuse cancels it first.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using System.Threading;
using System.Runtime;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using System.Security.Cryptography;
using Dravonex;
using PowerDeviceNet;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using System.Net.Mime;

namespace PowerHttpServer.Controllers
{
  public class LogData
  {
    public string logText;
    public DateTime start;
    public DateTime last;
    public int progress;
    public bool active;
    private System.Threading.Timer killTimer;
    /// <summary>
    /// Appends one timestamped line and replaces progress with progr.
    /// </summary>
    public void AddLog(string aMsg, int progr)
    {
      last = DateTime.Now;
      logText += last.ToString() + " " + aMsg + "\n\r";
      progress = progr;
    }
    public LogData()
    {
      active = true;
      start = DateTime.Now;
    }
    /// <summary>
    /// Disposing the pending timer cancels the scheduled removal; logText and progress are kept.
    /// </summary>
    public void Reuse()
    {
      if (killTimer != null)
      {
        killTimer.Dispose();
        killTimer = null;
      }
      active = true;
      start = DateTime.Now;
      last = start;
    }

    private static void TimerCallback(Object state)
    {
      // The key arrives as a long in an anonymous object, is read dynamically and narrowed to int.
      int key = (int)((dynamic)state).logkey;
      LogData tr;
      DravonexPowerHttpServer.ActionsLogs.TryRemove(key, out tr);
      if (tr != null && tr.killTimer != null)
      {
        tr.killTimer.Dispose();
        tr.killTimer = null;
        tr = null;
      }
    }

    public  void Finish(long key)
    {
      active = false;
      // A period of -1 makes the timer fire only once, 10000 ms later.
      killTimer = new System.Threading.Timer(TimerCallback, new { logkey = key }, 10000, -1);
    }
  }
}
