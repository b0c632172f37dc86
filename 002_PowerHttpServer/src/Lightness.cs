/*
 * Turns per-device light readings into dimming levels and schedules when the next level is due.
 * Start clears collected readings and marks a run as working. GetDimming filters a device's
 * readings with RemoveOutliers, averages them and maps the mean to a LightnessDimming band.
 * SetDimming writes a Dimming value that ramps up in the evening window and down in the morning
 * window, using the _curve step count kept by the _start setter. GetNextTime uses the same
 * settings on DravonexPowerHttpServer to say when to call again. The AutoStatus setter pushes a
 * mode to devices through Ixlavia_DeviceController.
 */
namespace PowerHttpServer {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Collections.Concurrent;
	using PowerDeviceNet;
	using DevExpress.XtraPrinting.Native;
	using PowerHttpServer.Controllers;
	using PowerExt;

	public class Lightness {
		private List<LightnessItem> _items = new List<LightnessItem>();
		private TimeSpan _wait;
		private DateTime _strt;
		private DateTime _start {
			get => _strt;
			set {
				_strt = value;
				// The evening window is the LightnessInterval minutes after TimeQueueFrom, and
				// the morning window is the minutes after TimeQueueTo. _curve resets only when a
				// window is entered or left, so the ramp keeps counting across calls inside one
				// window.
				if (_strt.TimeOfDay >= DravonexPowerHttpServer.TimeQueueFrom.TimeOfDay && _strt.TimeOfDay <= DravonexPowerHttpServer.TimeQueueFrom.AddMinutes(DravonexPowerHttpServer.LightnessInterval).TimeOfDay) {
					IsMorning = false;
					if (!IsEvening) _curve = 0;
					IsEvening = true;
				} else if (_strt.TimeOfDay >= DravonexPowerHttpServer.TimeQueueTo.TimeOfDay && _strt.TimeOfDay <= DravonexPowerHttpServer.TimeQueueTo.AddMinutes(DravonexPowerHttpServer.LightnessInterval).TimeOfDay) {
					IsEvening = false;
					if (!IsMorning) _curve = 0;
					IsMorning = true;
				} else {
					IsMorning = IsEvening = false;
					_curve = 0;
				}
			}
		}
		public bool IsEvening { get; set; }
		public bool IsMorning { get; set; }
		/// <summary>
		/// Counts SetDimming steps within the current window; the _start setter resets it when a
		/// window is entered or left.
		/// </summary>
		private int _curve = 0;
		public bool Working = false;
		public List<LightnessItem> Multicasts = new List<LightnessItem>();
		private bool _autoStatus = true;
		public bool AutoStatus {
			get => _autoStatus;
			set {
				// Switching on sends mode 1 and sets Auto only for devices not already in Auto, so
				// repeating true sends nothing new. Which devices are addressed depends on
				// UseMulticastDevice and UseLightnessBS.
				_autoStatus = value;
				if (value) {
					if (!DravonexPowerHttpServer.UseMulticastDevice) {
						foreach (var item in Multicasts.Where(c => !c.Auto)) {
							Ixlavia_DeviceController.SendMode(
								item.Id, 1, true, true, true, true);
							item.Auto = true;
						}
					} else if (DravonexPowerHttpServer.UseLightnessBS) {
						// LightnessMAC is keyed by upper-cased controller Id, so the Id is
						// upper-cased before matching. Each address is sent once even when several
						// controllers share it, and afterwards every mapped controller is marked
						// Auto.
						var list = DravonexPowerHttpServer.LightnessMAC.Where(m => this.Controllers.Any(c => c.Id.ToUpper() == m.Key && !c.Auto)).SelectMany(k => k.Value).Distinct();
						foreach (string item in list)
							Ixlavia_DeviceController.SendMode(
								item, 1, true, false, false, true);
						this.Controllers.Where(c => DravonexPowerHttpServer.LightnessMAC.ContainsKey(c.Id.ToUpper())).ForEach(c => c.Auto = true);
					} else {
						foreach (var item in this.Controllers.Where(c => !c.Auto)) {
							Ixlavia_DeviceController.SendMode(
								item.Id, 1, true, true, true, true);
							item.Auto = true;
						}
					}
				}
				if (!value) {
					if (!DravonexPowerHttpServer.UseMulticastDevice) {
						// Unlike the switch-on path, this branch sends mode 0 to every multicast
						// entry, whatever its Auto flag.
						foreach (var item in Multicasts) {
							Ixlavia_DeviceController.SendMode(
								item.Id, 0, true, true, true, true);
							item.Auto = false;
						}
					} else if (DravonexPowerHttpServer.UseLightnessBS) {
						var list = DravonexPowerHttpServer.LightnessMAC.Where(m => this.Controllers.Any(c => c.Id.ToUpper() == m.Key && c.Auto)).SelectMany(k => k.Value).Distinct();
						foreach (string item in list)
							Ixlavia_DeviceController.SendMode(
								item, 0, true, false, false, true);
						this.Controllers.Where(c => DravonexPowerHttpServer.LightnessMAC.ContainsKey(c.Id.ToUpper())).ForEach(c => c.Auto = false);
					} else {
						foreach (var item in this.Controllers.Where(c => c.Auto)) {
							Ixlavia_DeviceController.SendMode(
								item.Id, 0, true, true, true, true);
							item.Auto = false;
						}
					}
				}
			}
		}
		public List<LightnessItem> Controllers {
			get => _items;
			set => _items = value;
		}
		/// <summary>
		/// Clears each controller's reading list under the same lock GetDimming reads through, then
		/// returns the moment the run of the given minutes ends.
		/// </summary>
		public DateTime Start(int minute) {
			lock (_items)
				_items.ForEach(c => c.Value?.Clear());
			_wait = TimeSpan.FromMinutes(minute);
			_start = DateTime.Now;
			Working = true;
			return DateTime.Now.Add(_wait);
		}
		public void Stop() {
			Working = false;
			// AutoStatus is set before Controllers is cleared, so the mode-1 sends can still reach
			// the listed controllers.
			AutoStatus = true;
			_start = DateTime.MinValue;
			this.Controllers.Clear();
		}
		public void SetDimming(float dimm, string devaddr = null) {
			// Steps per window. With LightnessInterval 60 and LightnessWait 10 this is 6.
			var curve = DravonexPowerHttpServer.LightnessInterval / DravonexPowerHttpServer.LightnessWait;
			if (IsMorning) {
				if (_start.TimeOfDay >= DravonexPowerHttpServer.TimeQueueTo.TimeOfDay + TimeSpan.FromMinutes(DravonexPowerHttpServer.LightnessInterval) - TimeSpan.FromMinutes(DravonexPowerHttpServer.LightnessWait * curve))
					_curve++;
				if (DravonexPowerHttpServer.UseMulticastLightness) {
					foreach (var item in Multicasts.Where(m => string.IsNullOrEmpty(devaddr) || m.Id == devaddr)) {
						// Ramps down from dimm with a floor of 20. With curve 6 and dimm 100,
						// _curve 3 gives 100*3/6 = 50, _curve 5 gives 16, raised to 20, and from
						// _curve 6 on it is 0.
						item.Dimming = _curve >= curve ? 0
							: Math.Max((int)dimm * (curve - _curve) / curve, 20);
					}
				} else {
					var item = Controllers.FirstOrDefault(m => m.Id == devaddr);
					// An unknown devaddr gets a new entry with an empty reading list.
					if (item == null) Controllers.Add(item = new LightnessItem(DateTime.MinValue, devaddr, new List<float>()));
					foreach (var item1 in Controllers.Where(m => m.Id == devaddr)) {
						item.Dimming = _curve >= curve ? 0
							: Math.Max((int)dimm * (curve - _curve) / curve, 20);
					}
				}
			} else if (IsEvening) {
				if (_start.TimeOfDay >= DravonexPowerHttpServer.TimeQueueFrom.TimeOfDay)
					_curve++;
				if (DravonexPowerHttpServer.UseMulticastLightness) {
					foreach (var item in Multicasts.Where(m => string.IsNullOrEmpty(devaddr) || m.Id == devaddr)) {
						// Ramps up toward dimm with a floor of 20. With curve 6 and dimm 100,
						// _curve 3 gives 50, and once _curve passes 6 the full 100 is used.
						item.Dimming = _curve > curve ? (int)dimm
							: Math.Max((int)dimm * _curve / curve, 20);
					}
				} else {
					var item = Controllers.FirstOrDefault(m => m.Id == devaddr);
					if (item == null) Controllers.Add(item = new LightnessItem(DateTime.MinValue, devaddr, new List<float>()));
					foreach (var item1 in Controllers.Where(m => m.Id == devaddr)) {
						item.Dimming = _curve > curve ? (int)dimm
							: Math.Max((int)dimm * _curve / curve, 20);
					}
				}
			} else {
				// Outside both windows the requested level is applied unchanged. An empty devaddr
				// in multicast mode applies it to every multicast entry.
				if (DravonexPowerHttpServer.UseMulticastLightness) {
					foreach (var item in Multicasts.Where(m => string.IsNullOrEmpty(devaddr) || m.Id == devaddr))
						item.Dimming = (int)dimm;
				} else {
					var item = Controllers.FirstOrDefault(m => m.Id == devaddr);
					if (item == null) Controllers.Add(item = new LightnessItem(DateTime.MinValue, devaddr, new List<float>()));
					foreach (var item1 in Controllers.Where(m => m.Id == devaddr)) {
						item1.Dimming = (int)dimm;
					}
				}
			}
		}
		public DateTime GetNextTime() {
			DateTime now;
			TimeSpan to, from;
			if (DravonexPowerHttpServer.LightnessTwice) {
				if (DravonexPowerHttpServer.TimeQueueFrom.TimeOfDay == DravonexPowerHttpServer.TimeQueueTo.TimeOfDay)
					return DateTime.MaxValue;

				now = DateTime.Now;
				to = DravonexPowerHttpServer.TimeQueueFrom.TimeOfDay;
				// Here `to` is the evening start and `from` is TimeQueueTo less one LightnessWait.
				// With 18:00, 06:00, Wait 10 and Interval 60, the windows are 18:00–19:00 and
				// 04:50–05:50. At 12:00 the result is today 18:00, at 03:00 today 04:50, and at
				// 20:00 tomorrow 04:50.
				from = DravonexPowerHttpServer.TimeQueueTo.TimeOfDay - TimeSpan.FromMinutes(DravonexPowerHttpServer.LightnessWait);

				if (_start == DateTime.MinValue) {
					if (now.TimeOfDay <= to.Add(TimeSpan.FromMinutes(DravonexPowerHttpServer.LightnessInterval)) && now.TimeOfDay >= to
						|| now.TimeOfDay <= from && now.TimeOfDay >= from.Add(TimeSpan.FromMinutes(-DravonexPowerHttpServer.LightnessInterval))) {
						return now;
					} else if (now.TimeOfDay > from && now.TimeOfDay < to)
						return now.Date.Add(to);
					else if (now.TimeOfDay < from)
						return now.Date.Add(from - TimeSpan.FromMinutes(DravonexPowerHttpServer.LightnessInterval));
					else return now.Date.AddDays(1).Add(from - TimeSpan.FromMinutes(DravonexPowerHttpServer.LightnessInterval));
				} else if (now.TimeOfDay <= to + TimeSpan.FromMinutes(DravonexPowerHttpServer.LightnessInterval) && now.TimeOfDay >= to
						|| now.TimeOfDay <= from && now.TimeOfDay >= from.Add(-TimeSpan.FromMinutes(DravonexPowerHttpServer.LightnessInterval))) {
					// While running inside a window, the next step falls LightnessWait minutes
					// after the last _start.
					return _start.AddMinutes(DravonexPowerHttpServer.LightnessWait);
				} else if (now.TimeOfDay > from && now.TimeOfDay < to)
					return now.Date.Add(to);
				else if (now.TimeOfDay <= from)
					return now.Date.Add(from - TimeSpan.FromMinutes(DravonexPowerHttpServer.LightnessInterval));
				else return now.Date.AddDays(1).Add(from - TimeSpan.FromMinutes(DravonexPowerHttpServer.LightnessInterval));
			} else {
				if (_start == DateTime.MinValue) {
					// When not running, this fires immediately before TimeQueueTo or after
					// TimeQueueFrom; otherwise it returns TimeQueueFrom as stored, date part
					// included.
					if ((DateTime.Now.TimeOfDay < DravonexPowerHttpServer.TimeQueueTo.TimeOfDay
					|| DateTime.Now.TimeOfDay > DravonexPowerHttpServer.TimeQueueFrom.TimeOfDay))
						return DateTime.Now;
					return DravonexPowerHttpServer.TimeQueueFrom;
				} else
					return _start.AddMinutes(DravonexPowerHttpServer.LightnessWait);
			}
		}
		/// <summary>
		/// Divides by n-1 by default and by n when isShifted is true.
		/// </summary>
		public static double StdDeviation(float[] data, bool isShifted = false) {
			var avg = data.Average();
			double d = 0;
			foreach (float item in data) {
				double num = item - avg;
				d += num * num;
			}
			int num2 = data.Length - 1;
			if (isShifted) {
				num2++;
			}
			return Math.Sqrt(d / num2);
		}
		public static float[] RemoveOutliers(float[] data) {
			// Returning a single 0 lets GetDimming call Average without an empty-sequence
			// exception.
			if (data == null || data.Length == 0)
				return new float[] { 0 };
			if (data.Length < 3) {
				return data;
			}
			List<float> list = new List<float>(data);
			while (true) {
				if (list.Count == 1)
					return list.ToArray();

				double avg = list.Average();
				double stand = Lightness.StdDeviation(list.ToArray(), false);
				float min = list.Min();
				float max = list.Max();
				double d = (avg - min) / stand;
				double d2 = (max - avg) / stand;
				double d3;
				int count = list.Count;
				// The cut-off in standard deviations grows with sample size. For 10 values it is
				// 2.4 + 10/57 - 4/10 ≈ 2.175, for 3 values ≈ 1.119, and from 40 values up it is
				// fixed at 3.
				d3 = count < 40 ? 2.4 + (double)count / 57.0 - 4.0 / (double)count : 3;
				if (d <= d3 && d2 <= d3) {
					return list.ToArray();
				}
				// Only the farther extreme is dropped per pass, the minimum on a tie, and IndexOf
				// removes only its first occurrence. Statistics are then recomputed on the smaller
				// list.
				if (d >= d2) {
					int index = list.IndexOf(min);
					list.RemoveAt(index);
				}
				else {
					int index2 = list.IndexOf(max);
					list.RemoveAt(index2);
				}
			}
		}
		/// <summary>
		/// Returns 100 and sets val to 0 when there are no controllers or any step throws.
		/// Otherwise val holds the filtered mean reading.
		/// </summary>
		public int GetDimming(string devaddr, out float val) {
			try {
				val = 0;
				if (_items.Count == 0) {
					return 100;
				}
				// A specific devaddr is honoured only without multicast lightness. Otherwise
				// readings from every address listed in MulticastControllers are pooled.
				IEnumerable<string> id_contr = !string.IsNullOrEmpty(devaddr) && !DravonexPowerHttpServer.UseMulticastLightness
					? (IEnumerable<string>)new List<string>() { devaddr }
					: DravonexPowerHttpServer.MulticastControllers.Values.SelectMany(v => v);
				float[] values = null;
				lock (_items) {
					values = _items.Where(i => id_contr.Contains(i.Id)).SelectMany(i => i.Value).ToArray();
				}
				// If no item matches, values is empty, RemoveOutliers yields {0}, and the mean is
				// 0.
				float vv = RemoveOutliers(values).Average();
				var d = DravonexPowerHttpServer.SetLightnessDimming.FirstOrDefault(d1 => d1.IsThis(vv));
				val = vv;
				// The first band containing the mean wins; no matching band means 100.
				return d == null ? 100 : d.Dimming;
			} catch (Exception ex) {
				DravonexPowerHttpServer.Feedback(ex);
				val = 0;
				return 100;
			}
		}
		public void FillMulticasts() {
			using (var dbExt = dbPowerExtDataContext.PowerExt(DravonexPowerHttpServer.Stg)) {
				// Without a database connection, Multicasts and the window state are left as they
				// were.
				if (!dbExt.IsConnected) return;
				Multicasts.Clear();
				// Resetting _start also clears IsEvening, IsMorning and _curve unless midnight
				// falls inside a window.
				_start = DateTime.MinValue;
				if (DravonexPowerHttpServer.UseMulticastLightness) {
					var list = from a in dbExt.qit_acc_PostAdress
							   where !string.IsNullOrEmpty(a.Code)
							   select a.Code;
					var smulticast = DravonexPowerHttpServer.digest.GetMulticasts(null);
					if (smulticast == null || smulticast.Length == 0) {
						// No multicast groups reported leaves Multicasts empty.
						return;
					}
					foreach (var devaddr in list) {
						// Only address codes that also appear as a multicast DevAddr are kept,
						// each seeded with one 0 reading.
						if (smulticast.Any(j => j.DevAddr == devaddr))
							Multicasts.Add(new LightnessItem(DateTime.MinValue, devaddr, new List<float>() { 0f }));
					}
				} else {
					Multicasts.Clear();
				}
			}
		}
	}
	/// <summary>
	/// Holds one device's readings, dimming level and Auto flag. As a comparer it treats items as
	/// equal by Id alone.
	/// </summary>
	public class LightnessItem : IEqualityComparer<LightnessItem> {
		public bool Auto { get; set; }
		public DateTime Date { get; set; }
		public string Id { get; set; }
		public List<float> Value { get; set; }
		public float Dimming { get; set; }

		public LightnessItem(DateTime date, string id, List<float> value) {
			// The full constructor starts the item in Auto; the parameterless one leaves Auto
			// false and Value null.
			Auto = true;
			Date = date;
			Id = id;
			Value = value;
		}
		public LightnessItem() {
		}

		public bool Equals(LightnessItem x, LightnessItem y) {
			// A null on either side counts as unequal, even when both are null.
			if (x == null || y == null) return false;
			return x.Id == y.Id;
		}

		public int GetHashCode(LightnessItem obj) {
			// Expects a non-null Id.
			return obj.Id.GetHashCode();
		}
	}
	public class LightnessDimming {
		public int Dimming { get; set; }
		public int Min { get; set; }
		public int Max { get; set; }

		public LightnessDimming() {
		}
		public LightnessDimming(int dimm, int min, int max) {
			Dimming = dimm;
			Min = min;
			Max = max;
		}

		public bool IsThis(float value) {
			// Bands are half-open. With Min 0 and Max 50, a value of 50 falls into the next band.
			return value >= Min && value < Max;
		}
	}
}
